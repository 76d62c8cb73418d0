using obsaLin.ITSMPortal.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Security.Cryptography;

namespace obsaLin.ITSMPortal.Helpers.SDK
{
    public class IdUtils
    {
        static bool _isFipsEnforcementEnabled = false;

        /// <summary>
        /// Key properties sort by PropertyId only, so the hashed text has a fixed order regardless
        /// of input order.
        /// </summary>
        public struct KeyProperty : IComparable<KeyProperty>
        {
            public KeyProperty(Guid propertyId, bool isCaseSensitive, string value)
            {
                this.PropertyId = propertyId;
                this.IsCaseSensitive = isCaseSensitive;
                // A null value throws, since every key value is part of the hashed text.
                this.Value = value ?? throw new ArgumentException();
            }

            public Guid PropertyId { get; }

            public bool IsCaseSensitive { get; }

            public string Value { get; }

            public int CompareTo(KeyProperty otherProperty)
            {
                return PropertyId.CompareTo(otherProperty.PropertyId);
            }
        }

        private static ReadOnlyCollection<KeyProperty> BuildDomainUserKeyProperties(String domain, String username)
        {
            return new ReadOnlyCollection<KeyProperty>(
                new List<KeyProperty>()
                {
                    new KeyProperty(new Guid("0fbe2585-ca40-c136-2366-153e2e9f289b"), false, domain),
                    new KeyProperty(new Guid("3217af5a-b135-a850-0562-be3e89da6d1a"), false, username)
                }
            );
        }

        /// <summary>
        /// Hashes the UTF-16 text with SHA-1 and packs the first 16 bytes into a Guid, keeping the
        /// first three fields little-endian.
        /// </summary>
        private static Guid GetGuidFromString(string textToHash)
        {
            byte[] bytes;

            HashAlgorithm hashAlgorithm;
            // SHA1Managed throws when FIPS-compliant algorithms are enforced; the flag remembers
            // that and later calls use the CSP version directly.
            if (!_isFipsEnforcementEnabled)
            {
                try
                {
                    hashAlgorithm = new SHA1Managed();
                }
                catch (InvalidOperationException)
                {
                    _isFipsEnforcementEnabled = true;
                    hashAlgorithm = new SHA1CryptoServiceProvider();
                }
            }
            else
            {
                hashAlgorithm = new SHA1CryptoServiceProvider();
            }

            using (hashAlgorithm)
            {
                UnicodeEncoding UE = new UnicodeEncoding();
                byte[] hashText = UE.GetBytes(textToHash == null ? "<null>".ToString() : textToHash.ToString());

                bytes = hashAlgorithm.ComputeHash(hashText);
            }

            return new Guid(
                (bytes[3] << 24) | (bytes[2] << 16) | (bytes[1] << 8) | bytes[0],
                (short)((bytes[5] << 8) | bytes[4]),
                (short)((bytes[7] << 8) | bytes[6]),
                bytes[8],
                bytes[9],
                bytes[10],
                bytes[11],
                bytes[12],
                bytes[13],
                bytes[14],
                bytes[15]
            );
        }

        /// <summary>
        /// Builds "TypeId={CLASS},{PROP}=VALUE,..." with upper-case braced Guids and upper-cases
        /// values unless case sensitive, then hashes it; with no keys the class id itself is
        /// returned.
        /// </summary>
        public static Guid GetManagedEntityInstanceIdAsGuid(Guid classId, ReadOnlyCollection<KeyProperty> keyProperties)
        {
            if (keyProperties == null || keyProperties.Count == 0)
            {
                return classId;
            }

            StringBuilder id = new StringBuilder();
            id.Append("TypeId=");
            id.Append(classId.ToString("B").ToUpperInvariant());

            var orderedKeyPropertiesList = new List<KeyProperty>(keyProperties);
            orderedKeyPropertiesList.Sort();

            foreach (KeyProperty keyProperty in orderedKeyPropertiesList)
            {
                id.Append(",");
                id.Append(keyProperty.PropertyId.ToString("B").ToUpperInvariant());
                id.Append("=");
                // Upper-casing makes "Contoso" and "CONTOSO" give the same id for case-insensitive
                // keys.
                id.Append(keyProperty.IsCaseSensitive ? keyProperty.Value : keyProperty.Value.ToUpperInvariant());
            }

            return GetGuidFromString(id.ToString());
        }

        /// <summary>
        /// Returns the id of the Domain User object with the given domain and username - which is used in the UserID column of the Bool table to store who the boolean is representing
        /// E.g. GetUserInstanceId("azure","scsmserver") will return the id of the object of type System.Domain.User where the Domain property value is equal to "azure" and the Name property value is equal to "scsmserver"
        /// </summary>
        /// <param name="domain">The value of the Domain property of the Domain User object</param>
        /// <param name="username">The value of the Name property of the Domain User object</param>
        /// <returns>A Guid value representing the Id of the Domain User object with the given domain and username</returns>
        public static Guid GetUserInstanceId(String domain, String username)
        {
            ReadOnlyCollection<KeyProperty> keyPropertiesForDomainUser = BuildDomainUserKeyProperties(domain, username);
            return GetManagedEntityInstanceIdAsGuid(Constants.Class_System_Domain_User, keyPropertiesForDomainUser);
        }
    }
}
