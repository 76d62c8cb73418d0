/*
 * Loads a request offering object by id, resolves the object template it targets and that
 * template's type projection, and turns the offering's PresentationMappingTemplate XML into an
 * ordered list of ROQuestion objects. The constructor fixes the call order: ReadTemplate must set
 * the template and projection before ParsePresentationMappingTemplate uses them, and the question
 * list must exist before ParseCustomDataForQuestion applies extended settings from a companion
 * extension object found by DisplayName. For string questions, the maximum length is narrowed to
 * the limits of the class properties the question writes to. GetPropertiesFromRO finds those
 * properties by walking relationship paths with FindChildActivtiy and GetPathElement, and
 * AddChildActivities loads contained activities into the projection when a path needs them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.Extensions.Localization;
using Jaldania.ITSMPortal.Shared.RO;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.EnterpriseManagement;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
	/// <summary>
	/// Parses one request offering per instance; the public state is fully built by the time the
	/// constructor returns, or the constructor throws.
	/// </summary>
	public class ROParser
	{
		public List<ROPage> ListROPages { get; private set; }
		public EnterpriseManagementObject EmoRO { get; private set; }
		public ManagementPackTypeProjection TypeProjection { get; private set; }
		/// <summary>
		/// Replaced with a new list on each ParsePresentationMappingTemplate call. Its order is the
		/// order of the Source elements in the XML, and ParseCustomDataForQuestion relies on that
		/// order when it treats DependFrom values and the previous entry as list indexes.
		/// </summary>
		private List<ROQuestion> listQuestions;
		/// <summary>
		/// Returns the same list instance, so ParseCustomDataForQuestion changes these questions in
		/// place rather than building copies.
		/// </summary>
		public List<ROQuestion> ListQuestions
		{
			get
			{
				return listQuestions;
			}
		}
		public ManagementPack ROManagementPack { get; private set; }

		/// <summary>
		/// Keys are portal control type names and values are field type names. The file attachment
		/// control maps to an empty string rather than to a type.
		/// </summary>
		public Dictionary<string, string> MapControlTypeToFieldType { get; private set; } = new Dictionary<string, string>();
		/// <summary>
		/// Maps each multi-mapping Path attribute to its Template text; it stays empty when the
		/// offering has no extension object.
		/// </summary>
		public Dictionary<string, string> MultiMappingProperties { get; private set; } = new Dictionary<string, string>();
		/// <summary>
		/// Set only by ReadTemplate; it is null until that method runs.
		/// </summary>
		private ManagementPackObjectTemplate curTemplate;

		public ManagementPackObjectTemplate Template
		{
			get
			{
				return curTemplate;
			}
		}

		/// <summary>
		/// Assigned only when the extension object holds a non-null Configuration value; otherwise
		/// it stays null.
		/// </summary>
		public RequestOfferingConfiguration AdditionalConfiguration { get; set; }

		private ISdkService _sdkService;
		private string defaultPageTitle;
		private bool isFreeMode;

		/// <summary>
		/// The control map, the page title and the license flag are set before
		/// InitROHelperInternal, because question parsing reads the page title and the free-mode
		/// check reads the flag.
		/// </summary>
		public ROParser(Guid roId, ISdkService sdkService)
		{
			this._sdkService = sdkService;
			// Fill map between ROControlTypes and Mapper ControlTypes
			MapControlTypeToFieldType.Add("System.SupportingItem.PortalControl.Boolean", "bool");
			MapControlTypeToFieldType.Add("System.SupportingItem.PortalControl.DateTime", "datetime");
			MapControlTypeToFieldType.Add("System.SupportingItem.PortalControl.Double", "double");
			MapControlTypeToFieldType.Add("System.SupportingItem.PortalControl.FileAttachment", String.Empty);
			MapControlTypeToFieldType.Add("System.SupportingItem.PortalControl.InlineList", "string");
			MapControlTypeToFieldType.Add("System.SupportingItem.PortalControl.Integer", "int");
			MapControlTypeToFieldType.Add("System.SupportingItem.PortalControl.List", "enum");
			MapControlTypeToFieldType.Add("System.SupportingItem.PortalControl.String", "string");

			// Used as the page title for every question that carries a Prompt attribute, so it
			// must be assigned before parsing begins.
			this.defaultPageTitle = ((IStringLocalizer)sdkService.GlobalLocalizer)["EndUserDefaultPageTitle"];
			this.isFreeMode = sdkService.CacheHelper.LicenseModel.IsInFreeMode;
			InitROHelperInternal(roId);
		}

		/// <summary>
		/// Relationship class cached by AddChildActivities on first use, so later recursion does
		/// not look it up again.
		/// </summary>
		ManagementPackRelationship relWIContainsAC;
		/// <summary>
		/// Fetches the offering, resolves the template and management pack, and parses the base
		/// questions. Extended data is applied only if an extension object exists. A missing
		/// extension object is not an error; it simply leaves the base questions as they are.
		/// </summary>
		private void InitROHelperInternal(Guid roId)
		{
			using (var tracer = new Tracer()) {
				this.EmoRO = _sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(roId, ObjectQueryOptions.Default);
				this.ReadTemplate();

				// Projections whose target type derives from the service request class take their
				// management pack from a type projection looked up by a fixed id; all others use
				// the management pack that defines their own projection. FindChildActivtiy later
				// resolves path names against this pack.
				if (TypeProjection.TargetType.IsSubtypeOf(_sdkService.MG.EntityTypes.GetClass(Constants.Class_System_WorkItem_ServiceRequest)))
				{
					this.ROManagementPack = _sdkService.MG.EntityTypes.GetTypeProjection(new Guid("4A66EE5A-5EBC-1C0E-362A-BA6BBDB8C7FE")).GetManagementPack();
				}
				else
				{
					this.ROManagementPack = TypeProjection.GetManagementPack();
				}

				this.ParsePresentationMappingTemplate();

				EnterpriseManagementObject emoCustomROData = GetRequestOfferingExtensionObject(EmoRO);

				// Returning here keeps the questions from the presentation mapping only. Because
				// the free-mode check comes after this point, free mode rejects only offerings
				// that actually have an extension object.
				if (emoCustomROData == null)
					return;

				if (isFreeMode)
				{
					throw new Exception("ITSM Portal Request Offering Extensions are not supported in the Free Edition of ITSM Portal");
				}

				// Custom question data is applied first, then the multi-mappings; both read the
				// same extension object.
				this.ParseCustomDataForQuestion(emoCustomROData);
				this.MultiMappingProperties = ParseMultiMappingForQuestion(emoCustomROData);
			}
		}

		/// <summary>
		/// Reads the TargetTemplate property as an extension identifier, loads the template by its
		/// GUID, and requires the template's type to be a type projection; a class-based template
		/// throws. Calling it again replaces the template and projection but leaves the parsed
		/// questions untouched.
		/// </summary>
		public void ReadTemplate()
		{
			string propGuidValue = (string)EmoRO[null, "TargetTemplate"].Value;
			var tplExtId = ExtensionIdentifier.Parse(propGuidValue);
			this.curTemplate = _sdkService.MG.Templates.GetObjectTemplate(ExtensionIdentifier.GetGuidID(tplExtId));
			this.TypeProjection = curTemplate.TypeID.GetElement() as ManagementPackTypeProjection;
			if (this.TypeProjection == null) {
				throw new Exception("Templates based on class are not supported");
			}
		}

		/// <summary>
		/// Looks up the extension object whose DisplayName is a fixed prefix followed by the
		/// offering's Path, in the management group the offering came from. It returns the first
		/// match, or null after writing an info trace. A null offering throws.
		/// </summary>
		public static EnterpriseManagementObject GetRequestOfferingExtensionObject(EnterpriseManagementObject sourceRo)
		{
			using (var tracer = new Tracer()) {
				if (sourceRo == null)
					throw new ArgumentNullException("sourceRO");

				// For example, a Path of Offering1 yields the criteria DisplayName =
				// 'ITSMPortal_Offering1' restricted to the extension class.
				EnterpriseManagementObjectCriteria searchExtensionObject = new EnterpriseManagementObjectCriteria(
					string.Format("DisplayName = 'ITSMPortal_{0}'", sourceRo[null, "Path"].Value),
					sourceRo.ManagementGroup.EntityTypes.GetClass(Constants.Class_obsaLin_Extensions_ITSMPortalCMDB));
				EnterpriseManagementObject emoCustomROData = sourceRo.ManagementGroup.EntityObjects.GetObjectReader<EnterpriseManagementObject>(searchExtensionObject, ObjectQueryOptions.Default).FirstOrDefault();

				if (emoCustomROData == null)
					tracer.WriteTrace(LogTraceLevel.Info, "Custom RO object for RO {0} with Path '{1}' not found", new object[] { sourceRo.Id, sourceRo[null, "Path"].Value });

				return emoCustomROData;
			}
		}

		/// <summary>
		/// Batch form of the single lookup, using one query for all offerings. The management group
		/// and extension class are taken from the first element. An empty list returns an empty
		/// dictionary without querying. Every input offering gets an entry, with a null value when
		/// no match exists, and duplicate offering ids make Dictionary.Add throw.
		/// </summary>
		public static Dictionary<Guid,EnterpriseManagementObject> GetRequestOfferingExtensionObjects(IList<EnterpriseManagementObject> roList)
		{
			using (var tracer = new Tracer()) {
				if (roList == null)
					throw new ArgumentNullException("roList");

				var resultList = new Dictionary<Guid, EnterpriseManagementObject>();
				if (roList.Count == 0)
					return resultList;

				// With two offerings whose Paths are A and B, the joined criteria reads
				// DisplayName = 'ITSMPortal_A' or DisplayName = 'ITSMPortal_B'.
				var sourcePaths = roList.Select(ro => string.Format("DisplayName = 'ITSMPortal_{0}'", ro[null, "Path"].Value)).ToArray();

				EnterpriseManagementObjectCriteria searchExtensionObject = new EnterpriseManagementObjectCriteria(
					string.Join(" or ", sourcePaths),
					roList[0].ManagementGroup.EntityTypes.GetClass(Constants.Class_obsaLin_Extensions_ITSMPortalCMDB));
				
				IObjectReader<EnterpriseManagementObject> allExtensionObjects = roList[0].ManagementGroup.EntityObjects.GetObjectReader<EnterpriseManagementObject>(searchExtensionObject, ObjectQueryOptions.Default);

				foreach (var ro in roList)
				{
					// Matches are paired with offerings in memory by an exact DisplayName
					// comparison built the same way as the criteria.
					var emoCustomROData = allExtensionObjects.FirstOrDefault(ext => ext.DisplayName.Equals(string.Format("ITSMPortal_{0}", ro[null, "Path"].Value)));
					if (emoCustomROData == null)
						tracer.WriteTrace(LogTraceLevel.Info, "Custom RO object for RO {0} with Path '{1}' not found", new object[] { ro.Id, ro[null, "Path"].Value });

					resultList.Add(ro.Id, emoCustomROData);
				}

				return resultList;
			}
		}

		/// <summary>
		/// Passing Guid.Empty selects every Source element.
		/// </summary>
		public void ParsePresentationMappingTemplate(bool skipPropertyRetrieval = false)
		{
			this.ParsePresentationMappingTemplate(Guid.Empty, skipPropertyRetrieval);
		}

		/// <summary>
		/// Rebuilds the question list from the Sources of the PresentationMappingTemplate XML,
		/// keeping either all sources or only the one whose Id equals questionId. Unless
		/// skipPropertyRetrieval is set, string questions have their length limits narrowed to
		/// those of the target properties.
		/// </summary>
		public void ParsePresentationMappingTemplate(Guid questionId, bool skipPropertyRetrieval = false)
		{
			using (var tracer = new Tracer()) {
				this.listQuestions = new List<ROQuestion>();
				if (tracer.TraceLevel >= LogTraceLevel.Debug) {
					tracer.WriteTrace(LogTraceLevel.Debug, "Parse PresentationMappingTemplate for object {0} ({1})", new object[] { this.EmoRO.DisplayName, this.EmoRO.Id });
				}
				// Build connection between proper TypePtojection and List<ROQuestions>
				// Used "child projection" in request
				// Treats a path element for an aggregate relationship as a child projection.
				// see https://technet.microsoft.com/en-us/library/Microsoft.EnterpriseManagement.Common.EnterpriseManagementObjectProjection%28v=SCSM.10%29.aspx?f=255&MSPPError=-2147217396
				var tmpObj = new EnterpriseManagementObjectProjection(_sdkService.MG, curTemplate);
				// Get XML with config for mapping
				string prMapTemplateString = (string)EmoRO[null, "PresentationMappingTemplate"].Value;
				// Parse XML and add it to the ROQuestion
				XDocument prMapTemplateDocument = XDocument.Parse(prMapTemplateString);
				// When the Data or PresentationMappingTemplate element is missing, the list is
				// left empty rather than an error being thrown.
				if (prMapTemplateDocument.Root.Element("Data") != null && prMapTemplateDocument.Root.Element("Data").Element("PresentationMappingTemplate") != null)
				{
					XElement data_PresentationMappingTemplate = prMapTemplateDocument.Root.Element("Data").Element("PresentationMappingTemplate");
					XElement sources = data_PresentationMappingTemplate.Element("Sources");
					if (sources != null)
					{
						// The Guid conversion runs before the Guid.Empty test, so every Source
						// needs a parseable Id attribute even when all questions are wanted.
						foreach (XElement source in sources.Elements("Source").Where(elem => new Guid(elem.Attribute("Id").Value) == questionId ||
									questionId == Guid.Empty))
						{
							// ParetROId links each question back to the offering it was read from.
							ROQuestion curQuestion = new ROQuestion(source, TypeProjection.TargetType);
							curQuestion.ParetROId = this.EmoRO.Id;

							// Only sources with a Prompt attribute get page data and the default
							// page title.
							if (source.Attribute("Prompt") != null)
							{
								ROPage.SetPageData(curQuestion, defaultPageTitle);
							}

							// The effective limit is the smallest of the configured maximum (when
							// LimitStringLength is on) and each target property's MaxLength.
							// Example: configured 500 with the limit on, properties 256 and 4000,
							// gives 256. With the limit off and one property of 4000, the result
							// is 4000 and the limit is switched on.
							if (curQuestion.ControlTypeEnum == ROControlType.StringField && !skipPropertyRetrieval)
							{
								if (curQuestion.Configuration == null)
								{
									curQuestion.Configuration = new StringFieldConfiguration();
								}

								// int.MaxValue serves as the no-limit marker that the check below
								// tests against.
								int maxLength = int.MaxValue;

								if (((StringFieldConfiguration)curQuestion.Configuration).LimitStringLength)
								{
									maxLength = ((StringFieldConfiguration)curQuestion.Configuration).MaximumLength;
								}

								var properties = GetPropertiesFromRO(curQuestion, tmpObj);

								foreach (var prop in properties)
								{
									maxLength = prop.MaxLength < maxLength ? prop.MaxLength : maxLength;
								}

								((StringFieldConfiguration)curQuestion.Configuration).MaximumLength = maxLength;

								// The limit is switched on only when a finite bound came from the
								// properties, and MinimumLength is then reset to 0. With no
								// targets and the limit off, MaximumLength becomes int.MaxValue
								// and the limit stays off.
								if (
									maxLength < Int32.MaxValue &&
									!((StringFieldConfiguration)curQuestion.Configuration).LimitStringLength
									)
								{
									((StringFieldConfiguration)curQuestion.Configuration).LimitStringLength = true;
									((StringFieldConfiguration)curQuestion.Configuration).MinimumLength = 0;
								}
							}

							// Questions are appended in XML order, which is the index order later
							// code depends on.
							this.listQuestions.Add(curQuestion);
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads the MultiMappings XML from the extension object. Each child of Data/MultiMappings
		/// contributes its Path attribute as key and its Template element text as value. A null or
		/// empty value gives an empty dictionary, and a repeated Path makes Add throw.
		/// </summary>
		Dictionary<String, String> ParseMultiMappingForQuestion(EnterpriseManagementObject emoCustomROData)
		{
			using (var tracer = new Tracer()) {
				Dictionary<String, String> listMappings = new Dictionary<String, String>();
				String roMultiMapping = (String)emoCustomROData[null, "MultiMappings"].Value;

				if (!String.IsNullOrEmpty(roMultiMapping))
				{
					tracer.WriteTrace(LogTraceLevel.Debug, "Try to parse MultiMappings {0}", new object[] { roMultiMapping });
					XDocument questionDocument = XDocument.Parse(roMultiMapping);
					if (questionDocument != null)
					{
						XElement data = questionDocument.Root.Element("Data").Element("MultiMappings");
						IEnumerable<XElement> multiMappings = data.Elements();

						foreach (XElement multiMapping in multiMappings)
						{
							listMappings.Add(multiMapping.Attribute(XName.Get("Path")).Value, multiMapping.Element("Template").Value);
						}
					}
				}
				return listMappings;
			}
		}

		/// <summary>
		/// Parse the extended question configuration of the request offering
		/// </summary>
		private void ParseCustomDataForQuestion(EnterpriseManagementObject emoCustomROData)
		{
			// For each question, in list order, finds the configuration element whose Ordinal
			// attribute equals the question's Ordinal. It then applies page breaks, conditions,
			// repeating-table membership, per-control settings, default values and scripts.
			// Questions with no matching element are left unchanged and do not affect the
			// repeating-table tracking.
			using (var tracer = new Tracer()) {
				string roConfiguration = emoCustomROData[null, "Configuration"].Value as string;
				// A non-string or missing value leaves AdditionalConfiguration as it was.
				if (roConfiguration != null)
				{
					this.AdditionalConfiguration = new RequestOfferingConfiguration(roConfiguration);
				}

				string roQuestion = (string)emoCustomROData[null, "Questions"].Value;
				if (tracer.TraceLevel >= LogTraceLevel.Debug) {
					tracer.WriteTrace(LogTraceLevel.Debug, "Parse custom question data for object {0} ({1})", new object[] { emoCustomROData.DisplayName, emoCustomROData.Id });
					tracer.WriteTrace(LogTraceLevel.Debug, roQuestion);
				}
				if (!String.IsNullOrEmpty(roQuestion))
				{
					XDocument questionDocument = XDocument.Parse(roQuestion);
					if (questionDocument != null)
					{
						// -1 means the loop is not inside a repeating table. Otherwise it holds
						// the LastRepeatQuestion ordinal of the open table and is carried across
						// iterations until the question with that ordinal is reached.
						int repeatingTableLastQuestionOrdinal = -1;
						for (int i = 0; i < this.ListQuestions.Count; i++)
						{
							ROQuestion curQuestion = this.ListQuestions[i];
							// The match compares strings, so every element under Questions must
							// carry an Ordinal attribute, and ordinal 3 matches "3" but not "03".
							var questionConfigurationData = questionDocument.Root.Element("Data").Element("Questions").Elements().Where(el => el.Attribute(XName.Get("Ordinal")).Value == curQuestion.Ordinal.ToString()).FirstOrDefault();
							if (questionConfigurationData != null)
							{


								// Set additional PageConfiguration	
								if (questionConfigurationData.Attribute(XName.Get("IsPageBreak")) != null)
								{
									// PageTitle overrides only when present and non-empty, and
									// IsAutoForward defaults to false when absent.
									curQuestion.IsPageBreak = Boolean.Parse(questionConfigurationData.Attribute(XName.Get("IsPageBreak")).Value);
									if (questionConfigurationData.Attribute(XName.Get("PageTitle")) != null && !String.IsNullOrEmpty(questionConfigurationData.Attribute(XName.Get("PageTitle")).Value))
									{
										curQuestion.PageTitle = questionConfigurationData.Attribute(XName.Get("PageTitle")).Value;
									}
									curQuestion.IsPageAutoForward = questionConfigurationData.Attribute(XName.Get("IsAutoForward")) != null ? Boolean.Parse(questionConfigurationData.Attribute(XName.Get("IsAutoForward")).Value) : false;
								}


								// Get Dependancy support
								if (questionConfigurationData.Element("Depends") != null)
								{
									XElement dependancyElement = questionConfigurationData.Element("Depends").Elements().FirstOrDefault();
									// Mode is parsed by enum name; a missing Mode or NoCondition
									// leaves the question without a condition.
									if (dependancyElement != null && dependancyElement.Attribute(XName.Get("Mode")) != null && (ConditionModeEnum)Enum.Parse(typeof(ConditionModeEnum), dependancyElement.Attribute(XName.Get("Mode")).Value) != ConditionModeEnum.NoCondition)
									{
										curQuestion.ConditionMode = (ConditionModeEnum)Enum.Parse(typeof(ConditionModeEnum), dependancyElement.Attribute(XName.Get("Mode")).Value);

										// Only a DependFromValue element reads a source question.
										// Other element names keep the parsed mode but set no
										// depended question.
										if (dependancyElement.Name.LocalName == "DependFromValue")
										{
											if (dependancyElement.Attribute(XName.Get("DependFrom")) != null)
											{
												// Конвертация индекса в Id
												Int32 depOrd = Int32.Parse(dependancyElement.Attribute(XName.Get("DependFrom")).Value);
												// DependFrom is used as a zero-based index into
												// ListQuestions, not as an ordinal. For example,
												// DependFrom="0" points at the first parsed
												// question, and an out-of-range index throws.
												curQuestion.ConditionDependedQuestion = this.ListQuestions[depOrd].Id;
												if (dependancyElement.Attribute(XName.Get("Operator")) != null)
												{
													curQuestion.ConditionOperator = (DependOperators)Enum.Parse(typeof(DependOperators), dependancyElement.Attribute(XName.Get("Operator")).Value);
												}
												// The ExternalScript operator requires an
												// ExternalScriptId attribute holding a GUID.
												if (curQuestion.ConditionOperator == DependOperators.ExternalScript)
												{
													curQuestion.ConditionExternalScriptId = new Guid(dependancyElement.Attribute(XName.Get("ExternalScriptId")).Value);
												}
												if (dependancyElement.Attribute(XName.Get("Value")) != null)
												{
													curQuestion.ConditionValue = dependancyElement.Attribute(XName.Get("Value")).Value;
												}
												if (dependancyElement.Attribute(XName.Get("QueryResultColumn")) != null)
												{
													curQuestion.ConditionQueryResultColumn = dependancyElement.Attribute(XName.Get("QueryResultColumn")).Value;
												}
											}
											else
											{
												// A DependFromValue without a source question falls
												// back to no condition, although UseForPage below is
												// still read.
												curQuestion.ConditionMode = ConditionModeEnum.NoCondition;
											}
										}

										// Use Conditional logic on entire page
										bool isUseForPage;
										// TryParse returns false for a missing attribute, so
										// ConditionIsUseForPage keeps its previous value.
										if (Boolean.TryParse(dependancyElement.Attribute(XName.Get("UseForPage"))?.Value, out isUseForPage))
										{
											curQuestion.ConditionIsUseForPage = isUseForPage;
										}
									}
								}


								// Check if Repeating question
								if (questionConfigurationData.Attribute(XName.Get("IsRepeating")) != null)
								{
									// A table header uses its own Ordinal as RepeatingTableId. The
									// title, last-question, minimum and maximum attributes are
									// required, and ShowInSummary defaults to true for the header.
									curQuestion.IsRepeatingTable = Boolean.Parse(questionConfigurationData.Attribute(XName.Get("IsRepeating")).Value);
									if (curQuestion.IsRepeatingTable)
									{
										curQuestion.RepeatingTableId = curQuestion.Ordinal;
										curQuestion.RepeatingTableTitle = questionConfigurationData.Attribute(XName.Get("RepeatingTableTitle")).Value;
										repeatingTableLastQuestionOrdinal = curQuestion.RepeatingTableLastQuestion = Int32.Parse(questionConfigurationData.Attribute(XName.Get("LastRepeatQuestion")).Value);
										curQuestion.RepeatingTableMinAppearance = Int32.Parse(questionConfigurationData.Attribute(XName.Get("RepeatingTableMinAppearance")).Value);
										curQuestion.RepeatingTableMaxAppearance = Int32.Parse(questionConfigurationData.Attribute(XName.Get("RepeatingTableMaxAppearance")).Value);
										curQuestion.RepeatingTableShowInSummary = questionConfigurationData.Attribute(XName.Get("RepeatingTableShowInSummary")) != null ? Boolean.Parse(questionConfigurationData.Attribute(XName.Get("RepeatingTableShowInSummary")).Value) : true;
									}
								}

								// Example: a header at ordinal 2 with LastRepeatQuestion 4 marks
								// itself and questions 3 and 4 as inside. At 4 the marker resets,
								// so question 5 is outside.
								if (repeatingTableLastQuestionOrdinal >= 0)
								{
									curQuestion.IsInsideRepeatingTable = true;
									curQuestion.RepeatingTableLastQuestion = repeatingTableLastQuestionOrdinal;
								}

								// Closing the table only on an exact ordinal match means a table
								// whose last ordinal never appears keeps marking every later
								// matched question.
								if (curQuestion.IsInsideRepeatingTable && repeatingTableLastQuestionOrdinal == curQuestion.Ordinal)
								{
									repeatingTableLastQuestionOrdinal = -1;
								}

								// Members copy the title and id from the previous list entry, so
								// the values pass along the chain from the header one question at
								// a time.
								if (!curQuestion.IsRepeatingTable && curQuestion.IsInsideRepeatingTable)
								{
									curQuestion.RepeatingTableTitle = this.ListQuestions[i - 1].RepeatingTableTitle;
									curQuestion.RepeatingTableId = this.ListQuestions[i - 1].RepeatingTableId;
								}

								// Members default ShowInSummary to false, unlike the header's
								// default of true.
								if (curQuestion.IsInsideRepeatingTable && !curQuestion.IsRepeatingTable)
								{
									curQuestion.RepeatingTableShowInSummary = questionConfigurationData.Attribute(XName.Get("RepeatingTableShowInSummary")) != null ? Boolean.Parse(questionConfigurationData.Attribute(XName.Get("RepeatingTableShowInSummary")).Value) : false;
								}


								// Get Base config
								if (questionConfigurationData.Element("Configuration") != null)
								{
									// Configuration without Data only logs a warning; default
									// values, scripts and display flags are then skipped for this
									// question.
									XElement configData = questionConfigurationData.Element("Configuration").Element("Data");
									if (configData == null)
									{
										tracer.WriteTrace(LogTraceLevel.Warn, "Configuration element is exist but Data is not");

									}
									else
									{
										// The StringField case creates a configuration when none
										// exists. The DateField case acts only when
										// IsShowTimePicker is present, and the attachment case
										// only when a configuration already exists (a missing
										// count becomes 0, a missing list ""). The MPListField and
										// TrueFalseField cases expect the question to already hold
										// a configuration of the matching type.
										switch (curQuestion.ControlTypeEnum)
										{
											case ROControlType.StringField:
												if (curQuestion.Configuration == null) {
													curQuestion.Configuration = new StringFieldConfiguration();
												}
												(curQuestion.Configuration as StringFieldConfiguration).AddExtendedConfig(configData);
												break;

											case ROControlType.DateField:
												if (configData.Element("IsShowTimePicker") != null)
												{
													if (curQuestion.Configuration == null) {
														curQuestion.Configuration = new DateFieldConfiguration((XElement)null);
													}
													((DateFieldConfiguration)curQuestion.Configuration).ShowTimePicker = Boolean.Parse(configData.Element("IsShowTimePicker").Value);
												}
												break;

											case ROControlType.AttachmentField:
												AttachmentFieldConfiguration a = (AttachmentFieldConfiguration)curQuestion.Configuration;
												if (a != null)
												{
													a.MaxAttachmentCount = configData.Element("MaxAttachmentCount") == null ? 0 : Int32.Parse(configData.Element("MaxAttachmentCount").Value);
													a.AllowedExtensionsList = configData.Element("AllowedExtensionsList") == null ? "" : configData.Element("AllowedExtensionsList").Value;
												}
												break;

											case ROControlType.InsancePickerField:
												if (curQuestion.Configuration != null && curQuestion.Configuration is InsancePickerFieldConfiguration)
												{
													// Each flag changes only when its element is
													// present, so absent elements keep the values the
													// question already had.
													InsancePickerFieldConfiguration ins = (InsancePickerFieldConfiguration)curQuestion.Configuration;
													if (configData.Element("IsExpandByDefault") != null)
													{
														ins.IsExpandByDefault = Boolean.Parse(configData.Element("IsExpandByDefault").Value);
													}
													if (configData.Element("IsDoNotPreload") != null)
													{
														ins.IsDoNotPreload = Boolean.Parse(configData.Element("IsDoNotPreload").Value);
													}
													if (configData.Element("IsSetCurrentUserAsDefaultValue") != null)
													{
														ins.IsSetCurrentUserAsDefaultValue = Boolean.Parse(configData.Element("IsSetCurrentUserAsDefaultValue").Value);
													}
													if (configData.Element("IsRenderStringsAsHtml") != null)
													{
														ins.IsRenderStringsAsHtml = Boolean.Parse(configData.Element("IsRenderStringsAsHtml").Value);
													}
													if (configData.Element("AutoAddWithOneInstance") != null)
													{
														ins.AutoAddWithOneInstance = Boolean.Parse(configData.Element("AutoAddWithOneInstance").Value);
													}
													if (configData.Element("IsAddToUserInputAndRelationships") != null)
													{
														ins.IsAddToUserInputAndRelationships = Boolean.Parse(configData.Element("IsAddToUserInputAndRelationships").Value);
													}
													if (configData.Element("InstancePickerCustomView") != null)
													{
														ins.InstancePickerCustomView = configData.Element("InstancePickerCustomView").Value;
													}
													if (configData.Element("IsHideSearchBar") != null)
													{
														ins.IsHideSearchBar = Boolean.Parse(configData.Element("IsHideSearchBar").Value);
													}
													if (configData.Element("IsClearAndHideSearch") != null)
													{
														ins.IsClearAndHideSearch = Boolean.Parse(configData.Element("IsClearAndHideSearch").Value);
													}
													if (configData.Element("UsePaging") != null)
													{
														ins.UsePaging = Boolean.Parse(configData.Element("UsePaging").Value);
													}
												}
												else
												{
													tracer.WriteTrace(LogTraceLevel.Error, "Configuration object for question '{0}' ({1}) is empty or not InsancePickerFieldConfiguration type", new object[] { curQuestion.Prompt, curQuestion.Ordinal });
												}
												break;

											case ROControlType.MPListField:
												(curQuestion.Configuration as MPListFieldConfiguration).AddExtendedConfig(configData);
												break;

											case ROControlType.TrueFalseField:
												(curQuestion.Configuration as BooleanFieldConfiguration).AddExtendedConfig(configData);
												break;

											default:
												break;
										}

										// An empty DefaultValue element counts as no default, and
										// control types not listed in the switch ignore it.
										string defaultValue = null;
										if (configData.Element("DefaultValue") != null)
										{
											defaultValue = configData.Element("DefaultValue").Value;
										}
										if (!String.IsNullOrEmpty(defaultValue))
										{
											switch (curQuestion.ControlTypeEnum)
											{
												case ROControlType.StringField:
													curQuestion.DefaultValue = defaultValue;
													break;

												// An exact value is parsed with the invariant
												// culture. A relative value is a day count added to
												// the current local time, so "7" yields a moment one
												// week ahead. If neither flag is set, DefaultValue
												// is left as it was.
												case ROControlType.DateField:
													if (configData.Element("IsDefaultValueExact") != null && Boolean.Parse(configData.Element("IsDefaultValueExact").Value))
													{
														curQuestion.DefaultValue = DateTime.Parse(defaultValue, CultureInfo.InvariantCulture);
													}
													else if (configData.Element("IsDefaultValueRelative") != null && Boolean.Parse(configData.Element("IsDefaultValueRelative").Value))
													{
														Int32 days = Int32.Parse(defaultValue, CultureInfo.InvariantCulture);
														curQuestion.DefaultValue = DateTime.Now.AddDays(days);
													}

													// Dates are stored as strings: round-trip "O" format
													// when a time picker is shown, otherwise
													// month/day/year. The escaped slashes keep a literal
													// '/' whatever the current culture's separator. This
													// step casts Configuration to
													// DateFieldConfiguration.
													if (curQuestion.DefaultValue is DateTime)
													{
														if (((DateFieldConfiguration)curQuestion.Configuration).ShowTimePicker)
														{
															curQuestion.DefaultValue = ((DateTime)curQuestion.DefaultValue).ToString("O");
														}
														else
														{
															curQuestion.DefaultValue = ((DateTime)curQuestion.DefaultValue).ToString(@"M\/d\/yyyy");
														}
													}
													break;

												case ROControlType.DoubleField:
													curQuestion.DefaultValue = Double.Parse(defaultValue, CultureInfo.InvariantCulture);
													break;

												case ROControlType.IntField:
													curQuestion.DefaultValue = Int32.Parse(defaultValue, CultureInfo.InvariantCulture);
													break;

												// MPListField defaults must be GUID text.
												// Boolean.Parse accepts "true" or "false" in any
												// letter case.
												case ROControlType.MPListField:
													curQuestion.DefaultValue = new Guid(defaultValue);
													break;

												case ROControlType.TrueFalseField:
													curQuestion.DefaultValue = Boolean.Parse(defaultValue);
													break;
											}
										}

										// ExternalValidationMessage is read only when a validation
										// script id is present.
										if (configData.Element("ExternalValidationScriptId") != null)
										{
											curQuestion.ExternalValidationScriptId = new Guid(configData.Element("ExternalValidationScriptId").Value);
											if (configData.Element("ExternalValidationMessage") != null)
											{
												curQuestion.ExternalValidationMessage = configData.Element("ExternalValidationMessage").Value;
											}
										}

										// DefaultValueScriptUpdateOn is read only when a
										// default-value script id is present.
										if (configData.Element("DefaultValueScriptId") != null)
										{
											curQuestion.DefaultValueScriptId = new Guid(configData.Element("DefaultValueScriptId").Value);

											if (configData.Element("DefaultValueScriptUpdateOn") != null)
											{
												curQuestion.DefaultValueScriptUpdateOn = configData.Element("DefaultValueScriptUpdateOn").Value;
											}
										}

										if (configData.Element("IsNoUserInput") != null)
										{
											curQuestion.IsNoUserInput = Boolean.Parse(configData.Element("IsNoUserInput").Value);
										}

										// When absent, ShowValueForDisplayOnly defaults to true
										// only for external query and instance picker questions.
										if (configData.Element("ShowValueForDisplayOnly") != null)
										{
											curQuestion.ShowValueForDisplayOnly = Boolean.Parse(configData.Element("ShowValueForDisplayOnly").Value);
										}
										else
										{
											curQuestion.ShowValueForDisplayOnly = curQuestion.ControlTypeEnum == ROControlType.ExternalQuery || curQuestion.ControlTypeEnum == ROControlType.InsancePickerField;
										}
									}
								}




								// The summary is written only when the trace level is exactly
								// Debug.
								if (tracer.TraceLevel == LogTraceLevel.Debug)
								{
									tracer.WriteTrace(LogTraceLevel.Debug, "Summary for question '{0}':", new object[] { curQuestion });
									tracer.WriteTrace(LogTraceLevel.Debug, "\tIsPageBreak:'{0}':", new object[] { curQuestion.IsPageBreak });
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Get the management pack properties targeted by the question
		/// </summary>
		/// <param name="curQuestion"></param>
		/// <param name="tmpObj"></param>
		internal List<ManagementPackProperty> GetPropertiesFromRO(ROQuestion curQuestion, EnterpriseManagementObjectProjection tmpObj)
		{
			// Each target key is split into path segments. A single segment names a property on
			// the projection's least-derived non-abstract class. With more segments, the leading
			// ones are walked as relationships and the last names the property. Properties that
			// cannot be found are skipped, but an unresolved object throws.
			using (var tracer = new Tracer()) {
				List<ManagementPackProperty> listProperties = new List<ManagementPackProperty>();
				tracer.WriteTrace(LogTraceLevel.Debug, "Try to get properties for question {0}", new object[] { curQuestion.Prompt });
				foreach (KeyValuePair<String, String> curPair in curQuestion.Targets)
				{
					ManagementPackProperty prop = null;
					tracer.WriteTrace(LogTraceLevel.Debug, "Pair Key: {0}", new object[] { curPair.Key });
					// Example: "Rel?Title='Task'/Description" splits into "Rel?Title='Task" and
					// "Description"; FindChildActivtiy then reads the first part as relationship
					// path Rel, property Title and value Task.
					string[] objPath = curPair.Key.Split(new string[] { "'/" }, StringSplitOptions.RemoveEmptyEntries);
					if (objPath.Length == 1)
					{
						if (tmpObj.Object.GetLeastDerivedNonAbstractClass().TryGetProperty(objPath[0], PropertyExtensionMode.Base, out prop))
						{
							listProperties.Add(prop);
						}
					}
					else
					{
						// Пытаемся получить activity из projection
						IComposableProjection objCurActivity = FindChildActivtiy(tmpObj, objPath, true);
						if (objCurActivity == null)
						{
							tracer.WriteTrace(LogTraceLevel.Error, "Activity not found in type projection {0} for paths {1}", new object[] { tmpObj.Object, objPath });
							throw new ArgumentNullException("objCurActivity", "The activity not found");
						}
						if (objCurActivity.Object.GetLeastDerivedNonAbstractClass().TryGetProperty(objPath.Last(), PropertyExtensionMode.Base, out prop))
						{
							listProperties.Add(prop);
						}
					}
				}
				return listProperties;
			}
		}


		/// <summary>
		/// Получить ActivitiyProjection для указанного пути
		/// </summary>
		/// <param name="objectProjection">Текущий объект projection</param>
		/// <param name="targetPaths">Массив колллекций кот. нужно пройти</param>
		/// <param name="isObject">Является ли последний объект в targetPaths свойством обекта</param>
		public IComposableProjection FindChildActivtiy(EnterpriseManagementObjectProjection objectProjection, string[] targetPaths, bool isObject)
		{
			using (var tracer = new Tracer()) {
				// When isObject is true the last segment is a property name and is not walked;
				// three segments then mean two hops.
				var endIndex = isObject ? targetPaths.Length - 1 : targetPaths.Length;
				IComposableProjection emop = objectProjection;
				ITypeProjectionComponent typeProj = this.TypeProjection;
				for (int i = 0; i < endIndex; i++)
				{
					var curPath = targetPaths[i];
					string[] objCriteriaPath = curPath.Split('?');
					if (objCriteriaPath.Length != 2)
						throw new Exception("Unsupported path: " + curPath);

					tracer.WriteTrace(LogTraceLevel.Debug, "Try to get seed path for element '{0}' in management pack '{1}'", new object[] { objCriteriaPath[0], this.ROManagementPack.Name });
					var seedPath = GetPathElement(objCriteriaPath[0], this.ROManagementPack);
					if (seedPath == null)
					{
						throw new Exception(string.Format("Unable to resolve path '{0}'", objCriteriaPath[0]));
					}
					// The seed is set from the current type projection component until that
					// component becomes null; after that the parsed seed is kept.
					if (typeProj != null) seedPath.Seed = typeProj.TargetType;
					tracer.WriteTrace(LogTraceLevel.Debug, "seedPath data:");
					tracer.WriteTrace(LogTraceLevel.Debug, "\tseedPath.ChildElement: {0}", seedPath.ChildElement);
					tracer.WriteTrace(LogTraceLevel.Debug, "\tseedPath.ParentElement: {0}", seedPath.ParentElement);
					tracer.WriteTrace(LogTraceLevel.Debug, "\tseedPath.Seed: {0}", seedPath.Seed);

					var pathElement = (RelationshipPathElement)seedPath.ChildElement;
					if (pathElement == null)
					{
						throw new ArgumentNullException("pathElement", string.Format("The path in {0} can't be resolved", curPath));
					}
					tracer.WriteTrace(LogTraceLevel.Debug, "pathElement.Relationship.Name: {0}", pathElement.Relationship.Name);
					tracer.WriteTrace(LogTraceLevel.Debug, "pathElement.SeedRole: {0}", pathElement.SeedRole);

					var relationship = pathElement.Relationship.GetElement();
					// A Source seed role leads to the Target endpoint, and any other role leads to
					// the Source endpoint.
					var currentEndpoint = pathElement.SeedRole == RelationshipPathElementSeedRole.Source ? relationship.Target : relationship.Source;

					tracer.WriteTrace(LogTraceLevel.Debug, "currentEndpoint: {0}", currentEndpoint.Name);
					var classTypeConstraint = pathElement.TypeConstraint != null ? pathElement.TypeConstraint.GetElement() : null;
					tracer.WriteTrace(LogTraceLevel.Debug, "classTypeConstraint: {0}", classTypeConstraint == null ? "{null}" : classTypeConstraint.Name);
					IList<IComposableProjection> ObjCollection = null;
					if (classTypeConstraint == null)
						ObjCollection = emop[currentEndpoint];
					else
						ObjCollection = emop[currentEndpoint, classTypeConstraint];

					//If no objects found,
					//Try to add Activity to AC relation
					if (pathElement.Relationship.Id == Constants.Rel_System_WorkItemContainsActivity)
					{
						if (ObjCollection == null || ObjCollection.Count <= 0)
						{
							tracer.WriteTrace(LogTraceLevel.Debug, "object not found, so try to add activities and repeat");
							AddChildActivities(emop);
							if (classTypeConstraint == null)
								ObjCollection = emop[currentEndpoint];
							else
								ObjCollection = emop[currentEndpoint, classTypeConstraint];
						}
					}

					if (ObjCollection == null || ObjCollection.Count <= 0)
					{
						throw new Exception(string.Format("The object in projection by path '{0}' not found", objCriteriaPath[0]));
					}
					// The criteria must split into exactly two parts on '=', so a value containing
					// '=' is rejected. Trim then strips the surrounding quotes.
					string[] objCriteria = objCriteriaPath[1].Split('=');
					if (objCriteria.Length != 2)
						throw new Exception("Unsupported criteria: " + objCriteriaPath[1]);
					var reqValue = objCriteria[1].Trim('\'');
					bool isFound = false;

					foreach (var objItem in ObjCollection)
					{
						// The comparison uses string equality, which is ordinal and
						// case-sensitive; the first match wins.
						if ((string)objItem.Object[null, objCriteria[0]].Value == reqValue)
						{
							isFound = true;
							emop = objItem;
							if (typeProj == null)
								break;
							// The type projection advances to its first component for this
							// endpoint, or to null when it defines none; later hops then use the
							// object projection alone.
							typeProj = typeProj[currentEndpoint].Count > 0 ? typeProj[currentEndpoint][0] : null;
							break;
						}
					}
					if (!isFound)
					{
						throw new Exception(String.Format("Unable to find child object by path '{0}' and child if {1} not found", objCriteriaPath[0], reqValue));
					}
				}
				return emop;
			}
		}
		/// <summary>
		/// Parses a path against the given management pack. A failed TryParse that does not throw
		/// returns null. A ManagementPackException triggers one retry against the activity
		/// management library pack; any other exception is logged and rethrown.
		/// </summary>
		public SeedPathElement GetPathElement(string path, ManagementPack tpMp)
		{
			using (var tracer = new Tracer()) {
				try {
					SeedPathElement seedPath = null;
					tracer.WriteTrace(LogTraceLevel.Debug, "Try get path from '{0}'", new object[] { path });

					SeedPathElement.TryParse(path, tpMp, this._sdkService.MG, out seedPath);

					return seedPath;
				}
				catch (Exception ex) {
					tracer.WriteTrace(LogTraceLevel.Error, "Unable to parse path '{0}': {1}", new object[] { path, ex.Message });

					if (ex is ManagementPackException) {
						try {
							ManagementPack tpServiceManagerActivityManagementLibrary = _sdkService.MG.ManagementPacks.GetManagementPack(Constants.MP_ServiceManager_ActivityManagement_Library);
							SeedPathElement retryPath = null;
							SeedPathElement.TryParse(path, tpServiceManagerActivityManagementLibrary, this._sdkService.MG, out retryPath);
							return retryPath;
						}
						catch (Exception exc) {
							tracer.WriteTrace(LogTraceLevel.Error, "Unable to get path using ServiceManager.ActivityManagement.Library management pack");
							throw exc;
						}
					}
					throw ex;
				}
			}
		}

		/// <summary>
		/// Loads the activities directly related through the work-item-contains-activity
		/// relationship, adds each to the projection on the relationship's target endpoint, and
		/// recurses into it depth-first. Nested activities therefore become reachable too, at the
		/// cost of one management group query per node.
		/// </summary>
		private void AddChildActivities(IComposableProjection emop)
		{
			if (relWIContainsAC == null)
			{
				relWIContainsAC = _sdkService.MG.EntityTypes.GetRelationshipClass(Constants.Rel_System_WorkItemContainsActivity);
			}

			var cAList = _sdkService.MG.EntityObjects.GetRelatedObjects<EnterpriseManagementObject>(
				emop.Object.Id, relWIContainsAC, TraversalDepth.OneLevel, ObjectQueryOptions.Default);

			foreach (var item in cAList)
			{
				var emopAct = new EnterpriseManagementObjectProjection(item);
				emop.Add(emopAct, relWIContainsAC.Target);
				this.AddChildActivities(emopAct);
			}
		}
	}
}
