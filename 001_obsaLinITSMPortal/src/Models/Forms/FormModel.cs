/*
 * Holds the data a form view needs. A FormModel is built either from a target class name plus a
 * FormViewData, which supplies the type projection and form name, or with no arguments as the
 * generic form. AddProperties then fills its property list from a management pack class.
 * FormViewRecord keeps FormViewData entries per group name and per role name beside a default
 * entry. FormViewData carries the projection and form name pair that the specific FormModel
 * constructor copies.
 */
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.EnterpriseManagement.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;

namespace obsaLin.ITSMPortal.Models.Forms
{
    public class FormModel
    {
        public string TargetTypeProjectionName 
        { 
          get { return targetTypeProjectionName; } 
        }
        public string FormName
        { 
          get {  return formName; } 
        }

        public string Layout { get; set; } = "~/Views/Shared/_LayoutForms.cshtml";
        string targetTypeProjectionName;
        string formName;
        bool isGeneric;
        /// <summary>
        /// The same list instance is returned on every read, so callers that change it change the
        /// model. AddProperties refills this instance rather than replacing it.
        /// </summary>
        public List<EMOProperty> Properties { get { return properties; } }
        List<EMOProperty> properties = new List<EMOProperty>();

        public Guid ViewId { get; set; }
        public Guid EMOId { get; set; }

        public bool IsGeneric { get { return isGeneric; } }

        public string CSSClass { get; set; }
        public string Disabled { get; set; }
        public bool IsPopup { get; set; }
        public bool IsParent { get; set; }
        public bool IsTemplate { get; set; }

        public Guid? ParentEMOId { get; set; }

        public string TargetClassName { get; }

        public FormModel(string targetClassName, FormViewData formSettingsData)
        {
            this.TargetClassName = targetClassName;
            this.targetTypeProjectionName = formSettingsData.TargetTypeProjectionName;
            this.formName = formSettingsData.FormName;
        }

        /// <summary>
        /// Leaves TargetClassName and TargetTypeProjectionName null. IsGeneric is true only through
        /// this constructor.
        /// </summary>
        public FormModel()
        {
            this.isGeneric = true;
            this.formName = "GenericForm";
        }

        public void AddProperties(ManagementPackClass cl)
        {
            // Clearing first makes repeated calls replace the list instead of appending
            // duplicates. Recursive traversal includes properties inherited from base classes, and
            // PropertyExtensionMode.All includes extension properties.
            Properties.Clear();
            Properties.AddRange(cl.GetProperties(BaseClassTraversalDepth.Recursive, PropertyExtensionMode.All).Select<ManagementPackProperty, EMOProperty>(p => p.ToEmoProperty()));
        }
    }

    [Serializable]
    public class FormViewRecord
    {
        string targetClassName;

        public string TargetClassName
        {
            get { return targetClassName; }
            set { targetClassName = value; }
        }

        Dictionary<string, FormViewData> groups = new Dictionary<string, FormViewData>();

        public Dictionary<string,FormViewData> Groups
        {
            get { return groups; }
        }
        FormViewData defaultFormData;

        public FormViewData DefaultFormData
        {
            get { return defaultFormData; }
            set { defaultFormData = value; }
        }
        Dictionary<string, FormViewData> roles = new Dictionary<string, FormViewData>();

        public Dictionary<string, FormViewData> Roles
        {
            get { return roles; }
        }

    }

    public class FormViewData
    {
        string targetTypeProjectionName;
        public string TargetTypeProjectionName
        {
            get { return targetTypeProjectionName; }
            set { targetTypeProjectionName = value; }
        }
        string formName;
        public string FormName
        {
            get { return formName; }
            set { formName = value; }
        }
    }
}
