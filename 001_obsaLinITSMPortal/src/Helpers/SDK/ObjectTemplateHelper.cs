/*
 * Turns existing objects into object-template data and applies such templates back to a
 * projection. PopulatePropertyCollection turns each set property of an object into a template
 * property with a $Context/...$ path and a string value. PopulateObjectCollection walks a
 * projection one level at a time, building a nested template object for each related object and
 * filling its properties the same way. Binary fields listed in BinaryFiledMapping are written
 * under the path of their mapped text property, and ApplyTemplate moves those strings back into
 * the binary fields after applying a template.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using obsaLin.ITSMPortal.Helpers.SDK.Extensions;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace obsaLin.ITSMPortal.Helpers.SDK
{
    /// <summary>
    /// Class ObjectTemplateHelper.
    /// </summary>
    public class ObjectTemplateHelper
    {
        /// <summary>
        /// Gets the binary filed mapping.
        /// </summary>
        /// <value>The binary filed mapping.</value>
        public static Dictionary<string, string> BinaryFiledMapping { get; } = new Dictionary<string, string>
        {
            {"HTMLAnalystContent", "TextAnalystContent"},
            {"HTMLEndUserContent", "TextEndUserContent"}
        };

        /// <summary>
        /// Populates the property collection.
        /// </summary>
        /// <param name="propertyCollection">The property collection.</param>
        /// <param name="emo">The emo.</param>
        /// <param name="mp">The mp.</param>
        public static void PopulatePropertyCollection(IList<ManagementPackObjectTemplateProperty> propertyCollection, EnterpriseManagementObject emo, ManagementPack mp)
        {
            // A property is skipped when it comes from an unsealed management pack other than mp,
            // is an auto-increment key on a new object, or has no value.
            foreach (var prop in emo.GetProperties())
            {
                var managementPack = prop.GetManagementPack();

                if (!managementPack.Sealed)
                {
                    if (mp.Id != managementPack.Id)
                    {
                        continue;
                    }
                }

                if (prop.AutoIncrement && prop.Key && emo.IsNew)
                {
                    continue;
                }

                // Skip the DisplayName if the object is new.
                if (prop.Name == "DisplayName" && emo.IsNew)
                {
                    continue;
                }

                if (emo[prop].Value == null)
                {
                    continue;
                }

                var value = emo[prop].Value;
                var managementPackProperty = prop;
                string valueString = null;
                switch (prop.Type)
                {
                    case ManagementPackEntityPropertyTypes.DateTime:
                        // If a DateTime property holds something that is not a DateTime,
                        // valueString stays null and the property is still added with a null
                        // MixedValue. Real DateTime values are formatted with a fixed en-US
                        // culture, not the current thread culture.
                        if (value is DateTime)
                        {
                            var dateTime = (DateTime)value;
                            valueString = dateTime.ToString(new CultureInfo("en-US"));
                        }
                        break;
                    case ManagementPackEntityPropertyTypes.Binary:
                        if (!BinaryFiledMapping.ContainsKey(prop.Name))
                        {
                            continue;
                        }

                        // The path comes from the mapped text property while the value is the
                        // binary content read as a string. For example, HTMLAnalystContent is
                        // stored under the TextAnalystContent path. Binary properties without a
                        // mapping are skipped.
                        managementPackProperty = emo.GetProperties().FirstOrDefault(p => p.Name == BinaryFiledMapping[prop.Name]);
                        valueString = SdkService.ReadBinaryFieldAsString(value);
                        break;
                    default:
                        var ms = value as ManagementPackEnumeration;
                        // Enumeration values are stored as their Id Guid string, and other values
                        // through ToString.
                        valueString = ms != null ? ms.Id.ToString() : value.ToString();
                        break;
                }

                var path = new PropertyPathElement(managementPackProperty);

                // Every path is built relative to mp and wrapped as $Context/...$.
                propertyCollection.Add(new ManagementPackObjectTemplateProperty
                {
                    Path = "$Context/" + path.ToStringHelper(mp)  + "$",
                    MixedValue = valueString
                });
            }
            //end foreach
        }

        /// <summary>
        /// Populates the object collection.
        /// </summary>
        /// <param name="objectCollection">The object collection.</param>
        /// <param name="comp">The comp.</param>
        /// <param name="mp">The mp.</param>
        public static void PopulateObjectCollection(IList<ManagementPackObjectTemplateObject> objectCollection, IComposableProjection comp, ManagementPack mp)
        {
            // OneLevel yields only directly related objects. The recursive call below descends
            // further, so the nesting of template objects follows the projection tree.
            var comps = comp[TraversalDepth.OneLevel];

            foreach (var projection in comps)
            {
                var role = projection.ObjectRole;
                var obj = projection.Object;
                // The path combines the relationship role with the object's most derived class.
                var path = role.GetPathElement(obj.GetRealMostDerivedClass());
                var templateObject = new ManagementPackObjectTemplateObject() { Path = "$Context/" + path.ToStringHelper(mp) +  "$" };

                PopulatePropertyCollection(templateObject.PropertyCollection, obj, mp);
                PopulateObjectCollection(templateObject.ObjectCollection, projection, mp);
                objectCollection.Add(templateObject);
            }
            // end foreach
        }

        /// <summary>
        /// Applies the template to the projection.
        /// </summary>
        /// <param name="emop">target projection.</param>
        /// <param name="template">The template.</param>
        public static void ApplyTemplate(EnterpriseManagementObjectProjection emop, ManagementPackObjectTemplate template)
        {
            // The template is applied first, so the mapped text properties hold the template's
            // strings before they are converted below.
            emop.ApplyTemplate(template);

            var properties = emop.Object.GetProperties().Where(p => BinaryFiledMapping.ContainsKey(p.Name)).ToList();
            if (properties.Count == 0)
            {
                return;
            }

            foreach (var prop in properties)
            {
                // A missing text property, or a text value that is null or not a string, leaves
                // the binary property unchanged.
                var realProp = emop.Object.GetProperties().FirstOrDefault(p => p.Name == BinaryFiledMapping[prop.Name]);
                if (realProp == null)
                {
                    continue;
                }
                var str = emop.Object[realProp].Value as string;
                if (str == null)
                {
                    continue;
                }

                // The text is converted to binary and the text property is then cleared, so after
                // the call the content lives only in the binary field.
                emop.Object[prop].Value = EMOWrapperHelpers.GetBinaryFromString(str);
                emop.Object[realProp].Value = null;
            }
        }
    }
}
