/*
 * Serves two GET actions that read from a management group through the injected SDK service, each
 * inside a Tracer using block. GetRequestOfferings follows a relationship one level out from a
 * given object, keeps only related objects whose Status enumeration is Published, wraps them as
 * EMObjects and returns them sorted by Title. GetEnums turns an enumeration's descendants into a
 * nested JArray, calling itself once per child to build each node's children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.Extensions.Localization;
using obsaLin.ITSMPortal.Models;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using obsaLin.ITSMPortal.Models.Cache;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Options;
using obsaLin.ITSMPortal.Models.EMO;
using System.Web;
using obsaLin.ITSMPortal.Helpers;
using SautinSoft;
using LumenWorks.Framework.IO.Csv;
using System.Security.Cryptography.X509Certificates;
using obsaLin.ITSMPortal.Helpers.Security;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Razor;

namespace obsaLin.ITSMPortal.Controllers.API
{
    public partial class SDKController : Controller
    {
    }

    public class ServiceCatalogAPIController : Controller
    {
        /// <summary>
        /// Supplies both the management group (MG) for queries and the management pack cache
        /// (EmgCache) used to look up classes and relationships.
        /// </summary>
        private readonly ISdkService sdkService;
        private readonly ICacheHelper cacheHelper;

        public ServiceCatalogAPIController(ISdkService sdkService, ICacheHelper cacheHelper)
        {
            this.sdkService = sdkService;
            this.cacheHelper = cacheHelper;
        }

        #region GetRequestOfferings

        [HttpGet]
        [ActionName("GetRequestOfferings")]
        public List<obsaLin.ITSMPortal.Shared.EMO.EMObject> GetRequestOfferings(Guid serviceRequestId)
        {
            using (Tracer t = new Tracer())
            {
                List<obsaLin.ITSMPortal.Shared.EMO.EMObject> list = new List<obsaLin.ITSMPortal.Shared.EMO.EMObject>();

                EMOWraperPortal emoWraper = new EMOWraperPortal(this.sdkService, true, false);

                var roClass = sdkService.EmgCache.MPCache.ClassCache[obsaLin.ITSMPortal.Shared.Helpers.Constants.Class_System_RequestOffering];
                var rel = sdkService.EmgCache.MPCache.RelationshipCache[obsaLin.ITSMPortal.Shared.Helpers.Constants.Rel_System_ServiceOfferingRelatesToRequestOffering];
                var criterias = new EnterpriseManagementObjectCriteria(string.Format("Status = '{0:D}'", obsaLin.ITSMPortal.Shared.Helpers.Constants.Enum_System_Offering_StatusEnum_Published), roClass);

                // Fetches objects one level away from serviceRequestId through rel with no class
                // or status criteria, so filtering happens in the loop below.
                var roList = sdkService.MG.EntityObjects.GetRelatedObjects<EnterpriseManagementObject>(serviceRequestId, rel, TraversalDepth.OneLevel, ObjectQueryOptions.Default);
                foreach (var ro in roList)
                {
                    // An object with a null Status is skipped; otherwise its enumeration Id must
                    // equal the Published constant to be kept.
                    if (ro[null, "Status"].Value != null && (ro[null, "Status"].Value as Microsoft.EnterpriseManagement.Configuration.ManagementPackEnumeration).Id == obsaLin.ITSMPortal.Shared.Helpers.Constants.Enum_System_Offering_StatusEnum_Published)
                    {
                        obsaLin.ITSMPortal.Shared.EMO.EMObject emo = emoWraper.WrapObject(ro);
                        list.Add(emo);

                    }
                }

                // Sorting runs once, after filtering, so only published offerings are ordered by
                // their Title property.
                list.Sort(new obsaLin.ITSMPortal.Shared.EMO.EMObjectComparer("Title"));
                return list;
            }
        }

        #endregion

        //Helpers
        #region GetEnums

        [HttpGet]
        [ActionName("GetEnums")]
        public JArray GetEnums(Guid enumId)
        {
            using (Tracer t = new Tracer())
            {
                JArray list = new JArray();

                // Returns direct children only; deeper levels come from the recursive call below.
                var plist = sdkService.MG.EntityTypes.GetChildEnumerations(enumId, TraversalDepth.OneLevel);

                // Siblings are emitted in ascending Ordinal order, not alphabetically.
                foreach (var p in plist.OrderBy(e => e.Ordinal))
                {
                    dynamic obj = new JObject();
                    obj.text = p.DisplayName;
                    obj.li_attr = new JObject();
                    // The node id is "enumNode_" followed by the Guid in hyphenated D format, so
                    // it is always 45 characters.
                    obj.li_attr.id = "enumNode_" + p.Id.ToString("D");
                    obj.data_enumid = p.Id;
                    // Recursion adds one GetChildEnumerations query per node; a leaf enumeration
                    // gets an empty children array, which ends the descent.
                    obj.children = GetEnums(p.Id);
                    list.Add(obj);

                }


                return list;
            }
        }

        #endregion
    }


}
