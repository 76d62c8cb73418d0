// Stands in for the SCSM SDK's management pack loading: turns management pack XML (public SCSM schema) into the
// element objects of one management group; element ids follow IdRule, texts come from the connection's language.
// Stand-in data extension: an element may carry the attribute Id="{guid}" beside its ID; that Guid is then the
// element's id instead of the one the id rule computes from its name (also where its own pack refers to it by name;
// other packs reach it by Guid only). It is for the few elements whose ids the portal or the console extension
// hard-codes and that the id rule cannot give here (the portal: a service request type projection, three end-user
// folders; the console extension: the portal control classes, its script and External Query classes, its projections
// and its announcement settings class), nothing else.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.EnterpriseManagement.Configuration
{
    internal static class MpReader
    {
        static IEnumerable<XElement> All(XElement root, params string[] path)
        {
            IEnumerable<XElement> items = new[] { root };
            foreach (var p in path) items = items.SelectMany(i => i.Elements(p));
            return items;
        }

        static bool Flag(XElement x, string name, bool dflt = false) => bool.TryParse((string)x.Attribute(name), out var b) ? b : dflt;
        static int Int(XElement x, string name, int dflt) => int.TryParse((string)x.Attribute(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : dflt;

        /// <summary>
        /// Only the sections read below become elements in this stub. A management pack that the
        /// SDK loads also yields the elements of its other sections, such as the rules and monitors
        /// under Monitoring, which are skipped here.
        /// </summary>
        public static ManagementPack Read(PackSource source, EnterpriseManagementGroup group, List<Action> deferred)
        {
            var mp = new ManagementPack(source.Xml, source.Folder, group) { lastModified = source.LastModified, timeAdded = source.TimeAdded };
            var x = source.Xml;

            T Add<T>(XElement e, T element) where T : ManagementPackElement
            {
                element.name = (string)e.Attribute("ID");
                element.id = mp.ElementId(element.name);
                element.Host = mp;
                element.displayName = mp.Text(element.name, null, "Name") ?? element.name;
                element.description = mp.Text(element.name, null, "Description");
                if (source.Added.TryGetValue(element.name, out var added)) element.timeAdded = added;
                if (element is ManagementPackAccessibleElement a) a.Accessibility = (string)e.Attribute("Accessibility") == "Internal" ? ManagementPackAccessibility.Internal : ManagementPackAccessibility.Public;
                mp.Elements.Add(element);
                return element;
            }

            ManagementPackProperty Property(XElement p, ManagementPackElement owner)
            {
                var type = (string)p.Attribute("Type") ?? "string";
                var prop = new ManagementPackProperty
                {
                    Type = PropertyType(type),
                    Key = Flag(p, "Key"), AutoIncrement = Flag(p, "AutoIncrement"), CaseSensitive = Flag(p, "CaseSensitive"), Required = Flag(p, "Required"),
                    EnumType = mp.OptionalReference<ManagementPackEnumeration>((string)p.Attribute("EnumType")),
                    MaxLength = Int(p, "MaxLength", type == "richtext" ? 4000 : 256), MinLength = Int(p, "MinLength", 0),
                    MinValue = Int(p, "MinValue", int.MinValue), MaxValue = Int(p, "MaxValue", int.MaxValue), Scale = Int(p, "Scale", 0),
                    DefaultValue = (string)p.Attribute("DefaultValue"), RegEx = (string)p.Attribute("RegEx") ?? (string)p.Attribute("Regex"),
                };
                return Sub(prop, p, owner);
            }

            T Sub<T>(T sub, XElement e, ManagementPackElement owner) where T : ManagementPackSubElement
            {
                sub.name = (string)e.Attribute("ID");
                sub.id = mp.ElementId(owner.Name, sub.name);
                sub.parent = owner;
                sub.Host = mp;
                sub.displayName = mp.Text(owner.Name, sub.name, "Name") ?? sub.name;
                sub.description = mp.Text(owner.Name, sub.name, "Description");
                return sub;
            }

            foreach (var lp in All(x, "LanguagePacks", "LanguagePack"))
                mp.LanguagePacks.Add(new ManagementPackLanguagePack { name = (string)lp.Attribute("ID"), Host = mp, IsDefault = Flag(lp, "IsDefault") });

            foreach (var e in All(x, "TypeDefinitions", "EntityTypes", "ClassTypes", "ClassType"))
            {
                var c = Add(e, new ManagementPackClass
                {
                    Abstract = Flag(e, "Abstract"), Singleton = Flag(e, "Singleton"), Extension = Flag(e, "Extension"), Hosted = Flag(e, "Hosted"),
                    Base = mp.OptionalReference<ManagementPackClass>((string)e.Attribute("Base")),
                });
                foreach (var p in e.Elements("Property")) c.Own.Add(Property(p, c));
            }

            foreach (var e in All(x, "TypeDefinitions", "EntityTypes", "RelationshipTypes", "RelationshipType"))
            {
                var r = Add(e, new ManagementPackRelationship { Abstract = Flag(e, "Abstract"), Base = mp.OptionalReference<ManagementPackRelationship>((string)e.Attribute("Base")) });
                ManagementPackRelationshipEndpoint End(XElement end) => end == null ? null : Sub(new ManagementPackRelationshipEndpoint
                {
                    Type = mp.Reference<ManagementPackClass>((string)end.Attribute("Type")),
                    MinCardinality = Int(end, "MinCardinality", 0), MaxCardinality = Int(end, "MaxCardinality", int.MaxValue),
                }, end, r);
                r.Source = End(e.Element("Source"));
                r.Target = End(e.Element("Target"));
                foreach (var p in e.Elements("Property")) r.Own.Add(Property(p, r));
            }

            foreach (var e in All(x, "TypeDefinitions", "EntityTypes", "EnumerationTypes", "EnumerationValue"))
                Add(e, new ManagementPackEnumeration
                {
                    Parent = mp.OptionalReference<ManagementPackEnumeration>((string)e.Attribute("Parent")),
                    Ordinal = double.TryParse((string)e.Attribute("Ordinal"), NumberStyles.Float, CultureInfo.InvariantCulture, out var o) ? o : (double?)null,
                });

            foreach (var e in All(x, "TypeDefinitions", "EntityTypes", "TypeProjections", "TypeProjection"))
            {
                var tp = Add(e, new ManagementPackTypeProjection { Type = mp.Reference<ManagementPackClass>((string)e.Attribute("Type")) });
                deferred.Add(() => AddComponents(tp, tp.ComponentCollection, e));
            }

            foreach (var e in All(x, "Categories", "Category"))
                Add(e, new ManagementPackCategory
                {
                    Target = mp.Reference<ManagementPackElement>((string)e.Attribute("Target")),
                    Value = mp.Reference<ManagementPackEnumeration>((string)e.Attribute("Value")),
                });

            foreach (var e in All(x, "Templates", "ObjectTemplate"))
            {
                var t = Add(e, new ManagementPackObjectTemplate { TypeID = mp.Reference<ManagementPackElement>((string)e.Attribute("TypeID")) });
                ReadTemplate(e, t.PropertyCollection, t.ObjectCollection);
            }

            var presentation = x.Element("Presentation");
            if (presentation != null)
            {
                foreach (var e in All(presentation, "ViewTypes", "ViewType")) Add(e, new ManagementPackViewType());
                foreach (var e in All(presentation, "Views", "View"))
                    Add(e, new ManagementPackView
                    {
                        TypeID = mp.Reference<ManagementPackViewType>((string)e.Attribute("TypeID")),
                        Target = mp.OptionalReference<ManagementPackClass>((string)e.Attribute("Target")),
                        Configuration = string.Concat(e.Elements().Where(c => c.Name.LocalName != "Category").Select(c => c.ToString(SaveOptions.DisableFormatting))),
                    });
                foreach (var e in All(presentation, "Folders", "Folder"))
                    Add(e, new ManagementPackFolder { ParentFolder = mp.OptionalReference<ManagementPackFolder>((string)e.Attribute("ParentFolder")) });
                foreach (var e in All(presentation, "Forms", "Form"))
                    Add(e, new ManagementPackForm
                    {
                        Target = mp.Reference<ManagementPackElement>((string)e.Attribute("Target")),
                        Assembly = mp.OptionalReference<ManagementPackAssembly>((string)e.Attribute("Assembly")), TypeName = (string)e.Attribute("TypeName"),
                    });
                foreach (var e in All(presentation, "StringResources", "StringResource")) Add(e, new ManagementPackStringResource());
                foreach (var e in All(presentation, "ConsoleTasks", "ConsoleTask"))
                {
                    var t = Add(e, new ManagementPackConsoleTask
                    {
                        Target = mp.OptionalReference<ManagementPackClass>((string)e.Attribute("Target")),
                        Enabled = Flag(e, "Enabled", true), Comment = (string)e.Attribute("Comment"), Criteria = (string)e.Element("Criteria"),
                        Handler = (string)e.Element("Handler"), Assembly = mp.OptionalReference<ManagementPackAssembly>((string)e.Element("Assembly")),
                    });
                    foreach (var a in All(e, "Parameters", "Argument")) t.ArgumentCollection.Add(new ManagementPackConsoleTaskParameter((string)a.Attribute("Name"), a.Value));
                }
                foreach (var e in All(presentation, "FolderItems", "FolderItem"))
                    mp.FolderItems.Add(Tuple.Create(mp.Reference<ManagementPackFolder>((string)e.Attribute("Folder")).Id, mp.Reference<ManagementPackElement>((string)e.Attribute("ElementID")).Id));
                foreach (var e in All(presentation, "ImageReferences", "ImageReference"))
                    mp.ImageReferences.Add(new ManagementPackImageReference(mp.Reference<ManagementPackElement>((string)e.Attribute("ElementID")), mp.Reference<ManagementPackImage>((string)e.Attribute("ImageID"))));
            }

            foreach (var e in All(x, "Resources", "Image")) Add(e, new ManagementPackImage { FileName = (string)e.Attribute("FileName") });
            foreach (var e in All(x, "Resources", "Assembly"))
                Add(e, new ManagementPackAssembly { FileName = (string)e.Attribute("FileName"), QualifiedName = (string)e.Attribute("QualifiedName") });
            ExtensionReader.Read(mp, group);
            return mp;
        }

        static ManagementPackEntityPropertyTypes PropertyType(string type) =>
            Enum.TryParse(type, false, out ManagementPackEntityPropertyTypes t) || Enum.TryParse(type.ToLowerInvariant(), false, out t) ? t
            : throw new FormatException("Unknown property type " + type + ".");

        static void AddComponents(ITypeProjectionComponent parent, IList<ManagementPackTypeProjectionComponent> into, XElement e)
        {
            foreach (var c in e.Elements("Component"))
            {
                var comp = new ManagementPackTypeProjectionComponent(parent) { Alias = (string)c.Attribute("Alias"), Path = (string)c.Attribute("Path") };
                into.Add(comp);
                AddComponents(comp, comp.ComponentCollection, c);
            }
        }

        static void ReadTemplate(XElement e, IList<ManagementPackObjectTemplateProperty> props, IList<ManagementPackObjectTemplateObject> objects)
        {
            foreach (var p in e.Elements("Property")) props.Add(new ManagementPackObjectTemplateProperty { Path = (string)p.Attribute("Path"), MixedValue = p.Value });
            foreach (var o in e.Elements("Object"))
            {
                var obj = new ManagementPackObjectTemplateObject { Path = (string)o.Attribute("Path") };
                ReadTemplate(o, obj.PropertyCollection, obj.ObjectCollection);
                objects.Add(obj);
            }
        }

        /// <summary>The XML of a new or changed category or object template (references written as Guids).</summary>
        public static XElement Write(ManagementPackElement element)
        {
            switch (element)
            {
                case ManagementPackCategory c:
                    return new XElement("Category", new XAttribute("ID", c.Name), new XAttribute("Target", c.Target.Id.ToString("B")), new XAttribute("Value", c.Value.Id.ToString("B")));
                case ManagementPackObjectTemplate t:
                    var x = new XElement("ObjectTemplate", new XAttribute("ID", t.Name), new XAttribute("TypeID", t.TypeID.Id.ToString("B")));
                    WriteTemplate(x, t.PropertyCollection, t.ObjectCollection);
                    return x;
                // Only new categories and object templates can be stored in this stub. The SDK
                // also lets other new elements, such as classes or folders, be added to an
                // unsealed pack and saved.
                default:
                    throw new NotSupportedException("The SCSM stand-in cannot store a new " + element.GetType().Name + ".");
            }
        }

        static void WriteTemplate(XElement x, IList<ManagementPackObjectTemplateProperty> props, IList<ManagementPackObjectTemplateObject> objects)
        {
            foreach (var p in props) x.Add(new XElement("Property", new XAttribute("Path", p.Path), p.MixedValue ?? ""));
            foreach (var o in objects)
            {
                var ox = new XElement("Object", new XAttribute("Path", o.Path));
                WriteTemplate(ox, o.PropertyCollection, o.ObjectCollection);
                x.Add(ox);
            }
        }

        /// <summary>Where the XML of an element kind lives in a pack.</summary>
        public static string[] Section(ManagementPackElement element) =>
            element is ManagementPackCategory ? new[] { "Categories" } : element is ManagementPackObjectTemplate ? new[] { "Templates" } : null;
    }
}
