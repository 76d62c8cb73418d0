// Stands in for the SCSM management server's database: ONE process-wide store per set of data folders
// (SCSM_STANDIN_DATA, else ScsmData beside this assembly) holding the management pack XML, the registered
// extension types and the instance data, shared by every EnterpriseManagementGroup; and the per-group model
// that reads the packs into element objects in the group's language and re-reads a pack after it changed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement
{
    /// <summary>The stored XML of one management pack.</summary>
    internal sealed class PackSource
    {
        public XElement Xml;
        public string Folder;
        public DateTime TimeAdded, LastModified;
        public int Version;
        public readonly Dictionary<string, DateTime> Added = new Dictionary<string, DateTime>();
        public string Name => (string)Xml.Element("Manifest").Element("Identity").Element("ID");
        public Version PackVersion => new Version((string)Xml.Element("Manifest").Element("Identity").Element("Version") ?? "1.0.0.0");
        public Guid Id => IdRule.Pack(Name, (string)Xml.Element("Manifest").Element("Identity").Element("PublicKeyToken"));
    }

    internal sealed partial class ScsmStore
    {
        static readonly Dictionary<string, ScsmStore> stores = new Dictionary<string, ScsmStore>();

        public readonly object Sync = new object();
        public readonly string[] Folders;
        public readonly List<PackSource> Packs = new List<PackSource>();
        public readonly List<ExtensionRegistration> Registrations = new List<ExtensionRegistration>();
        /// <summary>Moves on with every change of the stored packs.</summary>
        public int Version;
        /// <summary>The domain of the connection's account (instance data "domain").</summary>
        public string Domain;

        /// <summary>The store of the data folders named now (one per folder set for the whole process).</summary>
        public static ScsmStore Open()
        {
            var env = Environment.GetEnvironmentVariable("SCSM_STANDIN_DATA");
            var folders = (string.IsNullOrEmpty(env)
                    ? new[] { Path.Combine(Path.GetDirectoryName(typeof(ScsmStore).Assembly.Location), "ScsmData") }
                    : env.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
                .Select(Path.GetFullPath).ToArray();
            var key = string.Join(Path.PathSeparator.ToString(), folders);
            lock (stores)
            {
                if (!stores.TryGetValue(key, out var store)) stores[key] = store = new ScsmStore(folders);
                return store;
            }
        }

        ScsmStore(string[] folders)
        {
            Folders = folders;
            foreach (var folder in folders.Where(Directory.Exists))
            {
                var files = Directory.GetFiles(folder, "*.xml").Concat(Directory.Exists(Path.Combine(folder, "ManagementPacks"))
                    ? Directory.GetFiles(Path.Combine(folder, "ManagementPacks"), "*.xml") : new string[0]);
                foreach (var file in files.OrderBy(f => f, StringComparer.Ordinal))
                {
                    var root = XDocument.Load(file).Root;
                    if (root.Name.LocalName == "ManagementPack") Add(root, Path.GetDirectoryName(file), File.GetLastWriteTimeUtc(file));
                }
                var instances = Path.Combine(folder, "Instances");
                if (Directory.Exists(instances))
                    foreach (var json in Directory.GetFiles(instances, "*.instances.json"))
                    {
                        var m = Regex.Match(File.ReadAllText(json), "\"domain\"\\s*:\\s*\"([^\"]*)\"");
                        if (m.Success && Domain == null) Domain = m.Groups[1].Value;
                    }
            }
            LoadInstances();
        }

        /// <summary>The instance side reads the instance data of Folders here.</summary>
        partial void LoadInstances();

        /// <summary>Adds (or replaces, when newer) a pack; returns false when the same or a newer version is stored.</summary>
        public bool Add(XElement xml, string folder, DateTime when)
        {
            lock (Sync)
            {
                var source = new PackSource { Xml = new XElement(xml), Folder = folder, TimeAdded = when, LastModified = when };
                IdRule.Give(xml);
                var old = Packs.FirstOrDefault(p => p.Name == source.Name);
                if (old != null && old.PackVersion >= source.PackVersion) return false;
                if (old != null) Packs.Remove(old);
                Packs.Add(source);
                Version++;
                return true;
            }
        }

        /// <summary>Writes the pending changes of an unsealed pack into its stored XML.</summary>
        public void Apply(ManagementPack mp, IList<ManagementPackElement> changes)
        {
            lock (Sync)
            {
                var source = Packs.First(p => p.Id == mp.Id);
                var now = DateTime.UtcNow;
                var refs = source.Xml.Element("Manifest").Element("References");
                if (refs == null) source.Xml.Element("Manifest").Add(refs = new XElement("References"));
                refs.RemoveNodes();
                foreach (var r in mp.References)
                    refs.Add(new XElement("Reference", new XAttribute("Alias", r.Key), new XElement("ID", r.Value.Name),
                        new XElement("Version", r.Value.Version?.ToString() ?? "1.0.0.0"), r.Value.KeyToken == null ? null : new XElement("PublicKeyToken", r.Value.KeyToken)));
                foreach (var e in changes)
                {
                    var sectionName = MpReader.Section(e) ?? throw new NotSupportedException("The SCSM stand-in cannot store a changed " + e.GetType().Name + ".");
                    var section = Section(source.Xml, sectionName[0]);
                    section.Elements().Where(x => (string)x.Attribute("ID") == e.Name).Remove();
                    RemoveDisplayStrings(source.Xml, e.Name);
                    if (e.Status == ManagementPackElementStatus.PendingDelete) continue;
                    section.Add(MpReader.Write(e));
                    if (e.DisplayName != null || e.Description != null)
                        DisplayStrings(source.Xml, mp.ActiveLanguageCode).Add(new XElement("DisplayString", new XAttribute("ElementID", e.Name),
                            new XElement("Name", e.DisplayName ?? e.Name), e.Description == null ? null : new XElement("Description", e.Description)));
                    if (e.Status == ManagementPackElementStatus.PendingAdd || e.Status == ManagementPackElementStatus.PendingCreate) source.Added[e.Name] = now;
                }
                Touch(source, now);
            }
        }

        /// <summary>Stores an extension element of a pack (replacing the one with the given ID).</summary>
        public void ApplyExtension(ManagementPack mp, string id, XElement element)
        {
            lock (Sync)
            {
                var source = Packs.First(p => p.Id == mp.Id);
                var section = Section(source.Xml, "Extensions");
                section.Elements().Where(x => (string)x.Attribute("ID") == id).Remove();
                section.Add(element);
                Touch(source, DateTime.UtcNow);
            }
        }

        void Touch(PackSource source, DateTime now)
        {
            source.LastModified = now > source.LastModified ? now : source.LastModified.AddTicks(1);
            source.Version++;
            Version++;
        }

        static readonly string[] Order = { "Manifest", "TypeDefinitions", "Categories", "Templates", "Presentation", "Extensions", "LanguagePacks", "Resources" };

        static XElement Section(XElement root, string name)
        {
            var section = root.Element(name);
            if (section != null) return section;
            section = new XElement(name);
            var after = root.Elements().LastOrDefault(x => Array.IndexOf(Order, x.Name.LocalName) >= 0 && Array.IndexOf(Order, x.Name.LocalName) < Array.IndexOf(Order, name));
            if (after != null) after.AddAfterSelf(section); else root.AddFirst(section);
            return section;
        }

        static XElement DisplayStrings(XElement root, string language)
        {
            var packs = Section(root, "LanguagePacks");
            var pack = packs.Elements("LanguagePack").FirstOrDefault(p => (string)p.Attribute("ID") == language);
            if (pack == null) packs.Add(pack = new XElement("LanguagePack", new XAttribute("ID", language), new XAttribute("IsDefault", !packs.HasElements)));
            var strings = pack.Element("DisplayStrings");
            if (strings == null) pack.Add(strings = new XElement("DisplayStrings"));
            return strings;
        }

        static void RemoveDisplayStrings(XElement root, string elementId) =>
            root.Elements("LanguagePacks").Elements("LanguagePack").Elements("DisplayStrings").Elements("DisplayString")
                .Where(d => (string)d.Attribute("ElementID") == elementId && d.Attribute("SubElementID") == null).Remove();
    }

    /// <summary>The packs of the store as element objects of one management group.</summary>
    internal sealed partial class GroupModel
    {
        readonly EnterpriseManagementGroup group;
        readonly Dictionary<PackSource, Tuple<int, ManagementPack>> packs = new Dictionary<PackSource, Tuple<int, ManagementPack>>();
        int seen = -1;
        Dictionary<Guid, ManagementPackElement> byId = new Dictionary<Guid, ManagementPackElement>();
        Dictionary<Guid, ManagementPack> packById = new Dictionary<Guid, ManagementPack>();
        List<ManagementPackElement> elements = new List<ManagementPackElement>();
        ILookup<Guid, ManagementPackClass> subclasses = Enumerable.Empty<ManagementPackClass>().ToLookup(c => c.Id);

        public GroupModel(EnterpriseManagementGroup group) { this.group = group; }

        /// <summary>Reads the packs that are new or changed in the store since the last look.</summary>
        public GroupModel Refresh()
        {
            var store = group.Store;
            if (seen == store.Version) return this;
            lock (store.Sync)
            {
                if (seen == store.Version) return this;
                var deferred = new List<Action>();
                foreach (var gone in packs.Keys.Except(store.Packs).ToList()) packs.Remove(gone);
                foreach (var source in store.Packs)
                    if (!packs.TryGetValue(source, out var known) || known.Item1 != source.Version)
                        packs[source] = Tuple.Create(source.Version, MpReader.Read(source, group, deferred));
                var all = packs.Values.Select(p => p.Item2).ToList();
                var ids = new Dictionary<Guid, ManagementPackElement>();
                foreach (var e in all.SelectMany(p => p.Elements)) ids[e.Id] = e;
                byId = ids;
                packById = all.ToDictionary(p => p.Id);
                elements = all.SelectMany(p => p.Elements).ToList();
                subclasses = elements.OfType<ManagementPackClass>().Where(c => c.Base != null).ToLookup(c => c.Base.Id);
                seen = store.Version;
                foreach (var action in deferred)
                    try { action(); }
                    catch (Exception ex) { Trace.TraceWarning("SCSM stand-in: " + ex.Message); }
            }
            return this;
        }

        /// <summary>Drops the group's copy of a pack so that it is read again from the store.</summary>
        public void Forget(ManagementPack mp)
        {
            lock (group.Store.Sync)
            {
                foreach (var k in packs.Where(p => p.Value.Item2.Id == mp.Id).Select(p => p.Key).ToList()) packs.Remove(k);
                seen = -1;
            }
        }

        public IEnumerable<ManagementPack> Packs => packById.Values;
        public IEnumerable<ManagementPackElement> Elements => elements;
        public ManagementPack Pack(Guid id) => packById.TryGetValue(id, out var mp) ? mp : null;
        public ManagementPackElement Find(Guid id) => byId.TryGetValue(id, out var e) ? e : null;

        /// <summary>The classes whose Base is the given class (extension classes included).</summary>
        public IEnumerable<ManagementPackClass> Subclasses(Guid id) => subclasses[id];

        public T Get<T>(Guid id) where T : ManagementPackElement => Find(id) as T ?? throw new ObjectNotFoundException(typeof(T), id);

        public IList<ManagementPackCategory> CategoriesOf(Guid target) => elements.OfType<ManagementPackCategory>().Where(c => c.Target.Id == target).ToList();

        public IList<ManagementPackImageReference> ImageReferencesOf(Guid element) => Packs.SelectMany(p => p.ImageReferences).Where(r => r.ElementID.Id == element).ToList();

        public IEnumerable<ManagementPackElement> FolderItems(Guid folder) =>
            Packs.SelectMany(p => p.FolderItems).Where(i => i.Item1 == folder).Select(i => Find(i.Item2)).Where(e => e != null);

        public IEnumerable<ManagementPackFolder> FoldersOf(Guid element) =>
            Packs.SelectMany(p => p.FolderItems).Where(i => i.Item2 == element).Select(i => Find(i.Item1)).OfType<ManagementPackFolder>();
    }
}
