/*
 * Stores, lists and switches saved view settings for the current user, keyed by a view id, in the
 * CMDB through the SDK service. Every data call runs inside sdkService.RunImpersonated. Each data
 * call also needs cacheHelper.EMOCurrentUser: saving throws without it, listing returns an empty
 * list, and setting a default does not check it. Reads build a projection criteria from a criteria
 * template and the view id. GetDefaultSettingsReader is the shared query for default settings;
 * saving and SetDefaultViewSettings use it to find the defaults they must clear. Only one default
 * per view is kept, by clearing IsDefault on the old defaults whenever a new one is set.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.Cache;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace obsaLin.ITSMPortal.Areas.Analyst.Controllers;

[Area("Analyst")]
public class ViewSettingsController : Controller
{
    /// <summary>
    /// Supplies the management group connection, the management pack caches and the impersonation
    /// wrapper used by every action.
    /// </summary>
    ISdkService sdkService;
    /// <summary>
    /// Gives access to the current user's CMDB object, which becomes the owner of each saved
    /// setting.
    /// </summary>
    ICacheHelper cacheHelper;

    public ViewSettingsController(ISdkService sdkService, ICacheHelper cacheHelper)
    {
        this.sdkService = sdkService;
        this.cacheHelper = cacheHelper;
    }

    /// <summary>
    /// Validates the model, then commits a new settings object linked to the current user. If the
    /// model is marked default, it also clears the flag on the view's earlier defaults.
    /// </summary>
    [HttpPost]
    public void SaveViewSettings([FromBody] PortalViewSettingsModel model)
    {
        if (model.ViewId == Guid.Empty)
            throw new ArgumentException("ViewId must be set");
        if (String.IsNullOrEmpty(model.JsonSettings))
            throw new ArgumentException("JsonSettings must be set");

        // Checked before any SDK work, so an unregistered user causes no writes at all.
        if (cacheHelper.EMOCurrentUser == null)
            throw new Microsoft.EnterpriseManagement.Common.ObjectNotFoundException("Can not save settings: current user is not registered in CMDB");

        sdkService.RunImpersonated(() => {
            // ToList reads the current defaults before the new object is committed, so the loop
            // below clears only the older defaults and never the one just saved. The list stays
            // null when IsDefault is false, and the return below keeps the loop from reaching it.
            var currentDefaultSettings = model.IsDefault ? this.GetDefaultSettingsReader(model.ViewId).ToList() : null;

            var userHasPrefRel = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_UserHasPreference];
            var placeHolder = new Microsoft.EnterpriseManagement.Common.EnterpriseManagementObjectProjection(sdkService.MG, sdkService.EmgCache.MPCache.ClassCache[Constants.Class_obsaLin_UserPreference_PortalViewSettings]);

            // Each call generates a fresh SettingsId, so each save builds a new settings object
            // rather than editing an existing one.
            placeHolder.Object[null, "SettingsId"].Value = Guid.NewGuid();
            placeHolder.Object[null, "ViewId"].Value = model.ViewId;
            placeHolder.Object[null, "JsonSettings"].Value = model.JsonSettings;
            placeHolder.Object[null, "DisplayName"].Value = model.DisplayName;
            placeHolder.Object[null, "IsDefault"].Value = model.IsDefault;

            // Puts the current user on the source end of the user-has-preference relationship,
            // which ties the new settings object to that user.
            placeHolder.Add(cacheHelper.EMOCurrentUser, userHasPrefRel.Source);

            // The new object must be committed before the old defaults are touched, so a failed
            // save leaves the existing default in place.
            placeHolder.Commit();

            if (!model.IsDefault)
                return;

            // Remove Default flag from other projections
            foreach (var projection in currentDefaultSettings)
            {
                projection.Object[null, "IsDefault"].Value = false;
                projection.Commit();
            }
        });
    }

    /// <summary>
    /// Returns the current user's default settings for a view, sorted by DisplayName. It returns an
    /// empty list when the user is not in the CMDB.
    /// </summary>
    [HttpGet, ResponseCache(NoStore = true)]
    public IList<PortalViewSettingsModel> LoadDefaultViewSettings(Guid viewId)
    {
        using (new Tracer())
        {
            if (viewId == Guid.Empty)
                throw new ArgumentException("viewId must be set");

            var retList = new List<PortalViewSettingsModel>();

            if (cacheHelper.EMOCurrentUser == null)
                return retList;

            return sdkService.RunImpersonated<IList<PortalViewSettingsModel>>(() =>
            {
                var settingsPersistedProjectionReader = this.GetDefaultSettingsReader(viewId);

                // Each projection is turned into a model from its root object before sorting. For
                // example, names "B" and "A" come back as "A", "B".
                retList.AddRange(settingsPersistedProjectionReader.Select(viewSetting => PortalViewSettingsModel.FromEmo(viewSetting.Object)).OrderBy(s => s.DisplayName));
                return retList;
            });
        }
    }

    /// <summary>
    /// Runs the same query as GetDefaultSettingsReader but uses the general view-settings criteria,
    /// so it returns all saved settings for the view and not just the defaults.
    /// </summary>
    [HttpGet, ResponseCache(NoStore = true)]
    public IList<PortalViewSettingsModel> ListViewSettings(Guid viewId)
    {
        using(var tracer = new Tracer())
        {
            if (viewId == Guid.Empty)
                throw new ArgumentException("viewId must be set");

            var retList = new List<PortalViewSettingsModel>();

            if (cacheHelper.EMOCurrentUser == null)
                return retList;

            return sdkService.RunImpersonated<IList<PortalViewSettingsModel>>(() => {
                var tpPersistedProjections = this.sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_ITSMPortalSupporting_PortalViewSettingsWithUser_ProjectionType];
                var viewSettingsCriteria = string.Format(Constants.Criteria_GetViewSettings, viewId);
                var projCriteria = new Microsoft.EnterpriseManagement.Common.ObjectProjectionCriteria(viewSettingsCriteria, tpPersistedProjections, this.sdkService.MG);
                // The type projection name and the filled-in criteria are traced at debug level,
                // so a failed query can be reproduced.
                tracer.WriteTrace(LogTraceLevel.Debug, "TP:\r\n" + tpPersistedProjections.Name);
                tracer.WriteTrace(LogTraceLevel.Debug, "Criteria:\r\n" + viewSettingsCriteria);
                var settingsPersistedProjectionReader = this.sdkService.MG.EntityObjects.GetObjectProjectionReader<Microsoft.EnterpriseManagement.Common.EnterpriseManagementObject>(projCriteria, Microsoft.EnterpriseManagement.Common.ObjectQueryOptions.Default);

                retList.AddRange(settingsPersistedProjectionReader.Select(viewSetting => PortalViewSettingsModel.FromEmo(viewSetting.Object)).OrderBy(s => s.DisplayName));
                return retList;
            });
        }
    }

    /// <summary>
    /// Makes objectId the default for viewId. It clears the view's existing defaults first and then
    /// sets the flag on the chosen object.
    /// </summary>
    [HttpPost]
    public void SetDefaultViewSettings([FromQuery] Guid objectId, [FromQuery] Guid viewId)
    {
        using(new Tracer())
        {
            if (objectId == Guid.Empty)
                throw new ArgumentException("objectId must be set");
            if (viewId == Guid.Empty)
                throw new ArgumentException("viewId must be set");

            sdkService.RunImpersonated(() =>
            {
                // Clearing runs before setting, so when objectId is already the default it is
                // first set to false and then back to true. Each object is committed on its own.
                var currentDefaultSettings = this.GetDefaultSettingsReader(viewId);

                foreach (var projection in currentDefaultSettings)
                {
                    projection.Object[null, "IsDefault"].Value = false;
                    projection.Commit();
                }

                // Loads the chosen settings object directly by its id, without checking the view
                // id.
                var viewSettings = sdkService.MG.EntityObjects.GetObject<Microsoft.EnterpriseManagement.Common.EnterpriseManagementObject>(objectId, Microsoft.EnterpriseManagement.Common.ObjectQueryOptions.Default);

                viewSettings[null, "IsDefault"].Value = true;
                viewSettings.Commit();
            });
        }
    }

    /// <summary>
    /// Builds the default-settings query for a view and returns the reader. It does not enumerate
    /// the reader; callers must do that inside their own RunImpersonated block.
    /// </summary>
    private Microsoft.EnterpriseManagement.Common.IObjectProjectionReader<Microsoft.EnterpriseManagement.Common.EnterpriseManagementObject> GetDefaultSettingsReader(Guid viewId)
    {
        using (var tracer = new Tracer())
        {
            var tpPersistedProjections = this.sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_ITSMPortalSupporting_PortalViewSettingsWithUser_ProjectionType];
            // Fills viewId into the default-settings criteria template.
            var viewSettingsCriteria = string.Format(Constants.Criteria_GetDefaultViewSettings, viewId);
            var projCriteria = new Microsoft.EnterpriseManagement.Common.ObjectProjectionCriteria(viewSettingsCriteria, tpPersistedProjections, this.sdkService.MG);
            tracer.WriteTrace(LogTraceLevel.Debug, "TP:\r\n" + tpPersistedProjections.Name);
            tracer.WriteTrace(LogTraceLevel.Debug, "Criteria:\r\n" + viewSettingsCriteria);
            var settingsPersistedProjectionReader = this.sdkService.MG.EntityObjects.GetObjectProjectionReader<Microsoft.EnterpriseManagement.Common.EnterpriseManagementObject>(projCriteria, Microsoft.EnterpriseManagement.Common.ObjectQueryOptions.Default);
            return settingsPersistedProjectionReader;
        }
    }
}
