// Stands in for the SCSM console's request offering wizard (Microsoft.EnterpriseManagement.ServiceManager.Applications.
// ServiceCatalog.Tasks.RequestOffering): the wizard data with its questions, their controls, output tokens and
// configurations, the templates they map to, the question configuration window and its forms, and the stock pages.
// The wizard reads the questions of an offering from its presentation mapping (their prompts, control classes and
// control configurations); the template, its objects and the output tokens are not read, and the stock save adds
// nothing of its own before the offering item goes to the console data layer.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;

namespace Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering
{
    /// <summary>The wizard data of a request offering: its questions and the template their answers map to.</summary>
    public class RequestOfferingWizardData : OfferingWizardData
    {
        private IDataItem template;

        public RequestOfferingWizardData(IDataItem offering)
            : base(offering)
        {
            RetrieveValues();
        }

        public ObservableCollection<Question> Questions { get; } = new ObservableCollection<Question>();

        /// <summary>The question that stands for the offering itself (its tokens are the offering's own).</summary>
        public Question DefaultQuestion { get; } = new Question();

        /// <summary>The output tokens that template properties can be mapped to.</summary>
        public ObservableCollection<QuestionOutputToken> ApplicablePropertyTargets { get; } = new ObservableCollection<QuestionOutputToken>();

        /// <summary>The object templates of <see cref="Template"/>, root first.</summary>
        public ObservableCollection<ObjectTemplate> RootTemplateObjectCollection { get; } = new ObservableCollection<ObjectTemplate>();

        public IDataItem Template
        {
            get
            {
                return template;
            }
            protected set
            {
                template = value;
                OnPropertyChanged("Template");
            }
        }

        /// <summary>The output tokens of each question before the one at <paramref name="questionIndex"/>.</summary>
        public Dictionary<Question, List<QuestionOutputToken>> GetTokenContext(int questionIndex)
        {
            return Questions.Take(questionIndex).ToDictionary(q => q, q => q.ControlObject.OutputTokens);
        }

        /// <summary>The questions that consume output tokens of <paramref name="question"/>.</summary>
        public List<Question> GetDependentQuestions(Question question)
        {
            return Questions.Where(q => q.ControlObject.TokenDependencies.ContainsKey(question)).ToList();
        }

        public override void AcceptChanges(WizardMode wizardMode)
        {
            AssignValues();
            ConsoleContextHelper.Instance.UpdateEnterpriseManagementObjectProjectionInstances(new[] { Offering });
            base.AcceptChanges(wizardMode);
        }

        /// <summary>Reads the questions of the offering: one per Source of its presentation mapping but the offering's own (empty Id).</summary>
        protected virtual void RetrieveValues()
        {
            string mapping = Offering["PresentationMappingTemplate"] as string;
            if (string.IsNullOrEmpty(mapping))
            {
                return;
            }

            foreach (XElement source in XDocument.Parse(mapping).Descendants("Source").Where(s => Guid.Parse((string)s.Attribute("Id")) != Guid.Empty))
            {
                Question question = new Question
                {
                    WizardData = this, Id = Guid.Parse((string)source.Attribute("Id")), SequenceId = (int)source.Attribute("Ordinal"), DisplayName = (string)source.Attribute("Prompt"),
                    Optional = (bool?)source.Attribute("Optional") ?? false, ReadOnly = (bool?)source.Attribute("ReadOnly") ?? false, Mapped = source.Element("Targets")?.HasElements == true,
                };
                string controlType = (string)source.Attribute("ControlType");
                question.ControlObject.ClassItem = SdkItems.Item(SdkItems.Group.EntityTypes.GetClasses(new ManagementPackClassCriteria("Name = '" + controlType + "'")).FirstOrDefault());
                XElement configuration = source.Element("ControlConfiguration");
                question.ControlObject.ControlConfiguration = new ControlConfiguration
                {
                    Configuration = configuration?.Element("Configuration")?.Elements().Select(c => (XmlElement)new XmlDocument().ReadNode(c.CreateReader())).FirstOrDefault(),
                    AddressableOutputs = configuration?.Element("AddressableOutputs")?.Elements().Select(o => new AddressableOutputsAddressableOutput
                    {
                        OutputName = (string)o.Attribute("OutputName"), OutputType = (string)o.Attribute("OutputType"), OutputTypeMetadata = (string)o.Attribute("OutputTypeMetadata"),
                    }).ToArray() ?? new AddressableOutputsAddressableOutput[0],
                };
                Questions.Add(question);
            }
        }

        /// <summary>Writes the questions and the template back into the offering.</summary>
        protected virtual void AssignValues()
        {
        }
    }

    public class TokenSource
    {
        public Guid Id { get; set; }
    }

    public class Token
    {
        public string TokenIdentifier { get; set; }

        public TokenSource TokenSource { get; set; }
    }

    /// <summary>A question of the offering, the source of the tokens its control outputs.</summary>
    public class Question : TokenSource
    {
        public Question()
        {
            ControlObject = new ControlObject(this);
        }

        public RequestOfferingWizardData WizardData { get; set; }

        public int SequenceId { get; set; }

        public string DisplayName { get; set; }

        public bool Optional { get; set; }

        public bool ReadOnly { get; set; }

        /// <summary>Whether an output of the question is mapped to a template property.</summary>
        public bool Mapped { get; set; }

        public ControlObject ControlObject { get; }
    }

    /// <summary>A value a question outputs, which template properties can be mapped to.</summary>
    public class QuestionOutputToken : Token
    {
        public QuestionOutputToken()
        {
        }

        public QuestionOutputToken(ManagementPackEntityPropertyTypes propertyType, string tokenIdentifier, Question source)
        {
            PropertyType = propertyType;
            TokenIdentifier = tokenIdentifier;
            DisplayName = tokenIdentifier;
            TokenSource = source;
            Mappable = true;
        }

        public string DisplayName { get; set; }

        public ManagementPackEntityPropertyTypes PropertyType { get; set; }

        public bool Mappable { get; set; }

        /// <summary>The enumeration an enum token's values come from.</summary>
        public Guid BoundEnumId { get; set; }

        /// <summary>The template properties mapped to this token.</summary>
        public ObservableCollection<PropertyTemplate> Properties { get; } = new ObservableCollection<PropertyTemplate>();

        /// <summary>Binds an enum token to the enumeration its values come from.</summary>
        public void Bind(object enumeration)
        {
            ManagementPackEnumeration managementPackEnumeration = enumeration as ManagementPackEnumeration;
            BoundEnumId = managementPackEnumeration == null ? Guid.Empty : managementPackEnumeration.Id;
        }

        public bool CanMapToType(ManagementPackEntityPropertyTypes propertyType)
        {
            return Mappable && PropertyType == propertyType;
        }
    }

    /// <summary>An object of the offering's template.</summary>
    public class ObjectTemplate
    {
        public string DisplayName { get; set; }

        public string FullPath { get; set; }

        /// <summary>The template object as a data item (its class is <c>$Class$</c>).</summary>
        public IDataItem DataItem { get; set; }

        public ObservableCollection<PropertyTemplate> Properties { get; } = new ObservableCollection<PropertyTemplate>();

        public ObservableCollection<ObjectTemplate> Children { get; } = new ObservableCollection<ObjectTemplate>();
    }

    /// <summary>A property of a template object, and the question token mapped to it.</summary>
    public class PropertyTemplate
    {
        public string DisplayName { get; set; }

        public string FullPath { get; set; }

        public QuestionOutputToken QuestionOutputToken { get; set; }
    }

    /// <summary>The control that asks a question: its portal control class, its form and its configuration.</summary>
    public class ControlObject : INotifyPropertyChanged
    {
        private ControlConfiguration controlConfiguration = new ControlConfiguration();

        public ControlObject(Question question)
        {
            Question = question;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Question Question { get; }

        /// <summary>The portal control class of the control.</summary>
        public IDataItem ClassItem { get; set; }

        /// <summary>The configuration form of the control class (its assembly and type name).</summary>
        public IDataItem FormItem { get; set; }

        public bool IsConfigurable
        {
            get { return FormItem != null; }
        }

        public ControlConfiguration ControlConfiguration
        {
            get
            {
                return controlConfiguration;
            }
            set
            {
                controlConfiguration = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ControlConfiguration"));
            }
        }

        public AddressableOutputsAddressableOutput[] AddressableOutputs
        {
            get { return ControlConfiguration?.AddressableOutputs ?? new AddressableOutputsAddressableOutput[0]; }
        }

        public List<QuestionOutputToken> OutputTokens { get; set; } = new List<QuestionOutputToken>();

        /// <summary>The tokens of earlier questions this control consumes, by question.</summary>
        public Dictionary<Question, List<QuestionOutputToken>> TokenDependencies { get; set; } = new Dictionary<Question, List<QuestionOutputToken>>();

        /// <summary>Drops what the control consumes from other questions.</summary>
        public void Reset()
        {
            TokenDependencies.Clear();
            if (ControlConfiguration != null)
            {
                ControlConfiguration.Dependencies = new DependenciesDependentOn[0];
            }
        }
    }

    /// <summary>The stored configuration of a control: its settings XML, its outputs and what it depends on.</summary>
    public class ControlConfiguration
    {
        public XmlElement Configuration { get; set; }

        public AddressableOutputsAddressableOutput[] AddressableOutputs { get; set; } = new AddressableOutputsAddressableOutput[0];

        public DependenciesDependentOn[] Dependencies { get; set; } = new DependenciesDependentOn[0];
    }

    public class AddressableOutputsAddressableOutput
    {
        public string OutputName { get; set; }

        public string OutputType { get; set; }

        public string OutputTypeMetadata { get; set; }
    }

    public class DependenciesDependentOn
    {
        public int Ordinal { get; set; }

        public bool OrdinalSpecified { get; set; }

        public string OutputName { get; set; }
    }

    /// <summary>
    /// The query of an instance picker control, the Details element of its configuration: the class or projection it
    /// lists, and how picks are related. What it does not read (the columns, multi-select) is kept as it stands.
    /// </summary>
    [XmlRoot("Details")]
    public class QueryConfiguration
    {
        public QueryConfigurationClassOrProjection ClassOrProjection { get; set; }

        public string Criteria { get; set; }

        public QueryConfigurationRelationshipConfiguration RelationshipConfiguration { get; set; }

        [XmlAnyAttribute]
        public XmlAttribute[] OtherAttributes { get; set; }

        [XmlAnyElement]
        public XmlElement[] OtherElements { get; set; }
    }

    public class QueryConfigurationClassOrProjection
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public bool IsProjection { get; set; }
    }

    public class QueryConfigurationRelationshipConfiguration
    {
        [XmlAttribute]
        public string RelationshipId { get; set; }

        [XmlAttribute]
        public bool AddSelectedItemsAsRelatedItems { get; set; }

        [XmlAttribute]
        public string RelatedItemRelationshipPath { get; set; }

        [XmlAttribute]
        public bool AddSelectedItemsAsAffectedConfigItems { get; set; }

        [XmlAttribute]
        public string AffectedItemRelationshipPath { get; set; }
    }

    public static class ControlObjectSerializers
    {
        public static XmlSerializer QueryConfigurationSerializer { get; } = new XmlSerializer(typeof(QueryConfiguration));
    }

    public static class Library
    {
        public static object FromXml(XmlSerializer serializer, string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return serializer.Deserialize(reader);
            }
        }

        public static string ToXml(XmlSerializer serializer, object value)
        {
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }
    }

    public static class QuestionCollectionUtility
    {
        /// <summary>A new list of the same tokens, for a form to edit.</summary>
        public static List<QuestionOutputToken> CloneTokens(List<QuestionOutputToken> tokens)
        {
            return new List<QuestionOutputToken>(tokens);
        }

        /// <summary>The text that names each question and the questions whose tokens it can no longer use.</summary>
        public static string GetDependencyErrorString(Dictionary<Question, List<Question>> dependentQuestions)
        {
            StringBuilder text = new StringBuilder("These questions use outputs that are no longer available and will be reset:");
            foreach (KeyValuePair<Question, List<Question>> dependent in dependentQuestions)
            {
                text.AppendLine().AppendFormat("{0} (uses {1})", dependent.Key.DisplayName, string.Join(", ", dependent.Value.Select(q => q.DisplayName)));
            }

            return text.ToString();
        }
    }

    /// <summary>The choices of the instance picker's advanced configuration: the template objects picks relate to.</summary>
    public class InstancePickerConfiguration : INotifyPropertyChanged
    {
        private ObjectTemplate relatedItemObjectTemplate;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<ObjectTemplate> ObjectTemplateCollection { get; set; }

        public ObjectTemplate RelatedItemObjectTemplate
        {
            get
            {
                return relatedItemObjectTemplate;
            }
            set
            {
                relatedItemObjectTemplate = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RelatedItemObjectTemplate"));
            }
        }
    }

    /// <summary>A form that configures a question's control inside the <see cref="ControlConfigurationWindow"/>.</summary>
    public interface IPortalControlConfigurationForm
    {
        void InitializeContext(PortalControlConfigurationFormWindowContext context);

        bool Save();

        bool Cancel();
    }

    /// <summary>The dialog that hosts a question's configuration form in <see cref="FormHost"/>.</summary>
    public class ControlConfigurationWindow : Window
    {
        public ControlConfigurationWindow()
        {
            Content = FormHost;
        }

        public ContentControl FormHost { get; } = new ContentControl();
    }

    /// <summary>What a configuration form works on: the question, its configuration and tokens, and the wizard data.</summary>
    public class PortalControlConfigurationFormWindowContext
    {
        private readonly ControlConfigurationWindow window;

        public PortalControlConfigurationFormWindowContext(ControlConfigurationWindow window)
        {
            this.window = window;
        }

        public RequestOfferingWizardData RequestOfferingWizardData { get; set; }

        public Question CurrentQuestion { get; set; }

        public ControlConfiguration ControlConfiguration { get; set; }

        public List<QuestionOutputToken> OutputTokens { get; set; }

        public Dictionary<Question, List<QuestionOutputToken>> QuestionToTokenList { get; set; }

        public Dictionary<Question, List<QuestionOutputToken>> QuestionToConsumedTokensList { get; set; }

        public IDataItem ManagementPackItem { get; set; }

        public string WindowTitle
        {
            get { return window.Title; }
            set { window.Title = value; }
        }
    }

    public class OverviewPage : WizardRegularPageBase
    {
    }

    public class QuestionPage : WizardRegularPageBase
    {
    }

    public class KnowledgeArticlePage : WizardRegularPageBase
    {
    }

    public class SummaryPage : WizardRegularPageBase
    {
    }
}
