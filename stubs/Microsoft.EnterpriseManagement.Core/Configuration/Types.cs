// Stands in for the SCSM SDK's type definitions (Microsoft.EnterpriseManagement.Configuration): classes and their
// properties (with extension classes), enumerations, relationships and endpoints, type projections and their
// components (component paths are parsed and resolved against the projection's pack whenever they are set).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.EnterpriseManagement.Common;

namespace Microsoft.EnterpriseManagement.Configuration
{
    // The portal casts a property's type to its own EMOPropertyTypeEnum (EMObjectUpdatable), so the
    // first ten values keep that order.
    public enum ManagementPackEntityPropertyTypes
    {
        @int, @decimal, @double, @string, datetime, guid, @bool, @enum, richtext, binary,
        Binary, Blob, DateTime, Id, SecurePropertyReference
    }

    public class ManagementPackClass : ManagementPackType
    {
        internal readonly List<ManagementPackProperty> Own = new List<ManagementPackProperty>();
        /// <summary>
        /// The constructor is internal in this stub, so outside code cannot define a new class. The
        /// SDK's class has a public constructor that takes a pack, a name and an accessibility.
        /// </summary>
        internal ManagementPackClass() { }

        public ManagementPackElementReference<ManagementPackClass> Base { get; set; }
        public bool Singleton { get; internal set; }
        public bool Extension { get; internal set; }
        public bool Hosted { get; internal set; }

        ManagementPackClass BaseClass => Base?.TryGetElement();

        IEnumerable<ManagementPackClass> SelfAndBases()
        {
            for (var c = this; c != null; c = c.BaseClass) yield return c;
        }

        public IList<ManagementPackType> GetBaseTypes() => SelfAndBases().Skip(1).Cast<ManagementPackType>().ToList();

        /// <summary>True for the class itself too: the callers pass a template projection's own target class.</summary>
        public bool IsSubtypeOf(ManagementPackClass managementPackClass) =>
            managementPackClass != null && SelfAndBases().Any(c => c.Id == managementPackClass.Id);

        /// <summary>The classes whose base is this class (extension classes included); a new list each call.</summary>
        public IList<ManagementPackClass> GetDerivedTypes(TraversalDepth traversalDepth)
        {
            var model = ManagementGroup.Model;
            var result = new List<ManagementPackClass>();
            var level = new List<ManagementPackClass> { this };
            while (level.Count > 0)
            {
                level = level.SelectMany(l => model.Subclasses(l.Id)).ToList();
                result.AddRange(level);
                if (traversalDepth == TraversalDepth.OneLevel) break;
            }
            return result;
        }

        IEnumerable<ManagementPackClass> ExtensionClasses() => ManagementGroup.Model.Subclasses(Id).Where(c => c.Extension);

        public IList<ManagementPackProperty> GetProperties(BaseClassTraversalDepth baseTraversalDepth) => GetProperties(baseTraversalDepth, PropertyExtensionMode.All);

        /// <summary>
        /// Properties of the class (and its bases for Recursive); every mode but Local and Base adds the properties of the
        /// extension classes of those classes; IncludeDerived also adds the properties of the derived classes.
        /// </summary>
        public IList<ManagementPackProperty> GetProperties(BaseClassTraversalDepth baseTraversalDepth, PropertyExtensionMode extensionMode)
        {
            var classes = baseTraversalDepth == BaseClassTraversalDepth.Recursive ? SelfAndBases().Reverse().ToList() : new List<ManagementPackClass> { this };
            if (extensionMode == PropertyExtensionMode.IncludeDerived) classes.AddRange(GetDerivedTypes(TraversalDepth.Recursive).Where(c => !c.Extension));
            bool withExtensions = extensionMode != PropertyExtensionMode.Local && extensionMode != PropertyExtensionMode.Base;
            var result = new List<ManagementPackProperty>();
            foreach (var c in classes)
            {
                result.AddRange(c.Own);
                if (withExtensions && !c.Extension) foreach (var e in c.ExtensionClasses()) result.AddRange(e.Own);
            }
            return result;
        }

        public IList<ManagementPackProperty> GetKeyProperties() => GetProperties(BaseClassTraversalDepth.Recursive, PropertyExtensionMode.Local).Where(p => p.Key).ToList();

        public bool TryGetProperty(string propertyName, out ManagementPackProperty property) => TryGetProperty(propertyName, PropertyExtensionMode.All, out property);

        public bool TryGetProperty(string propertyName, PropertyExtensionMode extensionMode, out ManagementPackProperty property)
        {
            property = GetProperties(BaseClassTraversalDepth.Recursive, extensionMode).FirstOrDefault(p => p.Name == propertyName);
            return property != null;
        }

        public bool ContainsProperty(string propertyName) => TryGetProperty(propertyName, out _);
        public bool ContainsProperty(string propertyName, PropertyExtensionMode extensionMode) => TryGetProperty(propertyName, extensionMode, out _);

        public ManagementPackProperty this[string propertyName] => this[propertyName, PropertyExtensionMode.All];

        public ManagementPackProperty this[string propertyName, PropertyExtensionMode extensionMode] =>
            TryGetProperty(propertyName, extensionMode, out var p) ? p : throw new ObjectNotFoundException(typeof(ManagementPackProperty), propertyName);

        public ManagementPackProperty this[Guid propertyId] =>
            GetProperties(BaseClassTraversalDepth.Recursive, PropertyExtensionMode.All).FirstOrDefault(p => p.Id == propertyId)
            ?? throw new ObjectNotFoundException(typeof(ManagementPackProperty), propertyId);
    }

    public class ManagementPackProperty : ManagementPackSubElement
    {
        internal ManagementPackProperty() { }

        public ManagementPackEntityPropertyTypes Type { get; internal set; }
        public bool Key { get; internal set; }
        public bool AutoIncrement { get; internal set; }
        public bool CaseSensitive { get; internal set; }
        public bool Required { get; internal set; }
        public ManagementPackElementReference<ManagementPackEnumeration> EnumType { get; internal set; }
        public int MaxLength { get; internal set; }
        public int MinLength { get; internal set; }
        public int MinValue { get; internal set; }
        public int MaxValue { get; internal set; }
        public int Scale { get; internal set; }
        public string DefaultValue { get; internal set; }
        public string RegEx { get; internal set; }
        public string LanguageCode => GetManagementPack()?.ActiveLanguageCode;

        /// <summary>The CLR type of the property's values.</summary>
        public Type SystemType
        {
            get
            {
                switch (Type)
                {
                    case ManagementPackEntityPropertyTypes.@int: return typeof(int);
                    case ManagementPackEntityPropertyTypes.@double: return typeof(double);
                    case ManagementPackEntityPropertyTypes.@decimal: return typeof(decimal);
                    case ManagementPackEntityPropertyTypes.@bool: return typeof(bool);
                    case ManagementPackEntityPropertyTypes.datetime: case ManagementPackEntityPropertyTypes.DateTime: return typeof(DateTime);
                    case ManagementPackEntityPropertyTypes.guid: case ManagementPackEntityPropertyTypes.Id: return typeof(Guid);
                    case ManagementPackEntityPropertyTypes.@enum: return typeof(ManagementPackEnumeration);
                    case ManagementPackEntityPropertyTypes.binary: case ManagementPackEntityPropertyTypes.Binary: case ManagementPackEntityPropertyTypes.Blob: return typeof(Stream);
                    default: return typeof(string);
                }
            }
        }
    }

    public class ManagementPackEnumeration : ManagementPackAccessibleElement
    {
        internal ManagementPackEnumeration() { }
        public ManagementPackElementReference<ManagementPackEnumeration> Parent { get; internal set; }
        public double? Ordinal { get; internal set; }
    }

    public class ManagementPackRelationship : ManagementPackType
    {
        internal readonly List<ManagementPackProperty> Own = new List<ManagementPackProperty>();
        internal ManagementPackRelationship() { }
        public ManagementPackElementReference<ManagementPackRelationship> Base { get; internal set; }
        public ManagementPackRelationshipEndpoint Source { get; internal set; }
        public ManagementPackRelationshipEndpoint Target { get; internal set; }

        internal bool IsSubtypeOrSelf(Guid relationshipId)
        {
            for (var r = this; r != null; r = r.Base?.TryGetElement()) if (r.Id == relationshipId) return true;
            return false;
        }
    }

    public class ManagementPackRelationshipEndpoint : ManagementPackSubElement
    {
        internal ManagementPackRelationshipEndpoint() { }
        public ManagementPackElementReference<ManagementPackClass> Type { get; internal set; }
        public int MinCardinality { get; internal set; }
        public int MaxCardinality { get; internal set; }

        public override bool Equals(object obj) => obj is ManagementPackRelationshipEndpoint e && e.Id == Id;
        public override int GetHashCode() => Id.GetHashCode();
    }

    public class ManagementPackTypeProjection : ManagementPackType, ITypeProjectionComponent
    {
        internal ManagementPackTypeProjection() { ComponentCollection = new List<ManagementPackTypeProjectionComponent>(); }

        /// <summary>A copy of the projection whose components can be changed without touching the original.</summary>
        public ManagementPackTypeProjection(ManagementPackTypeProjection typeProjection) : this()
        {
            id = typeProjection.id; name = typeProjection.name; displayName = typeProjection.displayName; description = typeProjection.description;
            Host = typeProjection.Host; Accessibility = typeProjection.Accessibility; Type = typeProjection.Type;
            lastModified = typeProjection.lastModified; timeAdded = typeProjection.timeAdded;
            foreach (var c in typeProjection.ComponentCollection) ComponentCollection.Add(new ManagementPackTypeProjectionComponent(this, c));
        }

        public ManagementPackElementReference<ManagementPackClass> Type { get; internal set; }
        public IList<ManagementPackTypeProjectionComponent> ComponentCollection { get; }
        public ManagementPackClass TargetType => Type.GetElement();
        public ManagementPackClass TargetConstraint => null;
        public ManagementPackRelationshipEndpoint TargetEndpoint => null;
        public string Alias => null;
        public ITypeProjectionComponent Parent => null;
        public ManagementPackTypeProjection TypeProjection => this;
        public ITypeProjectionComponent this[string alias] => ComponentCollection.FirstOrDefault(c => c.Alias == alias);
        public IList<ITypeProjectionComponent> this[ManagementPackRelationshipEndpoint endpoint] => ComponentCollection.Where(c => Equals(c.TargetEndpoint, endpoint)).Cast<ITypeProjectionComponent>().ToList();

        public IEnumerator<KeyValuePair<ManagementPackRelationshipEndpoint, ITypeProjectionComponent>> GetEnumerator() =>
            ComponentCollection.Select(c => new KeyValuePair<ManagementPackRelationshipEndpoint, ITypeProjectionComponent>(c.TargetEndpoint, c)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementPackTypeProjectionComponent : ITypeProjectionComponent
    {
        string path;

        public ManagementPackTypeProjectionComponent(ITypeProjectionComponent parentComponent)
        {
            Parent = parentComponent;
            ComponentCollection = new List<ManagementPackTypeProjectionComponent>();
        }

        /// <summary>A copy of component (and its sub-components) under parentComponent.</summary>
        public ManagementPackTypeProjectionComponent(ITypeProjectionComponent parentComponent, ManagementPackTypeProjectionComponent component) : this(parentComponent)
        {
            Alias = component.Alias;
            path = component.path; Relationship = component.Relationship; TargetEndpoint = component.TargetEndpoint; constraint = component.constraint;
            foreach (var c in component.ComponentCollection) ComponentCollection.Add(new ManagementPackTypeProjectionComponent(this, c));
        }

        public string Alias { get; set; }
        public ITypeProjectionComponent Parent { get; }
        public ManagementPackTypeProjection TypeProjection => Parent.TypeProjection;
        public IList<ManagementPackTypeProjectionComponent> ComponentCollection { get; }
        internal ManagementPackRelationship Relationship { get; private set; }
        ManagementPackElementReference<ManagementPackClass> constraint;
        public ManagementPackRelationshipEndpoint TargetEndpoint { get; private set; }
        public ManagementPackClass TargetType => TargetEndpoint?.Type.GetElement();
        public ManagementPackClass TargetConstraint => constraint?.GetElement();

        static readonly Regex PathText = new Regex(@"^\$(?:Target|Context)/Path\[(.*)\]\$$", RegexOptions.Singleline);
        static readonly Regex Attribute = new Regex(@"(\w+)\s*=\s*'([^']*)'");

        /// <summary>
        /// "$Target/Path[Relationship='alias!Rel' SeedRole='Target' TypeConstraint='alias!Class']$" (names or Guids);
        /// resolved against the projection's pack when set.
        /// </summary>
        public string Path
        {
            get => path;
            set
            {
                var m = PathText.Match(value?.Trim() ?? "");
                if (!m.Success) throw new ArgumentException("Not a type projection component path: " + value, nameof(Path));
                var attrs = Attribute.Matches(m.Groups[1].Value).Cast<Match>().ToDictionary(a => a.Groups[1].Value, a => a.Groups[2].Value, StringComparer.OrdinalIgnoreCase);
                var mp = TypeProjection.GetManagementPack();
                Relationship = mp.Reference<ManagementPackRelationship>(attrs["Relationship"]).GetElement();
                bool seedIsTarget = attrs.TryGetValue("SeedRole", out var role) && role.Equals("Target", StringComparison.OrdinalIgnoreCase);
                TargetEndpoint = seedIsTarget ? Relationship.Source : Relationship.Target;
                constraint = attrs.TryGetValue("TypeConstraint", out var tc) && tc.Length > 0 ? mp.Reference<ManagementPackClass>(tc) : null;
                path = value;
            }
        }

        public ITypeProjectionComponent this[string alias] => ComponentCollection.FirstOrDefault(c => c.Alias == alias);
        public IList<ITypeProjectionComponent> this[ManagementPackRelationshipEndpoint endpoint] => ComponentCollection.Where(c => Equals(c.TargetEndpoint, endpoint)).Cast<ITypeProjectionComponent>().ToList();

        public IEnumerator<KeyValuePair<ManagementPackRelationshipEndpoint, ITypeProjectionComponent>> GetEnumerator() =>
            ComponentCollection.Select(c => new KeyValuePair<ManagementPackRelationshipEndpoint, ITypeProjectionComponent>(c.TargetEndpoint, c)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => Alias;
    }
}

namespace Microsoft.EnterpriseManagement
{
    using Microsoft.EnterpriseManagement.Configuration;

    public interface ITypeProjectionComponent : IEnumerable<KeyValuePair<ManagementPackRelationshipEndpoint, ITypeProjectionComponent>>
    {
        string Alias { get; }
        ITypeProjectionComponent Parent { get; }
        ManagementPackTypeProjection TypeProjection { get; }
        ManagementPackClass TargetType { get; }
        ManagementPackClass TargetConstraint { get; }
        ManagementPackRelationshipEndpoint TargetEndpoint { get; }
        ITypeProjectionComponent this[string alias] { get; }
        IList<ITypeProjectionComponent> this[ManagementPackRelationshipEndpoint endpoint] { get; }
    }
}
