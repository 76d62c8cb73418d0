using System;

namespace obsaLin.ITSMPortal.Shared.EMO
{
    /// <summary>
    /// Enumerator that holds all available property types.
    /// </summary>
    public enum EMOPropertyTypeEnum
    {
        /// <summary>
        /// Integer property type.
        /// </summary>
        @int,
        /// <summary>
        /// Decimal property type.
        /// </summary>
        @decimal,
        /// <summary>
        /// Double property type.
        /// </summary>
        @double,
        /// <summary>
        /// String property type.
        /// </summary>
        @string,
        /// <summary>
        /// DateTime property type.
        /// </summary>
        datetime,
        /// <summary>
        /// Guid property type.
        /// </summary>
        guid,
        /// <summary>
        /// Boolean property type.
        /// </summary>
        @bool,
        /// <summary>
        /// Enum (ID) property type.
        /// </summary>
        @enum,
        /// <summary>
        /// Rich text property type.
        /// </summary>
        richtext,
        /// <summary>
        /// Binary property type.
        /// </summary>
        binary
    }
}
