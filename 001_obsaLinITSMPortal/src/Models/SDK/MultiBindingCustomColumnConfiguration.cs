/*
 * Parses a multi-binding XML fragment into a column configuration. The root's Converter attribute
 * becomes Converter, and each child element's Path attribute becomes one ColumnInfo.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace obsaLin.ITSMPortal.Models.SDK
{
    public class MultiBindingCustomColumnConfiguration : CustomColumnConfiguration
    {
        public string Converter { get; set; }

        private List<ColumnInfo> properties = new List<ColumnInfo>();

        public List<ColumnInfo> Properties { get { return this.properties; } }

        

        public MultiBindingCustomColumnConfiguration(string displayMemberBindingXml)
        {
            this.Type = "MultiBinding";
            // Malformed XML makes XDocument.Parse throw before any field except Type is set.
            XDocument xml = XDocument.Parse(displayMemberBindingXml);
            if (xml != null && xml != null)
            {
                XAttribute converterAttr = xml.Root.Attribute(XName.Get("Converter"));
                if (converterAttr != null)
                    this.Converter = converterAttr.Value;

                // Only direct children of the root are read, and children without Path are
                // skipped; two Binding children with Path A and B give Properties [A, B].
                foreach (XElement element in xml.Root.Elements())
                {
                    XAttribute propertyAttr = element.Attribute(XName.Get("Path"));
                    if (propertyAttr != null)
                    {
                        string property = propertyAttr.Value;
                        this.properties.Add(new ColumnInfo() { Property = property });
                    }
                }
            }
        }
    }
}
