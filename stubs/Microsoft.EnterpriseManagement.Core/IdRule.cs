// Stands in for the SCSM SDK's element id rule (fn_MPObjectId / fn_MPId): SHA-1 of the UTF-16LE text
// "MPName={mp},KeyToken={token},ObjectId={element}[,SubObjectId={sub}]" (no KeyToken part for an
// unsealed pack), first 16 bytes packed little-endian into a Guid, as the portal's IdUtils packs it; and the instance
// id rule: the same hash of "TypeId={CLASS},{PROP}=VALUE,..." (keys sorted by property id, values upper-cased unless
// case sensitive), the class id for a class without keys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.EnterpriseManagement
{
    internal static class IdRule
    {
        public static Guid Pack(string mp, string keyToken) => Hash(PackText(mp, keyToken));

        public static Guid Element(string mp, string keyToken, string element, string subElement = null) =>
            Hash(PackText(mp, keyToken) + ",ObjectId=" + element + (subElement == null ? "" : ",SubObjectId=" + subElement));

        static string PackText(string mp, string keyToken) =>
            "MPName=" + mp + (string.IsNullOrEmpty(keyToken) ? "" : ",KeyToken=" + keyToken);

        /// <summary>The id of an instance of keyClass with the given key values (property id, case sensitive, value).</summary>
        public static Guid Instance(Guid keyClass, IEnumerable<Tuple<Guid, bool, string>> keys)
        {
            var sorted = keys.OrderBy(k => k.Item1).ToList();
            if (sorted.Count == 0) return keyClass;
            return Hash("TypeId=" + keyClass.ToString("B").ToUpperInvariant() + string.Concat(sorted.Select(k =>
                "," + k.Item1.ToString("B").ToUpperInvariant() + "=" + (k.Item2 ? k.Item3 : k.Item3.ToUpperInvariant()))));
        }

        public static Guid Hash(string text)
        {
            byte[] b;
            using (var sha = SHA1.Create()) b = sha.ComputeHash(Encoding.Unicode.GetBytes(text));
            var g = new byte[16];
            Array.Copy(b, g, 16);
            return new Guid(g);
        }
    }
}
