// Stands in for the SCSM SDK's management group (Microsoft.EnterpriseManagement): the connection settings, the
// EnterpriseManagementGroup over the shared in-memory store (see Store.cs), the connection's account and groups,
// and the configuration-side services (EntityTypes, ManagementPacks, Presentation, Templates, TaskConfiguration,
// Resources, Registry, Extensions).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Security.Principal;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Packaging;

namespace Microsoft.EnterpriseManagement
{
    public class EnterpriseManagementConnectionSettings
    {
        public EnterpriseManagementConnectionSettings(string serverName) { ServerName = serverName; }
        public string ServerName { get; }
        public string ThreeLetterWindowsLanguageName { get; set; }
        public CacheMode CacheMode { get; set; } = CacheMode.Configuration;
        public CacheConfiguration CacheConfiguration { get; set; }
        public int InactivityTimeout { get; set; }
        public int SendReceiveTimeout { get; set; }
        public string UserName { get; set; }
        public string Domain { get; set; }
        public SecureString Password { get; set; }
    }

    /// <summary>The element and pack store an extension or path is resolved in.</summary>
    public interface IManagementPackStore { }

    public partial class EnterpriseManagementGroup : IManagementPackStore, IDisposable
    {
        readonly GroupModel model;
        readonly string userName;

        /// <summary>Opens the management group over the data folders; the account is the thread's Windows identity now.</summary>
        public EnterpriseManagementGroup(EnterpriseManagementConnectionSettings connectionSettings)
        {
            // The management server is this machine: a server name that is none of its addresses has no SDK service to answer.
            if (!IsThisMachine(connectionSettings.ServerName))
                throw new EnterpriseManagementException("The SDK service on '" + connectionSettings.ServerName + "' cannot be reached.");
            ConnectionSettings = connectionSettings;
            Store = ScsmStore.Open();
            LanguageCode = string.IsNullOrEmpty(connectionSettings.ThreeLetterWindowsLanguageName)
                ? CultureInfo.CurrentUICulture.ThreeLetterWindowsLanguageName : connectionSettings.ThreeLetterWindowsLanguageName;
            // The account comes only from UserName and Domain, or else from the thread's Windows
            // identity. Password is not read here, unlike the SDK, which authenticates these
            // credentials with the SDK service.
            var name = string.IsNullOrEmpty(connectionSettings.UserName) ? WindowsIdentity.GetCurrent().Name
                : string.IsNullOrEmpty(connectionSettings.Domain) ? connectionSettings.UserName : connectionSettings.Domain + "\\" + connectionSettings.UserName;
            AccountName = name.Contains("\\") ? name.Substring(name.LastIndexOf('\\') + 1) : name;
            userName = name.Contains("\\") || string.IsNullOrEmpty(Store.Domain) ? name : Store.Domain + "\\" + name;
            OriginalCountryCode = Guid.NewGuid().ToString("N");
            model = new GroupModel(this);
            ManagementGroupInternal = new ManagementGroupInternalLayer(this);
            IsConnected = true;
            EntityTypes = new EntityTypeManagement(this);
            ManagementPacks = new ManagementPackManagement(this);
            Presentation = new PresentationManagement(this);
            Templates = new TemplateManagement(this);
            TaskConfiguration = new TaskConfigurationManagement(this);
            Resources = new ResourceManagement(this);
            Registry = new RegistryManagement(this);
            Extensions = new ExtensionManagement(this);
            InitializeInstanceSide();
        }

        static bool IsThisMachine(string serverName)
        {
            try
            {
                var local = NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses).Select(a => a.Address).ToList();
                return Dns.GetHostAddresses(serverName).Any(a => IPAddress.IsLoopback(a) || local.Contains(a));
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>The instance side sets up EntityObjects and Security here.</summary>
        partial void InitializeInstanceSide();

        internal ScsmStore Store { get; }
        internal GroupModel Model => model.Refresh();
        internal string LanguageCode { get; }
        /// <summary>The account name without its domain.</summary>
        internal string AccountName { get; }

        public EnterpriseManagementConnectionSettings ConnectionSettings { get; }
        public bool IsConnected { get; private set; }
        /// <summary>A value of this connection (the portal drops cached elements of another connection).</summary>
        public string OriginalCountryCode { get; }

        public IEntityTypeManagement EntityTypes { get; }
        public IManagementPackManagement ManagementPacks { get; }
        public IPresentationManagement Presentation { get; }
        public ITemplateManagement Templates { get; }
        public ITaskConfigurationManagement TaskConfiguration { get; }
        public IResourceManagement Resources { get; }
        public IExtensionRegistryManagement Registry { get; }
        public IExtensionManagement Extensions { get; }
        public IEntityObjectsManagement EntityObjects { get; internal set; }
        public ISecurityManagement Security { get; internal set; }

        /// <summary>
        /// Reconnect and Dispose only switch IsConnected, unlike the SDK, which opens and closes a
        /// real connection to the server. A disposed group keeps serving the same in-memory store.
        /// </summary>
        public void Reconnect() => IsConnected = true;
        public void Dispose() => IsConnected = false;

        /// <summary>DOMAIN\account of the connection (the data's domain when the account name has none).</summary>
        public string GetUserName() => userName;

        /// <summary>The groups of the connection's account: its primary group and the groups that list it (/etc/group).</summary>
        public IList<string> GetConnectedUserAdGroups() => UnixGroups(AccountName);

        /// <summary>The groups of a local account: its primary group and the groups that list it (/etc/group).</summary>
        internal static IList<string> UnixGroups(string account)
        {
            var groups = new List<string>();
            try
            {
                var passwd = File.ReadAllLines("/etc/passwd").Select(l => l.Split(':')).FirstOrDefault(f => f.Length > 3 && f[0] == account);
                foreach (var g in File.ReadAllLines("/etc/group").Select(l => l.Split(':')).Where(f => f.Length > 3))
                    if ((passwd != null && g[2] == passwd[3]) || g[3].Split(',').Contains(account)) groups.Add(g[0]);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return groups;
        }

        // Reached by reflection (EnterpriseManagementGroupDisconnect): ManagementGroupInternal.SdkDataAbstractionLayer.Disconnect().
        internal ManagementGroupInternalLayer ManagementGroupInternal { get; }

        internal sealed class ManagementGroupInternalLayer
        {
            internal ManagementGroupInternalLayer(EnterpriseManagementGroup group) { SdkDataAbstractionLayer = new DataLayer(group); }
            public DataLayer SdkDataAbstractionLayer { get; }
        }

        internal sealed class DataLayer
        {
            readonly EnterpriseManagementGroup group;
            internal DataLayer(EnterpriseManagementGroup group) { this.group = group; }
            internal void Disconnect() => group.IsConnected = false;
        }
    }

    public interface IEntityTypeManagement
    {
        ManagementPackClass GetClass(Guid id);
        IList<ManagementPackClass> GetClasses();
        IList<ManagementPackClass> GetClasses(ManagementPackClassCriteria criteria);
        ManagementPackRelationship GetRelationshipClass(Guid id);
        IList<ManagementPackRelationship> GetRelationshipClasses();
        IList<ManagementPackRelationship> GetRelationshipClasses(ManagementPackRelationshipCriteria criteria);
        ManagementPackEnumeration GetEnumeration(Guid id);
        IList<ManagementPackEnumeration> GetEnumerations();
        IList<ManagementPackEnumeration> GetEnumerations(ManagementPackEnumerationCriteria criteria);
        IList<ManagementPackEnumeration> GetChildEnumerations(Guid id, TraversalDepth traversalDepth);
        ManagementPackTypeProjection GetTypeProjection(Guid id);
        IList<ManagementPackTypeProjection> GetTypeProjections();
        IList<ManagementPackTypeProjection> GetTypeProjections(ManagementPackTypeProjectionCriteria criteria);
    }

    public interface IManagementPackManagement
    {
        ManagementPack GetManagementPack(Guid id);
        IList<ManagementPack> GetManagementPacks();
        IList<ManagementPack> GetManagementPacks(ManagementPackCriteria criteria);
        void ImportManagementPack(ManagementPack managementPack);
        void ImportBundle(ManagementPackBundle bundle);
    }

    public interface IPresentationManagement
    {
        ManagementPackView GetView(Guid id);
        IList<ManagementPackView> GetViews();
        IList<ManagementPackView> GetViews(ManagementPackViewCriteria criteria);
        ManagementPackFolder GetFolder(Guid id);
        IList<ManagementPackFolder> GetFolders();
        IList<ManagementPackFolder> GetFolders(ManagementPackFolderCriteria criteria);
        HierarchyNode<ManagementPackFolder> GetFolderHierarchy(Guid id);
        IList<ManagementPackForm> GetForms(ManagementPackFormCriteria criteria);
        ManagementPackStringResource GetStringResource(Guid id);
    }

    public interface ITemplateManagement
    {
        ManagementPackObjectTemplate GetObjectTemplate(Guid id);
        IList<ManagementPackObjectTemplate> GetObjectTemplates();
        IList<ManagementPackObjectTemplate> GetObjectTemplates(ManagementPackObjectTemplateCriteria criteria);
    }

    public interface ITaskConfigurationManagement
    {
        IList<ManagementPackConsoleTask> GetConsoleTasks(ManagementPackConsoleTaskCriteria criteria);
    }

    public interface IResourceManagement
    {
        Stream GetResourceData(Guid resourceId);
    }

    /// <summary>Lookups of the group's elements (shared by the configuration-side services).</summary>
    internal abstract class GroupService
    {
        protected readonly EnterpriseManagementGroup Group;
        protected GroupService(EnterpriseManagementGroup group) { Group = group; }
        protected T Get<T>(Guid id) where T : ManagementPackElement => Group.Model.Get<T>(id);
        protected IList<T> All<T>() where T : ManagementPackElement => Group.Model.Elements.OfType<T>().ToList();
        protected IList<T> Where<T>(ManagementPackElementCriteria criteria) where T : ManagementPackElement => Group.Model.Elements.OfType<T>().Where(criteria.Matches).ToList();
    }

    internal sealed class EntityTypeManagement : GroupService, IEntityTypeManagement
    {
        public EntityTypeManagement(EnterpriseManagementGroup group) : base(group) { }
        public ManagementPackClass GetClass(Guid id) => Get<ManagementPackClass>(id);
        public IList<ManagementPackClass> GetClasses() => All<ManagementPackClass>();
        public IList<ManagementPackClass> GetClasses(ManagementPackClassCriteria criteria) => Where<ManagementPackClass>(criteria);
        public ManagementPackRelationship GetRelationshipClass(Guid id) => Get<ManagementPackRelationship>(id);
        public IList<ManagementPackRelationship> GetRelationshipClasses() => All<ManagementPackRelationship>();
        public IList<ManagementPackRelationship> GetRelationshipClasses(ManagementPackRelationshipCriteria criteria) => Where<ManagementPackRelationship>(criteria);
        public ManagementPackEnumeration GetEnumeration(Guid id) => Get<ManagementPackEnumeration>(id);
        public IList<ManagementPackEnumeration> GetEnumerations() => All<ManagementPackEnumeration>();
        public IList<ManagementPackEnumeration> GetEnumerations(ManagementPackEnumerationCriteria criteria) => Where<ManagementPackEnumeration>(criteria);
        public ManagementPackTypeProjection GetTypeProjection(Guid id) => Get<ManagementPackTypeProjection>(id);
        public IList<ManagementPackTypeProjection> GetTypeProjections() => All<ManagementPackTypeProjection>();
        public IList<ManagementPackTypeProjection> GetTypeProjections(ManagementPackTypeProjectionCriteria criteria) => Where<ManagementPackTypeProjection>(criteria);

        /// <summary>The enumerations below id (one level, or the whole subtree).</summary>
        public IList<ManagementPackEnumeration> GetChildEnumerations(Guid id, TraversalDepth traversalDepth)
        {
            Get<ManagementPackEnumeration>(id);
            var all = All<ManagementPackEnumeration>();
            var result = new List<ManagementPackEnumeration>();
            var level = new List<Guid> { id };
            while (level.Count > 0)
            {
                var children = all.Where(e => e.Parent != null && level.Contains(e.Parent.Id)).ToList();
                result.AddRange(children);
                if (traversalDepth == TraversalDepth.OneLevel) break;
                level = children.Select(c => c.Id).ToList();
            }
            return result;
        }
    }

    internal sealed class ManagementPackManagement : GroupService, IManagementPackManagement
    {
        public ManagementPackManagement(EnterpriseManagementGroup group) : base(group) { }
        public ManagementPack GetManagementPack(Guid id) => Group.Model.Pack(id) ?? throw new ObjectNotFoundException(typeof(ManagementPack), id);
        public IList<ManagementPack> GetManagementPacks() => Group.Model.Packs.ToList();
        public IList<ManagementPack> GetManagementPacks(ManagementPackCriteria criteria) => Group.Model.Packs.Where(criteria.Matches).ToList();

        /// <summary>Stores the pack's XML; a pack of the same or a lower version than the stored one is refused.</summary>
        public void ImportManagementPack(ManagementPack managementPack)
        {
            if (!Group.Store.Add(managementPack.Xml, managementPack.Folder, DateTime.UtcNow))
                throw new ManagementPackException("The management pack " + managementPack.Name + " " + managementPack.Version + " is already imported at the same or a newer version.");
        }

        public void ImportBundle(ManagementPackBundle bundle)
        {
            foreach (var mp in bundle.ManagementPacks) ImportManagementPack(mp);
        }
    }

    internal sealed class PresentationManagement : GroupService, IPresentationManagement
    {
        public PresentationManagement(EnterpriseManagementGroup group) : base(group) { }
        public ManagementPackView GetView(Guid id) => Get<ManagementPackView>(id);
        public IList<ManagementPackView> GetViews() => All<ManagementPackView>();
        public IList<ManagementPackView> GetViews(ManagementPackViewCriteria criteria) => Where<ManagementPackView>(criteria);
        public ManagementPackFolder GetFolder(Guid id) => Get<ManagementPackFolder>(id);
        public IList<ManagementPackFolder> GetFolders() => All<ManagementPackFolder>();
        public IList<ManagementPackFolder> GetFolders(ManagementPackFolderCriteria criteria) => Where<ManagementPackFolder>(criteria);
        public IList<ManagementPackForm> GetForms(ManagementPackFormCriteria criteria) => Where<ManagementPackForm>(criteria);
        public ManagementPackStringResource GetStringResource(Guid id) => Get<ManagementPackStringResource>(id);

        public HierarchyNode<ManagementPackFolder> GetFolderHierarchy(Guid id)
        {
            HierarchyNode<ManagementPackFolder> Node(ManagementPackFolder f) => new HierarchyNode<ManagementPackFolder>(f, f.GetSubFolders().Select(Node).ToList());
            return Node(GetFolder(id));
        }
    }

    internal sealed class TemplateManagement : GroupService, ITemplateManagement
    {
        public TemplateManagement(EnterpriseManagementGroup group) : base(group) { }
        public ManagementPackObjectTemplate GetObjectTemplate(Guid id) => Get<ManagementPackObjectTemplate>(id);
        public IList<ManagementPackObjectTemplate> GetObjectTemplates() => All<ManagementPackObjectTemplate>();
        public IList<ManagementPackObjectTemplate> GetObjectTemplates(ManagementPackObjectTemplateCriteria criteria) => Where<ManagementPackObjectTemplate>(criteria);
    }

    internal sealed class TaskConfigurationManagement : GroupService, ITaskConfigurationManagement
    {
        public TaskConfigurationManagement(EnterpriseManagementGroup group) : base(group) { }
        public IList<ManagementPackConsoleTask> GetConsoleTasks(ManagementPackConsoleTaskCriteria criteria) => All<ManagementPackConsoleTask>().Where(criteria.Matches).ToList();
    }

    internal sealed class ResourceManagement : GroupService, IResourceManagement
    {
        public ResourceManagement(EnterpriseManagementGroup group) : base(group) { }

        /// <summary>A new stream over the image file beside the pack that names it.</summary>
        public Stream GetResourceData(Guid resourceId)
        {
            var image = Get<ManagementPackImage>(resourceId);
            return new MemoryStream(File.ReadAllBytes(Path.Combine(image.GetManagementPack().Folder ?? "", image.FileName)));
        }
    }
}
