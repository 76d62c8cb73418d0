/*
 * Converts one class property value of a Service Manager object into an EMObjectData entry. Along
 * the way it normalizes enums to display text, doubled carriage returns in string and rich text,
 * and binary content by property name and the returnStream flag. SetValue is the shared last step
 * that turns nulls and dates into client values, and GetBinaryFromString goes the other way,
 * building a stream from text.
 */
using System;
using System.Text;
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace obsaLin.ITSMPortal.Shared.EMO
{
    public static class EMOWrapperHelpers
    {
        /// <summary>
        /// Exact, case-sensitive match against seven fixed names; only these binary properties are
        /// converted to text instead of being passed on raw.
        /// </summary>
        public static bool ShouldProcessBinary(string propertyName)
        {
            return propertyName == "EndUserContent" || propertyName == "AnalystContent" ||
                    propertyName == "HTMLEndUserContent" || propertyName == "HTMLAnalystContent" ||
                    propertyName == "MailBodyStream" || propertyName == "ScriptText" ||
                    propertyName == "HtmlBody";
        }

        /// <summary>
        /// Returns null when the object has no value slot for the property, which WrapObject uses
        /// to leave the property out.
        /// </summary>
        public static EMObjectData ToEMObjectData(this Microsoft.EnterpriseManagement.Configuration.ManagementPackProperty property, EnterpriseManagementObject emo, bool returnStream = true, bool lightMode = false)
        {
            if (emo[property] != null)
            {
                // Stays true except for binary properties outside the fixed list when returnStream
                // is false; those get a null Value.
                bool isValueOverwriteNeeded = true;
                object objValue = emo[property].Value;

                string propertyDisplayName = string.IsNullOrEmpty(property.DisplayName) ? property.Name : property.DisplayName;
                Guid? enumId = null;
                Guid? enumTypeId = null;
                string moduleEnumName = "";

                if (property.Type == ManagementPackEntityPropertyTypes.@enum)
                {
                    // An enum value that is not a ManagementPackEnumeration passes through
                    // unchanged, but the enum type id is still recorded.
                    if (objValue is ManagementPackEnumeration)
                    {
                        var curEnum = objValue as ManagementPackEnumeration;
                        enumId = curEnum.Id;
                        moduleEnumName = curEnum.Name;
                        objValue = string.IsNullOrEmpty(curEnum.DisplayName) ? curEnum.Name : curEnum.DisplayName;
                    }

                    enumTypeId = property.EnumType.Id;
                }
                else if (property.Type == ManagementPackEntityPropertyTypes.@string)
                {
                    if (!String.IsNullOrEmpty((string)objValue))
                    {
                        // Each doubled carriage return becomes Environment.NewLine, so a\r\rb
                        // becomes a, the platform newline, then b.
                        objValue = ((string)objValue).Replace("\r\r", Environment.NewLine);
                    }
                }
                else if (property.Type == ManagementPackEntityPropertyTypes.richtext)
                {
                    if (!String.IsNullOrEmpty((string)objValue))
                    {
                        objValue = ((string)objValue).Replace("\r\r", Environment.NewLine);
                    }
                }
                else if (property.Type == ManagementPackEntityPropertyTypes.binary)
                {
                    if (ShouldProcessBinary(property.Name))
                    {
                        objValue = SdkService.ReadBinaryFieldAsString(objValue);
                    }
                    else
                    {
                        // The raw value is kept only when returnStream is set; the EMObjectData
                        // Value setter then turns a Stream into Base64 text.
                        isValueOverwriteNeeded = returnStream;
                    }
                }

                // DisplayName, Type, EnumName and IsDirty survive lightMode, and IsDirty mirrors
                // whether the owning object is new.
                var result = new EMObjectData
                {
                    DisplayName = propertyDisplayName,
                    Description = lightMode ? null : property.Description,
                    Value = isValueOverwriteNeeded ? SetValue(objValue) : null,
                    Name = lightMode ? null : property.Name,
                    EnumTypeId = lightMode ? null : enumTypeId,
                    EnumId = lightMode ? null : enumId,
                    EnumName = moduleEnumName,
                    Type = property.SystemType.Name,
                    MaxLength = lightMode ? null : (int?)property.MaxLength,
                    AccessRights = lightMode ? null : emo[property].PropertyAccessRights.ToString(),
                    IsDirty = emo.IsNew
                };

                return result;
            }

            return null;
        }

        /// <summary>
        /// Null and DateTime.MinValue become empty strings. Any other DateTime is relabelled as UTC
        /// without shifting its clock value and is formatted with the O pattern, ending in Z. All
        /// other values pass through unchanged.
        /// </summary>
        internal static object SetValue(object value)
        {
            if (value == null)
            {
                return "";
            }
            else if (value is DateTime)
            {
                var date = (DateTime)value;
                if (date == DateTime.MinValue)
                {
                    return "";
                }
                else
                {
                    return DateTime.SpecifyKind(date, DateTimeKind.Utc).ToString("O");
                }
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Null or empty text gives null; otherwise the text is written as UTF-16 into a
        /// MemoryStream that is rewound to position 0 so it reads from the start.
        /// </summary>
        internal static object GetBinaryFromString(string strValue)
        {
            if (String.IsNullOrEmpty(strValue))
                return null;

            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            System.IO.StreamWriter writer = new System.IO.StreamWriter(stream, new System.Text.UnicodeEncoding());
            writer.Write(strValue);
            // The writer is flushed but not disposed, because disposing it would also close the
            // stream being returned.
            writer.Flush();
            stream.Seek(0, System.IO.SeekOrigin.Begin);

            return stream;
        }
    }
}
