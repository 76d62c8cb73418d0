/*
 * Models a service-request offering loaded from a management group object, along with the
 * questions its presentation mapping defines. RequestOffering reads the offering's stored
 * properties and resolves its target template and that template's type projection. It then parses
 * the stored presentation-mapping XML into question objects, which an injected registrator
 * creates. GetPropertiesFromRO maps each question target path to management pack properties.
 * Multi-segment paths are walked through FindChildActivtiy and GetPathElement, following
 * relationships from the offering's projection. RequestOfferingQuestion reads one Source element;
 * GeneralFieldConfiguration turns nested XML into nested EMObject values; ROConfiguration routes
 * XML input into an overridable Init.
 */
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using obsaLin.ITSMPortal.Shared.Model;
using obsaLin.ITSMPortal.Shared.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    public class RequestOffering : Offering
    {
        /// <summary>
        /// Raised only when the TargetTemplate setter receives a different reference, after the
        /// general PropertyChanged notification, and carries the previous and new template.
        /// </summary>
        public event PropertyChangedExtEventHandler TargetTemplateChanged;

        protected void OnTargetTemplateChanged(object oldValue, object newValue)
        {
            if (TargetTemplateChanged != null)
                TargetTemplateChanged(this, new PropertyChangedExtEventArgs("TargetTemplate", oldValue, newValue));
        }

        /// <summary>
        /// Overrides the base class's extension type name with a fixed literal, so the text must be
        /// kept exactly as written.
        /// </summary>
        protected override string ExtensionTypeName
        {
            get
            {
                return "ReqeustOffering";
            }
        }

        /// <summary>
        /// Used only by ParsePresentationMappingTemplate to build one question per Source element;
        /// if it is null there, parsing throws ArgumentNullException.
        /// </summary>
        private IQuestionTypeRegistrator questionTypeRegistrator = null;
        private string _estimatedTimeToCompletion;

        /// <summary>
        /// Unlike TargetTemplate, this setter raises changing and changed notifications even when
        /// the new value equals the old one; HideGotoRequestButton and TypeProjection behave the
        /// same way.
        /// </summary>
        public string EstimatedTimeToCompletion
        {
            get
            {
                return _estimatedTimeToCompletion;
            }
            set
            {
                OnPropertyChanging("EstimatedTimeToCompletion");
                _estimatedTimeToCompletion = value;
                OnPropertyChanged("EstimatedTimeToCompletion");
            }
        }

        private bool _hideGotoRequestButton;

        public bool HideGotoRequestButton
        {
            get
            {
                return _hideGotoRequestButton;
            }
            set
            {
                OnPropertyChanging("HideGotoRequestButton");
                _hideGotoRequestButton = value;
                OnPropertyChanged("HideGotoRequestButton");
            }
        }

        /// <summary>
        /// There is no setter: ParsePresentationMappingTemplate clears and refills this same
        /// instance, so code holding the collection sees the new questions.
        /// </summary>
        private SmartCollection<RequestOfferingQuestion> questions = new SmartCollection<RequestOfferingQuestion>();
        public SmartCollection<RequestOfferingQuestion> Questions
        {
            get
            {
                return questions;
            }
        }


        private ManagementPackObjectTemplate targetTemplate;
        public ManagementPackObjectTemplate TargetTemplate
        {
            get
            {
                return targetTemplate;
            }
            set
            {
                // This is a reference comparison, so assigning the template already held raises
                // none of the three notifications.
                if (targetTemplate != value)
                {
                    OnPropertyChanging("TargetTemplate");
                    object oldValue = targetTemplate;
                    targetTemplate = value;
                    OnPropertyChanged("TargetTemplate");
                    // The specific event fires last, so handlers of the general PropertyChanged
                    // already see the new template in the field.
                    OnTargetTemplateChanged(oldValue, targetTemplate);
                }
            }
        }

        /// <summary>
        /// Raw XML text taken from the offering's PresentationMappingTemplate property; it is only
        /// ever parsed in ParsePresentationMappingTemplate.
        /// </summary>
        private string presentationMappingTemplate;

        /// <summary>
        /// This is the projection behind TargetTemplate, and FindChildActivtiy starts its component
        /// walk from it.
        /// </summary>
        private ManagementPackTypeProjection typeProjection;
        public ManagementPackTypeProjection TypeProjection
        {
            get
            {
                return typeProjection;
            }
            set
            {
                OnPropertyChanging("TypeProjection");
                typeProjection = value;
                OnPropertyChanged("TypeProjection");
            }
        }



        /// <summary>
        /// Both loading constructors assign the registrator before calling ReadProperties, because
        /// ReadProperties ends by parsing the questions, which needs it.
        /// </summary>
        public RequestOffering(Guid offeringId, IMGService mgService, IQuestionTypeRegistrator questionTypeRegistrator)
            : base(offeringId, mgService, Constants.TP_System_RequestOffering_ProjectionType)
        {
            this.questionTypeRegistrator = questionTypeRegistrator;
            ReadProperties();
        }
        public RequestOffering(EnterpriseManagementObject emoOffering, IQuestionTypeRegistrator questionTypeRegistrator)
            : base(emoOffering)
        {
            this.questionTypeRegistrator = questionTypeRegistrator;
            this.ReadProperties();
        }
        /// <summary>
        /// This constructor does not call ReadProperties, so Questions stays empty and the template
        /// and projection stay null until they are assigned.
        /// </summary>
        public RequestOffering(IMGService mgService, IQuestionTypeRegistrator questionTypeRegistrator)
            : base(mgService)
        {
            this.questionTypeRegistrator = questionTypeRegistrator;
        }

        /// <summary>
        /// Reads two string properties from the offering object. TargetTemplate is parsed as an
        /// ExtensionIdentifier, and the Guid from it is used to fetch the template. The template's
        /// TypeID must name a type projection. An empty target template, or one based on a plain
        /// class, throws. Any failure is traced and rethrown.
        /// </summary>
        protected override void ReadProperties()
        {
            using (Tracer trace = new Tracer())
            {
                try
                {
                    presentationMappingTemplate =
                            (string)((EnterpriseManagementObjectBaseWithProperties)this.emoOffering.Object)[null, "PresentationMappingTemplate"].Value;

                    if (!string.IsNullOrEmpty((string)((EnterpriseManagementObjectBaseWithProperties)this.emoOffering.Object)[null, "TargetTemplate"].Value))
                    {
                        var extensionIdentifier = ExtensionIdentifier.Parse((string)((EnterpriseManagementObjectBaseWithProperties)this.emoOffering.Object)[null, "TargetTemplate"].Value);
                        // Assigning through the property raises the change notifications and
                        // TargetTemplateChanged whenever the fetched template differs from the one
                        // currently held.
                        TargetTemplate = ManagementGroup.Templates.GetObjectTemplate(ExtensionIdentifier.GetGuidID(extensionIdentifier));

                        // If the template's TypeID names a class rather than a projection, the
                        // as-cast yields null and the next check rejects it.
                        TypeProjection = TargetTemplate.TypeID.GetElement() as ManagementPackTypeProjection;
                        if (TypeProjection == null)
                            throw new Exception("Templates based on class are not supported");
                    }
                    else
                        throw new ArgumentNullException("Target template can't be empty");

                    // Questions are parsed after the template and projection are set, so each
                    // question's AdditionalConfiguration, which receives this offering, sees them
                    // already assigned.
                    this.ParsePresentationMappingTemplate();

                }
                catch (Exception e)
                {
                    trace.WriteExceptionTrace(e, "Unhandled exception in RequestOffering.ReadProperties");
                    // A bare throw keeps the original stack trace after the exception has been
                    // logged.
                    throw;
                }
            }
        }

        /// <summary>
        /// Expects the path Root/Data/PresentationMappingTemplate/Sources. If Data,
        /// PresentationMappingTemplate or Sources is missing, Questions is left empty and no error
        /// is raised. XML that does not parse throws from XDocument.Parse, and that error is traced
        /// and rethrown. Questions are added in the document order of their Source elements.
        /// </summary>
        private void ParsePresentationMappingTemplate()
        {
            using (Tracer trace = new Tracer())
            {
                try
                {
                    if (questionTypeRegistrator == null)
                        throw new ArgumentNullException("questionTypeRegistrator");

                    // Clearing first keeps repeated parses from adding duplicate questions.
                    this.Questions.Clear();

                    // The level check skips formatting the display name and id when debug tracing
                    // is off.
                    if (trace.TraceLevel >= LogTraceLevel.Debug)
                        trace.WriteTrace(LogTraceLevel.Debug, "Parse PresentationMappingTemplate for object {0} ({1})", this.emoOffering.Object.DisplayName, this.emoOffering.Object.Id);

                    XDocument presentationMappingTemplate = XDocument.Parse(this.presentationMappingTemplate);
                    if (presentationMappingTemplate.Root.Element("Data") != null && presentationMappingTemplate.Root.Element("Data").Element("PresentationMappingTemplate") != null)
                    {
                        var sources = presentationMappingTemplate.Root.Element("Data").Element("PresentationMappingTemplate").Element("Sources");
                        if (sources != null)
                        {
                            foreach (var source in sources.Elements("Source"))
                            {
                                // Each question is created from its Source element, configured
                                // against this offering, and stamped with the offering object's Id
                                // as its parent, all before it is added.
                                RequestOfferingQuestion question = questionTypeRegistrator.CreateQuestionInstance(source);
                                question.AdditionalConfiguration(this);
                                question.ParetROId = this.emoOffering.Object.Id;
                                Questions.Add(question);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    trace.WriteExceptionTrace(e, "Unhandled exception in RequestOffering.ParsePresentationMappingTemplate");
                    throw;
                }
            }
        }

        public override void Save()
        {
            base.Save();
        }
        /// <summary>
        /// Returns one property per target whose final name resolves. Targets that do not resolve
        /// are skipped, so the list can be shorter than Targets. A one-segment path is looked up on
        /// the offering object's own class. Longer paths first walk to a related object and then
        /// look up the last segment on that object's class.
        /// </summary>
        internal List<ManagementPackProperty> GetPropertiesFromRO(RequestOfferingQuestion question)
        {
            using (Tracer trace = new Tracer())
            {
                var mpProperties = new List<ManagementPackProperty>();

                trace.WriteTrace(LogTraceLevel.Debug, "Try to get properties for question {0}", question.Prompt);
                foreach (var target in question.Targets)
                {
                    ManagementPackProperty prop = null;

                    trace.WriteTrace(LogTraceLevel.Debug, "Target Path: {0}", target.Path);

                    // The separator is the two-character "'/". For example, "Rel?Name='X'/Title"
                    // splits into "Rel?Name='X" and "Title": one navigation segment and one
                    // property name.
                    string[] targetPaths = target.Path.Split(new string[]{"'/"}, StringSplitOptions.RemoveEmptyEntries);
                    if (targetPaths.Length == 1)
                    {
                        if (this.EMO.Object.GetLeastDerivedNonAbstractClass().TryGetProperty(targetPaths[0], PropertyExtensionMode.All, out prop))
                        {
                            mpProperties.Add(prop);
                        }
                    }
                    else
                    {


                        // Passing true excludes the last segment from the walk, because that
                        // segment is the property name rather than a relationship step.
                        var objCurActivity = this.FindChildActivtiy(targetPaths, true);



                        if (objCurActivity == null)
                        {
                            trace.WriteTrace(LogTraceLevel.Error, "Activity not found in type projection {0} for paths {1}", this.EMO.Object, targetPaths);
                            throw new ArgumentNullException("objCurActivity", "The activity not found");
                        }

                        if (objCurActivity.Object.GetLeastDerivedNonAbstractClass().TryGetProperty(targetPaths.Last(), PropertyExtensionMode.All, out prop))
                        {
                            mpProperties.Add(prop);
                        }
                    }

                }
                return mpProperties;
            }
        }

        /// <summary>
        /// Each segment must be "seedpath?name=value". The seed path is resolved to a relationship,
        /// the current object's related objects at the far endpoint are listed, and the first one
        /// whose property equals the value becomes current. When no related object matches, the
        /// current object stays unchanged and the next segment is resolved from it. An empty
        /// related list, or a malformed segment, throws.
        /// </summary>
        private IComposableProjection FindChildActivtiy(string[] targetPaths, bool isObject)
        {
            using (Tracer trace = new Tracer())
            {
                // With isObject false, every segment is treated as navigation; with true, the
                // final segment is left for the caller.
                int iLoopCount = isObject ? targetPaths.Length - 1 : targetPaths.Length;

                IComposableProjection objDEFind = EMO;
                // The projection component is advanced alongside the object so that each seed path
                // can be anchored to the component's target type.
                ITypeProjectionComponent objProjectionFind = TypeProjection;

                for (var index = 0; index < iLoopCount; index++)
                {
                    var targetPath = targetPaths[index];
                    // Exactly one '?' is required, so a segment with none, or with two, is
                    // rejected.
                    var pathParts = targetPath.Split('?');
                    if (pathParts.Length != 2)
                    {
                        throw new Exception("Unsupported path: " + targetPath);
                    }

                    trace.WriteTrace(LogTraceLevel.Debug, "Try to get seed path for element '{0}' in management pack '{1}'", pathParts[0], ManagementPack.Name);
                    var seedPath = this.GetPathElement(pathParts[0], ManagementPack);
                    if (seedPath == null)
                        throw new Exception(string.Format("Unable to resolve path '{0}'", pathParts[0]));

                    // Once no projection component remains, the seed path keeps whatever seed it
                    // was parsed with.
                    if (objProjectionFind != null)
                        seedPath.Seed = objProjectionFind.TargetType;

                    //Trace
                    trace.WriteTrace(LogTraceLevel.Debug, "seedPath data:");
                    trace.WriteTrace(LogTraceLevel.Debug, "\tseedPath.ChildElement: {0}", seedPath.ChildElement);
                    trace.WriteTrace(LogTraceLevel.Debug, "\tseedPath.ParentElement: {0}", seedPath.ParentElement);
                    trace.WriteTrace(LogTraceLevel.Debug, "\tseedPath.Seed: {0}", seedPath.Seed);

                    var pathElement = (RelationshipPathElement)seedPath.ChildElement;
                    if (pathElement == null)
                        throw new ArgumentNullException("pathElement", string.Format("The path in {0} can't be resolved", targetPath));

                    trace.WriteTrace(LogTraceLevel.Debug, "pathElement.Relationship.Name: {0}", pathElement.Relationship.Name);
                    trace.WriteTrace(LogTraceLevel.Debug, "pathElement.SeedRole: {0}", pathElement.SeedRole);

                    //Ende Trace

                    var relation = pathElement.Relationship.GetElement();

                    // When the path's seed plays the Source role, the walk moves to the
                    // relationship's Target end, and otherwise to its Source end.
                    var currentEndpoint = (pathElement.SeedRole == RelationshipPathElementSeedRole.Source) ? relation.Target : relation.Source;
                    trace.WriteTrace(LogTraceLevel.Debug, "currentEndpoint: {0}", currentEndpoint.Name);

                    var classTypeConstraint = (pathElement.TypeConstraint == null) ? null : pathElement.TypeConstraint.GetElement();

                    trace.WriteTrace(LogTraceLevel.Debug, "classTypeConstraint: {0}", (classTypeConstraint == null) ? "{null}" : classTypeConstraint.Name);

                    IList<IComposableProjection> listRelated;
                    // Without a type constraint, every related object at that endpoint is
                    // returned; with one, only objects of the constraining class are returned.
                    if (classTypeConstraint == null)
                        listRelated = objDEFind[currentEndpoint];
                    else
                        listRelated = objDEFind[currentEndpoint, classTypeConstraint];

                    if ((listRelated == null) || (listRelated.Count <= 0))
                    {
                        throw new Exception(string.Format("The object in projection by path '{0}' not found", pathParts[0]));
                    }

                    // For "Name='X", splitting on '=' gives "Name" and "'X". Trim then removes the
                    // quote, leaving X. A value that itself contains '=' yields more than two
                    // parts and is rejected.
                    var criterias = pathParts[1].Split('=');
                    if (criterias.Length != 2)
                    {
                        throw new Exception("Unsupported criteria: " + pathParts[1]);
                    }


                    foreach (var objChild in listRelated)
                    {
                        string strSource = criterias[1].Trim('\'');
                        // The comparison uses string equality, so it is case-sensitive and must
                        // match exactly.
                        if ((string)objChild.Object[null, criterias[0]].Value == strSource)
                        {
                            objDEFind = objChild;
                            if (objProjectionFind != null)
                            {
                                // The component advances to the first child component for that
                                // endpoint, whichever related object matched, or becomes null when
                                // none exists.
                                if (objProjectionFind[currentEndpoint].Count > 0)
                                {
                                    objProjectionFind = objProjectionFind[currentEndpoint][0];
                                }
                                else
                                    objProjectionFind = null;
                            }
                            // Only the first matching related object is followed; later matches
                            // are ignored.
                            break;
                        }
                    }
                }
                return objDEFind;
            }
        }



        /// <summary>
        /// Tries to parse the path against the given pack and returns whatever TryParse produced,
        /// so a failed parse returns null and the caller then throws. Only a
        /// ManagementPackException leads to a retry against the activity management library pack;
        /// any other exception is logged and rethrown.
        /// </summary>
        private SeedPathElement GetPathElement(string path, ManagementPack tpMp)
        {
            using (Tracer trace = new Tracer())
            {
                try
                {
                    SeedPathElement retParh = null;

                    trace.WriteTrace(LogTraceLevel.Debug, "Try get path from '{0}'", path);
                    SeedPathElement seedPath = null;
                    SeedPathElement.TryParse(path, tpMp, this.ManagementGroup, out seedPath);
                    retParh = seedPath;
                    return retParh;
                }
                catch (Exception e)
                {
                    trace.WriteTrace(LogTraceLevel.Error, "Unable to parse path '{0}': {1}", path, e.Message);
                    if (e is ManagementPackException)
                    {
                        try
                        {
                            ManagementPack tpMpAct = ManagementGroup.ManagementPacks.GetManagementPack(Constants.MP_ServiceManager_ActivityManagement_Library);
                            // The retry parses once against the library pack; an exception there
                            // is reported by the catch below.
                            SeedPathElement seedPathAct = null;
                            SeedPathElement.TryParse(path, tpMpAct, this.ManagementGroup, out seedPathAct);
                            return seedPathAct;
                        }
                        catch (Exception exc)
                        {
                            trace.WriteTrace(LogTraceLevel.Error, "Unable to get path using ServiceManager.ActivityManagement.Library management pack");
                            throw exc;
                        }
                    }
                    else
                        throw e;

                }
            }
        }
    }

    /// <summary>
    /// Base class for a question read from one Source element. Subclasses supply Configuration,
    /// which the Prompt setter writes the default value into.
    /// </summary>
    public abstract class RequestOfferingQuestion
    {
        private string prompt = "";
        private Dictionary<int, string> dependentOn = new Dictionary<int, string>();
        private Dictionary<string, string> addressableOutputs = new Dictionary<string, string>();
        private List<QuestionTarget> targets = new List<QuestionTarget>();
        private FieldConfiguration configuration;

        public RequestOfferingQuestion()
        {
        }

        /// <summary>
        /// Id, Optional, ReadOnly and Ordinal are mandatory attributes: a missing one fails on
        /// .Value, and unparsable text throws a format error. Assigning Prompt here calls the
        /// abstract Configuration, so a subclass must already return an object when this base
        /// constructor runs. A field initializer does this, because C# runs those before the base
        /// constructor.
        /// </summary>
        public RequestOfferingQuestion(XElement xSource)
        {
            using (Tracer trace = new Tracer())
            {
                this.Id = new Guid(xSource.Attribute("Id").Value);
                this.Optional = Boolean.Parse(xSource.Attribute("Optional").Value);
                this.ReadOnly = Boolean.Parse(xSource.Attribute("ReadOnly").Value);
                this.Ordinal = Int32.Parse(xSource.Attribute("Ordinal").Value);
                if (xSource.Attribute("Prompt") != null)
                {
                    this.Prompt = xSource.Attribute("Prompt").Value;
                }
                if (xSource.Element("Targets") != null)
                {
                    foreach (var target in xSource.Element("Targets").Elements("Target"))
                    {
                        this.Targets.Add(new QuestionTarget(target));
                    }
                }

                if (xSource.Element("ControlConfiguration") != null)
                {
                    if (xSource.Element("ControlConfiguration").Element("Dependencies") != null)
                        foreach (var dependencie in xSource.Element("ControlConfiguration").Element("Dependencies").Elements("DependentOn"))
                        {
                            int dependentOnOrdinal = Int32.Parse(dependencie.Attribute("Ordinal").Value);
                            // When an ordinal repeats, its first OutputName is kept, but the flag
                            // below is still evaluated for every entry.
                            if (!this.DependentOn.Keys.Contains(dependentOnOrdinal))
                                this.DependentOn.Add(dependentOnOrdinal, dependencie.Attribute("OutputName").Value);
                            // A dependency on ordinal 0 is recorded but does not mark the question
                            // as depending on another one; for example, Ordinal="2" sets the flag,
                            // while Ordinal="0" alone leaves it false.
                            if (dependentOnOrdinal > 0)
                            {
                                this.DependentFromOther = true;
                            }
                        }
                    if (xSource.Element("ControlConfiguration").Element("AddressableOutputs") != null)
                        foreach (var addressableOuput in xSource.Element("ControlConfiguration").Element("AddressableOutputs").Elements("AddressableOutput"))
                        {
                            // Dictionary.Add throws if two AddressableOutput elements share an
                            // OutputName, unlike dependencies, which silently skip repeats.
                            this.AddressableOutputs.Add(addressableOuput.Attribute("OutputName").Value, addressableOuput.Attribute("OutputType").Value);
                        }
                }
            }
        }

        public abstract FieldConfiguration Configuration
        {
            get;
            set;
        }

        public Guid Id
        {
            get;
            set;
        }

        public Guid ParetROId
        {
            get;
            set;
        }

        public int Ordinal
        {
            get;
            set;
        }

        public bool ReadOnly
        {
            get;
            set;
        }

        public bool Optional
        {
            get;
            set;
        }

        public string ControlType
        {
            get
            {
                return this.GetControlType();
            }
        }

        /// <summary>
        /// Maps the control type string by exact, case-sensitive match, so any unlisted or
        /// differently cased name yields Unknown.
        /// </summary>
        internal RequestOfferingControlTypeEnum ControlTypeEnum
        {
            get
            {
                switch (this.ControlType)
                {
                    case "System.SupportingItem.PortalControl.InstancePicker":
                        return RequestOfferingControlTypeEnum.InsancePickerField; 
                    case "System.SupportingItem.PortalControl.DateTime":
                        return RequestOfferingControlTypeEnum.DateField;
                    case "System.SupportingItem.PortalControl.String":
                        return RequestOfferingControlTypeEnum.StringField;
                    case "System.SupportingItem.PortalControl.Double":
                        return RequestOfferingControlTypeEnum.DoubleField;
                    case "System.SupportingItem.PortalControl.Integer":
                        return RequestOfferingControlTypeEnum.IntField;
                    case "System.SupportingItem.PortalControl.InlineList":
                        return RequestOfferingControlTypeEnum.InnerListField; 
                    case "System.SupportingItem.PortalControl.FileAttachment":
                        return RequestOfferingControlTypeEnum.AttachmentField;
                    case "System.SupportingItem.PortalControl.List":
                        return RequestOfferingControlTypeEnum.MPListField;
                    case "System.SupportingItem.PortalControl.Boolean":
                        return RequestOfferingControlTypeEnum.TrueFalseField;
                    case "obsaLin.ITSMPortal.PortalControl.PageBreak":
                        return RequestOfferingControlTypeEnum.PageBreak;
                    case "obsaLin.ITSMPortal.PortalControl.RepeatingTable":
                        return RequestOfferingControlTypeEnum.RepeatingTable;
                    default:
                        return RequestOfferingControlTypeEnum.Unknown;
                }
            }
        }

        /// <summary>
        /// If the prompt contains the default-value token, the token's first captured group becomes
        /// Configuration.DefaultValue, and every occurrence of the matched text is removed from the
        /// stored prompt. Only the first match supplies the default.
        /// </summary>
        public string Prompt
        {
            get
            {
                return prompt;
            }
            set
            {
                prompt = value;

                Match match = Constants.Token_DefaultValueRegex.Match(this.prompt);

                if (match.Success)
                {
                    this.Configuration.DefaultValue = match.Groups[1].Value;
                    this.prompt = prompt.Replace(match.Value, "");
                }
            }
        }

        /// <summary>
        /// Set to true by the XML constructor when any dependency refers to an ordinal above zero.
        /// </summary>
        public bool DependentFromOther { get; set; }

        public Dictionary<int, string> DependentOn
        {
            get
            {
                return this.dependentOn;
            }
        }

        public Dictionary<string, string> AddressableOutputs
        {
            get
            {
                return this.addressableOutputs;
            }
        }

        public List<QuestionTarget> Targets
        {
            get
            {
                return this.targets;
            }
        }

        /// <summary>
        /// Hook called by ParsePresentationMappingTemplate right after a question is created; the
        /// base version does nothing.
        /// </summary>
        public virtual void AdditionalConfiguration(RequestOffering offering)
        { }

        public RootCondition Conditions
        {
            get;
            set;
        }
        /// <summary>
        /// A question with Ordinal 3 and Prompt "Name" renders as "3: Name".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: {1}", this.Ordinal, this.Prompt);
        }
    }

    /// <summary>
    /// Copies child elements, recursively, into EMObject entries keyed by local name, so namespaces
    /// are dropped and attributes are ignored. For example,
    /// &lt;C&gt;&lt;A&gt;1&lt;/A&gt;&lt;B&gt;&lt;D&gt;x&lt;/D&gt;&lt;/B&gt;&lt;/C&gt; gives A =
    /// "1", and B becomes a nested EMObject with D = "x".
    /// </summary>
    public class GeneralFieldConfiguration : EMObject
    {
        public GeneralFieldConfiguration() : base() { }
        public GeneralFieldConfiguration(XElement xConfigDetails)
        {
            this.ParseConfiguration(xConfigDetails, this);
        }
        private void ParseConfiguration(XElement config, EMObject obj)
        {
            foreach (XElement xElem in config.Elements())
            {
                // An element with children becomes a nested EMObject; a leaf element stores its
                // text value.
                if (xElem.HasElements)
                {
                    EMObject objSubConfig = new EMObject();
                    ParseConfiguration(xElem, objSubConfig);
                    obj[xElem.Name.LocalName] = objSubConfig;
                }
                else
                {
                    obj[xElem.Name.LocalName] = xElem.Value;
                }
            }
        }
    }

    /// <summary>
    /// Base for configuration objects built from XML. Both XML constructors route non-null input
    /// into Init. Because Init runs inside the base constructor, an override executes before the
    /// subclass constructor body, which can overwrite what Init set. ToXml returns an empty string
    /// unless overridden.
    /// </summary>
    public abstract class ROConfiguration : NotifyPropertyChanged
    {
        public ROConfiguration()
        {

        }

        public ROConfiguration(XElement xColumnDetails)
        {
            if (xColumnDetails != null)
                this.Init(xColumnDetails);
        }

        public ROConfiguration(System.Xml.XmlElement xmlColumnConfig)
        {
            if (xmlColumnConfig != null)
            {
                // The XmlElement is converted by reparsing its OuterXml, so both input forms reach
                // Init as an XElement.
                XElement xTableColumnConfig = XElement.Parse(xmlColumnConfig.OuterXml);
                if (xTableColumnConfig != null)
                    this.Init(xTableColumnConfig);
            }
        }

        protected virtual void Init(XElement xColumnDetails)
        { }

        public virtual string ToXml()
        {
            return "";
        }
    }
}
