// Stands in for the SCSM SDK's extension element framework (Microsoft.EnterpriseManagement.Configuration):
// extension identifiers ("kind|MP|version|element|keytoken|"), type registrations, [TypeMapping]/[FieldMapping],
// the reading of a pack's <Extensions> elements into the registered CLR types (fields filled by their mapping
// names: attributes or child elements, arrays of repeated child elements, "InnerValue" for an element's content),
// and the registry and extension services of the management group.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Common;

namespace Microsoft.EnterpriseManagement.Configuration
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TypeMappingAttribute : Attribute
    {
        public TypeMappingAttribute(string schemaManagementPackName, string schemaManagementPackVersion, string typeName)
        { SchemaManagementPackName = schemaManagementPackName; SchemaManagementPackVersion = schemaManagementPackVersion; TypeName = typeName; }
        public string SchemaManagementPackName { get; }
        public string SchemaManagementPackVersion { get; }
        public string TypeName { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class FieldMappingAttribute : Attribute
    {
        public FieldMappingAttribute(string fieldName) { FieldName = fieldName; }
        public string FieldName { get; }
    }

    /// <summary>"kind|MP|version|element|keytoken|": kind 3 names an extension type, kind 1 an element of a pack.</summary>
    [Serializable]
    public class ExtensionIdentifier
    {
        readonly string[] parts;
        ExtensionIdentifier(params string[] parts) { this.parts = parts; }

        internal string Kind => parts[0];
        internal string ManagementPackName => parts.Length > 1 ? parts[1] : "";
        internal string ManagementPackVersion => parts.Length > 2 ? parts[2] : "";
        internal string ElementName => parts.Length > 3 ? parts[3] : "";
        internal string KeyToken => parts.Length > 4 ? parts[4] : "";

        /// <summary>The element path (the element's name first).</summary>
        public IList<string> Path => ElementName.Split('/');

        public static ExtensionIdentifier CreateTypeIdentifier(string typeName) => new ExtensionIdentifier("3", "", "", typeName, "", "");

        public static ExtensionIdentifier CreateObjectIdentifier(ManagementPack managementPack, string name) =>
            new ExtensionIdentifier("1", managementPack.Name, managementPack.Version.ToString(), name, managementPack.KeyToken ?? "", "");

        public static ExtensionIdentifier CreateObjectIdentifier(ManagementPack managementPack, string name, ExtensionIdentifier typeIdentifier) =>
            CreateObjectIdentifier(managementPack, name);

        public static ExtensionIdentifier Parse(string identifier) =>
            TryParse(identifier, out var result) ? result : throw new FormatException("Not an extension identifier: " + identifier);

        public static bool TryParse(string identifier, out ExtensionIdentifier result)
        {
            var parts = identifier?.Split('|');
            result = parts != null && parts.Length >= 5 ? new ExtensionIdentifier(parts) : null;
            return result != null;
        }

        /// <summary>The element's id by the id rule (pack name, key token, element name).</summary>
        public static Guid GetGuidID(ExtensionIdentifier identifier) =>
            IdRule.Element(identifier.ManagementPackName, string.IsNullOrEmpty(identifier.KeyToken) ? null : identifier.KeyToken, identifier.ElementName);

        public override string ToString() => string.Join("|", parts);
        public override bool Equals(object obj) => obj is ExtensionIdentifier other && other.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public class ExtensionRegistration
    {
        public ExtensionRegistration(ExtensionIdentifier typeIdentifier, string path, Stream schema, Type type)
        {
            TypeIdentifier = typeIdentifier; Path = path; ExtensionType = type;
            if (schema != null) using (var reader = new StreamReader(schema)) Schema = reader.ReadToEnd();
        }

        public ExtensionIdentifier TypeIdentifier { get; }
        internal string Path { get; }
        internal string Schema { get; }
        public Type ExtensionType { get; }
        public string AssemblyQualifiedName => ExtensionType?.AssemblyQualifiedName;
        internal string ElementName => Path.Split('/').Last();
    }

    public class ExtensionChangelist<T> where T : Extension
    {
        public ExtensionChangelist() { }
        public IList<T> Updates { get; } = new List<T>();
    }

    /// <summary>Reads and writes extension elements by the [FieldMapping] names of their CLR types.</summary>
    internal static class ExtensionReader
    {
        /// <summary>Adds the pack's extension elements whose element name has a registered type.</summary>
        public static void Read(ManagementPack mp, EnterpriseManagementGroup group)
        {
            var section = mp.Xml.Element("Extensions");
            if (section == null || group == null) return;
            foreach (var x in section.Elements())
            {
                var registration = group.Store.Registrations.FirstOrDefault(r => r.ElementName == x.Name.LocalName);
                if (registration?.ExtensionType == null) continue;
                var id = ExtensionIdentifier.CreateObjectIdentifier(mp, (string)x.Attribute("ID"));
                var element = Create(registration.ExtensionType, mp, group, id, x);
                if (element is ManagementPackElement e)
                {
                    e.name = (string)x.Attribute("ID");
                    e.id = mp.ElementId(e.name);
                    e.displayName = mp.Text(e.name, null, "Name") ?? e.name;
                    e.description = mp.Text(e.name, null, "Description");
                    mp.Elements.Add(e);
                }
                mp.ExtensionElements.Add(element);
            }
        }

        static Extension Create(Type type, ManagementPack mp, EnterpriseManagementGroup group, ExtensionIdentifier id, XElement x)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IManagementPackStore), typeof(ExtensionIdentifier) }, null)
                ?? throw new MissingMethodException(type.FullName, ".ctor(IManagementPackStore, ExtensionIdentifier)");
            var ext = (Extension)ctor.Invoke(new object[] { group, id });
            ext.Host = mp;
            foreach (var (name, fieldType) in Fields(type))
            {
                var itemType = ItemType(fieldType);
                if (itemType != null)
                {
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                    foreach (var child in x.Elements(name)) list.Add(Value(itemType, mp, group, id, child));
                    ext.Fields[name] = list;
                }
                else if (name == "InnerValue") ext.Fields[name] = Inner(x);
                else if (typeof(Extension).IsAssignableFrom(fieldType))
                {
                    var child = x.Element(name);
                    if (child != null) ext.Fields[name] = Create(fieldType, mp, group, id, child);
                }
                else
                {
                    var text = (string)x.Attribute(name) ?? (x.Element(name) == null ? null : Inner(x.Element(name)));
                    if (text != null) ext.Fields[name] = Convert(fieldType, text);
                }
            }
            return ext;
        }

        static object Value(Type type, ManagementPack mp, EnterpriseManagementGroup group, ExtensionIdentifier id, XElement x) =>
            typeof(Extension).IsAssignableFrom(type) ? Create(type, mp, group, id, x) : Convert(type, Inner(x));

        static string Inner(XElement x) => x.HasElements ? string.Concat(x.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting))) : x.Value;

        static object Convert(Type type, string text) =>
            type == typeof(string) ? text : type == typeof(bool) ? bool.Parse(text.Trim())
            : type == typeof(Guid) ? Guid.Parse(text) : System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        static Type ItemType(Type t) =>
            t != typeof(string) && t.IsGenericType && t.GetGenericArguments().Length == 1 && typeof(IEnumerable).IsAssignableFrom(t) ? t.GetGenericArguments()[0] : null;

        /// <summary>The mapped fields of a type (its own and inherited properties with [FieldMapping]).</summary>
        static IEnumerable<(string, Type)> Fields(Type type) =>
            type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(p => (p.GetCustomAttribute<FieldMappingAttribute>()?.FieldName, p.PropertyType)).Where(f => f.Item1 != null);

        /// <summary>The XML of an extension element (simple fields as child elements).</summary>
        public static XElement Write(Extension ext, string elementName)
        {
            var x = new XElement(elementName);
            if (ext is ManagementPackElement e) x.Add(new XAttribute("ID", e.Name));
            foreach (var f in ext.Fields)
            {
                if (f.Value == null) continue;
                if (f.Key == "InnerValue") { x.Add(XElement.Parse("<r>" + f.Value + "</r>").Nodes()); continue; }
                if (f.Value is Extension child) { x.Add(Write(child, f.Key)); continue; }
                if (f.Value is IEnumerable items && !(f.Value is string))
                {
                    foreach (var item in items) x.Add(item is Extension c ? Write(c, f.Key) : new XElement(f.Key, item));
                    continue;
                }
                x.Add(new XElement(f.Key, f.Value is bool b ? (b ? "true" : "false") : System.Convert.ToString(f.Value, CultureInfo.InvariantCulture)));
            }
            return x;
        }
    }
}

namespace Microsoft.EnterpriseManagement
{
    using Microsoft.EnterpriseManagement.Configuration;

    public interface IExtensionRegistryManagement
    {
        IList<ExtensionRegistration> GetExtensions();
        void RegisterExtension(ExtensionRegistration registration);
        void UnregisterExtension(ExtensionRegistration registration);
    }

    public interface IExtensionManagement
    {
        void Commit<T>(ExtensionChangelist<T> changelist) where T : Extension;
        T Retrieve<T>(ExtensionIdentifier identifier) where T : Extension;
    }

    internal sealed class RegistryManagement : GroupService, IExtensionRegistryManagement
    {
        public RegistryManagement(EnterpriseManagementGroup group) : base(group) { }

        public IList<ExtensionRegistration> GetExtensions() { lock (Group.Store.Sync) return Group.Store.Registrations.ToList(); }

        // Reached by reflection (ExtensionRegistrator.GetExtensionsForced): the registrations read anew.
        IList<ExtensionRegistration> GetExtensions(bool forceRefresh) => GetExtensions();

        /// <summary>Registers (or replaces) the type; the packs are read again so their elements of that type appear.</summary>
        public void RegisterExtension(ExtensionRegistration registration)
        {
            lock (Group.Store.Sync)
            {
                Group.Store.Registrations.RemoveAll(r => r.TypeIdentifier.Equals(registration.TypeIdentifier));
                Group.Store.Registrations.Add(registration);
                foreach (var p in Group.Store.Packs) p.Version++;
                Group.Store.Version++;
            }
        }

        public void UnregisterExtension(ExtensionRegistration registration)
        {
            lock (Group.Store.Sync)
            {
                if (Group.Store.Registrations.RemoveAll(r => r.TypeIdentifier.Equals(registration.TypeIdentifier)) == 0)
                    throw new ObjectNotFoundException(typeof(ExtensionRegistration), "The extension type " + registration.TypeIdentifier + " is not registered.");
                foreach (var p in Group.Store.Packs) p.Version++;
                Group.Store.Version++;
            }
        }
    }

    internal sealed class ExtensionManagement : GroupService, IExtensionManagement
    {
        public ExtensionManagement(EnterpriseManagementGroup group) : base(group) { }

        public T Retrieve<T>(ExtensionIdentifier identifier) where T : Extension =>
            Group.Model.Find(ExtensionIdentifier.GetGuidID(identifier)) as T
            ?? throw new ObjectNotFoundException(typeof(T), "No extension element " + identifier + ".");

        /// <summary>Writes the updated extension elements into their (unsealed) packs.</summary>
        public void Commit<T>(ExtensionChangelist<T> changelist) where T : Extension
        {
            foreach (var ext in changelist.Updates)
            {
                var mp = ext.Host;
                if (mp.Sealed) throw new ManagementPackException("The management pack '" + mp.Name + "' is sealed and cannot be changed.");
                var registration = Group.Store.Registrations.FirstOrDefault(r => r.ExtensionType == ext.GetType())
                    ?? throw new InvalidOperationException("The extension type " + ext.GetType().FullName + " is not registered.");
                var x = ExtensionReader.Write(ext, registration.ElementName);
                Group.Store.ApplyExtension(mp, (string)x.Attribute("ID"), x);
                mp.Pending.Remove(ext as ManagementPackElement);
            }
        }
    }
}
