/*
 * Marks question classes with a control type string and resolves that string from a type, or from
 * a question instance's runtime type, throwing when no attribute is found.
 */
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel.QuestionClasses;
using System;
using System.Reflection;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    public class ControlTypeAttribute : Attribute
    {
        private string controlType;
        public string ControlType
        {
            get { return controlType; }
            set { controlType = value; }
        }

        public ControlTypeAttribute(string controlType)
        {
            ControlType = controlType;
        }

        public static string GetControlType(Type questionType)
        {
            // Inherited attributes count, so a subclass of a marked class resolves to its base
            // class's control type unless it declares its own.
            object[] attr = questionType.GetCustomAttributes(typeof(ControlTypeAttribute), true);

            if (attr != null && attr.Length != 0)
            {
                return ((ControlTypeAttribute)attr[0]).ControlType;
            }
            else
            {
                throw new Exception(string.Format("ControlTypeAttribute not defined for class {0}", questionType.FullName));
            }
        }
    }

    public static class ControlTypeAttributeExtension
    {
        public static string GetControlType(this RequestOfferingQuestion question)
        {
            if (question == null)
            {
                throw new ArgumentNullException("question");
            }

            // Uses the runtime type rather than RequestOfferingQuestion, so a derived question
            // resolves through its own or an inherited attribute.
            return ControlTypeAttribute.GetControlType(question.GetType());
        }
    }
}
