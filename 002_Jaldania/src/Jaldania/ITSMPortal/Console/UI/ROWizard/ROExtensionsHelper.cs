using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Mom.Internal.UI.Common;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.ConsoleFramework;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.Common;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EnterpriseManagement.Host.Common;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    /// <summary>
    /// Finds and creates the extension record tied to a request offering, matched by the display
    /// name "ITSMPortal_" plus the first path segment of the offering's ID.
    /// </summary>
    class ROExtensionsHelper
    {

        /// <summary>
        /// Get the Request Offering Extenion Object from the ITSMPortalCMDB Internal MP
        /// </summary>
        /// <param name="requestOffering">Item of the Request Offering</param>
        /// <returns></returns>
        public static IDataItem GetExtensionObject(IDataItem requestOffering)
        {
            // Initiate data query object
            DataAccessQuery _dataAccessQuery = new DataAccessQuery();

            // get the Request Offering Extension Extended ID from current Request Offering
            ExtensionIdentifier ROExtID = ExtensionIdentifier.Parse((String)requestOffering["ID"]);

            // Create a Dictinary to pass the parameters
            var parameters = new Dictionary<string, object>();

            // Add Projection Type to the query parameters
            parameters.Add("TypeProjectionId", Constants.TP_obsaLin_Extensions_ITSMPortalCMDB_Projection);

            // Created a crietria to pass in parameters object
            parameters.Add("TypeProjectionCriteria", String.Format("<Criteria  xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'><Expression><SimpleExpression><ValueExpressionLeft><GenericProperty>DisplayName</GenericProperty></ValueExpressionLeft><Operator>Equal</Operator><ValueExpressionRight><Value>ITSMPortal_{0}</Value></ValueExpressionRight></SimpleExpression></Expression></Criteria>", ROExtID.Path[0]));

            // returns an IList
            var results = _dataAccessQuery.QueryAdapter(
                parameters,
                null,
                typeof(EnterpriseManagementObjectProjectionAdapter),
                EnterpriseManagementObjectProjectionAdapter.AdapterName);

            
            // The query is matched by display name only, so if several records share a name the
            // first one returned is taken; no match gives null.
            if (results.Count > 0)
            {
                return results[0];
            }

            return null;
        }

        /// <summary>
        /// Creates a new ITSMPortalCMDB Extension object
        /// </summary>
        /// <param name="requestOffering"></param>
        /// <returns></returns>
        public static IDataItem CreateExtensionObject(IDataItem requestOffering)
        {
            // get the Request Offering Extension Extended ID from current Request Offering
            ExtensionIdentifier ROExtID = ExtensionIdentifier.Parse((String)requestOffering["ID"]);

            // Create a new item
            IDataItem damiCollectionItem = ConsoleContextHelper.Instance.CreateNewProjectionInstanceBindableItem(Constants.TP_obsaLin_Extensions_ITSMPortalCMDB_Projection);

            // Initialize Item Values
            damiCollectionItem["Name"] = damiCollectionItem["DisplayName"] = String.Format("ITSMPortal_{0}", ROExtID.Path[0]);

            // Return the item
            return damiCollectionItem;
        }



    }
}
