using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;

[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "4.0.30319.1")]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
[System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
public class AdditonalProperties
{
    private string[] additionalPropertyField;

    [XmlElement("AdditionalProperty", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string[] AdditionalPropertiesCollection
    {
        get
        {
            return this.additionalPropertyField;
        }
        set
        {
            this.additionalPropertyField = value;
        }
    }

    public static List<string> Serialize(string input)
    {
        var serializer = new XmlSerializer(typeof(AdditonalProperties));
        var stringReader = new StringReader(input);
        var res = (AdditonalProperties)serializer.Deserialize(stringReader);
        if(res.AdditionalPropertiesCollection != null)
        {
            return new List<string>(res.AdditionalPropertiesCollection);
        }
        else
        {
            return new List<string>();
        }
        
    }

    public static string GetInnerXml(List<string> input)
    {
        var adp = new AdditonalProperties();
        adp.AdditionalPropertiesCollection = input.ToArray();
        var document = new XmlDocument();
        var nav = document.CreateNavigator();
        if (nav != null)
        {
            using (var writer = nav.AppendChild())
            {
                var serializer = new XmlSerializer(adp.GetType());
                serializer.Serialize(writer, adp);
            }
        }

        return document.FirstChild.InnerXml;
    }
}
