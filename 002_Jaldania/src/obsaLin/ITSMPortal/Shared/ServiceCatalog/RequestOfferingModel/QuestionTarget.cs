using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel.QuestionClasses;
using System;
using System.Xml.Linq;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    /// <summary>
    /// Describes where a question's answer is written: a property path, an output name and an
    /// optional relationship.
    /// </summary>
    public class QuestionTarget
    {
        /// <summary>
        /// Path to the property
        /// </summary>
        private string path;

        public string Path
        {
            get
            {
                return path;
            }
            set
            {
                path = value;
            }
        }

        /// <summary>
        /// Output Name of the property
        /// </summary>
        private string outputName;

        public string OutputName
        {
            get
            {
                return outputName;
            }
            set
            {
                outputName = value;
            }
        }

        /// <summary>
        /// Guid based relationship id
        /// </summary>
        private Guid? relationshipId;

        public Guid? RelationshipId
        {
            get
            {
                return relationshipId;
            }
            set
            {
                relationshipId = value;
            }
        }

        /// <summary>
        /// Setting up a question target object for question input processing 
        /// and creating smlet string.
        /// </summary>
        /// <param name="curTarget">XElement object which defines the target of the question. 
        /// The XElement object is generated via QuestionFactory.</param>
        public QuestionTarget(XElement curTarget)
        {


            // Path and OutputName are required. A missing attribute throws a
            // NullReferenceException.
            this.Path = curTarget.Attribute(XName.Get("Path")).Value;
            this.OutputName = curTarget.Attribute(XName.Get("OutputName")).Value;

            // RelationshipId is optional and stays null when absent. A value that is not a valid
            // Guid throws FormatException.
            if (curTarget.Attribute(XName.Get("RelationshipId")) != null)
            {
                this.RelationshipId = new Guid(curTarget.Attribute(XName.Get("RelationshipId")).Value);
            }

        }
    }
}
