// Stands in for the SCSM SDK's instance-side services: EntityObjects, Security (user roles and profiles),
// IncrementalDiscoveryData (ConnectorFramework) and the notification helpers (Notifications.Workflows).
// Declared with the signatures the code calls; their behaviour is still to be filled in.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Security;

namespace Microsoft.EnterpriseManagement
{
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
        partial void InitializeInstanceSide()
        {
            EntityObjects = new EntityObjectsManagement(this);
            Security = new SecurityManagement(this);
        }
    }

    internal sealed class EntityObjectsManagement : GroupService, IEntityObjectsManagement
    {
        public EntityObjectsManagement(EnterpriseManagementGroup group) : base(group) { }
        static NotImplementedException Todo() => EnterpriseManagementObjectBaseWithProperties.Todo();
        public T GetObject<T>(Guid id, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject => throw Todo();
        public IObjectReader<T> GetObjectReader<T>(ManagementPackClass managementPackClass, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject => throw Todo();
        public IObjectReader<T> GetObjectReader<T>(EnterpriseManagementObjectCriteria criteria, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject => throw Todo();
        public IObjectReader<T> GetObjectReader<T>(ICollection<Guid> ids, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject => throw Todo();
        public IObjectProjectionReader<T> GetObjectProjectionReader<T>(ObjectProjectionCriteria criteria, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject => throw Todo();
        public EnterpriseManagementObjectProjection GetObjectProjectionWithAccessRights<T>(Guid id, ManagementPackTypeProjection typeProjection) where T : EnterpriseManagementObject => throw Todo();
        public IList<T> GetRelatedObjects<T>(Guid id, ManagementPackRelationship relationship, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject => throw Todo();
        public IDictionary<Guid, IList<T>> GetRelatedObjects<T>(ICollection<Guid> ids, ManagementPackRelationship relationship, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject => throw Todo();
        public IList<EnterpriseManagementRelationshipObject<T>> GetRelationshipObjectsWhereSource<T>(Guid sourceId, ManagementPackRelationship relationship, DerivedClassTraversalDepth derivedClassTraversalDepth, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject => throw Todo();
        public IList<EnterpriseManagementRelationshipObject<T>> GetRelationshipObjectsWhereTarget<T>(Guid targetId, ManagementPackRelationship relationship, DerivedClassTraversalDepth derivedClassTraversalDepth, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject => throw Todo();
        public IList<EnterpriseManagementRelationshipObject<T>> GetRelationshipObjects<T>(EnterpriseManagementRelationshipObjectGenericCriteria criteria, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject => throw Todo();
        public IList<EnterpriseManagementObjectHistoryTransaction> GetObjectHistoryTransactions(EnterpriseManagementObject obj) => throw Todo();
    }

    internal sealed class SecurityManagement : GroupService, ISecurityManagement
    {
        public SecurityManagement(EnterpriseManagementGroup group) : base(group) { }
        static NotImplementedException Todo() => EnterpriseManagementObjectBaseWithProperties.Todo();
        public IList<Guid> GetUserRolesForOperationAndUser(Guid operationId, string userName) => throw Todo();
        public IList<UserRole> GetUserRoles() => throw Todo();
        public UserRole GetUserRole(Guid id) => throw Todo();
        public bool IsUserInProfile(Guid profileId) => throw Todo();
        public bool IsUserActivityImplementer() => throw Todo();
        public bool IsUserAdministrator() => throw Todo();
        public bool IsUserAdvancedOperator() => throw Todo();
        public bool IsUserAuthor() => throw Todo();
        public bool IsUserChangeInitiator() => throw Todo();
        public bool IsUserChangeManager() => throw Todo();
        public bool IsUserEndUser() => throw Todo();
        public bool IsUserIncidentResolver() => throw Todo();
        public bool IsUserOperator() => throw Todo();
        public bool IsUserProblemAnalyst() => throw Todo();
        public bool IsUserReadonlyOperator() => throw Todo();
        public bool IsUserReleaseManager() => throw Todo();
        public bool IsUserReportOperator() => throw Todo();
        public bool IsUserServiceRequestAnalyst() => throw Todo();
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
        public void Commit(EnterpriseManagementGroup managementGroup) => throw EnterpriseManagementObjectBaseWithProperties.Todo();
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

    public class RecipientGroupMessage
    {
        public RecipientGroupMessage(string subject, string body, ManagementPack managementPack, ManagementPackClass seedClass, EnterpriseManagementObject templateInstance, ICollection<SeedPathElement> seedPathElements)
        {
            Subject = subject; Body = body; ManagementPack = managementPack; SeedClass = seedClass; TemplateInstance = templateInstance; SeedPathElements = seedPathElements;
        }

        internal string Subject { get; }
        internal string Body { get; }
        internal ManagementPack ManagementPack { get; }
        internal ManagementPackClass SeedClass { get; }
        internal EnterpriseManagementObject TemplateInstance { get; }
        internal ICollection<SeedPathElement> SeedPathElements { get; }
        public string FinalSubject { get; internal set; }
        public string FinalBody { get; internal set; }

        public void PopulateTokenValues(EnterpriseManagementObject seedObject, UserSettings userSettings, IDictionary<SeedPathElement, IDictionary<Guid, IList<EnterpriseManagementObject>>> relatedObjects) =>
            throw EnterpriseManagementObjectBaseWithProperties.Todo();
    }

    public static class NotificationUtility
    {
        public static ManagementPackClass ResolveClassFromReference(EnterpriseManagementGroup managementGroup, string reference) => throw EnterpriseManagementObjectBaseWithProperties.Todo();

        public static IDictionary<SeedPathElement, IDictionary<Guid, IList<EnterpriseManagementObject>>> GetRelatedObjects(EnterpriseManagementGroup managementGroup, ICollection<Guid> instanceIds, ICollection<SeedPathElement> seedPathElements) =>
            throw EnterpriseManagementObjectBaseWithProperties.Todo();
    }
}
