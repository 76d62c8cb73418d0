// Stands in for the SCSM SDK's instance side (Microsoft.EnterpriseManagement.Common): objects (values typed as the code
// casts them, extension-class properties, key-derived ids, MP defaults, templates), relationship objects, simple
// objects, projections (trees of objects hanging on relationship endpoints, committed as one transaction), criteria,
// query options, readers and history. Queries and commits: InstanceQuery.cs; the store: Instances.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Common
{
    public abstract class EnterpriseManagementObjectBaseWithProperties : EnterpriseManagementBase
    {
        /// <summary>The values by property id (enumerations as elements, binaries as bytes), and as they were read.</summary>
        internal readonly Dictionary<Guid, object> Values = new Dictionary<Guid, object>();
        internal Dictionary<Guid, object> Original = new Dictionary<Guid, object>();
        IList<ManagementPackProperty> slots;

        internal EnterpriseManagementObjectBaseWithProperties(EnterpriseManagementGroup managementGroup, Guid id) : base(managementGroup, id) { }

        public bool IsNew { get; internal set; }
        public DateTime LastModified { get; internal set; }

        /// <summary>The properties the object has a value for (null or not).</summary>
        internal IList<ManagementPackProperty> Slots => slots ?? (slots = ReadSlots());
        internal abstract IList<ManagementPackProperty> ReadSlots();
        internal abstract void Save(CommitScope commit, bool overwrite);

        public virtual IList<ManagementPackProperty> GetProperties() => Slots.ToList();
        public virtual bool ContainsProperty(ManagementPackType type, string propertyName) => Slot(type, propertyName) != null;
        public virtual EnterpriseManagementSimpleObject this[ManagementPackType type, string propertyName] => Simple(Slot(type, propertyName));
        public virtual EnterpriseManagementSimpleObject this[ManagementPackProperty property] => property == null ? null : this[property.Id];
        public virtual EnterpriseManagementSimpleObject this[Guid propertyId] => Simple(Slots.FirstOrDefault(p => p.Id == propertyId));
        public virtual void Commit() => CommitScope.Run(ManagementGroup, c => Save(c, false));
        public virtual void Overwrite() => CommitScope.Run(ManagementGroup, c => Save(c, true));

        /// <summary>The slot of a property by name: of any class when type is null, else the one type declares or inherits.</summary>
        ManagementPackProperty Slot(ManagementPackType type, string name)
        {
            var declared = type is ManagementPackClass c ? (c.TryGetProperty(name, out var p) ? p : null)
                : type is ManagementPackRelationship r ? PropertyValue.RelationshipProperties(r).FirstOrDefault(q => q.Name == name) : null;
            return type == null ? Slots.FirstOrDefault(s => s.Name == name) : declared == null ? null : Slots.FirstOrDefault(s => s.Id == declared.Id);
        }

        EnterpriseManagementSimpleObject Simple(ManagementPackProperty property) => property == null ? null : new EnterpriseManagementSimpleObject(this, property);

        /// <summary>Takes the stored values of the object's slots.</summary>
        internal void Load(IDictionary<Guid, object> stored)
        {
            foreach (var p in Slots) if (stored.TryGetValue(p.Id, out var v)) Values[p.Id] = PropertyValue.FromStored(p, v, ManagementGroup.Model);
            Original = new Dictionary<Guid, object>(Values);
        }

        /// <summary>The value of a slot; a binary as a new read-only stream at position 0.</summary>
        internal object Get(ManagementPackProperty p) =>
            Values.TryGetValue(p.Id, out var v) ? (v is byte[] b ? new MemoryStream(b, 0, b.Length, false, true) : v) : null;

        internal virtual void Set(ManagementPackProperty p, object value, ManagementPack mp = null) => Values[p.Id] = PropertyValue.Coerce(p, value, ManagementGroup, mp);

        internal bool Changed(Guid id) => !PropertyValue.Same(Values.TryGetValue(id, out var a) ? a : null, Original.TryGetValue(id, out var b) ? b : null);
    }

    public class EnterpriseManagementObject : EnterpriseManagementObjectBaseWithProperties
    {
        List<ManagementPackClass> chain, extensions;

        internal EnterpriseManagementObject(EnterpriseManagementGroup managementGroup, Guid id) : base(managementGroup, id) { }

        /// <summary>An object as the store holds it.</summary>
        internal EnterpriseManagementObject(EnterpriseManagementGroup managementGroup, ManagementPackClass cls, StoredObject stored) : base(managementGroup, stored.Id)
        {
            Class = cls;
            TimeAdded = stored.TimeAdded; LastModified = stored.LastModified; LastModifiedBy = stored.LastModifiedBy;
            Load(stored.Values);
        }

        /// <summary>The class the object was created as.</summary>
        internal ManagementPackClass Class { get; private set; }

        /// <summary>The key values ("a;b"), else the DisplayName property, else the class name.</summary>
        public string Name
        {
            get
            {
                var keys = Class.GetKeyProperties().Select(k => Values.TryGetValue(k.Id, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : null).Where(v => v != null).ToList();
                return keys.Count > 0 ? string.Join(";", keys) : Text("DisplayName") ?? Class.Name;
            }
        }

        /// <summary>Objects here are not hosted, so they have no path.</summary>
        public string Path => null;
        public string FullName => Class.Name + ":" + Name;
        public string DisplayName => Text("DisplayName") ?? Name;
        public DateTime TimeAdded { get; internal set; }
        public Guid LastModifiedBy { get; internal set; }

        string Text(string property) =>
            Slots.Where(p => p.Name == property).Select(p => Values.TryGetValue(p.Id, out var v) ? v as string : null).FirstOrDefault(v => !string.IsNullOrEmpty(v));

        /// <summary>The object's class and its bases, most derived first; and the extension classes of those.</summary>
        List<ManagementPackClass> Chain => chain ?? (chain = new[] { Class }.Concat(Class.GetBaseTypes().Cast<ManagementPackClass>()).ToList());
        List<ManagementPackClass> Extensions => extensions ?? (extensions = Chain.SelectMany(c => c.GetDerivedTypes(TraversalDepth.OneLevel).Where(x => x.Extension)).ToList());

        internal override IList<ManagementPackProperty> ReadSlots() => Class.GetProperties(BaseClassTraversalDepth.Recursive, PropertyExtensionMode.All);

        /// <summary>The object's class (with its bases when Recursive) and the extension classes.</summary>
        public IList<ManagementPackClass> GetClasses() => GetClasses(BaseClassTraversalDepth.None);
        public IList<ManagementPackClass> GetClasses(BaseClassTraversalDepth traversalDepth) =>
            (traversalDepth == BaseClassTraversalDepth.Recursive ? Chain : Chain.Take(1)).Concat(Extensions).ToList();
        public IList<ManagementPackClass> GetMostDerivedClasses() => Chain.Take(1).Concat(Extensions).ToList();
        public ManagementPackClass GetLeastDerivedNonAbstractClass() => Chain.LastOrDefault(c => !c.Abstract) ?? Class;
        public bool IsInstanceOf(ManagementPackClass managementPackClass) => managementPackClass != null && Chain.Concat(Extensions).Any(c => c.Id == managementPackClass.Id);

        /// <summary>Sets the template's properties (its object collection needs a projection).</summary>
        public void ApplyTemplate(ManagementPackObjectTemplate template) => ObjectTemplates.Apply(this, template.PropertyCollection, template.GetManagementPack());
        public void Reconnect(EnterpriseManagementGroup managementGroup) => ManagementGroup = managementGroup;

        /// <summary>A new object of cls: MP defaults ("{0}" for an auto-increment string); the class id for a singleton, the key hash, or a new id.</summary>
        internal void Create(ManagementPackClass cls)
        {
            Class = cls;
            IsNew = true;
            foreach (var p in Slots)
                if (p.DefaultValue != null) Values[p.Id] = PropertyValue.Coerce(p, p.DefaultValue, ManagementGroup, p.GetManagementPack());
                else if (p.AutoIncrement && p.Type == ManagementPackEntityPropertyTypes.@string) Values[p.Id] = "{0}";
            Id = cls.Singleton ? cls.Id : cls.GetKeyProperties().Count > 0 && PropertyValue.InstanceId(cls, Values, false) is Guid g ? g : Guid.NewGuid();
        }

        /// <summary>A key set on a new object moves its id to the key hash.</summary>
        internal override void Set(ManagementPackProperty p, object value, ManagementPack mp = null)
        {
            base.Set(p, value, mp);
            if (IsNew && p.Key && !Class.Singleton) Id = PropertyValue.InstanceId(Class, Values, false) ?? Id;
        }

        internal override void Save(CommitScope commit, bool overwrite) => commit.Save(this, overwrite);
    }

    public class CreatableEnterpriseManagementObject : EnterpriseManagementObject
    {
        public CreatableEnterpriseManagementObject(EnterpriseManagementGroup managementGroup, ManagementPackClass typeToCreate) : base(managementGroup, Guid.Empty)
        { TypeToCreate = typeToCreate; Create(typeToCreate); }

        /// <summary>A new object of the template's class with the template's properties.</summary>
        public CreatableEnterpriseManagementObject(EnterpriseManagementGroup managementGroup, ManagementPackObjectTemplate template) : base(managementGroup, Guid.Empty)
        { Template = template; Create(template.TypeConstraint.GetElement()); ApplyTemplate(template); }

        internal ManagementPackClass TypeToCreate { get; }
        internal ManagementPackObjectTemplate Template { get; }
    }

    public class EnterpriseManagementRelationshipObject<T> : EnterpriseManagementObjectBaseWithProperties where T : EnterpriseManagementObject
    {
        internal EnterpriseManagementRelationshipObject(EnterpriseManagementGroup managementGroup, Guid id) : base(managementGroup, id) { }

        /// <summary>A relationship instance as the store holds it.</summary>
        internal EnterpriseManagementRelationshipObject(EnterpriseManagementGroup managementGroup, ManagementPackRelationship relationship, StoredRelation stored, T source, T target) : base(managementGroup, stored.Id)
        {
            Relationship = relationship; SourceObject = source; TargetObject = target; LastModified = stored.LastModified;
            Load(stored.Values);
        }

        public T SourceObject { get; internal set; }
        public T TargetObject { get; internal set; }
        internal ManagementPackRelationship Relationship { get; set; }
        internal override IList<ManagementPackProperty> ReadSlots() => PropertyValue.RelationshipProperties(Relationship);

        /// <summary>
        /// Stores the instance (one per relationship, source and target) with its properties; a new endpoint (a creatable
        /// object not committed yet) is stored with it in the same commit.
        /// </summary>
        internal override void Save(CommitScope commit, bool overwrite)
        {
            foreach (var end in new[] { SourceObject, TargetObject }.Where(o => o.IsNew)) commit.Save(end, overwrite);
            commit.Link(Relationship, SourceObject.Id, TargetObject.Id, this);
        }
    }

    public class CreatableEnterpriseManagementRelationshipObject : EnterpriseManagementRelationshipObject<EnterpriseManagementObject>
    {
        public CreatableEnterpriseManagementRelationshipObject(EnterpriseManagementGroup managementGroup, ManagementPackRelationship relationshipType) : base(managementGroup, Guid.NewGuid())
        { IsNew = true; Relationship = relationshipType; }

        public void SetSource(EnterpriseManagementObject source) => SourceObject = source;
        public void SetTarget(EnterpriseManagementObject target) => TargetObject = target;
    }

    public class EnterpriseManagementSimpleObject
    {
        readonly EnterpriseManagementObjectBaseWithProperties owner;
        object value;

        internal EnterpriseManagementSimpleObject(ManagementPackProperty type, object value) { Type = type; this.value = value; }
        internal EnterpriseManagementSimpleObject(EnterpriseManagementObjectBaseWithProperties owner, ManagementPackProperty type) { this.owner = owner; Type = type; }

        public ManagementPackProperty Type { get; }

        /// <summary>The owner's value (a binary as a new stream at position 0); a set converts the value to the property's type.</summary>
        public virtual object Value
        {
            get => owner == null ? value : owner.Get(Type);
            set { if (owner == null) this.value = value; else owner.Set(Type, value); }
        }

        /// <summary>
        /// In this stub every value starts with both Read and Write and nothing narrows them. In
        /// the SDK, these rights reflect the caller and are filled in by a read with access rights
        /// or by PopulateAccessRights.
        /// </summary>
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

    /// <summary>
    /// An object and the objects hanging on its relationship endpoints (ObjectRole: the endpoint the child plays). Add
    /// and Remove wait for Commit/Overwrite, which save every new or changed object of the tree and create (or delete)
    /// the relationship instances: a child on rel.Target has the parent as source, a child on rel.Source is the source.
    /// </summary>
    public class EnterpriseManagementObjectProjection : IComposableProjection
    {
        readonly List<EnterpriseManagementObjectProjection> children = new List<EnterpriseManagementObjectProjection>();
        EnterpriseManagementObjectProjection parent;
        bool added, removed;

        public EnterpriseManagementObjectProjection(EnterpriseManagementGroup managementGroup, ManagementPackClass seedType)
        { ManagementGroup = managementGroup; SeedType = seedType; Object = new CreatableEnterpriseManagementObject(managementGroup, seedType); }

        /// <summary>A new object of the template's class with the template's properties and objects.</summary>
        public EnterpriseManagementObjectProjection(EnterpriseManagementGroup managementGroup, ManagementPackObjectTemplate template)
        {
            ManagementGroup = managementGroup; Template = template;
            Object = new CreatableEnterpriseManagementObject(managementGroup, template.TypeConstraint.GetElement());
            ApplyTemplate(template);
        }

        public EnterpriseManagementObjectProjection(EnterpriseManagementObject rootObject) { Object = rootObject; ManagementGroup = rootObject?.ManagementGroup; }

        internal EnterpriseManagementGroup ManagementGroup { get; }
        internal ManagementPackClass SeedType { get; }
        internal ManagementPackObjectTemplate Template { get; }

        public EnterpriseManagementObject Object { get; internal set; }
        public ManagementPackRelationshipEndpoint ObjectRole { get; internal set; }

        IEnumerable<EnterpriseManagementObjectProjection> Live => children.Where(c => !c.removed);

        public IList<IComposableProjection> this[ManagementPackRelationshipEndpoint role] => Live.Where(c => Equals(c.ObjectRole, role)).ToList<IComposableProjection>();

        public IList<IComposableProjection> this[ManagementPackRelationshipEndpoint role, ManagementPackClass typeConstraint] =>
            Live.Where(c => Equals(c.ObjectRole, role) && c.Object.IsInstanceOf(typeConstraint)).ToList<IComposableProjection>();

        /// <summary>The child with that object id on the endpoint; throws when there is none.</summary>
        public IComposableProjection this[ManagementPackRelationshipEndpoint role, Guid id] =>
            Live.FirstOrDefault(c => Equals(c.ObjectRole, role) && c.Object.Id == id) ?? throw new ObjectNotFoundException(typeof(EnterpriseManagementObjectProjection), id);

        public IList<IComposableProjection> this[TraversalDepth traversalDepth] =>
            Live.SelectMany(c => traversalDepth == TraversalDepth.OneLevel ? new IComposableProjection[] { c } : new IComposableProjection[] { c }.Concat(c[traversalDepth])).ToList();

        /// <summary>Hangs the object on the endpoint (an object that hangs there already is not added twice).</summary>
        public IComposableProjection Add(EnterpriseManagementObject obj, ManagementPackRelationshipEndpoint role) =>
            Live.FirstOrDefault(c => Equals(c.ObjectRole, role) && c.Object.Id == obj.Id) ?? Add(new EnterpriseManagementObjectProjection(obj), role);
        public IComposableProjection Add(EnterpriseManagementObject obj, ManagementPackRelationshipEndpoint role, ObjectProjectionOptions options) => Add(obj, role);

        /// <summary>Hangs the projection (with its own children) on the endpoint; the relationship is created on commit.</summary>
        public IComposableProjection Add(IComposableProjection projection, ManagementPackRelationshipEndpoint role)
        {
            var child = (EnterpriseManagementObjectProjection)projection;
            child.parent = this; child.ObjectRole = role; child.added = true; child.removed = false;
            children.Add(child);
            return child;
        }

        /// <summary>Takes the child off its parent; the relationship instance (only) is deleted on commit.</summary>
        public void Remove()
        {
            if (parent == null) return;
            if (added) parent.children.Remove(this);
            else removed = true;
        }

        /// <summary>A child read from the store.</summary>
        internal EnterpriseManagementObjectProjection Child(EnterpriseManagementObject obj, ManagementPackRelationshipEndpoint role)
        {
            var child = Live.FirstOrDefault(c => Equals(c.ObjectRole, role) && c.Object.Id == obj.Id);
            if (child == null) children.Add(child = new EnterpriseManagementObjectProjection(obj) { parent = this, ObjectRole = role });
            return child;
        }

        public void Commit() => CommitScope.Run(ManagementGroup ?? Object.ManagementGroup, c => Save(c, false));
        public void Overwrite() => CommitScope.Run(ManagementGroup ?? Object.ManagementGroup, c => Save(c, true));

        void Save(CommitScope commit, bool overwrite)
        {
            Object.Save(commit, overwrite);
            foreach (var child in children.ToList())
            {
                var rel = (ManagementPackRelationship)child.ObjectRole.ParentElement;
                bool childIsTarget = child.ObjectRole.Id == rel.Target.Id;
                Guid source = childIsTarget ? Object.Id : child.Object.Id, target = childIsTarget ? child.Object.Id : Object.Id;
                if (child.removed)
                {
                    if (!Live.Any(c => Equals(c.ObjectRole, child.ObjectRole) && c.Object.Id == child.Object.Id)) commit.Unlink(rel, source, target);
                    children.Remove(child);
                    continue;
                }
                child.Save(commit, overwrite);
                if (child.added) commit.Link(rel, source, target, null);
                child.added = false;
            }
        }

        /// <summary>Sets the template's properties on the object and adds its objects as new children (recursively).</summary>
        public void ApplyTemplate(ManagementPackObjectTemplate template) => ObjectTemplates.Apply(this, template.PropertyCollection, template.ObjectCollection, template.GetManagementPack());

        /// <summary>Every object here carries full rights already.</summary>
        public void PopulateAccessRights(EnterpriseManagementGroup managementGroup) { }

        public IEnumerator<KeyValuePair<ManagementPackRelationshipEndpoint, IComposableProjection>> GetEnumerator() =>
            Live.Select(c => new KeyValuePair<ManagementPackRelationshipEndpoint, IComposableProjection>(c.ObjectRole, c)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Template property collections (values parsed into the property types) and object collections (new children on the path's endpoint).</summary>
    internal static class ObjectTemplates
    {
        public static void Apply(EnterpriseManagementObject obj, IEnumerable<ManagementPackObjectTemplateProperty> properties, ManagementPack mp)
        {
            foreach (var t in properties)
                if (SeedPathElement.TryParse(t.Path, mp, obj.ManagementGroup, out var path) && path.ChildElement is PropertyPathElement p && obj[p.Property.GetSubElement()] != null)
                    obj.Set(p.Property.GetSubElement(), t.MixedValue, mp);
        }

        public static void Apply(EnterpriseManagementObjectProjection node, IEnumerable<ManagementPackObjectTemplateProperty> properties, IEnumerable<ManagementPackObjectTemplateObject> objects, ManagementPack mp)
        {
            Apply(node.Object, properties, mp);
            foreach (var t in objects)
                if (SeedPathElement.TryParse(t.Path, mp, node.Object.ManagementGroup, out var path) && path.ChildElement is RelationshipPathElement hop)
                {
                    var rel = hop.Relationship.GetElement();
                    var role = hop.SeedRole == RelationshipPathElementSeedRole.Source ? rel.Target : rel.Source;
                    var obj = new CreatableEnterpriseManagementObject(node.Object.ManagementGroup, hop.TypeConstraint?.GetElement() ?? role.Type.GetElement());
                    Apply((EnterpriseManagementObjectProjection)node.Add(obj, role), t.PropertyCollection, t.ObjectCollection, mp);
                }
        }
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
