/*
 * Plain settable holder for the metadata of one property: names and language, key and requirement
 * flags, limits, default value, pattern, enum type id and types.
 * ManagementPackPropertyHelper.ToEmoProperty fills it from a management pack property.
 */
using System;

namespace obsaLin.ITSMPortal.Shared.EMO
{
    public class EMOProperty
    {
        public EMOProperty()
        {
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public string LanguageCode { get; set; }
        public bool AutoIncrement { get; set; }
        public bool CaseSensitive { get; set; }
        public string DefaultValue { get; set; }
        /// <summary>
        /// Guid.Empty when the property has no enum type, as set by ToEmoProperty.
        /// </summary>
        public Guid EnumTypeId { get; set; }
        public bool Key { get; set; }
        public int MaxLength { get; set; }
        public int MaxValue { get; set; }
        public int MinLength { get; set; }
        public int MinValue { get; set; }
        public string RegEx { get; set; }
        public bool Required { get; set; }
        public int Scale { get; set; }
        public Type SystemType { get; set; }
        public EMOPropertyTypeEnum Type { get; set; }
    }
}
