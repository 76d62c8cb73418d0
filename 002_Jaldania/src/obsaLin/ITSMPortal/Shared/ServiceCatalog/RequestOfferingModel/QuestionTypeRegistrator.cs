/*
 * Maps control type strings to question classes and builds question instances from XML.
 * RegisterQuestionType reads a class's ControlTypeAttribute and stores the class under that
 * string. CreateQuestionInstance looks up an element's ControlType attribute and invokes the
 * matching class's XElement constructor. A type must be registered before elements of its control
 * type can be created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Data.SqlClient;
using Microsoft.EnterpriseManagement.Common;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    /// <summary>
    /// The Question Type Registrator
    /// </summary>
    public class QuestionTypeRegistrator : IQuestionTypeRegistrator
    {
        /// <summary>
        /// The question list store (List of all available problematics)
        /// </summary>
        private Dictionary<string, Type> questionList = new Dictionary<string, Type>();
        /// <summary>
        /// Creates a question instance with the control type information vom the XML file
        /// </summary>
        /// <param name="xSource">The XML source element</param>
        /// <returns>A question object inherits from RequestOfferingQuestion</returns>
        public RequestOfferingQuestion CreateQuestionInstance(XElement xSource)
        {
            if (xSource == null)
            {
                throw new ArgumentNullException("xSource", "PLease provide question's XML definition");
            }

            // A missing ControlType attribute makes Attribute return null, so reading Value throws
            // NullReferenceException.
            string controlType = xSource.Attribute(XName.Get("ControlType")).Value;

            // Lookup uses the dictionary's default, case-sensitive string comparison.
            if (!questionList.ContainsKey(controlType))
            {
                throw new KeyNotFoundException(string.Format("Question type '{0}' not registered", controlType));
            }

            Type questonType = questionList[controlType];
            if (questonType == null)
            {
                throw new ArgumentNullException("questonType", string.Format("Type for control type {1} is null", controlType));
            }

            // Only a public instance constructor taking exactly one XElement qualifies.
            ConstructorInfo questonTypeCtor = questonType.GetConstructor(new Type[] { typeof(XElement) });
            if (questonTypeCtor == null)
            {
                throw new ArgumentNullException("questonTypeCtor", string.Format("Unable to find proper constructor for class {0} of control type {1}", questonType.FullName, controlType));
            }

            RequestOfferingQuestion question = null;
            try
            {
                // Exceptions from the constructor arrive wrapped in TargetInvocationException, and
                // a type not derived from RequestOfferingQuestion fails the cast. Both are
                // rewrapped with the class and control type.
                question = (RequestOfferingQuestion)questonTypeCtor.Invoke(new object[] { xSource });
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Unable to create instance of class {0} for control type {1}", questonType.FullName, controlType), ex);
            }

            return question;
        }
        /// <summary>
        /// A method to register the question type
        /// </summary>
        /// <param name="controlType">The question control Type</param>
        public void RegisterQuestionType(Type controlType)
        {
            using (obsaLin.ITSMPortal.Helpers.Tracer trace = new obsaLin.ITSMPortal.Helpers.Tracer())
            {
                trace.WriteTrace(obsaLin.ITSMPortal.Helpers.LogTraceLevel.Info, "Try to register new question type: {0}", controlType.FullName);
                // Throws before anything is stored if the class has no ControlTypeAttribute.
                string type = ControlTypeAttribute.GetControlType(controlType);

                trace.WriteTrace(obsaLin.ITSMPortal.Helpers.LogTraceLevel.Info, "Question type control: {0}", controlType);
                // Dictionary.Add throws ArgumentException for an already registered control type,
                // so a second class cannot replace the first.
                questionList.Add(type, controlType);
            }
        }
    }
}
