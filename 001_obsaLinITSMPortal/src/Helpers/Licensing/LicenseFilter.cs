using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using obsaLin.ITSMPortal.Models.SDK;
using System;
using System.Linq;
using System.Reflection;
using Jaldania.SCSM.Licensing;

namespace obsaLin.ITSMPortal.Helpers.Licensing
{
    /// <summary>
    /// License map filter
    /// </summary>
    public class LicenseFilter : IActionFilter
    {
        /// <summary>
        /// After action execute
        /// </summary>
        /// <param name="context"></param>
        public void OnActionExecuted(ActionExecutedContext context)
        {
        }


        /// <summary>
        /// Before action execute
        /// </summary>
        /// <param name="context"></param>
        public void OnActionExecuting(ActionExecutingContext context)
        {
            using (var tracer = new Tracer())
            {

                // Only attributes on the controller class are checked, not on individual actions.
                var attribute = Attribute.GetCustomAttribute(context.Controller.GetType(), typeof(DoNotProtectAttribute));

                // Check the attribute
                if (attribute == null)
                {
                    // Get the service
                    ISdkService sdkService = (ISdkService)context.HttpContext.RequestServices.GetService(typeof(ISdkService));

                    if (context.HttpContext == null)
                        new ArgumentNullException("Unable to get HTTP context from filter", nameof(context.HttpContext));

                    HttpResponse Response = context.HttpContext.Response;

                    // Check license info in cache
                    if ((sdkService.CacheHelper.LicenseModel == null) || (sdkService.CacheHelper.LicenseModel != null && sdkService.CacheHelper.LicenseModel.NoLicense))
                    {
                        // Check for licenses
                        tracer.WriteTrace(LogTraceLevel.Debug, "Try to check license");
                        // Any failure in CheckLicense is rethrown, so the request fails instead of
                        // continuing unprotected.
                        sdkService.CacheHelper.LicenseModel = CheckLicense(sdkService);

                        if (sdkService.CacheHelper.LicenseModel != null)
                            context.HttpContext.Items["_LisenseInfo"] = sdkService.CacheHelper.LicenseModel;
                    }
                    

                    // Shout down execution if can't check license
                    if(sdkService.CacheHelper.LicenseModel == null)
                    {
                        throw new ArgumentNullException("LicenseModel", "Unable to get license info, please check logs for any errors");
                    }

                    // check for suite license presence
                    if (sdkService.CacheHelper.LicenseModel.SuiteLicenseState == LicenseModel.LicenseStateEnum.Valid)
                    {
                        return;
                    }

                    // load "area" variable
                    object sectionObj = context.RouteData.Values["area"];

                    // is "area" variable exists AND is string
                    if (sectionObj is string)
                    {
                        // if EndUser - then exit from method
                        if (((string)sectionObj).Equals("EndUser", StringComparison.InvariantCultureIgnoreCase))
                            return;

                        // if Analyst - then set redirect result and exit from method
                        if (((string)sectionObj).Equals("Analyst", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Analyst pages need a valid analyst licence; otherwise users go to
                            // the end-user area if that licence is valid, else to the no-licence
                            // error page.
                            if (sdkService.CacheHelper.LicenseModel.AnalystLicenseState != LicenseModel.LicenseStateEnum.Valid)
                            {
                                // redirect to EndUser
                                if (sdkService.CacheHelper.LicenseModel.EndUserLicenseState == LicenseModel.LicenseStateEnum.Valid)
                                {
                                    context.Result = new RedirectResult("/EndUser");
                                }
                                // redirect to license page
                                else
                                {
                                    context.Result = new RedirectResult("/Error/NoLicense");
                                }
                            }
                        }
                    }

                }
            }
        } //EoM


        #region Private Methods

        /// <summary>
        /// Check license info for end user and analyst
        /// </summary>
        /// <returns>License model with current state</returns>
        private LicenseModel CheckLicense(ISdkService sdkService)
        {
            // The checks run in order: suite, then end user, then analyst, then checklist activity
            // only in free mode.
            using (var tracer = new Tracer())
            {
                try
                {
                    LicenseModel license = new LicenseModel();

                    CheckLicenseNonStatic checkLicense = new CheckLicenseNonStatic(sdkService.MG);

                    tracer.WriteTrace(LogTraceLevel.Info, "Check Suite license");

                    // Suite
                    LicenseInfo licInfo = checkLicense.GetLicenseStateNew("ITSMPortalSuitev3");

                    // process suite license
                    license.UpdateLicenseInfo(licInfo, LicenseModel.LicenseModeEnum.Suite);

                    // check suite license
                    if (license.SuiteLicenseState == LicenseModel.LicenseStateEnum.Valid)
                    {
                        // When the suite licence is valid, the other licences are never read and
                        // keep their default NotPresent state.
                        return license;
                    }

                    tracer.WriteTrace(LogTraceLevel.Info, "Check EndUser license");

                    // EndUser
                    licInfo = checkLicense.GetLicenseStateNew("ITSMPortalEndUserv3");
                    tracer.WriteTrace(LogTraceLevel.Info, "{0}: {1}", "ITSMPortalEndUserv3" , licInfo.IsValid );

                    // process end user license
                    license.UpdateLicenseInfo(licInfo, LicenseModel.LicenseModeEnum.EndUser);


                    tracer.WriteTrace(LogTraceLevel.Info, "Check Analyst license");

                    // Analyst
                    licInfo = checkLicense.GetLicenseStateNew("ITSMPortalAnalystv3");
                    tracer.WriteTrace(LogTraceLevel.Info, "{0}: {1}", "ITSMPortalAnalystv3", licInfo.IsValid);

                    // process analyst license
                    license.UpdateLicenseInfo(licInfo, LicenseModel.LicenseModeEnum.Analyst);

                    // check if user in free mode - check Activty checklist license as well
                    if (license.IsInFreeMode)
                    {
                        // The first checklist licence name is tried first, and the second only
                        // when the first is not valid; whichever was read last is stored.
                        licInfo = checkLicense.GetLicenseStateNew("scsmProdPackv1");
                        tracer.WriteTrace(LogTraceLevel.Info, "{0}: {1}", "scsmProdPackv1", licInfo.IsValid);

                        // if license revision 1 not found, check Activity Checklist license revision 2
                        if (!licInfo.IsValid)
                        {
                            licInfo = checkLicense.GetLicenseStateNew("CheckListActivityv1");
                            tracer.WriteTrace(LogTraceLevel.Info, "{0}: {1}", "CheckListActivityv1", licInfo.IsValid);
                        }

                        // process activity checklist licnese
                        license.UpdateLicenseInfo(licInfo, LicenseModel.LicenseModeEnum.CheckListActivity);
                    }

                    return license;
                }
                catch (Exception ex)
                {
                    tracer.WriteExceptionTrace(ex, "Unable to check license");
                    // Rethrowing the caught variable resets the stack trace seen by callers; the
                    // original is kept in the trace written above.
                    throw ex;
                }

            }
        } //EoM CheckLicense

        #endregion
    } //EoC
}
