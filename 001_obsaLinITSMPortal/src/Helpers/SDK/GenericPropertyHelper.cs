/*
 * Recognises property names that are not specific to one class: the generic properties written
 * between dollar signs, plus DisplayName and LastModified, and any name wrapped in dollar signs as
 * a custom property. The list is built once in the static constructor and only read afterwards.
 */
using obsaLin.ITSMPortal.Helpers;
using Microsoft.EnterpriseManagement;
using System.Collections.Generic;
using System.Linq;

namespace obsaLin.ITSMPortal.Helpers.SDK
{
    public static class GenericPropertyHelper
    {
        static List<string> genericPropertyNames;

        static GenericPropertyHelper()
        {
            genericPropertyNames = new List<string>();
            // A generic property named X is stored as "$X$", matching the form callers pass.
            genericPropertyNames.AddRange(GenericProperty.GetGenericProperties().Select(p => string.Format("${0}$", p.PropertyName)));
            genericPropertyNames.Add("DisplayName");
            genericPropertyNames.Add("LastModified");
        }

        public static bool IsGenericProperty(string propertyName)
        {
            return genericPropertyNames.Contains(propertyName);
        }

        /// <summary>
        /// A null name throws here; a lone "$" both starts and ends with a dollar sign and so
        /// counts as custom.
        /// </summary>
        public static bool IsGenericOrCustomProperty(string propertyName)
        {
            return
                (propertyName.StartsWith("$") && propertyName.EndsWith("$")) // custom properties
                || genericPropertyNames.Contains(propertyName); // generic properties
        }
    }
}
