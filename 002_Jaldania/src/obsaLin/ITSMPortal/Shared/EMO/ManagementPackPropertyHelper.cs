/*
 * Copies the metadata of a management pack property field by field into an EMOProperty, so that
 * callers can work with its name, display text, type, length and value limits, default value and
 * enum binding.
 */
using System;
using Microsoft.EnterpriseManagement.Configuration;

namespace obsaLin.ITSMPortal.Shared.EMO
{
  public static class ManagementPackPropertyHelper
  {
    public static EMOProperty ToEmoProperty(this ManagementPackProperty property)
    {
      // EnumTypeId becomes Guid.Empty when the property has no enum type; every other field is
      // copied as is.
      return new EMOProperty()
      {
        Name = property.Name,
        DisplayName = property.DisplayName,
        Description = property.Description,
        LanguageCode = property.LanguageCode,
        AutoIncrement = property.AutoIncrement,
        CaseSensitive = property.CaseSensitive,
        DefaultValue = property.DefaultValue,
        EnumTypeId = property.EnumType != null ? property.EnumType.Id : Guid.Empty,
        Key = property.Key,
        MaxLength = property.MaxLength,
        MaxValue = property.MaxValue,
        MinLength = property.MinLength,
        MinValue = property.MinValue,
        RegEx = property.RegEx,
        Required = property.Required,
        Scale = property.Scale,
        SystemType = property.SystemType,
        Type = property.Type
      };
    }
  }
}
