// Stands in for the SCSM management server's instance store (the CMDB): the objects, relationship instances, history
// transactions, auto-increment counters, profiles, operations and user roles of the data folders'
// Instances/*.instances.json (see DATA_CONTRACT), held in memory and shared by every EnterpriseManagementGroup of the
// store (nothing is written back); the typed property values; and the commits that change the store.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement
{
    /// <summary>A stored object: its class and its values by property id (enumerations as Guids, binaries as bytes).</summary>
    internal sealed class StoredObject
    {
        public Guid Id, ClassId, LastModifiedBy;
        public Dictionary<Guid, object> Values = new Dictionary<Guid, object>();
        public DateTime TimeAdded, LastModified;
        public StoredObject Copy() { var c = (StoredObject)MemberwiseClone(); c.Values = new Dictionary<Guid, object>(Values); return c; }
    }

    internal sealed class StoredRelation
    {
        public Guid Id, RelationshipId, SourceId, TargetId;
        public Dictionary<Guid, object> Values = new Dictionary<Guid, object>();
        public DateTime TimeAdded, LastModified;
        public StoredRelation Copy() { var c = (StoredRelation)MemberwiseClone(); c.Values = new Dictionary<Guid, object>(Values); return c; }
    }

    /// <summary>One change of a history transaction: a property of an object (stored values), or a relationship instance.</summary>
    internal sealed class StoredChange
    {
        public Guid ObjectId, ClassId, PropertyId, RelationshipId, SourceId, TargetId;
        public EnterpriseManagementObjectHistoryChangeType Type;
        public bool IsRelationship;
        public object Old, New;
    }

    internal sealed class StoredTransaction
    {
        public DateTime Date;
        public string User;
        public readonly List<StoredChange> Changes = new List<StoredChange>();
    }

    internal sealed class StoredRole
    {
        public Guid Id, Profile;
        public string Name, DisplayName, Description;
        public List<string> Members;
    }

    internal sealed partial class ScsmStore
    {
        readonly List<Tuple<XElement, string>> instanceFiles = new List<Tuple<XElement, string>>();
        bool instancesRead;
        public readonly List<StoredObject> Objects = new List<StoredObject>();
        public readonly Dictionary<Guid, StoredObject> ObjectsById = new Dictionary<Guid, StoredObject>();
        public readonly List<StoredRelation> Relations = new List<StoredRelation>();
        public readonly List<StoredTransaction> History = new List<StoredTransaction>();
        public readonly Dictionary<Guid, long> Counters = new Dictionary<Guid, long>();
        public readonly Dictionary<string, Guid> Profiles = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Guid> Operations = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        public readonly List<StoredRole> Roles = new List<StoredRole>();

        /// <summary>Reads the JSON of every instance file; names are resolved when a group first reaches the instances.</summary>
        partial void LoadInstances()
        {
            foreach (var folder in Folders.Select(f => Path.Combine(f, "Instances")).Where(Directory.Exists))
                foreach (var file in Directory.GetFiles(folder, "*.instances.json").OrderBy(f => f, StringComparer.Ordinal))
                    using (var reader = JsonReaderWriterFactory.CreateJsonReader(File.ReadAllBytes(file), XmlDictionaryReaderQuotas.Max))
                        instanceFiles.Add(Tuple.Create(XElement.Load(reader), folder));
        }

        public void Add(StoredObject o) { Objects.Add(o); ObjectsById[o.Id] = o; }

        public void Remove(StoredObject o) { Objects.Remove(o); ObjectsById.Remove(o.Id); }

        /// <summary>Resolves the instance data against the packs as the group reads them (once for the store; under Sync).</summary>
        public void ReadInstances(EnterpriseManagementGroup group)
        {
            if (instancesRead) return;
            instancesRead = true;
            var model = group.Model;
            var classes = Named<ManagementPackClass>(model);
            var relationships = Named<ManagementPackRelationship>(model);
            var refs = new Dictionary<string, Guid>();
            var now = DateTime.UtcNow;
            Guid Ref(string text) => refs.TryGetValue(text, out var id) ? id : Guid.Parse(text);
            foreach (var file in instanceFiles)
            {
                var folder = file.Item2;
                foreach (var o in Items(file.Item1, "objects"))
                    try
                    {
                        var cls = classes[Text(o, "class")];
                        var values = new Dictionary<Guid, object>();
                        foreach (var v in o.Element("properties")?.Elements() ?? Enumerable.Empty<XElement>())
                        {
                            var name = (string)v.Attribute("item") ?? v.Name.LocalName;
                            if (!cls.TryGetProperty(name, out var p)) throw new InvalidDataException("class " + cls.Name + " has no property " + name);
                            values[p.Id] = PropertyValue.Coerce(p, Json(v, folder), group);
                        }
                        var stored = new StoredObject { ClassId = cls.Id, TimeAdded = now, LastModified = now };
                        var id = Text(o, "id");
                        stored.Id = id != null ? Guid.Parse(id) : PropertyValue.InstanceId(cls, values, true) ?? cls.Id;
                        foreach (var v in values.Where(v => v.Value != null)) stored.Values[v.Key] = PropertyValue.ToStored(v.Value);
                        foreach (var p in cls.GetProperties(BaseClassTraversalDepth.Recursive, PropertyExtensionMode.All).Where(p => p.AutoIncrement))
                            if (values.TryGetValue(p.Id, out var v) && v != null)
                            {
                                var m = Regex.Match(Convert.ToString(v, CultureInfo.InvariantCulture), @"(\d+)$");
                                if (m.Success) Counters[p.Id] = Math.Max(Counters.TryGetValue(p.Id, out var n) ? n : 0, long.Parse(m.Value, CultureInfo.InvariantCulture));
                            }
                        if (ObjectsById.TryGetValue(stored.Id, out var old)) Remove(old);
                        Add(stored);
                        if (Text(o, "ref") != null) refs[Text(o, "ref")] = stored.Id;
                    }
                    catch (Exception ex) when (ex is KeyNotFoundException || ex is InvalidDataException || ex is FormatException || ex is ObjectNotFoundException)
                    { Trace.TraceWarning("SCSM stand-in: instance " + Text(o, "ref") + " skipped: " + ex.Message); }
            }
            foreach (var file in instanceFiles)
            {
                foreach (var r in Items(file.Item1, "relationships"))
                    try
                    {
                        var rel = relationships[Text(r, "relationship")];
                        var stored = new StoredRelation { Id = Guid.NewGuid(), RelationshipId = rel.Id, SourceId = Ref(Text(r, "source")), TargetId = Ref(Text(r, "target")), TimeAdded = now, LastModified = now };
                        foreach (var v in r.Element("properties")?.Elements() ?? Enumerable.Empty<XElement>())
                        {
                            var p = PropertyValue.RelationshipProperties(rel).First(q => q.Name == v.Name.LocalName);
                            stored.Values[p.Id] = PropertyValue.ToStored(PropertyValue.Coerce(p, Json(v, file.Item2), group));
                        }
                        Relations.Add(stored);
                    }
                    catch (Exception ex) when (ex is KeyNotFoundException || ex is InvalidOperationException || ex is FormatException)
                    { Trace.TraceWarning("SCSM stand-in: relationship " + Text(r, "relationship") + " " + Text(r, "source") + " -> " + Text(r, "target") + " skipped: " + ex.Message); }
                foreach (var p in Items(file.Item1, "profiles")) Profiles[Text(p, "name")] = Guid.Parse(Text(p, "id"));
                foreach (var p in Items(file.Item1, "operations")) Operations[Text(p, "name")] = Guid.Parse(Text(p, "id"));
            }
            foreach (var file in instanceFiles)
                foreach (var r in Items(file.Item1, "roles"))
                {
                    var profile = Text(r, "profile");
                    Roles.Add(new StoredRole
                    {
                        Id = Guid.Parse(Text(r, "id")), Name = Text(r, "name"), DisplayName = Text(r, "displayName") ?? Text(r, "name"), Description = Text(r, "description"),
                        Profile = Guid.TryParse(profile, out var g) ? g : Profiles[profile],
                        Members = Items(r, "members").Select(m => m.Value).ToList(),
                    });
                }
        }

        static Dictionary<string, T> Named<T>(GroupModel model) where T : ManagementPackElement
        {
            var result = new Dictionary<string, T>();
            foreach (var e in model.Elements.OfType<T>()) if (!result.ContainsKey(e.Name)) result[e.Name] = e;
            return result;
        }

        static IEnumerable<XElement> Items(XElement x, string name) => x.Element(name)?.Elements() ?? Enumerable.Empty<XElement>();

        static string Text(XElement x, string name) => x.Element(name) == null || (string)x.Element(name).Attribute("type") == "null" ? null : x.Element(name).Value;

        /// <summary>A JSON value as text, null, or the bytes of {"base64": ...} / {"file": path relative to the JSON file}.</summary>
        static object Json(XElement v, string folder)
        {
            switch ((string)v.Attribute("type"))
            {
                case "null": return null;
                case "object":
                    return Text(v, "base64") != null ? Convert.FromBase64String(Text(v, "base64")) : File.ReadAllBytes(Path.Combine(folder, Text(v, "file")));
                default: return v.Value;
            }
        }
    }

    /// <summary>Property values as the SDK hands them out, and the instance id rule.</summary>
    internal static class PropertyValue
    {
        static readonly Regex MPElement = new Regex(@"^\$MPElement\[Name\s*=\s*['""]([^'""]+)['""]\]\$$");

        /// <summary>
        /// v as a value of p: int, double, decimal, bool, UTC DateTime, Guid, ManagementPackEnumeration (from an element,
        /// a Guid, "$MPElement[Name='alias!X']$" resolved through mp, or a unique element name), the bytes of a binary (a
        /// stream is read from position 0), or a string.
        /// </summary>
        public static object Coerce(ManagementPackProperty p, object v, EnterpriseManagementGroup group, ManagementPack mp = null)
        {
            if (v == null) return null;
            var inv = CultureInfo.InvariantCulture;
            var s = v as string;
            try
            {
                switch (p.SystemType.Name)
                {
                    case nameof(ManagementPackEnumeration):
                        if (v is ManagementPackEnumeration) return v;
                        if (s != null && s.Trim().Length == 0) return null;
                        return new Resolver(mp, group).Element<ManagementPackEnumeration>(v is Guid g ? g.ToString() : MPElement.Match(s.Trim()).Success ? MPElement.Match(s.Trim()).Groups[1].Value : s.Trim());
                    case nameof(Stream):
                        if (v is Stream stream)
                        {
                            if (stream.CanSeek) stream.Position = 0;
                            var copy = new MemoryStream();
                            stream.CopyTo(copy);
                            return copy.ToArray();
                        }
                        return v is byte[] bytes ? bytes.ToArray() : Encoding.Unicode.GetBytes(Convert.ToString(v, inv));
                    case nameof(DateTime):
                        if (v is DateTime d) return d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc);
                        return s.Trim().Length == 0 ? null : (object)DateTime.Parse(s, inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    case nameof(Guid):
                        return v is Guid ? v : s.Trim().Length == 0 ? null : (object)Guid.Parse(s);
                    case nameof(Boolean):
                        return s != null ? (s.Trim().Length == 0 ? null : (object)bool.Parse(s.Trim())) : Convert.ToBoolean(v, inv);
                    case nameof(String):
                        return s ?? Convert.ToString(v, inv);
                    default:
                        return s != null && s.Trim().Length == 0 ? null : Convert.ChangeType(v, p.SystemType, inv);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ObjectNotFoundException || ex is NullReferenceException)
            {
                throw new InvalidSimpleObjectValueException(p.ParentElement?.Name, p.Name, ex.GetType().Name, "The value '" + v + "' does not fit the property " + p.Name + " (" + p.Type + "): " + ex.Message);
            }
        }

        public static object ToStored(object v) => v is ManagementPackEnumeration e ? e.Id : v;

        public static object FromStored(ManagementPackProperty p, object v, GroupModel model) =>
            p.Type == ManagementPackEntityPropertyTypes.@enum && v is Guid g ? model.Find(g) as ManagementPackEnumeration : v;

        public static bool Same(object a, object b) =>
            a is byte[] x && b is byte[] y ? x.SequenceEqual(y) : Equals(ToStored(a), ToStored(b));

        /// <summary>The properties of a relationship and its bases.</summary>
        public static IList<ManagementPackProperty> RelationshipProperties(ManagementPackRelationship rel)
        {
            var result = new List<ManagementPackProperty>();
            for (var r = rel; r != null; r = r.Base?.TryGetElement()) result.InsertRange(0, r.Own);
            return result;
        }

        /// <summary>
        /// The id of an instance of cls with these values: the class id for a class without keys, the key hash once every
        /// key has a value (auto-increment keys only when allowAutoIncrement), else null.
        /// </summary>
        public static Guid? InstanceId(ManagementPackClass cls, IDictionary<Guid, object> values, bool allowAutoIncrement)
        {
            var keys = cls.GetKeyProperties();
            if (keys.Count == 0) return cls.Id;
            if (keys.Any(k => !values.TryGetValue(k.Id, out var v) || v == null || k.AutoIncrement && !allowAutoIncrement)) return null;
            var keyClass = (ManagementPackClass)keys.Last().ParentElement;
            return IdRule.Instance(keyClass.Id, keys.Select(k => Tuple.Create(k.Id, k.CaseSensitive, KeyText(values[k.Id]))));
        }

        static string KeyText(object v) =>
            v is Guid g ? g.ToString("D") : v is ManagementPackEnumeration e ? e.Id.ToString("D") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }
}
