/*
 * Copies the settings of a management pack property into a plain EMOProperty, one field at a time.
 */
using Microsoft.EnterpriseManagement.Configuration;
using System;

namespace obsaLin.ITSMPortal.Shared.EMO
{
    public static class ManagementPackPropertyHelper
    {
        public static EMOProperty ToEmoProperty(this ManagementPackProperty property)
        {
            EMOProperty prop = new EMOProperty();
            prop.Name = property.Name;
            prop.DisplayName = property.DisplayName;
            prop.Description = property.Description;
            prop.LanguageCode = property.LanguageCode;

            prop.AutoIncrement = property.AutoIncrement;
            prop.CaseSensitive = property.CaseSensitive;
            prop.DefaultValue = property.DefaultValue;
            // A property without an enum type gets Guid.Empty as its EnumTypeId.
            prop.EnumTypeId = property.EnumType == null ? Guid.Empty : property.EnumType.Id;
            prop.Key = property.Key;
            prop.MaxLength = property.MaxLength;
            prop.MaxValue = property.MaxValue;
            prop.MinLength = property.MinLength;
            prop.MinValue = property.MinValue;
            prop.RegEx = property.RegEx;
            prop.Required = property.Required;
            prop.Scale = property.Scale;
            prop.SystemType = property.SystemType;
            // The type is mapped by its name, so each name used by the source type enum must also
            // exist in EMOPropertyTypeEnum; otherwise Enum.Parse throws ArgumentException. The
            // match here is case-sensitive.
            prop.Type = (EMOPropertyTypeEnum)Enum.Parse(typeof(EMOPropertyTypeEnum), property.Type.ToString());

            return prop;
        }
    }
}
