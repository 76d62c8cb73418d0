/*
 * Reads the root configuration of a tree view from a view's XML. The constructor checks the view
 * type, parses the configuration string and then parses the root element. That step resolves the
 * target type projection or view target and the query criteria, and then the base class reads
 * sorting, displayed properties and the nested TreeNode elements. The base constructor is handed a
 * null node, so its virtual parse call returns at once. The real parse happens only after the view
 * type check and the XML loading in this constructor.
 */
using obsaLin.ITSMPortal.Helpers;
using Microsoft.EnterpriseManagement.Configuration;
using System;
using System.Linq.Expressions;
using System.Xml.Linq;

namespace obsaLin.ITSMPortal.Models.SDK.TreeView
{
    public class TreeViewConfiguration : TreeViewNodeConfigurationBase
    {
        /// <summary>
        /// Only views whose ViewTypeName equals this string exactly are accepted; any other type
        /// makes the constructor throw ArgumentOutOfRangeException.
        /// </summary>
        public const string _ViewTypeName = "obsalin.TreeViewViewType";
        /// <summary>
        /// Holds the selected criteria element as an XML string, or null when the configuration has
        /// no matching criteria element.
        /// </summary>
        public string Criteria { get; private set; }
        public ManagementPackElement TargetItem { get; set; }

        /// <summary>
        /// The base call runs the overridden ParseConfiguration while xTreeNode is still null, so
        /// it does nothing there, and this happens before the view type check below.
        /// </summary>
        public TreeViewConfiguration(SCSMViewParser parser) : base(parser, null)
        {
            using (Tracer tracer = new Tracer())
            {
                if (parser.ViewTypeName != _ViewTypeName)
                {
                    tracer.WriteTrace(LogTraceLevel.Warn, "Wrong view type: " + parser.ViewTypeName);
                    throw new ArgumentOutOfRangeException("ViewTypeName", "Unexpected view type for the Work Item Calendar: " + parser.ViewTypeName);
                }
                this.parser = parser;
                // xTreeNode is still null here because the base constructor was given null, so the
                // root element of the parsed Configuration string becomes the node. Malformed XML
                // makes XDocument.Parse throw.
                if (this.xTreeNode == null)
                {
                    XDocument xConfiguration = XDocument.Parse(this.parser.Configuration);
                    this.xTreeNode = xConfiguration.Root;
                }
                // This is the second call to the override. This time xTreeNode is set, so the
                // target, the criteria and the base settings are actually read.
                ParseConfiguration();
            }
        }

        //<Configuration>
        //    <TypeProjectionId Xmlns="http://Microsoft.EnterpriseManagement.Core.Desktop.Views/">a83f1fe6-7df5-fac0-c3cc-c37d636758ab</TypeProjectionId>
        //    <QueryCriteria Xmlns="http://tempuri.org/Criteria.xsd">
        //      <Criteria Xmlns="http://Microsoft.EnterpriseManagement.Core.Criteria/">
        //        <Expression>
        //          <And>
        //            <Expression>
        //              <SimpleExpression>
        //                <ValueExpressionLeft>
        //                  <Property>$Context/Property[Type='Incident!System.WorkItem.Incident']/IncidentTemplateValue$</Property>
        //                </ValueExpressionLeft>
        //                <Operator>Equal</Operator>
        //                <ValueExpressionRight>
        //                  <ValueList>
        //                    <Value>a1560614-f344-eb20-69dc-acd22de53315</Value>
        //                    <Value>2d67d62c-c2cc-6f61-627e-2249a2a03f29</Value>
        //                  </ValueList>
        //                </ValueExpressionRight>
        //              </SimpleExpression>
        //            </Expression>
        //            <Expression>
        //              <SimpleExpression>
        //                <ValueExpressionLeft>
        //                  <Property>$Context/Property[Type='Incident!System.WorkItem.Incident']/IncidentTemplateValue$</Property>
        //                </ValueExpressionLeft>
        //                <Operator>Equal</Operator>
        //                <ValueExpressionRight>
        //                  <ValueList>
        //                    <Value>2f9d72e5-e9b6-dfb8-4136-4146f0b61204</Value>
        //                    <operator xsi:type="Data" Id="Id_1a005411b7fa4b719b6ca186f8562a8d" />
        //                  </ValueList>
        //                </ValueExpressionRight>
        //              </SimpleExpression>
        //            </Expression>
        //          </And>
        //        </Expression>
        //      </Criteria>
        //    </QueryCriteria>
        //    <RootNodeText Xmlns="http://Microsoft.EnterpriseManagement.Core.Desktop.Views/">Problem</RootNodeText>
        //    <RootNodeTextStringFormat Xmlns="http://Microsoft.EnterpriseManagement.Core.Desktop.Views/">{0}</RootNodeTextStringFormat>
        //    <PropertiesToShow Xmlns="http://Microsoft.EnterpriseManagement.Core.Desktop.Views/">DisplayName</PropertiesToShow>
        //    <PropertiesStringFormat Xmlns="http://Microsoft.EnterpriseManagement.Core.Desktop.Views/">{0} - {1}</PropertiesStringFormat>
        //    <Sorting Xmlns="http://Microsoft.EnterpriseManagement.Core.Desktop.Views/">
        //      <SortingProperty>DisplayName</SortingProperty>
        //      <SortingDirection>Ascending</SortingDirection>
        //    </Sorting>
        //    <TreeNode Xmlns="http://Microsoft.EnterpriseManagement.Core.Desktop.Views/">
        //      <RelationshipId>65ad7169-6d1e-1726-24e4-80edf5bc465c</RelationshipId>
        //      <Recursive>true</Recursive>
        //    </TreeNode>
        //  </Configuration>
        protected override void ParseConfiguration()
        {
            // The early return keeps the call from the base constructor harmless, since no node
            // exists yet at that point.
            if (this.xTreeNode == null)
            {
                return;
            }
            // Element names are looked up without a namespace, so only unqualified
            // TypeProjectionId elements match.
            XElement elementTypeProjectionId = this.xTreeNode.Element(XName.Get("TypeProjectionId"));
            if (elementTypeProjectionId != null)
            {
                // The text must be a GUID, or new Guid throws FormatException. The projection is
                // resolved through the management group of the parser's view.
                this.TargetItem = parser.View.ManagementGroup.EntityTypes.GetTypeProjection(new Guid(elementTypeProjectionId.Value));
            }
            else
            {
                // Without an explicit projection, the view's own target element becomes
                // TargetItem.
                TargetItem = parser.View.Target.GetElement();
            }
            // The QueryCriteria wrapper must be in the tempuri Criteria namespace to be found;
            // when it is absent, Criteria stays null.
            XElement elementQueryCriteria = this.xTreeNode.Element(XName.Get("QueryCriteria", "http://tempuri.org/Criteria.xsd"));
            if (elementQueryCriteria != null)
            {
                // Freeform criteria are read from Criteria/FreeformCriteria/Freeform/Criteria.
                // Otherwise the structured Criteria element directly under QueryCriteria is used,
                // if present.
                Criteria = elementQueryCriteria.Element(XName.Get("Criteria", "http://tempuri.org/Criteria.xsd"))?.Element(XName.Get("FreeformCriteria", "http://tempuri.org/Criteria.xsd"))?.Element(XName.Get("Freeform", "http://tempuri.org/Criteria.xsd"))?.Element(XName.Get("Criteria", "http://Microsoft.EnterpriseManagement.Core.Criteria/"))?.ToString()
                    ?? elementQueryCriteria.Element(XName.Get("Criteria", "http://Microsoft.EnterpriseManagement.Core.Criteria/"))?.ToString();
            }
            // The base reads Sorting, PropertiesToShow with PropertiesStringFormat, and every
            // TreeNode child, each of which becomes a TreeViewNodeConfiguration parsed the same
            // way.
            base.ParseConfiguration();
        }
    }
}
