/*
 * RequestOfferingUI is a subclass of RequestOffering that only forwards its two constructors.
 * IDataItemExt adds null-tolerant helpers to IDataItem. GetValue reads a property cast to T and
 * returns default(T) when the item or the value is null. IsEqualById compares two items by their
 * "Id" value using GetValue.
 */
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using Microsoft.EnterpriseManagement.GenericForm;
using System;
using obsaLin.ITSMPortal.Console.UI.ROWizardV3.Model;
using System.Windows;
using Microsoft.EnterpriseManagement.Common;
using System.Windows.Controls;
using obsaLin.ITSMPortal.Shared.Model;
using Microsoft.EnterpriseManagement.Core.Serialization;
using Microsoft.EnterpriseManagement.Runtime;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;

namespace obsaLin.ITSMPortal.Console.UI.ROWizardV3.Model
{
    public class RequestOfferingUI : RequestOffering
    {
        /// <summary>
        /// Builds the offering from an existing object.
        /// </summary>
        public RequestOfferingUI(CreatableEnterpriseManagementObject offering, IQuestionTypeRegistrator questionTypeRegistrator)
            : base(offering, questionTypeRegistrator)
        {            
        }

        /// <summary>
        /// Builds the offering from its id, using the given service.
        /// </summary>
        public RequestOfferingUI(Guid offeringId, IMGService mgService, IQuestionTypeRegistrator questionTypeRegistrator)
            : base(offeringId, mgService, questionTypeRegistrator)
        {
        }
    }

    public static class IDataItemExt
    {
        /// <summary>
        /// Compares Ids of items. Returns true if both are null or if both are not null and Ids of them are the same.
        /// </summary>
        public static bool IsEqualById(this Microsoft.EnterpriseManagement.UI.DataModel.IDataItem first, Microsoft.EnterpriseManagement.UI.DataModel.IDataItem second)
        {
            if (first == null && second == null)
                return true;

            // A missing Id reads as Guid.Empty, so two non-null items that both lack an Id compare
            // equal.
            if (first != null && second != null && first.GetValue<Guid>("Id") == second.GetValue<Guid>("Id"))
                return true;

            // Reached when exactly one item is null or the two Ids differ.
            return false;
        }

        public static T GetValue<T>(this Microsoft.EnterpriseManagement.UI.DataModel.IDataItem item, string propName)
        {
            if (item == null)
                return default(T);

            if (item[propName] == null)
                return default(T);

            // This is a direct cast, so a stored value of another type throws. For example, a
            // boxed int read as long throws InvalidCastException.
            return (T)item[propName];
        }
    }
}
