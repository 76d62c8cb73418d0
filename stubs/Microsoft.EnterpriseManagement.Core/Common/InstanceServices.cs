// Stands in for the SCSM SDK's instance-side services: EntityObjects (queries, related objects, relationship objects,
// history), Security (the user roles, profiles and operations of the instance data; group membership from the
// account's Unix groups), IncrementalDiscoveryData (ConnectorFramework: deletes) and the notification helpers
// (Notifications.Workflows: seed class, related objects, token values).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Security;

namespace Microsoft.EnterpriseManagement
{
    /// <summary>
    /// Serves instance queries, relationship traversal, object history, user-role checks, discovery
    /// deletes and notification token filling from an in-process InstanceView and ScsmStore,
    /// locking Store.Sync around its direct store reads. EnterpriseManagementGroup creates the
    /// EntityObjects and Security services in InitializeInstanceSide and caches the connected
    /// user's System.Domain.User id in Me on first use. A role applies to an account when one of
    /// its members equals the account name, or when a member's name after any domain prefix matches
    /// one of the account's groups. RecipientGroupMessage collects its tokens and their
    /// relationship paths when constructed. PopulateTokenValues then fills those tokens from the
    /// seed object or from the related objects that NotificationUtility.GetRelatedObjects returns
    /// for the collected paths.
    /// </summary>
    public interface ISecurityManagement
    {
        IList<Guid> GetUserRolesForOperationAndUser(Guid operationId, string userName);
        IList<UserRole> GetUserRoles();
        UserRole GetUserRole(Guid id);
        bool IsUserInProfile(Guid profileId);
        bool IsUserActivityImplementer();
        bool IsUserAdministrator();
        bool IsUserAdvancedOperator();
        bool IsUserAuthor();
        bool IsUserChangeInitiator();
        bool IsUserChangeManager();
        bool IsUserEndUser();
        bool IsUserIncidentResolver();
        bool IsUserOperator();
        bool IsUserProblemAnalyst();
        bool IsUserReadonlyOperator();
        bool IsUserReleaseManager();
        bool IsUserReportOperator();
        bool IsUserServiceRequestAnalyst();
    }

    public partial class EnterpriseManagementGroup
    {
        Guid? me;

        partial void InitializeInstanceSide()
        {
            EntityObjects = new EntityObjectsManagement(this);
            Security = new SecurityManagement(this);
        }

        /// <summary>The id of the System.Domain.User of the connection's account (the [me] token; the key hash, stored or not).</summary>
        internal Guid Me
        {
            get
            {
                if (me != null) return me.Value;
                var user = Model.Elements.OfType<ManagementPackClass>().FirstOrDefault(c => c.Name == "System.Domain.User");
                var name = GetUserName();
                var keys = new Dictionary<Guid, object>();
                if (user != null && user.TryGetProperty("Domain", out var domain) && user.TryGetProperty("UserName", out var account))
                {
                    keys[domain.Id] = name.Contains("\\") ? name.Substring(0, name.IndexOf('\\')) : "";
                    keys[account.Id] = AccountName;
                }
                return (me = user == null ? Guid.Empty : PropertyValue.InstanceId(user, keys, false) ?? Guid.Empty).Value;
            }
        }
    }

    internal sealed class EntityObjectsManagement : GroupService, IEntityObjectsManagement
    {
        public EntityObjectsManagement(EnterpriseManagementGroup group) : base(group) { }

        InstanceView View() => new InstanceView(Group);

        public T GetObject<T>(Guid id, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject =>
            View().Object(id) as T ?? throw new ObjectNotFoundException(typeof(T), id);

        /// <summary>The instances of the class and its subclasses.</summary>
        public IObjectReader<T> GetObjectReader<T>(ManagementPackClass managementPackClass, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject
        {
            var view = View();
            return new ObjectReader<T>(InstanceSort.Apply(view.OfClass(managementPackClass), queryOptions, view).OfType<T>());
        }

        public IObjectReader<T> GetObjectReader<T>(EnterpriseManagementObjectCriteria criteria, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject
        {
            var view = View();
            var test = InstanceCriteria.Objects(criteria.Criteria, criteria.ManagementPack, view);
            return new ObjectReader<T>(InstanceSort.Apply(view.OfClass(criteria.ManagementPackClass).Where(test), queryOptions, view).OfType<T>());
        }

        /// <summary>The objects with these ids (missing ids are skipped).</summary>
        public IObjectReader<T> GetObjectReader<T>(ICollection<Guid> ids, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject
        {
            var view = View();
            return new ObjectReader<T>(InstanceSort.Apply(ids.Select(view.Object).Where(o => o != null), queryOptions, view).OfType<T>());
        }

        /// <summary>Projections of the instances of the projection's type (and subtypes) that match the criteria.</summary>
        public IObjectProjectionReader<T> GetObjectProjectionReader<T>(ObjectProjectionCriteria criteria, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject
        {
            var view = View();
            var test = InstanceCriteria.Objects(criteria.Criteria, criteria.ManagementPack, view);
            var seeds = InstanceSort.Apply(view.OfClass(criteria.TypeProjection.TargetType).Where(test), queryOptions, view);
            return new ProjectionReader<T>(seeds.Select(o => view.Projection(o, criteria.TypeProjection)).ToList());
        }

        public EnterpriseManagementObjectProjection GetObjectProjectionWithAccessRights<T>(Guid id, ManagementPackTypeProjection typeProjection) where T : EnterpriseManagementObject
        {
            var view = View();
            return view.Projection(view.Object(id) ?? throw new ObjectNotFoundException(typeof(T), id), typeProjection);
        }

        /// <summary>The targets of the relationship instances whose source is id (followed on from each target when Recursive).</summary>
        public IList<T> GetRelatedObjects<T>(Guid id, ManagementPackRelationship relationship, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject =>
            Related(View(), id, relationship, traversalDepth).OfType<T>().ToList();

        public IDictionary<Guid, IList<T>> GetRelatedObjects<T>(ICollection<Guid> ids, ManagementPackRelationship relationship, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject
        {
            var view = View();
            return ids.Distinct().ToDictionary(id => id, id => (IList<T>)Related(view, id, relationship, traversalDepth).OfType<T>().ToList());
        }

        static IEnumerable<EnterpriseManagementObject> Related(InstanceView view, Guid id, ManagementPackRelationship relationship, TraversalDepth traversalDepth)
        {
            var seen = new HashSet<Guid> { id };
            var result = new List<EnterpriseManagementObject>();
            for (var level = new List<Guid> { id }; level.Count > 0;)
            {
                var next = level.SelectMany(x => view.Across(x, relationship, true)).Where(o => seen.Add(o.Id)).ToList();
                result.AddRange(next);
                level = traversalDepth == TraversalDepth.Recursive ? next.Select(o => o.Id).ToList() : new List<Guid>();
            }
            return result;
        }

        public IList<EnterpriseManagementRelationshipObject<T>> GetRelationshipObjectsWhereSource<T>(Guid sourceId, ManagementPackRelationship relationship, DerivedClassTraversalDepth derivedClassTraversalDepth, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject =>
            Chain<T>(sourceId, relationship, derivedClassTraversalDepth, traversalDepth, true);

        public IList<EnterpriseManagementRelationshipObject<T>> GetRelationshipObjectsWhereTarget<T>(Guid targetId, ManagementPackRelationship relationship, DerivedClassTraversalDepth derivedClassTraversalDepth, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject =>
            Chain<T>(targetId, relationship, derivedClassTraversalDepth, traversalDepth, false);

        /// <summary>The instances of the relationship (and of its derived relationships as asked) from start, followed on down (or up) when Recursive.</summary>
        IList<EnterpriseManagementRelationshipObject<T>> Chain<T>(Guid start, ManagementPackRelationship relationship, DerivedClassTraversalDepth derived, TraversalDepth traversalDepth, bool fromSource) where T : EnterpriseManagementObject
        {
            var view = View();
            var types = new HashSet<Guid>(Group.Model.Elements.OfType<ManagementPackRelationship>().Where(r => r.Id == relationship.Id
                || derived == DerivedClassTraversalDepth.OneLevel && r.Base?.Id == relationship.Id
                || derived == DerivedClassTraversalDepth.Recursive && r.IsSubtypeOrSelf(relationship.Id)).Select(r => r.Id));
            var seen = new HashSet<Guid> { start };
            var result = new List<EnterpriseManagementRelationshipObject<T>>();
            for (var level = new List<Guid> { start }; level.Count > 0;)
            {
                var found = level.SelectMany(x => view.Of(x, types.Contains, fromSource)).ToList();
                result.AddRange(found.Select(view.Relation<T>).Where(r => r != null));
                level = traversalDepth == TraversalDepth.Recursive ? found.Select(r => fromSource ? r.TargetId : r.SourceId).Where(seen.Add).ToList() : new List<Guid>();
            }
            return result;
        }

        public IList<EnterpriseManagementRelationshipObject<T>> GetRelationshipObjects<T>(EnterpriseManagementRelationshipObjectGenericCriteria criteria, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject
        {
            var view = View();
            return view.Relations.Where(InstanceCriteria.Relations(criteria.Criteria)).Select(view.Relation<T>).Where(r => r != null).ToList();
        }

        /// <summary>The transactions that changed the object, oldest first, each with the object's own changes.</summary>
        public IList<EnterpriseManagementObjectHistoryTransaction> GetObjectHistoryTransactions(EnterpriseManagementObject obj)
        {
            List<StoredTransaction> transactions;
            lock (Group.Store.Sync) transactions = Group.Store.History.Where(t => t.Changes.Any(c => c.ObjectId == obj.Id)).ToList();
            var model = Group.Model;
            var result = new List<EnterpriseManagementObjectHistoryTransaction>();
            foreach (var t in transactions)
            {
                var history = new EnterpriseManagementObjectHistory();
                var changes = t.Changes.Where(c => c.ObjectId == obj.Id).ToList();
                foreach (var g in changes.Where(c => !c.IsRelationship).GroupBy(c => Tuple.Create(c.Type, c.ClassId)))
                {
                    var classHistory = new EnterpriseManagementObjectClassHistory(g.Key.Item1, g.Key.Item2);
                    foreach (var c in g)
                        if ((model.Find(c.ClassId) as ManagementPackClass)?.Own.FirstOrDefault(p => p.Id == c.PropertyId) is ManagementPackProperty p)
                            classHistory.PropertyChanges[p] = new Pair<EnterpriseManagementSimpleObject, EnterpriseManagementSimpleObject>(
                                new EnterpriseManagementSimpleObject(p, PropertyValue.FromStored(p, c.Old, model)), new EnterpriseManagementSimpleObject(p, PropertyValue.FromStored(p, c.New, model)));
                    history.ClassHistory.Add(classHistory);
                }
                foreach (var c in changes.Where(c => c.IsRelationship))
                    history.RelationshipHistory.Add(new EnterpriseManagementObjectRelationshipHistory(c.Type, c.RelationshipId, c.SourceId, c.TargetId));
                var transaction = new EnterpriseManagementObjectHistoryTransaction(t.Date, t.User);
                transaction.ObjectHistory[obj.Id] = history;
                result.Add(transaction);
            }
            return result;
        }
    }

    /// <summary>User roles of the instance data: a role applies to the accounts it lists and to the members of the groups it lists.</summary>
    internal sealed class SecurityManagement : GroupService, ISecurityManagement
    {
        public SecurityManagement(EnterpriseManagementGroup group) : base(group) { }

        T Read<T>(Func<ScsmStore, T> read)
        {
            lock (Group.Store.Sync)
            {
                Group.Store.ReadInstances(Group);
                return read(Group.Store);
            }
        }

        static bool IsMember(StoredRole role, string account, IList<string> groups) =>
            role.Members.Any(m => m.Equals(account, StringComparison.OrdinalIgnoreCase) || groups.Contains(m.Substring(m.IndexOf('\\') + 1), StringComparer.OrdinalIgnoreCase));

        IEnumerable<StoredRole> Mine()
        {
            var groups = Group.GetConnectedUserAdGroups();
            return Read(s => s.Roles.ToList()).Where(r => IsMember(r, Group.GetUserName(), groups));
        }

        static UserRole Role(StoredRole r) => new UserRole(r.Id, r.Name, r.DisplayName, r.Description);

        /// <summary>The roles of the account ("DOMAIN\\user") for an operation of the data (every role may run those).</summary>
        public IList<Guid> GetUserRolesForOperationAndUser(Guid operationId, string userName)
        {
            if (!Read(s => s.Operations.ContainsValue(operationId))) return new List<Guid>();
            // Groups are read here from the local Unix groups of the name after the domain prefix,
            // whereas the SCSM SDK resolves role membership on its server from Windows and Active
            // Directory accounts.
            var groups = EnterpriseManagementGroup.UnixGroups(userName.Substring(userName.IndexOf('\\') + 1));
            return Read(s => s.Roles.ToList()).Where(r => IsMember(r, userName, groups)).Select(r => r.Id).ToList();
        }

        public IList<UserRole> GetUserRoles() => Read(s => s.Roles.Select(Role).ToList());
        public UserRole GetUserRole(Guid id) => Read(s => s.Roles.Where(r => r.Id == id).Select(Role).FirstOrDefault()) ?? throw new ObjectNotFoundException(typeof(UserRole), id);
        public bool IsUserInProfile(Guid profileId) => Mine().Any(r => r.Profile == profileId);
        bool InProfile(string name) => Read(s => s.Profiles.TryGetValue(name, out var id) ? id : (Guid?)null) is Guid profile && IsUserInProfile(profile);
        public bool IsUserActivityImplementer() => InProfile("ActivityImplementer");
        public bool IsUserAdministrator() => InProfile("Administrator");
        public bool IsUserAdvancedOperator() => InProfile("AdvancedOperator");
        public bool IsUserAuthor() => InProfile("Author");
        public bool IsUserChangeInitiator() => InProfile("ChangeInitiator");
        public bool IsUserChangeManager() => InProfile("ChangeManager");
        public bool IsUserEndUser() => InProfile("EndUser");
        public bool IsUserIncidentResolver() => InProfile("IncidentResolver");
        public bool IsUserOperator() => InProfile("Operator");
        public bool IsUserProblemAnalyst() => InProfile("ProblemAnalyst");
        public bool IsUserReadonlyOperator() => InProfile("ReadOnlyOperator");
        public bool IsUserReleaseManager() => InProfile("ReleaseManager");
        public bool IsUserReportOperator() => InProfile("ReportOperator");
        public bool IsUserServiceRequestAnalyst() => InProfile("ServiceRequestAnalyst");
    }
}

namespace Microsoft.EnterpriseManagement.Security
{
    public class UserRole
    {
        internal UserRole(Guid id, string name, string displayName, string description) { Id = id; Name = name; DisplayName = displayName; Description = description; }
        public Guid Id { get; }
        internal string Name { get; }
        public string DisplayName { get; }
        public string Description { get; }
    }
}

namespace Microsoft.EnterpriseManagement.ConnectorFramework
{
    /// <summary>Objects to remove, committed together.</summary>
    public class IncrementalDiscoveryData
    {
        internal readonly List<EnterpriseManagementObject> Removed = new List<EnterpriseManagementObject>();
        public IncrementalDiscoveryData() { }
        public void Remove(EnterpriseManagementObject obj) => Removed.Add(obj);

        /// <summary>Deletes the objects and every relationship instance they take part in.</summary>
        public void Commit(EnterpriseManagementGroup managementGroup)
        {
            CommitScope.Run(managementGroup, c => Removed.ForEach(o => c.Delete(o.Id)));
            Removed.Clear();
        }
    }
}

namespace Microsoft.EnterpriseManagement.Notifications.Workflows
{
    public class UserSettings
    {
        public UserSettings(CultureInfo culture, TimeZoneInfo timeZone) { Culture = culture; TimeZone = timeZone; }
        internal CultureInfo Culture { get; }
        internal TimeZoneInfo TimeZone { get; }
    }

    /// <summary>
    /// A notification template's subject and body with $Context/Property[...]$ and $Context/Path[...]/Property[...]$
    /// tokens (names through the template's pack); the paths with relationship hops go to the seed path elements.
    /// </summary>
    public class RecipientGroupMessage
    {
        static readonly Regex Token = new Regex(@"\$(?:Context|Target)/[^$]*\$");
        readonly Dictionary<string, SeedPathElement> tokens = new Dictionary<string, SeedPathElement>();

        public RecipientGroupMessage(string subject, string body, ManagementPack managementPack, ManagementPackClass seedClass, EnterpriseManagementObject templateInstance, ICollection<SeedPathElement> seedPathElements)
        {
            Subject = subject; Body = body; ManagementPack = managementPack; SeedClass = seedClass; TemplateInstance = templateInstance; SeedPathElements = seedPathElements;
            foreach (Match m in Token.Matches((subject ?? "") + (body ?? "")))
                if (!tokens.ContainsKey(m.Value) && SeedPathElement.TryParse(m.Value, managementPack, seedClass.ManagementGroup, out var path))
                {
                    tokens[m.Value] = path;
                    if (path.ChildElement is RelationshipPathElement) seedPathElements?.Add(path);
                }
        }

        internal string Subject { get; }
        internal string Body { get; }
        internal ManagementPack ManagementPack { get; }
        internal ManagementPackClass SeedClass { get; }
        internal EnterpriseManagementObject TemplateInstance { get; }
        internal ICollection<SeedPathElement> SeedPathElements { get; }
        public string FinalSubject { get; internal set; }
        public string FinalBody { get; internal set; }

        /// <summary>
        /// Replaces each token by the value it names on the seed object, or on the first object related through its path
        /// (enumerations by display name, dates in the user's time zone and culture; a path without a property gives the
        /// object's display name).
        /// </summary>
        public void PopulateTokenValues(EnterpriseManagementObject seedObject, UserSettings userSettings, IDictionary<SeedPathElement, IDictionary<Guid, IList<EnterpriseManagementObject>>> relatedObjects)
        {
            string Value(SeedPathElement path)
            {
                IList<EnterpriseManagementObject> reached = new[] { seedObject };
                if (path.ChildElement is RelationshipPathElement)
                    reached = relatedObjects != null && relatedObjects.TryGetValue(path, out var byId) && byId.TryGetValue(seedObject.Id, out var list) ? list : new List<EnterpriseManagementObject>();
                PathElement last = path;
                while (last.ChildElement != null) last = last.ChildElement;
                var property = (last as PropertyPathElement)?.Property.GetSubElement();
                var value = reached.Select(o => property == null ? o.DisplayName : o[property]?.Value).FirstOrDefault(v => v != null);
                switch (value)
                {
                    case ManagementPackEnumeration e: return e.DisplayName ?? e.Name;
                    case DateTime d: return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(d, DateTimeKind.Utc), userSettings.TimeZone).ToString(userSettings.Culture);
                    case IFormattable f: return f.ToString(null, userSettings.Culture);
                    case System.IO.Stream _: return "";
                    default: return value?.ToString() ?? "";
                }
            }
            string Fill(string text) => Token.Replace(text ?? "", m => tokens.TryGetValue(m.Value, out var path) ? Value(path) : m.Value);
            FinalSubject = Fill(Subject);
            FinalBody = Fill(Body);
        }
    }

    public static class NotificationUtility
    {
        /// <summary>The class a template's SeedClass names (a class name or $MPElement[Name='alias!Class']$), or null.</summary>
        public static ManagementPackClass ResolveClassFromReference(EnterpriseManagementGroup managementGroup, string reference)
        {
            var m = Regex.Match(reference?.Trim() ?? "", @"^\$MPElement\[Name\s*=\s*['""]([^'""]+)['""]\]\$$");
            try { return new Resolver(null, managementGroup).Element<ManagementPackClass>(m.Success ? m.Groups[1].Value : reference.Trim()); }
            catch (Exception ex) when (ex is ObjectNotFoundException || ex is InvalidOperationException || ex is NullReferenceException) { return null; }
        }

        /// <summary>For each path element and instance, the objects reached over the path's relationship hops.</summary>
        public static IDictionary<SeedPathElement, IDictionary<Guid, IList<EnterpriseManagementObject>>> GetRelatedObjects(EnterpriseManagementGroup managementGroup, ICollection<Guid> instanceIds, ICollection<SeedPathElement> seedPathElements)
        {
            var view = new InstanceView(managementGroup);
            return seedPathElements.ToDictionary(p => p, p => (IDictionary<Guid, IList<EnterpriseManagementObject>>)instanceIds.Distinct().ToDictionary(id => id,
                id => view.Object(id) is EnterpriseManagementObject o ? view.Walk(o, p.ChildElement) : (IList<EnterpriseManagementObject>)new List<EnterpriseManagementObject>()));
        }
    }
}
