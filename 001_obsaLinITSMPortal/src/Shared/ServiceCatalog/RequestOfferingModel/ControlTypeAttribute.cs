/*
 * Marks question classes with a control-type string and reads it back by reflection, from a Type
 * or, through the extension method, from a question instance; a type without the attribute makes
 * the lookup throw.
 */
using System;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    public class ControlTypeAttribute : Attribute
    {
        private string controlType;
        public string ControlType { get => controlType; set => controlType = value; }

        public ControlTypeAttribute(string controlType)
        {
            this.ControlType = controlType;
        }

        public static string GetControlType(Type questionType)
        {
            // Get instance of the attribute.
            var attributes = questionType.GetCustomAttributes(typeof(ControlTypeAttribute), true);

            if (attributes != null && attributes.Length > 0)
            {
                return ((ControlTypeAttribute)attributes[0]).ControlType;
            }

            throw new Exception(string.Format("ControlTypeAttribute not defined for class {0}", questionType.FullName));
        }
    }

    /// <summary>
    /// A helper class to get the ControlTypeAttribut from questions
    /// </summary>
    public static class ControlTypeAttributeExtension
    {
        public static string GetControlType(this RequestOfferingQuestion question)
        {
            // A null question throws before GetType would fail on it.
            if(question == null)
            {
                throw new ArgumentNullException("question");
            }

            Type t = question.GetType();
            return ControlTypeAttribute.GetControlType(t);
        }
    }
}
