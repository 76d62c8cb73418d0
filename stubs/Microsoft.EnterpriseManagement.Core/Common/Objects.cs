// Stands in for the SCSM SDK's instance side (Microsoft.EnterpriseManagement.Common): objects, relationship objects,
// projections, criteria, query options, readers, history and the EntityObjects service. Declared with the signatures the
// code calls; the data-holding members are real, the behaviour (queries, evaluation, commits) is still to be filled in.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Common
{
    public abstract class EnterpriseManagementObjectBaseWithProperties : EnterpriseManagementBase
    {
        internal EnterpriseManagementObjectBaseWithProperties(EnterpriseManagementGroup managementGroup, Guid id) : base(managementGroup, id) { }

        public bool IsNew { get; internal set; }
        public DateTime LastModified { get; internal set; }

        public virtual IList<ManagementPackProperty> GetProperties() => throw Todo();
        public virtual bool ContainsProperty(ManagementPackType type, string propertyName) => throw Todo();
        public virtual EnterpriseManagementSimpleObject this[ManagementPackType type, string propertyName] => throw Todo();
        public virtual EnterpriseManagementSimpleObject this[ManagementPackProperty property] => throw Todo();
        public virtual EnterpriseManagementSimpleObject this[Guid propertyId] => throw Todo();
        public virtual void Commit() => throw Todo();
        public virtual void Overwrite() => throw Todo();

        internal static NotImplementedException Todo() => new NotImplementedException("SCSM stand-in instance side");
    }

    public class EnterpriseManagementObject : EnterpriseManagementObjectBaseWithProperties
    {
        internal EnterpriseManagementObject(EnterpriseManagementGroup managementGroup, Guid id) : base(managementGroup, id) { }

        public string Name { get; internal set; }
        public string Path { get; internal set; }
        public string FullName { get; internal set; }
        public string DisplayName { get; internal set; }
        public DateTime TimeAdded { get; internal set; }
        public Guid LastModifiedBy { get; internal set; }

        public IList<ManagementPackClass> GetClasses() => throw Todo();
        public IList<ManagementPackClass> GetClasses(BaseClassTraversalDepth traversalDepth) => throw Todo();
        public IList<ManagementPackClass> GetMostDerivedClasses() => throw Todo();
        public ManagementPackClass GetLeastDerivedNonAbstractClass() => throw Todo();
        public bool IsInstanceOf(ManagementPackClass managementPackClass) => throw Todo();
        public void ApplyTemplate(ManagementPackObjectTemplate template) => throw Todo();
        public void Reconnect(EnterpriseManagementGroup managementGroup) => throw Todo();
    }

    public class CreatableEnterpriseManagementObject : EnterpriseManagementObject
    {
        public CreatableEnterpriseManagementObject(EnterpriseManagementGroup managementGroup, ManagementPackClass typeToCreate) : base(managementGroup, Guid.Empty)
        { IsNew = true; TypeToCreate = typeToCreate; }

        public CreatableEnterpriseManagementObject(EnterpriseManagementGroup managementGroup, ManagementPackObjectTemplate template) : base(managementGroup, Guid.Empty)
        { IsNew = true; Template = template; }

        internal ManagementPackClass TypeToCreate { get; }
        internal ManagementPackObjectTemplate Template { get; }
    }

    public class EnterpriseManagementRelationshipObject<T> : EnterpriseManagementObjectBaseWithProperties where T : EnterpriseManagementObject
    {
        internal EnterpriseManagementRelationshipObject(EnterpriseManagementGroup managementGroup, Guid id) : base(managementGroup, id) { }
        public T SourceObject { get; internal set; }
        public T TargetObject { get; internal set; }
        internal ManagementPackRelationship Relationship { get; set; }
    }

    public class CreatableEnterpriseManagementRelationshipObject : EnterpriseManagementRelationshipObject<EnterpriseManagementObject>
    {
        public CreatableEnterpriseManagementRelationshipObject(EnterpriseManagementGroup managementGroup, ManagementPackRelationship relationshipType) : base(managementGroup, Guid.Empty)
        { IsNew = true; Relationship = relationshipType; }

        public void SetSource(EnterpriseManagementObject source) => SourceObject = source;
        public void SetTarget(EnterpriseManagementObject target) => TargetObject = target;
    }

    public class EnterpriseManagementSimpleObject
    {
        internal EnterpriseManagementSimpleObject(ManagementPackProperty type, object value) { Type = type; Value = value; }
        public ManagementPackProperty Type { get; }
        public virtual object Value { get; set; }
        public EnterpriseManagementObjectAccessRights PropertyAccessRights { get; internal set; } = EnterpriseManagementObjectAccessRights.Read | EnterpriseManagementObjectAccessRights.Write;
    }

    public interface IComposableProjection : IEnumerable<KeyValuePair<ManagementPackRelationshipEndpoint, IComposableProjection>>
    {
        EnterpriseManagementObject Object { get; }
        ManagementPackRelationshipEndpoint ObjectRole { get; }
        IList<IComposableProjection> this[ManagementPackRelationshipEndpoint role] { get; }
        IList<IComposableProjection> this[ManagementPackRelationshipEndpoint role, ManagementPackClass typeConstraint] { get; }
        IComposableProjection this[ManagementPackRelationshipEndpoint role, Guid id] { get; }
        IList<IComposableProjection> this[TraversalDepth traversalDepth] { get; }
        IComposableProjection Add(EnterpriseManagementObject obj, ManagementPackRelationshipEndpoint role);
        IComposableProjection Add(EnterpriseManagementObject obj, ManagementPackRelationshipEndpoint role, ObjectProjectionOptions options);
        IComposableProjection Add(IComposableProjection projection, ManagementPackRelationshipEndpoint role);
        void Remove();
    }

    public class EnterpriseManagementObjectProjection : IComposableProjection
    {
        public EnterpriseManagementObjectProjection(EnterpriseManagementGroup managementGroup, ManagementPackClass seedType) { ManagementGroup = managementGroup; SeedType = seedType; }
        public EnterpriseManagementObjectProjection(EnterpriseManagementGroup managementGroup, ManagementPackObjectTemplate template) { ManagementGroup = managementGroup; Template = template; }
        public EnterpriseManagementObjectProjection(EnterpriseManagementObject rootObject) { Object = rootObject; ManagementGroup = rootObject?.ManagementGroup; }

        internal EnterpriseManagementGroup ManagementGroup { get; }
        internal ManagementPackClass SeedType { get; }
        internal ManagementPackObjectTemplate Template { get; }

        public EnterpriseManagementObject Object { get; internal set; }
        public ManagementPackRelationshipEndpoint ObjectRole { get; internal set; }
        public IList<IComposableProjection> this[ManagementPackRelationshipEndpoint role] => throw EnterpriseManagementObjectBaseWithProperties.Todo();
        public IList<IComposableProjection> this[ManagementPackRelationshipEndpoint role, ManagementPackClass typeConstraint] => throw EnterpriseManagementObjectBaseWithProperties.Todo();
        public IComposableProjection this[ManagementPackRelationshipEndpoint role, Guid id] => throw EnterpriseManagementObjectBaseWithProperties.Todo();
        public IList<IComposableProjection> this[TraversalDepth traversalDepth] => throw EnterpriseManagementObjectBaseWithProperties.Todo();
        public IComposableProjection Add(EnterpriseManagementObject obj, ManagementPackRelationshipEndpoint role) => throw EnterpriseManagementObjectBaseWithProperties.Todo();
        public IComposableProjection Add(EnterpriseManagementObject obj, ManagementPackRelationshipEndpoint role, ObjectProjectionOptions options) => throw EnterpriseManagementObjectBaseWithProperties.Todo();
        public IComposableProjection Add(IComposableProjection projection, ManagementPackRelationshipEndpoint role) => throw EnterpriseManagementObjectBaseWithProperties.Todo();
        public void Remove() => throw EnterpriseManagementObjectBaseWithProperties.Todo();
        public void Commit() => throw EnterpriseManagementObjectBaseWithProperties.Todo();
        public void Overwrite() => throw EnterpriseManagementObjectBaseWithProperties.Todo();
        public void ApplyTemplate(ManagementPackObjectTemplate template) => throw EnterpriseManagementObjectBaseWithProperties.Todo();
        public void PopulateAccessRights(EnterpriseManagementGroup managementGroup) => throw EnterpriseManagementObjectBaseWithProperties.Todo();
        public IEnumerator<KeyValuePair<ManagementPackRelationshipEndpoint, IComposableProjection>> GetEnumerator() => throw EnterpriseManagementObjectBaseWithProperties.Todo();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EnterpriseManagementObjectCriteria
    {
        public EnterpriseManagementObjectCriteria(string criteria, ManagementPackClass managementPackClass) { Criteria = criteria; ManagementPackClass = managementPackClass; }
        public EnterpriseManagementObjectCriteria(string criteria, ManagementPackClass managementPackClass, EnterpriseManagementGroup managementGroup) : this(criteria, managementPackClass) { ManagementGroup = managementGroup; }
        public EnterpriseManagementObjectCriteria(string criteria, ManagementPackClass managementPackClass, ManagementPack managementPack, EnterpriseManagementGroup managementGroup) : this(criteria, managementPackClass, managementGroup) { ManagementPack = managementPack; }
        public string Criteria { get; }
        internal ManagementPackClass ManagementPackClass { get; }
        internal ManagementPack ManagementPack { get; }
        internal EnterpriseManagementGroup ManagementGroup { get; }
    }

    public class ObjectProjectionCriteria
    {
        public ObjectProjectionCriteria(ManagementPackTypeProjection typeProjection) { TypeProjection = typeProjection; }
        public ObjectProjectionCriteria(string criteria, ManagementPackTypeProjection typeProjection, EnterpriseManagementGroup managementGroup) : this(typeProjection) { Criteria = criteria; ManagementGroup = managementGroup; }
        public ObjectProjectionCriteria(string criteria, ManagementPackTypeProjection typeProjection, ManagementPack managementPack, EnterpriseManagementGroup managementGroup) : this(criteria, typeProjection, managementGroup) { ManagementPack = managementPack; }
        public string Criteria { get; }
        internal ManagementPackTypeProjection TypeProjection { get; }
        internal ManagementPack ManagementPack { get; }
        internal EnterpriseManagementGroup ManagementGroup { get; }
    }

    public class EnterpriseManagementRelationshipObjectGenericCriteria
    {
        public EnterpriseManagementRelationshipObjectGenericCriteria(string criteria) { Criteria = criteria; }
        public string Criteria { get; }
    }

    public class ObjectQueryOptions
    {
        public ObjectQueryOptions() : this(ObjectPropertyRetrievalBehavior.All) { }
        public ObjectQueryOptions(ObjectPropertyRetrievalBehavior defaultPropertyRetrievalBehavior) { DefaultPropertyRetrievalBehavior = defaultPropertyRetrievalBehavior; }

        public static ObjectQueryOptions Default => new ObjectQueryOptions();
        public ObjectPropertyRetrievalBehavior DefaultPropertyRetrievalBehavior { get; set; }
        public ObjectRetrievalOptions ObjectRetrievalMode { get; set; }
        public int MaxResultCount { get; set; } = int.MaxValue;
        public IList<ITypeProjectionComponent> ProjectionComponentsToRetrieve { get; } = new List<ITypeProjectionComponent>();
        internal readonly List<ManagementPackProperty> PropertiesToRetrieve = new List<ManagementPackProperty>();
        internal readonly List<Tuple<object, SortingOrder>> SortProperties = new List<Tuple<object, SortingOrder>>();
        internal readonly List<Tuple<string, ManagementPackTypeProjection>> SortCriteria = new List<Tuple<string, ManagementPackTypeProjection>>();

        public void AddPropertyToRetrieve(ManagementPackProperty property) => PropertiesToRetrieve.Add(property);
        public void AddPropertyToRetrieve(ManagementPackClass type, ManagementPackProperty property) => PropertiesToRetrieve.Add(property);
        public void AddPropertyRangeToRetrieve(ManagementPackClass type, IEnumerable<ManagementPackProperty> properties) => PropertiesToRetrieve.AddRange(properties);
        public void AddComponentsToRetrieve(ITypeProjectionComponent component) => ProjectionComponentsToRetrieve.Add(component);
        public void AddSortProperty(ManagementPackProperty property, SortingOrder order) => SortProperties.Add(Tuple.Create((object)property, order));
        public void AddSortProperty(EnterpriseManagementObjectGenericProperty property, SortingOrder order) => SortProperties.Add(Tuple.Create((object)property, order));
        public void AddSortProperty(string sortCriteria, ManagementPackTypeProjection projection, EnterpriseManagementGroup managementGroup) => SortCriteria.Add(Tuple.Create(sortCriteria, projection));
    }

    public interface IObjectReader<T> : IEnumerable<T>, IDisposable where T : EnterpriseManagementObject
    {
        int Count { get; }
        T GetData(int index);
        IList<T> GetRange(int index, int count);
    }

    public interface IObjectProjectionReader<T> : IEnumerable<EnterpriseManagementObjectProjection>, IDisposable where T : EnterpriseManagementObject
    {
        int Count { get; }
        EnterpriseManagementObjectProjection GetData(int index);
        IList<EnterpriseManagementObjectProjection> GetRange(int index, int count);
    }

    public class EnterpriseManagementObjectHistoryTransaction
    {
        internal EnterpriseManagementObjectHistoryTransaction(DateTime dateOccurred, string userName) { DateOccurred = dateOccurred; UserName = userName; }
        public DateTime DateOccurred { get; }
        public string UserName { get; }
        public IDictionary<Guid, EnterpriseManagementObjectHistory> ObjectHistory { get; } = new Dictionary<Guid, EnterpriseManagementObjectHistory>();
    }

    public class EnterpriseManagementObjectHistory
    {
        public IList<EnterpriseManagementObjectClassHistory> ClassHistory { get; } = new List<EnterpriseManagementObjectClassHistory>();
        public IList<EnterpriseManagementObjectRelationshipHistory> RelationshipHistory { get; } = new List<EnterpriseManagementObjectRelationshipHistory>();
    }

    public class EnterpriseManagementObjectClassHistory
    {
        internal EnterpriseManagementObjectClassHistory(EnterpriseManagementObjectHistoryChangeType changeType, Guid classId) { ChangeType = changeType; ManagementPackClassId = classId; }
        public EnterpriseManagementObjectHistoryChangeType ChangeType { get; }
        public Guid ManagementPackClassId { get; }
        public IDictionary<ManagementPackProperty, Pair<EnterpriseManagementSimpleObject, EnterpriseManagementSimpleObject>> PropertyChanges { get; } =
            new Dictionary<ManagementPackProperty, Pair<EnterpriseManagementSimpleObject, EnterpriseManagementSimpleObject>>();
    }

    public class EnterpriseManagementObjectRelationshipHistory
    {
        internal EnterpriseManagementObjectRelationshipHistory(EnterpriseManagementObjectHistoryChangeType changeType, Guid relationshipTypeId, Guid sourceObjectId, Guid targetObjectId)
        { ChangeType = changeType; ManagementPackRelationshipTypeId = relationshipTypeId; SourceObjectId = sourceObjectId; TargetObjectId = targetObjectId; }
        public EnterpriseManagementObjectHistoryChangeType ChangeType { get; }
        public Guid ManagementPackRelationshipTypeId { get; }
        public Guid SourceObjectId { get; }
        public Guid TargetObjectId { get; }
    }
}

namespace Microsoft.EnterpriseManagement
{
    using Microsoft.EnterpriseManagement.Common;

    public interface IEntityObjectsManagement
    {
        T GetObject<T>(Guid id, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject;
        IObjectReader<T> GetObjectReader<T>(ManagementPackClass managementPackClass, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject;
        IObjectReader<T> GetObjectReader<T>(EnterpriseManagementObjectCriteria criteria, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject;
        IObjectReader<T> GetObjectReader<T>(ICollection<Guid> ids, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject;
        IObjectProjectionReader<T> GetObjectProjectionReader<T>(ObjectProjectionCriteria criteria, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject;
        EnterpriseManagementObjectProjection GetObjectProjectionWithAccessRights<T>(Guid id, ManagementPackTypeProjection typeProjection) where T : EnterpriseManagementObject;
        IList<T> GetRelatedObjects<T>(Guid id, ManagementPackRelationship relationship, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject;
        IDictionary<Guid, IList<T>> GetRelatedObjects<T>(ICollection<Guid> ids, ManagementPackRelationship relationship, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject;
        IList<EnterpriseManagementRelationshipObject<T>> GetRelationshipObjectsWhereSource<T>(Guid sourceId, ManagementPackRelationship relationship, DerivedClassTraversalDepth derivedClassTraversalDepth, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject;
        IList<EnterpriseManagementRelationshipObject<T>> GetRelationshipObjectsWhereTarget<T>(Guid targetId, ManagementPackRelationship relationship, DerivedClassTraversalDepth derivedClassTraversalDepth, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject;
        IList<EnterpriseManagementRelationshipObject<T>> GetRelationshipObjects<T>(EnterpriseManagementRelationshipObjectGenericCriteria criteria, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject;
        IList<EnterpriseManagementObjectHistoryTransaction> GetObjectHistoryTransactions(EnterpriseManagementObject obj);
    }
}
