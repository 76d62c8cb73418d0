// Stands in for the SCSM SDK's management pack element base types (Microsoft.EnterpriseManagement.Configuration):
// Extension, ManagementPackItem, ManagementPackElement and its kinds, element references, status enums.
// Elements are built per management group from the shared store's pack XML (see Store.cs, MpReader.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration.Verification;

namespace Microsoft.EnterpriseManagement.Configuration
{
    public enum ManagementPackElementStatus { Unchanged, PendingAdd, PendingUpdate, PendingDelete, PendingCreate }
    public enum ManagementPackAccessibility { Public, Internal }
    public enum BaseClassTraversalDepth { None, CurrentClassOnly, Recursive }
    public enum DerivedClassTraversalDepth { None, OneLevel, Recursive }
    public enum PropertyExtensionMode { All, Combined, Local, Base, IncludeDerived, ClassAndRelationship, Dereference }

    /// <summary>A piece of pack content with named fields (extension elements keep their mapped fields here).</summary>
    [Serializable]
    public abstract class Extension
    {
        internal readonly Dictionary<string, object> Fields = new Dictionary<string, object>();
        internal ManagementPack Host;
        internal ExtensionIdentifier Identifier;

        internal Extension() { }
        protected Extension(ManagementPack managementPack) { Host = managementPack; }
        protected Extension(IManagementPackStore store, ExtensionIdentifier objectIdentifier) { Identifier = objectIdentifier; }

        public ManagementPack HostManagementPack => Host;

        protected T GetField<T>(string fieldName) => Fields.TryGetValue(fieldName, out var v) && v is T t ? t : default(T);
        protected void SetField<T>(string fieldName, T value) => Fields[fieldName] = value;

        protected ICollection<T> GetArrayField<T>(string fieldName)
        {
            if (!(Fields.TryGetValue(fieldName, out var v) && v is ICollection<T> list)) Fields[fieldName] = list = new List<T>();
            return list;
        }
    }

    public abstract class ManagementPackItem : Extension
    {
        internal ManagementPackItem() { }
        protected ManagementPackItem(ManagementPack managementPack) : base(managementPack) { }
        protected ManagementPackItem(IManagementPackStore store, ExtensionIdentifier id) : base(store, id) { }
        public abstract Guid Id { get; }
        public virtual ManagementPack GetManagementPack() => Host;
    }

    public abstract class ManagementPackElement : ManagementPackItem
    {
        internal string name, displayName, description;
        internal Guid id;
        internal DateTime? lastModified, timeAdded;
        ManagementPackElementStatus status;

        internal ManagementPackElement() { }

        /// <summary>A new element of an (unsealed) pack: it waits in the pack until AcceptChanges.</summary>
        protected ManagementPackElement(ManagementPack managementPack, string name) : base(managementPack)
        {
            this.name = name;
            id = managementPack.ElementId(name);
            status = ManagementPackElementStatus.PendingAdd;
            managementPack.Pending.Add(this);
        }

        protected ManagementPackElement(IManagementPackStore store, ExtensionIdentifier objectIdentifier) : base(store, objectIdentifier)
        {
            name = objectIdentifier?.ElementName;
            if (objectIdentifier != null) id = ExtensionIdentifier.GetGuidID(objectIdentifier);
        }

        public override Guid Id => id;
        public string Name => name;
        public virtual string DisplayName { get => displayName; set => displayName = value; }
        public virtual string Description { get => description; set => description = value; }
        public DateTime LastModified => lastModified ?? Host?.LastModified ?? DateTime.MinValue;
        public DateTime TimeAdded => timeAdded ?? Host?.TimeAdded ?? DateTime.MinValue;
        public EnterpriseManagementGroup ManagementGroup => Host?.ManagementGroup;

        public ManagementPackElementStatus Status
        {
            get => status;
            set
            {
                status = value;
                if (value != ManagementPackElementStatus.Unchanged && Host != null && !Host.Pending.Contains(this)) Host.Pending.Add(this);
            }
        }

        /// <summary>
        /// Always returns an empty list, whatever the element and context, so nothing is checked in
        /// this stub; the SDK's Verify checks the element against the rules for management pack
        /// content.
        /// </summary>
        public virtual IList<ManagementPackVerificationResult> Verify(VerificationContext context) => new List<ManagementPackVerificationResult>();

        /// <summary>Every category of any loaded pack whose Target is this element.</summary>
        public IList<ManagementPackCategory> GetCategories() =>
            ManagementGroup == null ? new List<ManagementPackCategory>() : ManagementGroup.Model.CategoriesOf(Id);

        public IList<ManagementPackImageReference> GetImageReferences() =>
            ManagementGroup == null ? new List<ManagementPackImageReference>() : ManagementGroup.Model.ImageReferencesOf(Id);

        public override string ToString() => Name;
    }

    public abstract class ManagementPackAccessibleElement : ManagementPackElement
    {
        internal ManagementPackAccessibleElement() { }
        protected ManagementPackAccessibleElement(ManagementPack mp, string name) : base(mp, name) { }
        public ManagementPackAccessibility Accessibility { get; internal set; }
    }

    public abstract class ManagementPackType : ManagementPackAccessibleElement
    {
        internal ManagementPackType() { }
        protected ManagementPackType(ManagementPack mp, string name) : base(mp, name) { }
        public bool Abstract { get; set; }
    }

    /// <summary>A property, endpoint or other part of an element, with its own id.</summary>
    public abstract class ManagementPackSubElement : ManagementPackItem
    {
        internal string name, displayName, description;
        internal Guid id;
        internal ManagementPackElement parent;

        public override Guid Id => id;
        public string Name => name;
        public string DisplayName => displayName;
        public string Description => description;
        public ManagementPackElement ParentElement => parent;
        public override ManagementPack GetManagementPack() => parent.GetManagementPack();
        public ManagementPackSubElementIdentifier Identifier => new ManagementPackSubElementIdentifier(parent.Name + "/" + name);
        public override string ToString() => Name;
    }

    public class ManagementPackSubElementIdentifier
    {
        internal ManagementPackSubElementIdentifier(string path) { Path = path; }
        public string Path { get; }
        public override string ToString() => Path;
    }

    /// <summary>A reference to an element by id, resolved in the management group that made it.</summary>
    public class ManagementPackElementReference<T> where T : ManagementPackElement
    {
        readonly EnterpriseManagementGroup group;
        readonly string name;
        T element;

        internal ManagementPackElementReference(EnterpriseManagementGroup group, Guid id, string name) { this.group = group; Id = id; this.name = name; }
        internal ManagementPackElementReference(T element) { this.element = element; Id = element.Id; name = element.Name; group = element.ManagementGroup; }

        public Guid Id { get; }
        public string Name => name ?? GetElement().Name;

        public T GetElement()
        {
            if (element != null) return element;
            if (group?.Model.Find(Id) is T found) return found;
            throw new ObjectNotFoundException(typeof(T), Id);
        }

        internal ManagementPackElement GetElementAny() => (ManagementPackElement)element ?? group?.Model.Find(Id) ?? throw new ObjectNotFoundException(typeof(T), Id);

        internal T TryGetElement() { try { return GetElement(); } catch (ObjectNotFoundException) { return null; } }

        public static implicit operator ManagementPackElementReference<T>(T element) => element == null ? null : new ManagementPackElementReference<T>(element);
        public override string ToString() => Name;
    }

    public class ManagementPackSubElementReference<T> where T : ManagementPackSubElement
    {
        readonly T sub;
        internal ManagementPackSubElementReference(T sub) { this.sub = sub; }
        public Guid Id => sub.Id;
        public string Name => sub.Name;
        public T GetSubElement() => sub;
        public ManagementPackElementReference<ManagementPackElement> ElementReference => new ManagementPackElementReference<ManagementPackElement>(sub.ParentElement);
    }

    public class ManagementPackElementCollection<T> : List<T>
    {
        public ManagementPackElementCollection() { }
        public ManagementPackElementCollection(IEnumerable<T> items) : base(items) { }
    }

    public class ManagementPackCategory : ManagementPackElement
    {
        internal ManagementPackCategory() { }
        public ManagementPackCategory(ManagementPack managementPack, string name) : base(managementPack, name) { }
        public ManagementPackElementReference<ManagementPackElement> Target { get; set; }
        public ManagementPackElementReference<ManagementPackEnumeration> Value { get; set; }
    }

    public class ManagementPackLanguagePack : ManagementPackElement
    {
        internal ManagementPackLanguagePack() { }
        internal bool IsDefault;
    }

    public class ManagementPackExtensionCollection
    {
        readonly ManagementPack mp;
        internal ManagementPackExtensionCollection(ManagementPack mp) { this.mp = mp; }
        public IList<T> Retrieve<T>() where T : Extension => mp.ExtensionElements.OfType<T>().ToList();
    }
}

namespace Microsoft.EnterpriseManagement.Configuration.Verification
{
    public class VerificationContext { }
    public class ManagementPackVerificationResult { }
}
