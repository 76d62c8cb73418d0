/*
 * Builds the "On Behalf Of" instance-picker question used by request offerings. The first call
 * reads the criteria XML from Settings/OnBehalfOfCriteria.xml under the web root, or uses the
 * built-in default criteria if that file is missing. It substitutes the criteria into the source
 * template, then parses the result and caches it in a static field. Every call wraps the cached
 * root in a new ROQuestion and sets the picker to skip preloading and to load in pages.
 */
using obsaLin.ITSMPortal.Helpers.dotnet;
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using Microsoft.AspNetCore.Hosting;
using System.IO;
using System.Xml.Linq;

namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    public class OnBehalfOfQuestionModel
    {
        /// <summary>
        /// Default criteria used when the override file does not exist; it keeps only items whose
        /// ObjectStatus is not equal to the given id.
        /// </summary>
        private const string onBehalfOfCriteria = @"<Criteria xmlns=""http://Microsoft.EnterpriseManagement.Core.Criteria/""><Reference Id=""System.Library"" Version=""7.5.0.0"" PublicKeyToken=""31bf3856ad364e35"" Alias=""CustomSystem_Library"" /><Expression><SimpleExpression><ValueExpressionLeft><Property>$Context/Property[Type='CustomSystem_Library!System.ConfigItem']/ObjectStatus$</Property></ValueExpressionLeft><Operator>NotEqual</Operator><ValueExpressionRight><Value>{47101e64-237f-12c8-e3f5-ec5a665412fb}</Value></ValueExpressionRight></SimpleExpression></Expression></Criteria>";

        /// <summary>
        /// Template for string.Format: the criteria goes into {0} inside the Freeform CDATA block.
        /// Any literal brace added to this template must be doubled, or Format will throw. The
        /// braces in the default criteria are safe because that text is the argument, not the
        /// format string.
        /// </summary>
        private const string onBehalfOfSource = @"<Source Id=""6726dc3b-f4c2-4434-adc7-fcb379839e30"" Ordinal=""0"" Prompt=""On Behalf Of"" ReadOnly=""false"" Optional=""true"" ControlType=""System.SupportingItem.PortalControl.InstancePicker"">
            <ControlConfiguration>
              <Dependencies />
              <AddressableOutputs>
                <AddressableOutput OutputName=""DisplayName"" OutputType=""string"" />
                <AddressableOutput OutputName=""Domain"" OutputType=""string"" />
                <AddressableOutput OutputName=""UserName"" OutputType=""string"" />
              </AddressableOutputs>
              <Configuration>
                <Details IsMultiSelectAllowed=""false"">
                  <ClassOrProjection Id=""eca3c52a-f273-5cdc-f165-3eb95a2b26cf"" IsProjection=""false"" />
                  <ViewModelSettings>&lt;SettingsBundle&gt;&lt;ColumnSettings&gt;&amp;lt;ComponentTreeViewItemSettings&amp;gt;&amp;lt;Alias /&amp;gt;&amp;lt;BackgroundColor&amp;gt;&amp;lt;A&amp;gt;0&amp;lt;/A&amp;gt;&amp;lt;R&amp;gt;0&amp;lt;/R&amp;gt;&amp;lt;G&amp;gt;0&amp;lt;/G&amp;gt;&amp;lt;B&amp;gt;0&amp;lt;/B&amp;gt;&amp;lt;ScA&amp;gt;0&amp;lt;/ScA&amp;gt;&amp;lt;ScR&amp;gt;0&amp;lt;/ScR&amp;gt;&amp;lt;ScG&amp;gt;0&amp;lt;/ScG&amp;gt;&amp;lt;ScB&amp;gt;0&amp;lt;/ScB&amp;gt;&amp;lt;/BackgroundColor&amp;gt;&amp;lt;ComponentClassId&amp;gt;eca3c52a-f273-5cdc-f165-3eb95a2b26cf&amp;lt;/ComponentClassId&amp;gt;&amp;lt;ChildSettings /&amp;gt;&amp;lt;/ComponentTreeViewItemSettings&amp;gt;&lt;/ColumnSettings&gt;&lt;CriteriaSettings&gt;&amp;lt;ComponentTreeViewItemSettings&amp;gt;&amp;lt;Alias /&amp;gt;&amp;lt;BackgroundColor&amp;gt;&amp;lt;A&amp;gt;0&amp;lt;/A&amp;gt;&amp;lt;R&amp;gt;0&amp;lt;/R&amp;gt;&amp;lt;G&amp;gt;0&amp;lt;/G&amp;gt;&amp;lt;B&amp;gt;0&amp;lt;/B&amp;gt;&amp;lt;ScA&amp;gt;0&amp;lt;/ScA&amp;gt;&amp;lt;ScR&amp;gt;0&amp;lt;/ScR&amp;gt;&amp;lt;ScG&amp;gt;0&amp;lt;/ScG&amp;gt;&amp;lt;ScB&amp;gt;0&amp;lt;/ScB&amp;gt;&amp;lt;/BackgroundColor&amp;gt;&amp;lt;ComponentClassId&amp;gt;eca3c52a-f273-5cdc-f165-3eb95a2b26cf&amp;lt;/ComponentClassId&amp;gt;&amp;lt;ChildSettings /&amp;gt;&amp;lt;/ComponentTreeViewItemSettings&amp;gt;&lt;/CriteriaSettings&gt;&lt;/SettingsBundle&gt;</ViewModelSettings>
                  <Columns>
                    <Column Name=""DisplayName"" Type=""string"" DisplayName=""Display Name"" />
                    <Column Name=""Domain"" Type=""string"" DisplayName=""Domain"" />
                    <Column Name=""UserName"" Type=""string"" DisplayName=""User Name"" />
                  </Columns>
                  <Criteria><![CDATA[<QueryCriteria xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" Adapter=""omsdk://Adapters/Criteria"" xmlns=""http://tempuri.org/Criteria.xsd""><Criteria><FreeformCriteria><Invert>false</Invert><Freeform>{0}</Freeform></FreeformCriteria></Criteria></QueryCriteria>]]></Criteria>
                  <RelationshipConfiguration AddSelectedItemsAsRelatedItems=""true"" RelatedItemRelationshipPath="""" AffectedItemRelationshipPath="""" RelationshipId=""dff9be66-38b0-b6d6-6144-a412a3ebd4ce"" />
                </Details>
              </Configuration>
            </ControlConfiguration>
            <Targets>
              <Target Path="""" OutputName=""$InstanceValue$"" RelationshipId=""dff9be66-38b0-b6d6-6144-a412a3ebd4ce"" />
            </Targets>
          </Source>
";

        /// <summary>
        /// Shared by all callers and built only once. After the first successful call, later edits
        /// to the override file are not seen.
        /// </summary>
        static XDocument questionConfig;

        public static ROQuestion GetOnBehalfOfQuestion(IHostingEnvironment env)
        {
            // Lazy build: the file read, formatting and parsing happen only while no document is
            // cached.
            if (questionConfig == null)
            {
                string fileName = env.MapWwwRootPath("~/Settings/OnBehalfOfCriteria.xml");
                string criteria = onBehalfOfCriteria;

                FileInfo fi = new FileInfo(fileName);

                // If the file is missing, the default criteria is used unchanged.
                if (fi.Exists)
                {
                    using (StreamReader sr = fi.OpenText())
                    {
                        // The whole file text replaces the default. An empty file leaves the
                        // Freeform element empty.
                        criteria = sr.ReadToEnd();
                    }
                }

                // If the criteria breaks the markup, for example text containing "]]>" that ends
                // the CDATA early, Parse throws. The field then stays null, so the next call tries
                // the build again.
                questionConfig = XDocument.Parse(string.Format(onBehalfOfSource, criteria));
            }

            // A new question object is built for each call from the same cached XML root.
            ROQuestion result = new ROQuestion(questionConfig.Root, null);
            // The "as" cast gives null unless the template's InstancePicker ControlType produces
            // this configuration type. In that case the assignments below would throw.
            InsancePickerFieldConfiguration config = (result.Configuration as InsancePickerFieldConfiguration);
            // Items are not loaded until the user searches, and results are fetched page by page.
            config.IsDoNotPreload = true;
            config.UsePaging = true;

            return result;
        }
    }
}
