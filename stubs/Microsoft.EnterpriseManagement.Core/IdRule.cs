// Stands in for the SCSM SDK's element id rule (fn_MPObjectId / fn_MPId): SHA-1 of the UTF-16LE text
// "MPName={mp},KeyToken={token},ObjectId={element}[,SubObjectId={sub}]" (no KeyToken part for an
// unsealed pack), first 16 bytes packed little-endian into a Guid, as the portal's IdUtils packs it; and the instance
// id rule: the same hash of "TypeId={CLASS},{PROP}=VALUE,..." (keys sorted by property id, values upper-cased unless
// case sensitive), the class id for a class without keys. A pack's Manifest/Identity or an element may give its id
// instead (stand-in data attribute Id="{guid}"), for the ids the code hard-codes that the rule cannot give here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.EnterpriseManagement
{
    internal static class IdRule
    {
        /// <summary>The ids the data gives, by "pack" and "pack!element" (process-wide: ids follow from names).</summary>
        static readonly ConcurrentDictionary<string, Guid> given = new ConcurrentDictionary<string, Guid>();

        /// <summary>Takes the ids that a pack's XML gives (Id attribute of Manifest/Identity or beside an element's ID).</summary>
        public static void Give(XElement packXml)
        {
            var identity = packXml.Element("Manifest").Element("Identity");
            var mp = (string)identity.Element("ID");
            if (identity.Attribute("Id") != null) given[mp] = Guid.Parse((string)identity.Attribute("Id"));
            foreach (var e in packXml.Descendants().Where(e => e.Attribute("ID") != null && e.Attribute("Id") != null))
                given[mp + "!" + (string)e.Attribute("ID")] = Guid.Parse((string)e.Attribute("Id"));
        }

        public static Guid Pack(string mp, string keyToken) => given.TryGetValue(mp, out var id) ? id : Hash(PackText(mp, keyToken));

        public static Guid Element(string mp, string keyToken, string element, string subElement = null) =>
            subElement == null && given.TryGetValue(mp + "!" + element, out var id) ? id
            : Hash(PackText(mp, keyToken) + ",ObjectId=" + element + (subElement == null ? "" : ",SubObjectId=" + subElement));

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
