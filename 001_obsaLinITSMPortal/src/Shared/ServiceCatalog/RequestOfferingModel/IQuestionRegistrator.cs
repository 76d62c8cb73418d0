using System.Linq;
using System.Collections.Generic;
using System;
using obsaLin.ITSMPortal.Helpers;
using System.Data.SqlClient;
using System.Xml.Linq;
using Microsoft.Data.Edm.Library;
using Microsoft.Data.Edm;
using Microsoft.Data.OData.Query;
using System.Reflection;
using Microsoft.Data.OData.Query.SemanticAst;
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.Data.OData;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    /// <summary>
    /// Defines a service to register custom question types. Using this control types like the SQL Query control can be extended.
    /// </summary>
    public class QuestionTypeRegistrator : IQuestionTypeRegistrator
    {
        /// <summary>
        /// Keyed by the ControlType string from the attribute. Each key may be registered only
        /// once.
        /// </summary>
        private Dictionary<string, Type> questionList = new Dictionary<string, Type>();

        /// <summary>
        /// Creates a instance of a question type by the given XML configuration.The control type is defined within the "ControlType" XML Attribue.
        /// </summary>
        /// <param name="xSource">The source.</param>
        /// <returns>An instance of <c>RequestOfferingQuestion</c></returns>
        /// <exception cref="ArgumentNullException">
        /// The the given XML element is <c>null</c> or the type of the controle passed within the ControlType attribute.
        /// or
        /// type
        /// </exception>
        /// <exception cref="KeyNotFoundException">
        /// Thrown if there is not registered control type.
        /// </exception>
        /// <exception cref="Exception">Thrown if the type can not be initiated.</exception>
        public RequestOfferingQuestion CreateQuestionInstance(XElement xSource)
        {
            if(xSource == null)
            {
                throw new ArgumentNullException("xSource", "PLease provide question's XML definition");
            }

            // A missing ControlType attribute throws NullReferenceException here rather than
            // ArgumentNullException.
            string controlTypeDescription = xSource.Attribute("ControlType").Value;
            if(!questionList.ContainsKey(controlTypeDescription))
            {
                throw new KeyNotFoundException(string.Format("Question type '{0}' not registered", controlTypeDescription));
            }

            Type type = questionList[controlTypeDescription];

            if(type == null)
            {
                throw new ArgumentNullException("questonType", string.Format("Type for control type {1} is null", controlTypeDescription));
            }

            // Every question type must expose a public constructor that takes one XElement. This
            // is how it loads its own configuration.
            ConstructorInfo ci = type.GetConstructor(new Type[]{ typeof(XElement)});
            if(ci == null)
            {
                throw new ArgumentNullException("questonTypeCtor", string.Format("Unable to find proper constructor for class {0} of control type {1}", type.FullName, controlTypeDescription));
            }

            RequestOfferingQuestion question = null;
            try
            {
                // Wraps any constructor failure, including an invalid cast, keeping the cause as
                // the inner exception.
                question = (RequestOfferingQuestion)ci.Invoke(new object[] { xSource });
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Unable to create instance of class {0} for control type {1}", type.FullName, controlTypeDescription), ex);
            }
            return question;
        }

        /// <summary>
        /// Registers a new question type.
        /// </summary>
        /// <param name="controlType">Type of the control.</param>
        public void RegisterQuestionType(Type controlType)
        {
            using (Tracer t = new Tracer())
            {
                t.WriteTrace(LogTraceLevel.Info, "Try to register new question type: {0}", controlType.FullName);
                // Throws when the type has no ControlTypeAttribute, so the type is not registered.
                string controlTypeAttribute = ControlTypeAttribute.GetControlType(controlType);

                t.WriteTrace(LogTraceLevel.Info, "Question type control: {0}", controlType);

                // Dictionary.Add throws on a duplicate key. Registering the same ControlType
                // twice, for example from both the AppDomain scan and the assembly scan, fails.
                questionList.Add(controlTypeAttribute, controlType);
            }
        }
    }

    /// <summary>
    /// A class which can detect question types.
    /// </summary>
    public static class KnownQuestionTypes
    {
        /// <summary>
        /// Gets the question types from all domains loaded to the AppDomain. Use this to search for available PlugIns
        /// </summary>
        /// <returns></returns>
        public static Type[] GetQuestionTypesFromAppDomain()
        {
            List<Type> scanAssemblies = new List<Type>();
            foreach (var loadedAssembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // GetTypes can throw for assemblies that cannot be fully loaded, and such
                    // assemblies are skipped entirely. A failure in one assembly does not stop the
                    // scan.
                    scanAssemblies.AddRange(loadedAssembly.GetTypes()
                        .Where(t => t.GetCustomAttributes(typeof(ControlTypeAttribute), true).Length > 0));
                }
                catch (Exception) { }
            } 
            return scanAssemblies.ToArray();
        }

        /// <summary>
        /// Gets the question types from SharedCode. This is a subset from GetQuestionTypesFromAppDomain.
        /// </summary>
        /// <returns></returns>
        public static Type[] GetQuestionTypesFromCurrentAssembly()
        {
            List<Type> scanAssemblies = new List<Type>();
            // No catch is used here, so a type-load failure in this assembly propagates to the
            // caller.
            scanAssemblies.AddRange(typeof(KnownQuestionTypes).Assembly.GetTypes()
                           .Where(t => t.GetCustomAttributes(typeof(ControlTypeAttribute), true).Length > 0));
            return scanAssemblies.ToArray();
        }

        

    }


    /// <summary>
    /// Defines the target within a configurated request or incident
    /// </summary>
    public class QuestionTarget
    {
        private string path;
        private string outputName;
        private Guid? relationshipId;

        /// <summary>
        /// Gets or sets the relationship identifier of the relation to orgnize the related objects.
        /// </summary>
        /// <value>
        /// The relationship identifier.
        /// </value>
        public Guid? RelationshipId { get => relationshipId; set => relationshipId = value; }
        /// <summary>
        /// Gets or sets the output name of the property.
        /// </summary>
        /// <value>
        /// The name of the output.
        /// </value>
        public string OutputName { get => outputName; set => outputName = value; }
        /// <summary>
        /// Gets or sets the property path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string Path { get => path; set => path = value; }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuestionTarget"/> class based on an xml definition
        /// </summary>
        /// <param name="curTarget">The current target.</param>
        public QuestionTarget(XElement curTarget)
        {
            // Path and OutputName are required, and a missing attribute throws. RelationshipId is
            // optional and must be a valid Guid string when present.
            Path = curTarget.Attribute("Path").Value;
            OutputName = curTarget.Attribute("OutputName").Value;
            if (curTarget.Attribute("RelationshipId") != null)
            {
                RelationshipId = new Guid(curTarget.Attribute("RelationshipId").Value);
            }
        }
    }
}
