/*
 * Holds one wrapped value plus its metadata for Newtonsoft.Json serialization, with attributes
 * that omit nulls and defaults. Assigning a Stream to Value reads the whole stream and stores it
 * as a Base64 string, so Value never holds a Stream afterwards. ValueAsBigInt derives a
 * zero-padded form of prefixed numeric identifiers, and FromEnumeration builds a read-only entry
 * for an enumeration value.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.EnterpriseManagement.Configuration;
using Newtonsoft.Json;

namespace obsaLin.ITSMPortal.Shared.EMO
{
    public class EMObjectData
    {
        #region Properties

        public string Name { get; set; }

        /// <summary>
        /// Guid.Empty is left out of the JSON by the default-value rule.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Guid Id { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string DisplayName { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Description { get; set; }

        /// <summary>
        /// Copies in chunks of bufferSize bytes from the source's current position until Read
        /// returns 0; a null destination or a non-positive buffer size throws.
        /// </summary>
        private void InternalCopyTo(Stream source, Stream destination, int bufferSize = _DefaultCopyBufferSize)
        {
            if (destination == null)
                throw new ArgumentNullException("destination");
            if (!source.CanRead)
                throw new InvalidOperationException("Cannot read from source stream");
            if (!destination.CanRead)
                throw new InvalidOperationException("Cannot write to destination stream");
            else if (bufferSize <= 0)
                throw new ArgumentException("Buffer size cannot be less or equal to zero");

            byte[] buffer = new byte[bufferSize];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        private object value;
        public object Value
        {
            get
            {
                return value;
            }
            set
            {
                // Stream content is read into memory and stored as Base64, so bytes 0x01 0x02 0x03
                // become AQID.
                if (value is Stream)
                {
                    var stream = (Stream)value;
                    byte[] fileBytes;
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        this.InternalCopyTo(stream, memoryStream, _DefaultCopyBufferSize);
                        fileBytes = memoryStream.ToArray();
                        this.value = Convert.ToBase64String(fileBytes);
                    }
                }
                else
                {
                    this.value = value;
                }
            }
        }

        /// <summary>
        /// Matches a non-digit prefix followed by trailing digits, such as IR123.
        /// </summary>
        private Regex wiId = new Regex(@"^(\D+)(\d+)$");

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ValueAsBigInt
        {
            get
            {
                // Applies only when Name is exactly Id and the value is a string; entries built in
                // lightMode have a null Name, so they get an empty string.
                if (this.Name == "Id" && this.value is string)
                {
                    var match = wiId.Match((string)this.value);
                    if (match.Success)
                    {
                        // IR123 becomes IR9000000123: the prefix, a 9, then the digits left-padded
                        // with zeros to nine places. More than nine digits make the pad count
                        // negative, and the string constructor throws.
                        return match.Groups[1].Value + "9" + new string('0', 9 - match.Groups[2].Value.Length) + match.Groups[2].Value;
                    }
                }
                return "";
            }
        }

        public string Type { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Guid? EnumTypeId { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Guid? EnumId { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string EnumName { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AccessRights { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? MaxLength { get; set; }

        /// <summary>
        /// False is omitted from the JSON, so only dirty entries carry the flag.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsDirty { get; set; }
        
        #endregion

        #region Methods

        /// <summary>
        /// Builds an entry with an empty name, an empty enum type id and ReadOnly access. Value is
        /// the display name, falling back to the internal name when the display name is empty.
        /// </summary>
        public static EMObjectData FromEnumeration(ManagementPackEnumeration curEnumValue)
        {
            return new EMObjectData
            {
                DisplayName = "",
                Value = string.IsNullOrEmpty(curEnumValue.DisplayName) ? curEnumValue.Name : curEnumValue.DisplayName,
                Name = "",
                EnumTypeId = Guid.Empty,
                EnumId = curEnumValue.Id,
                EnumName = curEnumValue.Name,
                Type = "Enum",
                AccessRights = Microsoft.EnterpriseManagement.Common.EnterpriseManagementObjectAccessRights.ReadOnly.ToString()
            };
        }
        #endregion

        #region Private

        /// <summary>
        /// Chunk size in bytes used when a Stream assigned to Value is copied into memory.
        /// </summary>
        private const int _DefaultCopyBufferSize = 81920;

        #endregion
    }
}
