/*
 * Describes one node level of a tree view configuration. Its parse step reads the required
 * RelationshipId, given either as a GUID or as a $-prefixed management pack reference. It also
 * reads optional ByTarget, Recursive and RelationshipClassConstraint values. It then lets the base
 * class read sorting, displayed properties and any nested TreeNode children, so one configuration
 * XML yields a whole tree of these objects.
 */
using obsaLin.ITSMPortal.Helpers;
using Microsoft.EnterpriseManagement.Configuration;
using System;
using System.Xml.Linq;

namespace obsaLin.ITSMPortal.Models.SDK.TreeView
{
    //  <Configuration>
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
    public class TreeViewNodeConfiguration : TreeViewNodeConfigurationBase
    {
        /// <summary>
        /// Creates an empty node without parsing anything; all values keep their defaults until
        /// they are set through the properties.
        /// </summary>
        public TreeViewNodeConfiguration()
        {
        }
        /// <summary>
        /// The base constructor calls ParseConfiguration, which dispatches to the override here.
        /// treeNode must not be null, because that override reads from it without a null check.
        /// </summary>
        public TreeViewNodeConfiguration(SCSMViewParser parser, XElement treeNode)
            : base(parser, treeNode)
        {
        }

        public bool IsRecursive { get; set; }
        public Guid RelationshipClassConstraintId { get; set; }

        public bool ByTarget { get; set; }

        public Guid RelationshipId { get; set; }

        protected override void ParseConfiguration()
        {
            // A missing RelationshipId stops parsing with ArgumentException before any other value
            // is read.
            XElement elementRelationshipId = this.xTreeNode.Element(XName.Get("RelationshipId")) ?? throw new ArgumentException("Required property 'RelationshipId' missing in the configuration", "Configuration");
            XElement elementByTarget = this.xTreeNode.Element(XName.Get("ByTarget"));
            if (elementByTarget != null)
            {
                // bool.Parse accepts only true or false, ignoring case and surrounding white
                // space, and throws FormatException on anything else.
                this.ByTarget = bool.Parse(elementByTarget.Value);
            }
            try
            {
                // A value starting with $ is resolved as an element reference through the
                // management pack of the view, and the referenced element's Id is taken. A failure
                // from either path is rethrown as ArgumentException carrying the original message.
                if (elementRelationshipId.Value.StartsWith("$"))
                {
                    ManagementPackElementReference<ManagementPackElement> elementReference = parser.View.GetManagementPack().ProcessElementReference<ManagementPackElement>(elementRelationshipId.Value);
                    //relationship defined by a Reference
                    RelationshipId = elementReference.Id;
                }
                else
                {
                    RelationshipId = new Guid(elementRelationshipId.Value);
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException("RelationshipId", "RelationshipId with value " + this.xTreeNode.Element("RelationshipId").Value + " can't be converted to Guid: " + ex.Message);
            }
            if (this.xTreeNode.Element("Recursive") != null)
            {
                IsRecursive = bool.Parse(this.xTreeNode.Element("Recursive").Value);
            }
            // Unlike RelationshipId, a malformed constraint GUID here is not wrapped and surfaces
            // as FormatException.
            if (this.xTreeNode.Element("RelationshipClassConstraint") != null)
            {
                RelationshipClassConstraintId = new Guid(this.xTreeNode.Element("RelationshipClassConstraint").Value);
            }
            base.ParseConfiguration();
        }

    }
}
