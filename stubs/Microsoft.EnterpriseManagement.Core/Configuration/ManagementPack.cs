// Stands in for the SCSM SDK's ManagementPack (Microsoft.EnterpriseManagement.Configuration): a pack read from
// management pack XML (public SCSM schema; a PublicKeyToken in Manifest/Identity marks a sealed pack), its
// references, language packs, element-reference tokens, and pending changes that AcceptChanges writes to the
// shared store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Common;

namespace Microsoft.EnterpriseManagement.Configuration
{
    public class ManagementPack : ManagementPackItem
    {
        internal XElement Xml;
        internal string Folder;
        internal EnterpriseManagementGroup Group;
        internal readonly List<ManagementPackElement> Elements = new List<ManagementPackElement>();
        internal readonly List<ManagementPackElement> Pending = new List<ManagementPackElement>();
        internal readonly List<Extension> ExtensionElements = new List<Extension>();
        internal readonly List<ManagementPackLanguagePack> LanguagePacks = new List<ManagementPackLanguagePack>();
        internal readonly List<Tuple<Guid, Guid>> FolderItems = new List<Tuple<Guid, Guid>>();
        internal readonly List<ManagementPackImageReference> ImageReferences = new List<ManagementPackImageReference>();
        Dictionary<string, XElement> displayStrings;
        internal DateTime lastModified, timeAdded;

        /// <summary>Reads a management pack XML file (not yet imported into any management group).</summary>
        public ManagementPack(string fileName) : this(XDocument.Load(fileName).Root, System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(fileName)), null) { }

        internal ManagementPack(XElement xml, string folder, EnterpriseManagementGroup group)
        {
            Xml = xml; Folder = folder; Group = group; Host = this;
            var identity = xml.Element("Manifest").Element("Identity");
            Name = (string)identity.Element("ID");
            Version = new Version((string)identity.Element("Version") ?? "1.0.0.0");
            KeyToken = (string)identity.Element("PublicKeyToken");
            if (KeyToken == "") KeyToken = null;
            IdRule.Give(xml);
            Id = IdRule.Pack(Name, KeyToken);
            References = new ManagementPackReferenceCollection(this);
            foreach (var r in xml.Element("Manifest").Element("References")?.Elements("Reference") ?? Enumerable.Empty<XElement>())
                References[(string)r.Attribute("Alias")] = new ManagementPackReference(this, (string)r.Element("ID"), (string)r.Element("Version"), (string)r.Element("PublicKeyToken"));
            DefaultLanguageCode = (string)xml.Element("LanguagePacks")?.Elements("LanguagePack").FirstOrDefault(l => (bool?)l.Attribute("IsDefault") == true)?.Attribute("ID") ?? "ENU";
            ActiveLanguageCode = group?.LanguageCode ?? DefaultLanguageCode;
            Extensions = new ManagementPackExtensionCollection(this);
        }

        public override Guid Id { get; }
        public string Name { get; }
        public Version Version { get; }
        public string KeyToken { get; }
        public bool Sealed => KeyToken != null;
        public string DisplayName => Text(Name, null, "Name") ?? Name;
        public string Description => Text(Name, null, "Description");
        public string DefaultLanguageCode { get; }
        public string ActiveLanguageCode { get; }
        public ManagementPackReferenceCollection References { get; }
        public ManagementPackExtensionCollection Extensions { get; }
        public DateTime LastModified => lastModified;
        public DateTime TimeAdded => timeAdded;
        public EnterpriseManagementGroup ManagementGroup => Group;
        public override ManagementPack GetManagementPack() => this;

        public IList<ManagementPackLanguagePack> GetLanguagePacks() => LanguagePacks.ToList();

        public ManagementPackStringResource GetStringResource(string name) =>
            Elements.OfType<ManagementPackStringResource>().FirstOrDefault(s => s.Name == name)
            ?? throw new ObjectNotFoundException(typeof(ManagementPackStringResource), name);

        static readonly Regex MPElementToken = new Regex(@"\$MPElement\[Name\s*=\s*['""]([^'""]+)['""]\]\$", RegexOptions.IgnoreCase);

        public ManagementPackElementReference<T> ProcessElementReference<T>(string reference) where T : ManagementPackElement
        {
            var m = MPElementToken.Match(reference ?? "");
            return Reference<T>(m.Success ? m.Groups[1].Value : reference);
        }

        public IList<KeyValuePair<string, ManagementPackElementReference<T>>> ProcessElementReferencesIncludeTokens<T>(string reference) where T : ManagementPackElement =>
            MPElementToken.Matches(reference ?? "").Cast<Match>()
                .Select(m => new KeyValuePair<string, ManagementPackElementReference<T>>(m.Value, Reference<T>(m.Groups[1].Value))).ToList();

        /// <summary>Writes the pending new, changed and deleted elements to the store; the pack's LastModified moves on.</summary>
        public void AcceptChanges()
        {
            if (Sealed && Pending.Count > 0)
                throw new ManagementPackException("The management pack '" + Name + "' is sealed and cannot be changed.");
            if (Group == null) throw new InvalidOperationException("The management pack is not part of a management group.");
            Group.Store.Apply(this, Pending.ToList());
            foreach (var e in Pending) if (e.Status != ManagementPackElementStatus.PendingDelete) { e.Status = ManagementPackElementStatus.Unchanged; }
            Pending.Clear();
        }

        /// <summary>Drops the pending changes; the group reads the pack anew from the store.</summary>
        public void RejectChanges()
        {
            Pending.Clear();
            Group?.Model.Forget(this);
        }

        // ---- reference resolution within this pack ----

        /// <summary>The id of an element of this pack (an Id attribute of the element gives it, see IdRule).</summary>
        internal Guid ElementId(string element, string sub = null) => IdRule.Element(Name, KeyToken, element, sub);

        /// <summary>Resolves "alias!Name", "Name" (this pack) or a Guid to (id, name).</summary>
        internal bool TryResolve(string text, out Guid id, out string name)
        {
            name = null; id = Guid.Empty;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            if (Guid.TryParse(text, out id)) return true;
            int bang = text.IndexOf('!');
            if (bang < 0) { name = text; id = ElementId(text); return true; }
            if (!References.TryGetValue(text.Substring(0, bang), out var r)) return false;
            name = text.Substring(bang + 1);
            id = IdRule.Element(r.Name, r.KeyToken, name);
            return true;
        }

        internal ManagementPackElementReference<T> Reference<T>(string text) where T : ManagementPackElement =>
            TryResolve(text, out var id, out var name) ? new ManagementPackElementReference<T>(Group, id, name)
            : throw new ObjectNotFoundException(typeof(T), "Cannot resolve the element reference '" + text + "' in management pack " + Name + ".");

        internal ManagementPackElementReference<T> OptionalReference<T>(string text) where T : ManagementPackElement =>
            string.IsNullOrEmpty(text) ? null : Reference<T>(text);

        /// <summary>Text of an element from the language pack of the connection, else the pack's default one.</summary>
        internal string Text(string elementId, string subElementId, string what)
        {
            var ds = DisplayString(ActiveLanguageCode, elementId, subElementId) ?? DisplayString(DefaultLanguageCode, elementId, subElementId);
            return ds == null ? null : (string)ds.Element(what);
        }

        /// <summary>Display string of an element in one language, or null.</summary>
        internal XElement DisplayString(string language, string elementId, string subElementId = null)
        {
            if (displayStrings == null)
            {
                var map = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
                foreach (var lp in Xml.Element("LanguagePacks")?.Elements("LanguagePack") ?? Enumerable.Empty<XElement>())
                    foreach (var d in lp.Element("DisplayStrings")?.Elements("DisplayString") ?? Enumerable.Empty<XElement>())
                        map[(string)lp.Attribute("ID") + "|" + (string)d.Attribute("ElementID") + "|" + (string)d.Attribute("SubElementID")] = d;
                displayStrings = map;
            }
            return displayStrings.TryGetValue(language + "|" + elementId + "|" + subElementId, out var x) ? x : null;
        }

        public override bool Equals(object obj) => obj is ManagementPack other && other.Id == Id;
        public override int GetHashCode() => Id.GetHashCode();
        public override string ToString() => Name;
    }

    public class ManagementPackReference
    {
        readonly ManagementPack owner;
        internal ManagementPackReference(ManagementPack owner, string name, string version, string keyToken)
        {
            this.owner = owner; Name = name; KeyToken = string.IsNullOrEmpty(keyToken) ? null : keyToken;
            Version = version == null ? null : new Version(version);
            Id = IdRule.Pack(name, KeyToken);
        }

        public Guid Id { get; }
        public string Name { get; }
        public Version Version { get; }
        public string KeyToken { get; }
        public ManagementPack GetManagementPack() =>
            owner.Group?.Model.Pack(Id) ?? throw new ObjectNotFoundException(typeof(ManagementPack), Id);
    }

    public class ManagementPackReferenceCollection : Dictionary<string, ManagementPackReference>
    {
        readonly ManagementPack owner;
        internal ManagementPackReferenceCollection(ManagementPack owner) { this.owner = owner; }

        public void Add(string alias, ManagementPack managementPack) =>
            Add(alias, new ManagementPackReference(owner, managementPack.Name, managementPack.Version.ToString(), managementPack.KeyToken));

        public string GetAlias(ManagementPack managementPack) =>
            this.FirstOrDefault(r => r.Value.Id == managementPack.Id).Key
            ?? throw new ObjectNotFoundException(typeof(ManagementPackReference), "The management pack " + managementPack.Name + " is not referenced by " + owner.Name + ".");
    }

    public class ManagementPackDisplayString
    {
        internal ManagementPackDisplayString(string name, string description) { Name = name; Description = description; }
        public string Name { get; }
        public string Description { get; }
    }
}
