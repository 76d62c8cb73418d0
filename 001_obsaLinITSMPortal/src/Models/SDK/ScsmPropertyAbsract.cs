using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement;

namespace obsaLin.ITSMPortal.Models.SDK
{
    /// <summary>
    /// Wraps exactly one of a generic or a regular property; the other stays null.
    /// </summary>
    public class ScsmPropertyAbsract
    {
        /// <summary>
        /// Loaded once per process and shared by every lookup.
        /// </summary>
        private static IList<GenericProperty> genericProperties = GenericProperty.GetGenericProperties();

        #region Properties

        /// <summary>
        /// Generic property like $Context$
        /// </summary>
        public GenericProperty Generic { get; }

        /// <summary>
        /// Regular property like DisplayName
        /// </summary>
        public ManagementPackProperty Regular { get; }

        /// <summary>
        /// When false, Regular is the non-null side.
        /// </summary>
        public bool IsGeneric => Generic != null;

        #endregion




        #region Constructor

        /// <summary>
        /// Initializes with generic property
        /// </summary>
        /// <param name="generic">Generic property like $Context$</param>
        public ScsmPropertyAbsract(GenericProperty generic)
        {
            if (generic == null)
                throw new ArgumentNullException(nameof(generic));

            this.Generic = generic;
        }

        /// <summary>
        /// Initializes with regular property
        /// </summary>
        /// <param name="regular">Regular property like DisplayName</param>
        public ScsmPropertyAbsract(ManagementPackProperty regular)
        {
            if (regular == null)
                throw new ArgumentNullException(nameof(regular));

            this.Regular = regular;
        }

        #endregion




        #region Public methods

        /// <summary>
        /// Checks if specified <paramref name="propName"/> is the name of generic property,
        /// and outputs the instance of generic property <paramref name="property"/>
        /// </summary>
        /// <param name="propName">Property name</param>
        /// <param name="property">Output of generic property instance</param>
        public static bool TryParseGeneric(string propName, out ScsmPropertyAbsract property)
        {
            if (string.IsNullOrEmpty(propName))
                throw new ArgumentNullException(nameof(propName));

            // Surrounding "$" signs are stripped, so "$Context$" and "Context" both match; the
            // comparison is case-sensitive.
            GenericProperty generic = genericProperties
                .Where(p => p.PropertyName.Equals(propName.Trim('$')))
                .FirstOrDefault();

            if(generic != null)
            {
                property = new ScsmPropertyAbsract(generic);
                return true;
            }

            property = null;
            return false;
        }

        #endregion




        #region Members

        public override bool Equals(object obj)
        {
            // The null check is already covered by the type pattern, which is false for null.
            if (!(obj is ScsmPropertyAbsract property) || obj == null)
                return false;

            // A generic property equals only another generic with the same name; the mixed case
            // then compares Regular against null.
            if (this.IsGeneric)
                return property.IsGeneric && this.Generic.PropertyName.Equals(property.Generic.PropertyName);

            return this.Regular.Equals(property.Regular);
        }

        public override int GetHashCode()
        {
            // Generic properties hash by object reference while Equals compares them by name, so
            // two equal generic wrappers may hash apart.
            int num = -991252383 * (-1521134295 + ((IsGeneric) ? EqualityComparer<GenericProperty>.Default.GetHashCode(Generic)
                : EqualityComparer<ManagementPackProperty>.Default.GetHashCode(Regular)));
            return num;
        }

        #endregion
    }
}
