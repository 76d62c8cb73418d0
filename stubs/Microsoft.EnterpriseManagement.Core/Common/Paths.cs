// Stands in for the SCSM SDK's path elements (Microsoft.EnterpriseManagement.Common): the parsed form of
// "$Context/Path[Relationship='alias!Rel' SeedRole='Target' TypeConstraint='alias!Class']/Property[Type='alias!Class']/Prop$"
// (names resolved through a pack's references, or Guids), "$Target/..." and "$MPElement[Name='alias!X']$"; ToString
// gives the Guid form, ToString(mp) the alias form. Also the non-public members the portal reaches by reflection:
// RelationshipPathElement(string, bool) and ResolvePath(ManagementPack, IManagementPackStore).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Common
{
    public enum RelationshipPathElementSeedRole { Source, Target }

    public abstract class PathElement
    {
        PathElement child;

        public PathElement ChildElement
        {
            get => child;
            set { child = value; if (value != null) value.ParentElement = this; }
        }

        public PathElement ParentElement { get; private set; }

        internal abstract string Step(Func<ManagementPackElement, string> name);

        /// <summary>Refers to an element by "alias!Name" when mp can name its pack, else by Guid.</summary>
        internal static Func<ManagementPackElement, string> Names(ManagementPack mp) => e =>
        {
            var owner = e.GetManagementPack();
            if (mp == null || owner == null) return e.Id.ToString();
            if (owner.Id == mp.Id) return e.Name;
            var alias = mp.References.FirstOrDefault(r => r.Value.Id == owner.Id).Key;
            return alias == null ? e.Id.ToString() : alias + "!" + e.Name;
        };
    }

    public class SeedPathElement : PathElement
    {
        string seedWord = "Context";
        bool isElement;

        public ManagementPackElementReference<ManagementPackClass> Seed { get; set; }

        public static bool TryParse(string path, EnterpriseManagementGroup managementGroup, out SeedPathElement seedPathElement) =>
            TryParse(path, null, managementGroup, out seedPathElement);

        /// <summary>Parses a seed path; names go through managementPack's references (Guids and unique names without it).</summary>
        public static bool TryParse(string path, ManagementPack managementPack, EnterpriseManagementGroup managementGroup, out SeedPathElement seedPathElement)
        {
            seedPathElement = null;
            try { seedPathElement = Parse(path, new Resolver(managementPack, managementGroup)); }
            catch (Exception ex) when (ex is ObjectNotFoundException || ex is FormatException || ex is InvalidCastException) { }
            return seedPathElement != null;
        }

        static readonly Regex MPElement = new Regex(@"^\$MPElement\[Name\s*=\s*['""]([^'""]+)['""]\]\$$");
        static readonly Regex Head = new Regex(@"^\$(Context|Target)/(.*)\$$", RegexOptions.Singleline);

        static SeedPathElement Parse(string path, Resolver resolve)
        {
            path = path?.Trim() ?? "";
            var m = MPElement.Match(path);
            if (m.Success)
            {
                var e = resolve.Element<ManagementPackElement>(m.Groups[1].Value);
                return new SeedPathElement { isElement = true, Seed = new ManagementPackElementReference<ManagementPackClass>(e.ManagementGroup, e.Id, e.Name) };
            }
            m = Head.Match(path);
            if (!m.Success) return null;
            var seed = new SeedPathElement { seedWord = m.Groups[1].Value };
            PathElement last = seed;
            foreach (var step in Steps(m.Groups[2].Value))
            {
                PathElement next;
                if (step.StartsWith("Path[", StringComparison.Ordinal)) next = RelationshipPathElement.FromStep(step, resolve);
                else
                {
                    var pm = PropertyStep.Match(step);
                    if (!pm.Success) return null;
                    var cls = resolve.Element<ManagementPackClass>(pm.Groups[1].Value);
                    var name = pm.Groups[2].Value;
                    next = new PropertyPathElement(Guid.TryParse(name, out var propId) ? cls[propId] : cls[name]);
                }
                last.ChildElement = next;
                last = next;
            }
            switch (seed.ChildElement)
            {
                case RelationshipPathElement r:
                    var rel = r.Relationship.GetElement();
                    seed.Seed = (r.SeedRole == RelationshipPathElementSeedRole.Source ? rel.Source : rel.Target).Type;
                    break;
                case PropertyPathElement p:
                    seed.Seed = (ManagementPackClass)p.Property.GetSubElement().ParentElement;
                    break;
            }
            return seed;
        }

        static readonly Regex PropertyStep = new Regex(@"^Property\[Type\s*=\s*'([^']+)'\]/(.+)$");

        static IEnumerable<string> Steps(string text)
        {
            while (text.StartsWith("Path[", StringComparison.Ordinal))
            {
                int end = text.IndexOf(']');
                yield return text.Substring(0, end + 1);
                text = text.Substring(end + 1).TrimStart('/');
            }
            if (text.Length > 0) yield return text;
        }

        internal override string Step(Func<ManagementPackElement, string> name) => null;

        string Text(Func<ManagementPackElement, string> name)
        {
            if (isElement) return "$MPElement[Name='" + name(Seed.GetElementAny()) + "']$";
            var steps = new List<string>();
            for (var e = ChildElement; e != null; e = e.ChildElement) steps.Add(e.Step(name));
            return "$" + seedWord + "/" + string.Join("/", steps) + "$";
        }

        public override string ToString() => Text(e => e.Id.ToString());
        public string ToString(ManagementPack managementPack) => Text(Names(managementPack));
    }

    public class RelationshipPathElement : PathElement
    {
        string unresolved;

        public RelationshipPathElement(ManagementPackRelationship relationship) { Relationship = relationship; }

        // Reached by reflection (PathElementExtensions.GetPathElement): a path text resolved later by ResolvePath.
        RelationshipPathElement(string path, bool isRelative) { unresolved = path; }

        public ManagementPackElementReference<ManagementPackRelationship> Relationship { get; private set; }
        public RelationshipPathElementSeedRole SeedRole { get; set; }
        public ManagementPackElementReference<ManagementPackClass> TypeConstraint { get; set; }

        // Reached by reflection (PathElementExtensions.ResolvePath): resolves the path text against the pack's references.
        void ResolvePath(ManagementPack managementPack, IManagementPackStore managementGroup)
        {
            var m = Regex.Match(unresolved ?? "", @"Path\[[^\]]*\]");
            if (!m.Success) throw new FormatException("Not a relationship path: " + unresolved);
            var resolved = FromStep(m.Value, new Resolver(managementPack, managementGroup as EnterpriseManagementGroup));
            Relationship = resolved.Relationship; SeedRole = resolved.SeedRole; TypeConstraint = resolved.TypeConstraint;
        }

        static readonly Regex Attribute = new Regex(@"(\w+)\s*=\s*'([^']*)'");

        internal static RelationshipPathElement FromStep(string step, Resolver resolve)
        {
            var attrs = Attribute.Matches(step).Cast<Match>().ToDictionary(a => a.Groups[1].Value, a => a.Groups[2].Value, StringComparer.OrdinalIgnoreCase);
            var result = new RelationshipPathElement(resolve.Element<ManagementPackRelationship>(attrs["Relationship"]));
            if (attrs.TryGetValue("SeedRole", out var role) && role.Equals("Target", StringComparison.OrdinalIgnoreCase)) result.SeedRole = RelationshipPathElementSeedRole.Target;
            if (attrs.TryGetValue("TypeConstraint", out var tc) && tc.Length > 0) result.TypeConstraint = resolve.Element<ManagementPackClass>(tc);
            return result;
        }

        internal override string Step(Func<ManagementPackElement, string> name)
        {
            var sb = new StringBuilder("Path[Relationship='" + name(Relationship.GetElement()) + "'");
            if (SeedRole == RelationshipPathElementSeedRole.Target) sb.Append(" SeedRole='Target'");
            if (TypeConstraint != null) sb.Append(" TypeConstraint='" + name(TypeConstraint.GetElement()) + "'");
            return sb.Append("]").ToString();
        }

        public override string ToString() => Step(e => e.Id.ToString());
    }

    public class PropertyPathElement : PathElement
    {
        public PropertyPathElement(ManagementPackProperty property) { Property = new ManagementPackSubElementReference<ManagementPackProperty>(property); }

        public ManagementPackSubElementReference<ManagementPackProperty> Property { get; }

        internal override string Step(Func<ManagementPackElement, string> name)
        {
            var cls = name(Property.GetSubElement().ParentElement);
            return "Property[Type='" + cls + "']/" + (Guid.TryParse(cls, out _) ? Property.Id.ToString() : Property.Name);
        }

        public override string ToString() => Step(e => e.Id.ToString());
    }

    /// <summary>Finds elements named in a path: through a pack's references, by Guid, or by a name unique in the group.</summary>
    internal sealed class Resolver
    {
        readonly ManagementPack mp;
        readonly EnterpriseManagementGroup group;
        public Resolver(ManagementPack mp, EnterpriseManagementGroup group) { this.mp = mp; this.group = group ?? mp?.ManagementGroup; }

        public T Element<T>(string text) where T : ManagementPackElement
        {
            text = text.Trim();
            if (mp != null && mp.TryResolve(text, out var id, out _) || Guid.TryParse(text, out id))
                return group.Model.Find(id) as T ?? throw new ObjectNotFoundException(typeof(T), "Cannot find " + typeof(T).Name + " '" + text + "'.");
            var name = text.Substring(text.IndexOf('!') + 1);
            return group.Model.Elements.OfType<T>().SingleOrDefault(e => e.Name == name) ?? throw new ObjectNotFoundException(typeof(T), "Cannot find " + typeof(T).Name + " '" + text + "'.");
        }
    }
}
