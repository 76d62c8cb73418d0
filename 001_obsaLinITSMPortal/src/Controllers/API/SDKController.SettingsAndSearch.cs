/*
 * Serves portal API calls for attachment limits by work item class, an installed language list,
 * class family checks, end user searches of work items, request offerings and knowledge articles,
 * a keep-alive ping and the current user's role ids. Class checks go through sdkService's cached
 * management pack classes, and settings and extension objects are read from the management group.
 * The request offering and knowledge searches run inside sdkService.RunImpersonated. Request
 * offering results are enriched after the query with redirect data matched by path and with
 * templates linked to the current user.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.IO;
using System.Linq;
using obsaLin.ITSMPortal.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using Newtonsoft.Json.Linq;
using Constants = obsaLin.ITSMPortal.Shared.Helpers.Constants;
using CriteriaTransaction = Microsoft.EnterpriseManagement.Common.CriteriaTransaction;
using EnterpriseManagementConfiguration = Microsoft.EnterpriseManagement.Configuration;
using obsaLin.ITSMPortal.Models;
using obsaLin.ITSMPortal.Models.MVC;
using obsaLin.ITSMPortal.Models.OData;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.EMO;

namespace obsaLin.ITSMPortal.Controllers.API
{
  public partial class SDKController : Controller
  {
    #region Attachment Settings

    /// <summary>
    /// Returns an object holding maxAttachmentSize and maxAttachmentCount read from the settings
    /// object of the first matching work item family; the branches are tested in order and the
    /// first match wins. For an unlisted class, or when the settings object lacks a property, that
    /// key is simply absent, so callers must handle an empty object.
    /// </summary>
    [HttpGet]
    [ResponseCache(Duration = 360)]
    public EMObject GetAttachmentSettings(Guid classId)
    {
      using (new Tracer("GetAttachmentSettings"))
      {
        ManagementPackClass clBase = sdkService.EmgCache.MPCache.ClassCache[classId];
        EMObject results = new EMObject(); //default values

        // Property names used by the service request, change, activity and release settings;
        // incident and problem settings use the names set in their branches below.
        var startsettingname = "MaxFileAttachmentSizeinKB";
        var startcountname = "MaxFileAttachmentsCount";

        Guid companyKnowledgeSettingId = Guid.Empty;
        if (IsClassOrSubclass(clBase, Constants.Class_System_WorkItem_Incident))
        {
          companyKnowledgeSettingId = Constants.Class_System_WorkItem_Incident_GeneralSetting;
          startcountname = "MaxAttachments";
          startsettingname = "MaxAttachmentSize";
        }
        else if (IsClassOrSubclass(clBase, Constants.Class_System_WorkItem_ServiceRequest))
        {
          companyKnowledgeSettingId = Constants.Class_System_GlobalSetting_ServiceRequestSettings;
        }
        else if (IsClassOrSubclass(clBase, Constants.Class_System_WorkItem_ChangeRequest))
        {
          companyKnowledgeSettingId = Constants.Class_System_GlobalSetting_ChangeSettings;
        }
        else if (IsClassOrSubclass(clBase, Constants.Class_System_WorkItem_Activity))
        {
          companyKnowledgeSettingId = Constants.Class_System_GlobalSetting_ActivitySettings;
        }
        else if (IsClassOrSubclass(clBase, Constants.Class_System_WorkItem_ReleaseRecord))
        {
          companyKnowledgeSettingId = Constants.Class_System_GlobalSetting_ReleaseSettings;
        }
        else if (IsClassOrSubclass(clBase, Constants.Class_System_WorkItem_Problem))
        {
          companyKnowledgeSettingId = Constants.Class_System_GlobalSetting_ProblemSettings;
          startcountname = "MaxAttachments";
          startsettingname = "MaxAttachmentSize";
        }

        // Guid.Empty means the class fell in none of the families above, so no settings object is
        // read.
        if (companyKnowledgeSettingId != Guid.Empty)
        {
          var settings = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(companyKnowledgeSettingId, ObjectQueryOptions.Default);
          if (settings.ContainsProperty(null, startsettingname))
            results.Add("maxAttachmentSize", settings[null, startsettingname].Value);
          if (settings.ContainsProperty(null, startcountname))
            results.Add("maxAttachmentCount", settings[null, startcountname].Value);
        }

        return results;
      }
    }

    /// <summary>
    /// True when the class is the target itself, matched by id, or is derived from it according to
    /// IsSubtypeOf.
    /// </summary>
    private bool IsClassOrSubclass(ManagementPackClass clTarget, Guid classIdToCheck)
    {
      return clTarget.Id == classIdToCheck || clTarget.IsSubtypeOf(sdkService.EmgCache.MPCache.ClassCache[classIdToCheck]);
    }

    #endregion

    #region Languages

    /// <summary>
    /// Each installed Win32 culture becomes a node with its display name as text and an id of
    /// "lang" plus the LCID, or plus the culture name when byName is set; for example en-US gives
    /// "lang1033" or "langen-US".
    /// </summary>
    public JArray GetAvailibleLanguages(bool byName = false)
    {
      // The list with LCID ids is built once and cached; a list with name ids is built on each
      // call and not cached.
      if (byName || sdkService.CacheHelper.All32Languages == null)
      {
        var cultures = CultureInfo.GetCultures(CultureTypes.InstalledWin32Cultures);
        JArray langList = new JArray();

        foreach (CultureInfo item in cultures)
        {
          dynamic row = new JObject();
          row.text = item.DisplayName;
          row.li_attr = new JObject();
          row.li_attr.id = byName ? "lang" + item.Name : $"lang{item.LCID}";
          row.li_attr.data_langName = item.Name;
          row.li_attr.data_langLCID = item.LCID;

          langList.Add(row);
        }

        // The name-keyed list returns here, before the cache assignment, so it never replaces the
        // cached LCID-keyed list.
        if (byName)
          return langList;
        sdkService.CacheHelper.All32Languages = langList;
      }

      return sdkService.CacheHelper.All32Languages;
    }

    /// <summary>
    /// Delegates to sdkService inside a trace scope.
    /// </summary>
    public bool IsClassInFamily(string targetClassNameOrId, string classNameOrId)
    {
      using (new Tracer("IsClassInFamily"))
      {
        return sdkService.IsClassInFamily(targetClassNameOrId, classNameOrId);
      }
    }

    #endregion

    /// <summary>
    /// Anonymous users get an empty page with a total of zero; otherwise the end user global search
    /// runs as the calling user, without the impersonation used by the two searches below.
    /// </summary>
    [ResponseCache(Duration = 60)]
    public ejDataModel<EMObject> SearchWIs(ODataQueryParams queryParams)
    {
      using (new Tracer("SearchWIs"))
      {
        if (!sdkService.IsAnonymous)
        {
          ODataGlobalSearchQuery query = new ODataGlobalSearchQuery(sdkService, ViewModeEnum.EndUser);

          return query.GetWIData(queryParams);
        }

        return new ejDataModel<EMObject>(new List<EMObject>(), 0);
      }
    }

    [ResponseCache(Duration = 60)]
    public ejDataModel<EMObject> SearchROs(ODataQueryParams queryParams)
    {
      using (new Tracer("SearchROs"))
      {
        return sdkService.RunImpersonated(() =>
        {
          ODataGlobalSearchQuery query = new ODataGlobalSearchQuery(sdkService, ViewModeEnum.EndUser);

          bool removePath = false;
          // Redirect data is looked up by request offering path, so Path is added when redirect
          // fields are requested without it. For example, Expand ["IsRedirect"] becomes
          // ["IsRedirect","Path"], and removePath makes sure Path is stripped from each item
          // afterwards. queryParams.Expand itself is replaced.
          if (!queryParams.Expand.Contains("Path") && !sdkService.PortalSettings.EndUserPortalSettings.DisableRedirectRoFeature &&
              (queryParams.Expand.Contains("IsRedirect") || queryParams.Expand.Contains("RedirectURL") || queryParams.Expand.Contains("IsRedirectToNewTab")))
          {
            var expandList = new List<string>(queryParams.Expand);
            expandList.Add("Path");
            queryParams.Expand = expandList.ToArray();
            removePath = true;
          }

          ejDataModel<EMObject> results = query.GetROData(queryParams, httpContextAccessor);

          //add Redirect informations
          if (results.Items.Count == 0)
          {
            // Returning here keeps the redirect criteria below from being built out of an empty
            // list of conditions.
            return results;
          }

          if (!sdkService.PortalSettings.EndUserPortalSettings.DisableRedirectRoFeature &&
              (queryParams.Expand.Contains("IsRedirect") || queryParams.Expand.Contains("RedirectURL") || queryParams.Expand.Contains("IsRedirectToNewTab")))
          {
            // One condition per result, joined with "or"; paths a and b give "DisplayName =
            // 'ITSMPortal_a' or DisplayName = 'ITSMPortal_b'", fetched in a single reader.
            var criterias = results.Items.Select(ro => "DisplayName = 'ITSMPortal_" + ro.GetValue<string>("Path") + "'");

            var ecCriteria = new EnterpriseManagementObjectCriteria(string.Join(" or ", criterias.ToArray()), sdkService.MG.EntityTypes.GetClass(Constants.Class_obsaLin_Extensions_ITSMPortalCMDB));
            var ecReader = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(ecCriteria, ObjectQueryOptions.Default);

            foreach (var RO in results.Items)
            {
              // An offering with no extension object of the matching display name, or one with no
              // Configuration string, gets no redirect fields.
              var ecObject = ecReader.FirstOrDefault(ext => ext.DisplayName.Equals("ITSMPortal_" + RO.GetValue<string>("Path")));
              if (ecObject != null)
              {
                var configJson = ecObject[null, "Configuration"].Value as string;
                if (configJson != null)
                {
                  var config = new Jaldania.ITSMPortal.Shared.RO.RequestOfferingConfiguration(configJson);
                  if (queryParams.Expand.Contains("IsRedirect"))
                  {
                    RO.Add("IsRedirect", config.IsRedirectRO);
                  }
                  if (queryParams.Expand.Contains("RedirectURL"))
                  {
                    RO.Add("RedirectURL", config.RedirectROUrl);
                  }
                  if (queryParams.Expand.Contains("IsRedirectToNewTab"))
                  {
                    RO.Add("IsRedirectToNewTab", config.IsRedirectToNewTab);
                  }
                }
              }

              // Runs for every item, matched or not, so an added Path never leaks into the
              // response.
              if (removePath)
              {
                RO.Remove("Path");
              }
            }
          }

          // Templates are attached only when the portal setting allows them and the caller
          // expanded Templates.
          if (sdkService.PortalSettings.EndUserPortalSettings.UseRequestOfferingTemplates && queryParams.Expand.Contains("Templates"))
          {
            Dictionary<Guid, List<EMObject>> dictTemplatesForRO = new Dictionary<Guid, List<EMObject>>();

            ManagementPackTypeProjection tpTemplateForRO = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_ITSMPortalSupporting_RequestOfferingTemplate_ProjectionType];
            // Selects template projections linked to the current user through the user preference
            // relationship; the [me] token resolves to the calling user.
            ObjectProjectionCriteria tempplateCriteria = new ObjectProjectionCriteria(
              "<Criteria  xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>\r\n" +
              "<Reference Id='System.SupportingItem.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='SupportingItem' />\r\n" +
              "  <Expression>\r\n" +
              "    <SimpleExpression>\r\n" +
              "      <ValueExpressionLeft>\r\n" +
              "        <GenericProperty Path=\"$Context/Path[Relationship='SupportingItem!System.UserHasPreference' SeedRole='Target']$\">Id</GenericProperty>\r\n" +
              "      </ValueExpressionLeft>\r\n" +
              "      <Operator>Equal</Operator>\r\n" +
              "      <ValueExpressionRight>\r\n" +
              "        <Token>[me]</Token>\r\n" +
              "      </ValueExpressionRight>\r\n" +
              "    </SimpleExpression>\r\n" +
              "  </Expression>\r\n" +
              "</Criteria>", tpTemplateForRO, sdkService.MG);

            // Only requested properties are loaded, without buffering, and the RequestOffering
            // component is fetched so each template can be tied to its offering.
            ObjectQueryOptions tempplateOptions = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.OnlyRequested);
            tempplateOptions.ObjectRetrievalMode = ObjectRetrievalOptions.NonBuffered;
            ITypeProjectionComponent mpTypeRO = tpTemplateForRO["RequestOffering"];
            tempplateOptions.AddComponentsToRetrieve(tpTemplateForRO["RequestOffering"]);

            var objTemplatesForRO = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(tempplateCriteria, tempplateOptions);

            var emoWrapper = new Models.EMO.EMOWraperPortal(sdkService, true, false);

            // Groups wrapped templates by the id of their linked request offering; projections
            // with no linked offering are skipped.
            foreach (EnterpriseManagementObjectProjection proj in objTemplatesForRO)
            {
              IComposableProjection rcp = proj[mpTypeRO.TargetEndpoint].FirstOrDefault();
              if (rcp != null)
              {
                if (!dictTemplatesForRO.ContainsKey(rcp.Object.Id))
                {
                  dictTemplatesForRO.Add(rcp.Object.Id, new List<EMObject>());
                }

                dictTemplatesForRO[rcp.Object.Id].Add(emoWrapper.WrapObject(proj.Object));
              }
            }

            // Offerings are matched by their $Id$ value; an offering without templates gets no
            // Templates key at all.
            foreach (var item in results.Items)
            {
              Guid id = item.GetValue<Guid>("$Id$");
              if (dictTemplatesForRO.ContainsKey(id))
              {
                item.Add("Templates", dictTemplatesForRO[id]);
              }
            }
          }

          return results;
        });
      }
    }

    /// <summary>
    /// Runs the knowledge article search inside the impersonated context, with results cached for
    /// 60 seconds.
    /// </summary>
    [ResponseCache(Duration = 60)]
    public ejDataModel<EMObject> SearchKBs(ODataQueryParams queryParams)
    {
      using (new Tracer("SearchKBs"))
      {
        return sdkService.RunImpersonated(() =>
        {
          ODataGlobalSearchQuery query = new ODataGlobalSearchQuery(sdkService, ViewModeEnum.EndUser);

          return query.GetKBData(queryParams, httpContextAccessor);
        });
      }
    }

    /// <summary>
    /// NoStore keeps responses out of any cache so each ping reaches the server; the reply reports
    /// authentication state, user name and server UTC time.
    /// </summary>
    [HttpGet]
    [ResponseCache(NoStore = true)]
    public ActionResult KeepAlive()
    {
      if (httpContextAccessor.HttpContext.User != null)
      {
        //Register new Session Expires, do not remove it!!!
        sdkService.CacheHelper.UserToken = sdkService.CacheHelper.UserToken;
        return new OkObjectResult(new
        {
          User = httpContextAccessor.HttpContext.User.Identity.IsAuthenticated,
          UserName = httpContextAccessor.HttpContext.User.Identity.Name,
          ServerTimeUtc = DateTime.UtcNow
        });
      }
      else
      {
        return new OkObjectResult("No user Found");
      }
    }

    /// <summary>
    /// Makes up to five attempts to read the user's role ids from the impersonated cache, treating
    /// any exception as a failed attempt. Each Guid is formatted with "N" as 32 hex digits without
    /// hyphens. After five failures an empty array is returned.
    /// </summary>
    [HttpGet]

    public string[] GetCurrentUserUserRoles()
    {
      using (new Tracer("GetCurrentUserUserRoles"))
      {
        var retry = true;
        var loops = 5;
        while (retry && loops > 0)
        {
          try
          {
            return sdkService.EmgCacheImpersonated.GetSmUserRoles(sdkService).Select(g => g.ToString("N")).ToArray();
          }
          catch (Exception)
          {
            loops--;
          }
        }
      }
      return new String[0];
    }
  }
}
