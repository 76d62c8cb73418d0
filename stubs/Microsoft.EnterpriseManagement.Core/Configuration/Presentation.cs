// Stands in for the SCSM SDK's presentation and template elements (Microsoft.EnterpriseManagement.Configuration):
// views, view types, folders, forms, images, assemblies, string resources, console tasks and object templates.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.EnterpriseManagement.Common;

namespace Microsoft.EnterpriseManagement.Configuration
{
    public class ManagementPackViewType : ManagementPackAccessibleElement { internal ManagementPackViewType() { } }

    public class ManagementPackView : ManagementPackAccessibleElement
    {
        internal ManagementPackView() { }
        public ManagementPackElementReference<ManagementPackViewType> TypeID { get; internal set; }
        public ManagementPackElementReference<ManagementPackClass> Target { get; internal set; }
        /// <summary>The view's XML after its Category: the Data and Presentation elements as a fragment.</summary>
        public string Configuration { get; internal set; }
        public IList<Guid> ParentFolderIds => GetFolders().Select(f => f.Id).ToList();
        public ManagementPackElementCollection<ManagementPackFolder> GetFolders() => new ManagementPackElementCollection<ManagementPackFolder>(ManagementGroup.Model.FoldersOf(Id));
    }

    public class ManagementPackFolder : ManagementPackAccessibleElement
    {
        /// <summary>
        /// The constructor is internal in this stub, so outside code cannot create a folder. The
        /// SDK's folder class has a public constructor that takes a pack, a name and an
        /// accessibility.
        /// </summary>
        internal ManagementPackFolder() { }
        public ManagementPackElementReference<ManagementPackFolder> ParentFolder { get; internal set; }

        public ManagementPackElementCollection<ManagementPackFolder> GetSubFolders() =>
            new ManagementPackElementCollection<ManagementPackFolder>(ManagementGroup.Model.Elements.OfType<ManagementPackFolder>().Where(f => f.ParentFolder != null && f.ParentFolder.Id == Id));

        /// <summary>The elements that the folder items of any pack put in this folder.</summary>
        public ManagementPackElementCollection<T> GetItems<T>() where T : ManagementPackElement =>
            new ManagementPackElementCollection<T>(ManagementGroup.Model.FolderItems(Id).OfType<T>());
    }

    public class ManagementPackForm : ManagementPackAccessibleElement
    {
        internal ManagementPackForm() { }
        public ManagementPackElementReference<ManagementPackElement> Target { get; internal set; }
        /// <summary>The assembly that holds the form's class, and the class.</summary>
        public ManagementPackElementReference<ManagementPackAssembly> Assembly { get; internal set; }
        public string TypeName { get; internal set; }
    }

    /// <summary>An assembly the pack ships for the console (Resources/Assembly).</summary>
    public class ManagementPackAssembly : ManagementPackAccessibleElement
    {
        internal ManagementPackAssembly() { }
        public string FileName { get; internal set; }
        public string QualifiedName { get; internal set; }
    }

    public class ManagementPackImage : ManagementPackAccessibleElement
    {
        internal ManagementPackImage() { }
        internal string FileName;
    }

    public class ManagementPackImageReference
    {
        internal ManagementPackImageReference(ManagementPackElementReference<ManagementPackElement> element, ManagementPackElementReference<ManagementPackImage> image) { ElementID = element; ImageID = image; }
        public ManagementPackElementReference<ManagementPackElement> ElementID { get; }
        public ManagementPackElementReference<ManagementPackImage> ImageID { get; }
    }

    public class ManagementPackStringResource : ManagementPackAccessibleElement
    {
        internal ManagementPackStringResource() { }

        /// <summary>Name and Description of the string in one language; throws when the pack has no text in it.</summary>
        public ManagementPackDisplayString GetDisplayString(string languageCode)
        {
            var ds = GetManagementPack().DisplayString(languageCode, Name)
                ?? throw new ObjectNotFoundException(typeof(ManagementPackDisplayString), "No display string for " + Name + " in language " + languageCode + ".");
            return new ManagementPackDisplayString((string)ds.Element("Name"), (string)ds.Element("Description"));
        }

        public ManagementPackDisplayString GetDisplayString(CultureInfo culture) => GetDisplayString(culture.ThreeLetterWindowsLanguageName);
    }

    public class ManagementPackConsoleTask : ManagementPackAccessibleElement
    {
        internal ManagementPackConsoleTask() { }
        public ManagementPackElementReference<ManagementPackClass> Target { get; internal set; }
        public bool Enabled { get; internal set; }
        public string Comment { get; internal set; }
        public string Criteria { get; internal set; }
        public string Handler { get; internal set; }
        /// <summary>The assembly that holds the handler's class.</summary>
        public ManagementPackElementReference<ManagementPackAssembly> Assembly { get; internal set; }
        public IList<ManagementPackConsoleTaskParameter> ArgumentCollection { get; } = new List<ManagementPackConsoleTaskParameter>();
    }

    public class ManagementPackConsoleTaskParameter
    {
        internal ManagementPackConsoleTaskParameter(string name, string value) { Name = name; MixedValue = value; }
        public string Name { get; }
        public string MixedValue { get; }
    }

    public class ManagementPackObjectTemplate : ManagementPackAccessibleElement
    {
        internal ManagementPackObjectTemplate() { }
        public ManagementPackObjectTemplate(ManagementPack managementPack, string name) : base(managementPack, name) { }

        /// <summary>The class or type projection the template fills.</summary>
        public ManagementPackElementReference<ManagementPackElement> TypeID { get; set; }

        /// <summary>The class of a class template; for a projection template, the projection's type.</summary>
        public ManagementPackElementReference<ManagementPackClass> TypeConstraint
        {
            get
            {
                var e = TypeID?.TryGetElement();
                return e is ManagementPackClass c ? c : (e as ManagementPackTypeProjection)?.Type;
            }
        }

        public IList<ManagementPackObjectTemplateProperty> PropertyCollection { get; } = new List<ManagementPackObjectTemplateProperty>();
        public IList<ManagementPackObjectTemplateObject> ObjectCollection { get; } = new List<ManagementPackObjectTemplateObject>();
    }

    public class ManagementPackObjectTemplateProperty
    {
        public ManagementPackObjectTemplateProperty() { }
        public string Path { get; set; }
        public string MixedValue { get; set; }
    }

    public class ManagementPackObjectTemplateObject
    {
        public ManagementPackObjectTemplateObject() { }
        public string Path { get; set; }
        public IList<ManagementPackObjectTemplateProperty> PropertyCollection { get; } = new List<ManagementPackObjectTemplateProperty>();
        public IList<ManagementPackObjectTemplateObject> ObjectCollection { get; } = new List<ManagementPackObjectTemplateObject>();
    }
}
