// Stands in for the SCSM management server's query and commit engine: a query's consistent view of the instance store
// read in a group's terms (objects, relationship instances, projection trees), the instance criteria (criteria XML with
// property paths, relationship hops, generic properties, the [me]/[mygroups] tokens and the enumeration Under operator;
// the old text form; the relationship text form), sorting, readers, and the commit of objects and relationship instances
// as one history transaction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Common
{
    /// <summary>One query's copy of the store; each object is built once, in the group's terms.</summary>
    internal sealed class InstanceView
    {
        public readonly EnterpriseManagementGroup Group;
        public readonly List<StoredRelation> Relations;
        readonly Dictionary<Guid, StoredObject> stored = new Dictionary<Guid, StoredObject>();
        readonly List<Guid> order = new List<Guid>();
        readonly Dictionary<Guid, EnterpriseManagementObject> made = new Dictionary<Guid, EnterpriseManagementObject>();

        public InstanceView(EnterpriseManagementGroup group)
        {
            Group = group;
            lock (group.Store.Sync)
            {
                group.Store.ReadInstances(group);
                foreach (var o in group.Store.Objects) { stored[o.Id] = o.Copy(); order.Add(o.Id); }
                Relations = group.Store.Relations.Select(r => r.Copy()).ToList();
            }
        }

        /// <summary>The object with that id, or null.</summary>
        public EnterpriseManagementObject Object(Guid id)
        {
            if (made.TryGetValue(id, out var o)) return o;
            o = stored.TryGetValue(id, out var s) && Group.Model.Find(s.ClassId) is ManagementPackClass cls ? new EnterpriseManagementObject(Group, cls, s) : null;
            return made[id] = o;
        }

        /// <summary>The instances of the class and its subclasses (all objects for null).</summary>
        public IEnumerable<EnterpriseManagementObject> OfClass(ManagementPackClass cls) => order.Select(Object).Where(o => o != null && (cls == null || o.IsInstanceOf(cls)));

        /// <summary>The relationship instances whose source (or target) is id.</summary>
        public IEnumerable<StoredRelation> Of(Guid id, Func<Guid, bool> relationship, bool fromSource) =>
            Relations.Where(r => (fromSource ? r.SourceId : r.TargetId) == id && relationship(r.RelationshipId));

        /// <summary>The objects across rel from id: its targets when id is the source (toTargets), else its sources.</summary>
        public IEnumerable<EnterpriseManagementObject> Across(Guid id, ManagementPackRelationship rel, bool toTargets) =>
            Of(id, r => r == rel.Id, toTargets).Select(r => Object(toTargets ? r.TargetId : r.SourceId)).Where(o => o != null);

        /// <summary>Every object reached from obj over the relationship hops from step on (SeedRole Source goes to the targets).</summary>
        public IList<EnterpriseManagementObject> Walk(EnterpriseManagementObject obj, PathElement step)
        {
            IList<EnterpriseManagementObject> level = new[] { obj };
            for (; step is RelationshipPathElement hop; step = step.ChildElement)
            {
                var rel = hop.Relationship.GetElement();
                var constraint = hop.TypeConstraint?.GetElement();
                level = level.SelectMany(o => Across(o.Id, rel, hop.SeedRole == RelationshipPathElementSeedRole.Source))
                    .Where(o => constraint == null || o.IsInstanceOf(constraint)).Distinct().ToList();
            }
            return level;
        }

        public EnterpriseManagementRelationshipObject<T> Relation<T>(StoredRelation r) where T : EnterpriseManagementObject =>
            Group.Model.Find(r.RelationshipId) is ManagementPackRelationship rel && Object(r.SourceId) is T source && Object(r.TargetId) is T target
                ? new EnterpriseManagementRelationshipObject<T>(Group, rel, r, source, target) : null;

        /// <summary>The projection of obj: the objects its components reach, by endpoint, filtered by the type constraints.</summary>
        public EnterpriseManagementObjectProjection Projection(EnterpriseManagementObject obj, ManagementPackTypeProjection tp)
        {
            var root = new EnterpriseManagementObjectProjection(obj);
            Fill(root, tp.ComponentCollection);
            return root;
        }

        void Fill(EnterpriseManagementObjectProjection node, IEnumerable<ManagementPackTypeProjectionComponent> components)
        {
            foreach (var c in components)
            {
                var rel = (ManagementPackRelationship)c.TargetEndpoint.ParentElement;
                var constraint = c.TargetConstraint;
                foreach (var o in Across(node.Object.Id, rel, c.TargetEndpoint.Id == rel.Target.Id).Where(o => constraint == null || o.IsInstanceOf(constraint)).ToList())
                    Fill(node.Child(o, c.TargetEndpoint), c.ComponentCollection);
            }
        }
    }

    /// <summary>Instance criteria: criteria XML (Core.Criteria schema), the old text form, and the relationship text form.</summary>
    internal static class InstanceCriteria
    {
        static readonly Regex MPElement = new Regex(@"^\$MPElement\[Name\s*=\s*['""]([^'""]+)['""]\]\$$");

        /// <summary>A generic property by name (Id, Name, Path, FullName, DisplayName, LastModified, TimeAdded, LastModifiedBy), else null.</summary>
        public static object Generic(EnterpriseManagementObject o, string name)
        {
            switch (name.Trim().ToLowerInvariant())
            {
                case "id": return o.Id;
                case "name": return o.Name;
                case "path": return o.Path;
                case "fullname": return o.FullName;
                case "displayname": return o.DisplayName;
                case "lastmodified": return o.LastModified;
                case "timeadded": return o.TimeAdded;
                case "lastmodifiedby": return o.LastModifiedBy;
                default: return null;
            }
        }

        /// <summary>A value as criteria compare it (an enumeration by its id).</summary>
        static object Comparable(object v) => v is ManagementPackEnumeration e ? e.Id : v;

        /// <summary>A test of objects for criteria XML or the old text form ("Prop = 'v' and ..."); no criteria match everything.</summary>
        public static Func<EnterpriseManagementObject, bool> Objects(string criteria, ManagementPack mp, InstanceView view)
        {
            if (string.IsNullOrWhiteSpace(criteria)) return _ => true;
            Func<object, bool> test;
            if (!criteria.TrimStart().StartsWith("<", StringComparison.Ordinal))
                test = TextCriteria.Parse(criteria, (o, name) => Field((EnterpriseManagementObject)o, name));
            else
            {
                var paths = Paths(mp, view.Group);
                test = XmlCriteria.Parse(Prepare(criteria, mp, view.Group), (o, name) => Comparable(Generic((EnterpriseManagementObject)o, name)),
                    (o, x) => Reach(view, (EnterpriseManagementObject)o, x, paths, false));
            }
            return o => test(o);
        }

        /// <summary>A property (by name, null when the class lacks it) or else a generic property of the old text form.</summary>
        static object Field(EnterpriseManagementObject o, string name)
        {
            var p = o.Slots.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return p != null ? Comparable(o.Values.TryGetValue(p.Id, out var v) ? v : null) : Comparable(Generic(o, name));
        }

        /// <summary>A test of relationship instances: SourceObjectId, TargetObjectId, RelationshipId in the text form.</summary>
        public static Func<StoredRelation, bool> Relations(string criteria)
        {
            var test = TextCriteria.Parse(criteria, (o, name) =>
            {
                var r = (StoredRelation)o;
                switch (name.ToLowerInvariant())
                {
                    case "sourceobjectid": return r.SourceId;
                    case "targetobjectid": return r.TargetId;
                    case "relationshipid": return r.RelationshipId;
                    case "id": return r.Id;
                    default: return null;
                }
            });
            return r => test(r);
        }

        /// <summary>Paths of criteria and sorting, resolved through mp's aliases, Guids or unique names (once per text).</summary>
        public static Func<string, SeedPathElement> Paths(ManagementPack mp, EnterpriseManagementGroup group)
        {
            var cache = new Dictionary<string, SeedPathElement>();
            return text => cache.TryGetValue(text, out var p) ? p
                : cache[text] = SeedPathElement.TryParse(text, mp, group, out p) ? p : throw new InvalidCriteriaException("Cannot resolve the path " + text);
        }

        /// <summary>
        /// The values a Property (SortProperty) or GenericProperty (GenericSortProperty, with an optional Path) reaches
        /// from o: null when none (a property the class lacks counts as null), one value, or a list (path hops).
        /// </summary>
        public static object Reach(InstanceView view, EnterpriseManagementObject o, XElement x, Func<string, SeedPathElement> paths, bool raw)
        {
            List<object> values;
            if (x.Name.LocalName.StartsWith("Generic", StringComparison.Ordinal))
            {
                var reached = x.Attribute("Path") == null ? new[] { o } : view.Walk(o, paths((string)x.Attribute("Path")).ChildElement);
                values = reached.Select(r => Generic(r, x.Value)).ToList();
            }
            else
            {
                var path = paths(x.Value.Trim());
                PathElement last = path;
                while (last.ChildElement != null) last = last.ChildElement;
                var property = (last as PropertyPathElement)?.Property.GetSubElement() ?? throw new InvalidCriteriaException("Not a property path: " + x.Value);
                values = view.Walk(o, path.ChildElement).Select(r => r.Values.TryGetValue(property.Id, out var v) ? v : null).ToList();
            }
            if (!raw) values = values.Select(Comparable).ToList();
            return values.Count == 0 ? null : values.Count == 1 ? values[0] : values;
        }

        /// <summary>Replaces the tokens ([me]: the connection's user, [mygroups]: its groups) and $MPElement[...]$ values by their ids.</summary>
        static string Prepare(string criteria, ManagementPack mp, EnterpriseManagementGroup group)
        {
            var root = XElement.Parse(criteria);
            foreach (var token in root.Descendants().Where(e => e.Name.LocalName == "Token").ToList())
            {
                var word = token.Value.Trim();
                var values = word.Equals("[me]", StringComparison.OrdinalIgnoreCase) ? new[] { group.Me.ToString() }
                    : word.Equals("[mygroups]", StringComparison.OrdinalIgnoreCase) ? group.GetConnectedUserAdGroups().DefaultIfEmpty("").ToArray()
                    : throw new InvalidCriteriaException("Unknown token " + word);
                token.ReplaceWith(values.Select(v => new XElement(token.Name.Namespace + "Value", v)));
            }
            foreach (var value in root.Descendants().Where(e => e.Name.LocalName == "Value"))
            {
                var m = MPElement.Match(value.Value.Trim());
                if (m.Success) value.Value = new Resolver(mp, group).Element<ManagementPackElement>(m.Groups[1].Value).Id.ToString();
            }
            // Under: the enumeration given or one below it, as an In over the subtree.
            foreach (var simple in root.Descendants().Where(e => e.Name.LocalName == "SimpleExpression" && e.Elements().Any(o => o.Name.LocalName == "Operator" && o.Value.Trim() == "Under")).ToList())
            {
                var ns = simple.Name.Namespace;
                var top = Guid.Parse(simple.Elements().Single(e => e.Name.LocalName == "ValueExpressionRight").Value.Trim());
                var all = group.EntityTypes.GetEnumerations();
                var subtree = new List<Guid> { top };
                for (int i = 0; i < subtree.Count; i++) subtree.AddRange(all.Where(e => e.Parent != null && e.Parent.Id == subtree[i]).Select(e => e.Id));
                simple.ReplaceWith(new XElement(ns + "In", simple.Elements().Single(e => e.Name.LocalName == "ValueExpressionLeft").Elements().First(),
                    new XElement(ns + "Values", subtree.Select(id => new XElement(ns + "Value", id)))));
            }
            return root.ToString();
        }
    }

    /// <summary>Orders objects by the sort properties of the query options, then caps them at MaxResultCount.</summary>
    internal static class InstanceSort
    {
        public static IEnumerable<EnterpriseManagementObject> Apply(IEnumerable<EnterpriseManagementObject> items, ObjectQueryOptions options, InstanceView view)
        {
            if (options == null) return items;
            var keys = new List<Tuple<Func<EnterpriseManagementObject, object>, bool>>();
            foreach (var s in options.SortProperties)
            {
                var p = s.Item1 as ManagementPackProperty;
                var generic = (s.Item1 as EnterpriseManagementObjectGenericProperty)?.PropertyName.ToString();
                keys.Add(Tuple.Create<Func<EnterpriseManagementObject, object>, bool>(
                    o => p != null ? (o.Values.TryGetValue(p.Id, out var v) ? v : null) : InstanceCriteria.Generic(o, generic), s.Item2 == SortingOrder.Descending));
            }
            foreach (var c in options.SortCriteria)
            {
                var paths = InstanceCriteria.Paths(c.Item2?.GetManagementPack(), view.Group);
                foreach (var x in XElement.Parse(c.Item1).Elements())
                    keys.Add(Tuple.Create<Func<EnterpriseManagementObject, object>, bool>(
                        o => First(InstanceCriteria.Reach(view, o, x, paths, true)), ((string)x.Attribute("SortOrder") ?? "").Equals("Descending", StringComparison.OrdinalIgnoreCase)));
            }
            IOrderedEnumerable<EnterpriseManagementObject> sorted = null;
            foreach (var k in keys)
                sorted = sorted == null ? (k.Item2 ? items.OrderByDescending(k.Item1, Comparer) : items.OrderBy(k.Item1, Comparer))
                    : (k.Item2 ? sorted.ThenByDescending(k.Item1, Comparer) : sorted.ThenBy(k.Item1, Comparer));
            return (sorted ?? items).Take(options.MaxResultCount);
        }

        static object First(object v) => v is IList list ? list[0] : v;

        static readonly IComparer<object> Comparer = Comparer<object>.Create((a, b) =>
        {
            if (a is ManagementPackEnumeration ea) a = ea.DisplayName ?? ea.Name;
            if (b is ManagementPackEnumeration eb) b = eb.DisplayName ?? eb.Name;
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (a is string sa && b is string sb) return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
            if (a.GetType() == b.GetType() && a is IComparable c) return c.CompareTo(b);
            return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        });
    }

    internal class ListReader<TItem> : IDisposable
    {
        readonly IList<TItem> items;
        public ListReader(IEnumerable<TItem> items) { this.items = items.ToList(); }
        public int Count => items.Count;
        public TItem GetData(int index) => items[index];
        /// <summary>The items from index on (none for a count of 0 or less).</summary>
        public IList<TItem> GetRange(int index, int count) => count <= 0 ? new List<TItem>() : items.Skip(index).Take(count).ToList();
        public IEnumerator<TItem> GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }

    internal sealed class ObjectReader<T> : ListReader<T>, IObjectReader<T> where T : EnterpriseManagementObject
    {
        public ObjectReader(IEnumerable<T> items) : base(items) { }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class ProjectionReader<T> : ListReader<EnterpriseManagementObjectProjection>, IObjectProjectionReader<T> where T : EnterpriseManagementObject
    {
        public ProjectionReader(IEnumerable<EnterpriseManagementObjectProjection> items) : base(items) { }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One commit under the store's lock: objects saved, relationship instances linked and unlinked, objects deleted; one history transaction.</summary>
    internal sealed class CommitScope
    {
        readonly EnterpriseManagementGroup group;
        readonly ScsmStore store;
        readonly DateTime now = DateTime.UtcNow;
        readonly StoredTransaction transaction;

        CommitScope(EnterpriseManagementGroup group)
        {
            this.group = group;
            store = group.Store;
            transaction = new StoredTransaction { Date = now, User = group.GetUserName() };
        }

        public static void Run(EnterpriseManagementGroup group, Action<CommitScope> body)
        {
            lock (group.Store.Sync)
            {
                group.Store.ReadInstances(group);
                var scope = new CommitScope(group);
                body(scope);
                if (scope.transaction.Changes.Count > 0) group.Store.History.Add(scope.transaction);
            }
        }

        void Record(Guid objectId, EnterpriseManagementObjectHistoryChangeType type, Guid classId, Guid propertyId = default(Guid), object old = null, object @new = null) =>
            transaction.Changes.Add(new StoredChange { ObjectId = objectId, Type = type, ClassId = classId, PropertyId = propertyId, Old = old, New = @new });

        /// <summary>
        /// Inserts a new object (numbering its auto-increment properties) or writes the changed values of an existing one
        /// (every value with overwrite); a new object whose id is stored already gives it the values it sets.
        /// </summary>
        public void Save(EnterpriseManagementObject o, bool overwrite)
        {
            bool insert = !store.ObjectsById.TryGetValue(o.Id, out var s), changed = insert;
            if (insert)
            {
                Number(o);
                store.Add(s = new StoredObject { Id = o.Id, ClassId = o.Class.Id, TimeAdded = now });
                Record(o.Id, EnterpriseManagementObjectHistoryChangeType.Insert, o.Class.Id);
            }
            foreach (var p in o.Slots)
            {
                var value = PropertyValue.ToStored(o.Values.TryGetValue(p.Id, out var v) ? v : null);
                if (!insert && !overwrite && !o.IsNew && !o.Changed(p.Id) || !insert && o.IsNew && value == null) continue;
                var old = s.Values.TryGetValue(p.Id, out var ov) ? ov : null;
                if (PropertyValue.Same(old, value)) continue;
                if (value == null) s.Values.Remove(p.Id); else s.Values[p.Id] = value;
                if (p.Type != ManagementPackEntityPropertyTypes.binary)
                    Record(o.Id, insert ? EnterpriseManagementObjectHistoryChangeType.Insert : EnterpriseManagementObjectHistoryChangeType.Update, p.ParentElement.Id, p.Id, old, value);
                changed = true;
            }
            if (changed) { s.LastModified = now; s.LastModifiedBy = group.Me; }
            o.IsNew = false;
            o.TimeAdded = s.TimeAdded; o.LastModified = s.LastModified; o.LastModifiedBy = s.LastModifiedBy;
            o.Original = new Dictionary<Guid, object>(o.Values);
        }

        /// <summary>"{0}" in auto-increment properties (and in DisplayName) becomes the next number of the property's counter.</summary>
        void Number(EnterpriseManagementObject o)
        {
            long? first = null;
            foreach (var p in o.Slots.Where(p => p.AutoIncrement))
            {
                o.Values.TryGetValue(p.Id, out var v);
                if (v != null && !(v is string text && text.Contains("{0}"))) continue;
                var n = store.Counters[p.Id] = (store.Counters.TryGetValue(p.Id, out var c) ? c : 0) + 1;
                first = first ?? n;
                o.Values[p.Id] = v is string t ? t.Replace("{0}", n.ToString(CultureInfo.InvariantCulture)) : PropertyValue.Coerce(p, n, group);
            }
            var name = o.Slots.FirstOrDefault(p => p.Name == "DisplayName");
            if (first != null && name != null && o.Values.TryGetValue(name.Id, out var d) && d is string shown)
                o.Values[name.Id] = shown.Replace("{0}", first.Value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Creates the relationship instance (one per relationship, source and target) and stores the properties of values.</summary>
        public void Link(ManagementPackRelationship rel, Guid source, Guid target, EnterpriseManagementObjectBaseWithProperties values)
        {
            if (!store.ObjectsById.ContainsKey(source)) throw new ObjectNotFoundException(typeof(EnterpriseManagementObject), source);
            if (!store.ObjectsById.ContainsKey(target)) throw new ObjectNotFoundException(typeof(EnterpriseManagementObject), target);
            var r = store.Relations.FirstOrDefault(x => x.RelationshipId == rel.Id && x.SourceId == source && x.TargetId == target);
            if (r == null)
            {
                store.Relations.Add(r = new StoredRelation { Id = values?.Id ?? Guid.NewGuid(), RelationshipId = rel.Id, SourceId = source, TargetId = target, TimeAdded = now });
                Related(EnterpriseManagementObjectHistoryChangeType.Insert, r);
            }
            r.LastModified = now;
            if (values == null) return;
            foreach (var p in values.Slots)
                if (values.Values.TryGetValue(p.Id, out var v) && v != null) r.Values[p.Id] = PropertyValue.ToStored(v);
                else r.Values.Remove(p.Id);
            values.Id = r.Id; values.IsNew = false; values.LastModified = now;
            values.Original = new Dictionary<Guid, object>(values.Values);
        }

        public void Unlink(ManagementPackRelationship rel, Guid source, Guid target)
        {
            foreach (var r in store.Relations.Where(x => x.RelationshipId == rel.Id && x.SourceId == source && x.TargetId == target).ToList())
            {
                store.Relations.Remove(r);
                Related(EnterpriseManagementObjectHistoryChangeType.Delete, r);
            }
        }

        /// <summary>Deletes the object and every relationship instance it takes part in (an object deleted already is left alone).</summary>
        public void Delete(Guid id)
        {
            if (!store.ObjectsById.TryGetValue(id, out var s)) return;
            foreach (var r in store.Relations.Where(x => x.SourceId == id || x.TargetId == id).ToList())
            {
                store.Relations.Remove(r);
                Related(EnterpriseManagementObjectHistoryChangeType.Delete, r);
            }
            store.Remove(s);
            Record(id, EnterpriseManagementObjectHistoryChangeType.Delete, s.ClassId);
        }

        /// <summary>Records a relationship change in the history of both ends, which count as modified.</summary>
        void Related(EnterpriseManagementObjectHistoryChangeType type, StoredRelation r)
        {
            foreach (var end in new[] { r.SourceId, r.TargetId }.Distinct())
            {
                transaction.Changes.Add(new StoredChange { ObjectId = end, Type = type, IsRelationship = true, RelationshipId = r.RelationshipId, SourceId = r.SourceId, TargetId = r.TargetId });
                if (store.ObjectsById.TryGetValue(end, out var o)) o.LastModified = now;
            }
        }
    }
}
