/*
 * Renders notification e-mail templates into subject and body for given work items, and lists the
 * SMTP templates and their languages. A template's subject and content hold one element per
 * language, named by a numeric LCID, so each is wrapped in a Root element and its tag names are
 * prefixed with "LCID" to make valid XML before the element for the requested culture is picked.
 * Each seed class is then resolved by name, tokens are filled per instance and the results are
 * returned. Resolving classes by name goes through a per-instance cache, so a reused model queries
 * each found class only once.
 */
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Notifications.Workflows;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace obsaLin.ITSMPortal.Models.SDK
{
    public class NotificationTemplateModel
    {
        private ISdkService sdkService;
        /// <summary>
        /// Keyed by the class name with anything from the first '$' on removed; only GetClassByName
        /// reads and fills it, and only classes that were found are stored.
        /// </summary>
        private Dictionary<string, ManagementPackClass> cacheClasses = new Dictionary<string, ManagementPackClass>();

        public NotificationTemplateModel(ISdkService sdkService)
        {
            this.sdkService = sdkService;
        }

        /// <summary>
        /// Returns null when the template yields no message, for instance when its seed class
        /// cannot be resolved or its body is empty for the requested language.
        /// </summary>
        public PopulatedMailMessage ProcessMessageTemplate(Guid templateId, CultureInfo language, Guid isntanceId)
        {
            var guids = new List<Guid> { isntanceId };
            return ProcessMessageTemplate(templateId, language, guids).FirstOrDefault();
        }

        public IList<PopulatedMailMessage> ProcessMessageTemplate(Guid templateId, CultureInfo language, IList<Guid> isntanceIds)
        {
            // The result holds at most one message per instance id, in input order, and is empty
            // if the seed class is not found or the localized body is empty.
            using (new Tracer(templateId))
            {
                List<PopulatedMailMessage> result = new List<PopulatedMailMessage>(isntanceIds.Count);

                var template = this.sdkService.MG.Templates.GetObjectTemplate(templateId);
                var templateMP = template.GetManagementPack();
                var mailTemplateInstance = new CreatableEnterpriseManagementObject(this.sdkService.MG, template);

                string contentTemplates = (string)mailTemplateInstance[Constants.Property_System_Notification_Template_Property_Content_Reference].Value;
                string subjectTemplate = (string)mailTemplateInstance[Constants.Property_System_Notification_Template_SMTP_Property_Subject_Reference].Value;
                string seedClassName = (string)mailTemplateInstance[Constants.Property_System_Notification_Template_SMTP_Property_SeedClass_Reference].Value;
                // Only the part before the first '$' is kept as the class reference.
                seedClassName = seedClassName.Split('$')[0];

                ManagementPackClass seedClass = NotificationUtility.ResolveClassFromReference(this.sdkService.MG, seedClassName);
                if (seedClass != null)
                {
                    var subject = GetLocalizedTemplateString(subjectTemplate, language);
                    // An empty body here means the content has no element for this culture's LCID,
                    // and then no messages are produced at all.
                    var body = GetLocalizedTemplateString(contentTemplates, language);
                    if (!string.IsNullOrEmpty(body))
                    {
                        // The same set is handed to the message and to GetRelatedObjects for every
                        // instance.
                        var seedPathElements = new HashSet<SeedPathElement>();
                        // One message object is reused for all instances, so the final subject and
                        // body must be read right after each PopulateTokenValues call, before the
                        // next instance overwrites them.
                        RecipientGroupMessage message = new RecipientGroupMessage(subject, body, templateMP, seedClass, mailTemplateInstance, seedPathElements);
                        UserSettings userSettings = new UserSettings(language, TimeZoneInfo.Local);

                        foreach (Guid instanceId in isntanceIds)
                        {
                            // Related objects are fetched one instance at a time, so each message
                            // sees only the objects linked to its own instance.
                            Guid[] gs = { instanceId };
                            IDictionary<SeedPathElement, IDictionary<Guid, IList<EnterpriseManagementObject>>> relatedObjects = NotificationUtility.GetRelatedObjects(this.sdkService.MG, gs, seedPathElements);
                            var emo = this.sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(instanceId, ObjectQueryOptions.Default);
                            message.PopulateTokenValues(emo, userSettings, relatedObjects);

                            // Id and Title fall back to an empty string when the instance's class
                            // does not define those properties.
                            result.Add(new PopulatedMailMessage
                            {
                                Subject = message.FinalSubject,
                                Body = message.FinalBody,
                                IsBodyHtml = IsHtmlEnabled(mailTemplateInstance),
                                InstanceId = emo.Id,
                                Id = emo.ContainsProperty(null, "Id") ? (string)emo[null, "Id"].Value : "",
                                Title = emo.ContainsProperty(null, "Title") ? (string)emo[null, "Title"].Value : ""
                            });
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// check if template is enabled for HTML
        /// </summary>
        public bool IsHtmlEnabled(CreatableEnterpriseManagementObject smtpTemplateInstance)
        {
            // A missing or null value counts as plain text, so this returns false.
            object ohtml = smtpTemplateInstance[null, "IsBodyHtml"].Value;
            return ohtml != null && (bool)ohtml;
        }

        public static bool IsGuid(string expression)
        {
            // Null or empty input returns false without running the pattern.
            return !string.IsNullOrEmpty(expression) && Constants.GuidExpression.IsMatch(expression);
        }

        public string GetLocalizedTemplateString(string strTemplate, CultureInfo cultureInfo)
        {
            using (new Tracer())
            {
                XmlDocument xdoc = new XmlDocument();
                XmlElement xRoot = xdoc.CreateElement("Root");
                xdoc.AppendChild(xRoot);

                // For example "<1033>Hi</1033>" becomes "<LCID1033>Hi</LCID1033>", an element the
                // culture lookup can find by name.
                xRoot.InnerXml = AdjustXml(strTemplate);
                string content = string.Empty;
                // When the culture is null or has no element, the empty string set above is
                // returned.
                var xElm = this.GetLocalizedContent(cultureInfo, xdoc);
                if (xElm != null)
                {
                    content = xElm.InnerText;
                }

                return content;
            }
        }

        public List<EMObject> GetCultureFromTemplate(Guid templateId)
        {
            var template = sdkService.MG.Templates.GetObjectTemplate(templateId);
            var templateInstance = new CreatableEnterpriseManagementObject(sdkService.MG, template);
            var cultures = new List<EMObject>();

            if (templateInstance == null)
            {
                return cultures;
            }

            // The stored content wraps each language in an element named by its LCID; the rewrite
            // below turns "<1031>x</1031>" into "<LCID1031>x</LCID1031>" so it can be parsed.
            string content = (string)templateInstance[null, "Content"].Value;
            content = "<Root>" + content.Replace("<", "<LCID").Replace("LCID/", "/LCID") + "</Root>";

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(content);

            List<CultureInfo> cultureInfos = new List<CultureInfo>();

            foreach (XmlNode childNode in xmldoc.FirstChild.ChildNodes)
            {
                // Each element name has "LCID" removed and is parsed as an integer culture id, so
                // "LCID1031" gives culture 1031; a name that is not a number makes int.Parse
                // throw.
                cultureInfos.Add(CultureInfo.GetCultureInfo(((int.Parse(childNode.Name.Replace("LCID", ""))))));
            }

            // Sorted by display name so callers get the languages in a readable order rather than
            // in stored order.
            cultureInfos.Sort(CompareCultureInfo);
            foreach (CultureInfo ci in cultureInfos)
            {
                // Each culture is turned into a property bag holding its name, numeric id, native
                // and display names, and its three-letter Windows language name.
                EMObject o = new EMObject();
                o.Add("Name", ci.Name);
                o.Add("LCID", ci.LCID);
                o.Add("NativeName", ci.NativeName);
                o.Add("DisplayName", ci.DisplayName);
                o.Add("ThreeLetterWindowsLanguageName", ci.ThreeLetterWindowsLanguageName);
                cultures.Add(o);
            }

            return cultures;
        }

        /// <summary>
        /// Returns the SMTP templates whose seed class the given object is an instance of.
        /// </summary>
        public List<EMObject> GetNotificationTemplatesFor(Guid emoId)
        {
            List<EMObject> notificationTemplates = new List<EMObject>();
            var emo = this.sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(emoId, ObjectQueryOptions.Default);

            // INTENTIONALLY not 		NotificationUtility.GetSMTPTemplateElements(); since this method also retrieves obsolete templates in SCSM (e.g. MPElement_SMTPObjectTemplate_792bdcb6_a756_a705_ffb2_749bbdc437b6 => Incident Message SMTP Template)
            // instead use filter where TypeID = Class_System_Notification_Template_SMTP
            var templates = this.sdkService.MG.Templates.GetObjectTemplates(new ManagementPackObjectTemplateCriteria($@"TypeID = '{Constants.Class_System_Notification_Template_SMTP}'"));
            foreach (var mpTemplate in templates)
            {
                var emoTemplateInstance = new CreatableEnterpriseManagementObject(this.sdkService.MG, mpTemplate);
                string seedClassName = (string)emoTemplateInstance[null, "SeedClass"].Value;
                if (!string.IsNullOrEmpty(seedClassName))
                {
                    ManagementPackClass seedClass = GetClassByName(seedClassName);
                    // Templates whose seed class name cannot be resolved are skipped instead of
                    // failing the whole list.
                    if (seedClass != null && emo.IsInstanceOf(seedClass))
                    {
                        notificationTemplates.Add(mpTemplate.ToEMObject());
                    }
                }
            }

            return notificationTemplates;
        }

        /// <summary>
        /// Returns the SMTP templates whose seed class is the given class itself or one of its
        /// subtypes.
        /// </summary>
        public List<EMObject> GetNotificationTemplatesByClass(Guid classId)
        {
            List<EMObject> notificationTemplates = new List<EMObject>();
            var classType = sdkService.MG.EntityTypes.GetClass(classId);

            // INTENTIONALLY not 		NotificationUtility.GetSMTPTemplateElements(); since this method also retrieves obsolete templates in SCSM (e.g. MPElement_SMTPObjectTemplate_792bdcb6_a756_a705_ffb2_749bbdc437b6 => Incident Message SMTP Template)
            // instead use filter where TypeID = Class_System_Notification_Template_SMTP
            var templates = this.sdkService.MG.Templates.GetObjectTemplates(new ManagementPackObjectTemplateCriteria($@"TypeID = '{Constants.Class_System_Notification_Template_SMTP}'"));
            foreach (var mpTemplate in templates)
            {
                var emoTemplateInstance = new CreatableEnterpriseManagementObject(this.sdkService.MG, mpTemplate);
                string seedClassName = (string)emoTemplateInstance[null, "SeedClass"].Value;
                if (!string.IsNullOrEmpty(seedClassName))
                {
                    ManagementPackClass seedClass = GetClassByName(seedClassName);
                    // The equality check is needed in addition to IsSubtypeOf so that templates
                    // seeded on exactly this class are included.
                    if (seedClass != null
                        && (seedClass.Id == classType.Id || seedClass.IsSubtypeOf(classType)))
                    {
                        notificationTemplates.Add(mpTemplate.ToEMObject());
                    }
                }
            }

            return notificationTemplates;
        }

        private ManagementPackClass GetClassByName(string className)
        {
            // try extra after stack overflow hit due to EntityTypes > workaround
            //  -> As of 30.05.2022, we get the Stack overflow when trying to call EntityTypes.GetClass with EntityTypes.GetClasses
            // workaround: store in local dictionary, as we only have a limited list of different class types used
            IList<ManagementPackClass> classes;

            // A reference such as "Name$Suffix" is reduced to "Name", so every variant shares one
            // cache entry and one query.
            if (className.Contains("$"))
            {
                var cn = className.Split('$');
                className = cn[0];
            }

            if (cacheClasses.ContainsKey(className))
            {
                return cacheClasses[className];
            }
            else
            {
                // Names not found are not cached, so each later lookup of a missing class queries
                // the management group again.
                classes = this.sdkService.MG.EntityTypes.GetClasses(new ManagementPackClassCriteria($"Name = '{className}'"));
                var mpClass = classes.FirstOrDefault();
                if (mpClass != null)
                {
                    cacheClasses.AddOrUpdate(className, mpClass);
                }

                return mpClass;
            }
        }

        public string AdjustXml(string stringIn)
        {
            // Every "<" gains the "LCID" prefix, and closing tags, which first become "<LCID/",
            // are turned back into "</LCID"; for example "</1033>" becomes "</LCID1033>".
            return stringIn.Replace("<", "<LCID").Replace("<LCID/", "</LCID");
        }

        public int CompareCultureInfo(CultureInfo x, CultureInfo y)
        {

            // Uses the current culture's string comparison of display names, so the sort order can
            // change with the thread culture.
            return x.DisplayName.CompareTo(y.DisplayName);
        }

        /// <summary>
        /// Get the localized string for a multilingual template
        /// </summary>
        /// <param name="localCulture">The target culture information</param>
        /// <param name="documentIn">The document that contains the multilingual template</param>
        /// <returns>The localized content</returns>
        public XmlElement GetLocalizedContent(CultureInfo localCulture, XmlDocument documentIn)
        {
            string elementId = "LCID{0}";
            XmlElement targetElement;

            if (localCulture == null)
            {
                return null;
            }

            // FirstChild is the Root element, and its string indexer returns the first child
            // element with that name, for example "LCID1033" for English (United States); the
            // result is null when no such element exists.
            targetElement = (XmlElement)documentIn.FirstChild[
                String.Format(CultureInfo.InvariantCulture, elementId, localCulture.LCID)];
            if (targetElement != null)
            {
                return targetElement;
            }

            return null;
        }
    }
}
