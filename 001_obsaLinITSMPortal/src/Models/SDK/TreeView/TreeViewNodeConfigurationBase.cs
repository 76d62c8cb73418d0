/*
 * Shared parsing of sorting, displayed property and child node settings for every tree view
 * configuration level. The two-argument constructor stores the parser and XML node and immediately
 * calls the virtual ParseConfiguration, so derived overrides run before the derived constructor
 * body. Each TreeNode child element becomes a new TreeViewNodeConfiguration that repeats the same
 * parse, building the tree depth first.
 */
using obsaLin.ITSMPortal.Helpers;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace obsaLin.ITSMPortal.Models.SDK.TreeView
{
    public abstract class TreeViewNodeConfigurationBase
    {
        protected SCSMViewParser parser;
        protected XElement xTreeNode;

        public TreeViewNodeConfigurationBase()
        {
        }

        public TreeViewNodeConfigurationBase(SCSMViewParser parser, XElement treeNode)
        {
            this.parser = parser;
            this.xTreeNode = treeNode;
            ParseConfiguration();
        }

        public List<TreeViewNodeConfiguration> TreeNodes { get; set; } = new List<TreeViewNodeConfiguration>();

        public List<string> PropertiesToShow { get; set; } = new List<string>();
        public string PropertiesStringFormat { get; set; }
        public string SortingProperty { get; set; }
        public SortDirectionEnum SortingDirection { get; set; }

        protected virtual void ParseConfiguration()
        {
            // A null node means there is nothing to parse. This is how TreeViewConfiguration
            // defers parsing until it has loaded its XML.
            if (this.xTreeNode == null)
            {
                return;
            }
            XElement elementSorting = this.xTreeNode.Element(XName.Get("Sorting"));
            if (elementSorting != null)
            {
                XElement elementSortingProperty = elementSorting.Element("SortingProperty");
                // A Sorting element without SortingProperty is rejected with a plain Exception.
                if (elementSortingProperty == null)
                {
                    throw new Exception("Element SortingProperty not found");
                }
                SortingProperty = elementSortingProperty.Value;
                XElement elementSortingDirection = elementSorting.Element("SortingDirection");
                if (elementSortingDirection != null)
                {
                    // Enum.Parse here is case sensitive and throws on unknown names. With no
                    // Sorting element at all, SortingProperty stays null and SortingDirection
                    // keeps its default value.
                    SortingDirection = (SortDirectionEnum)Enum.Parse(typeof(SortDirectionEnum), elementSortingDirection.Value);
                }
                else
                {
                    SortingDirection = SortDirectionEnum.Ascending;
                }
            }
            // Both elements are needed; if either is missing, PropertiesToShow stays empty. Names
            // are split on semicolons, commas and spaces, so "DisplayName, Id" yields DisplayName
            // and Id, and they are appended to whatever the list already holds.
            if (this.xTreeNode.Element("PropertiesToShow") != null && this.xTreeNode.Element("PropertiesStringFormat") != null)
            {
                string propertiesToShow = this.xTreeNode.Element("PropertiesToShow").Value;
                string[] properties = propertiesToShow.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string propertyName in properties)
                {
                    PropertiesToShow.Add(propertyName);
                }
                PropertiesStringFormat = this.xTreeNode.Element("PropertiesStringFormat").Value;
            }
            foreach (XElement treeNode in this.xTreeNode.Elements(XName.Get("TreeNode")))
            {
                TreeNodes.Add(new TreeViewNodeConfiguration(parser, treeNode));
            }
        }
    }
}
