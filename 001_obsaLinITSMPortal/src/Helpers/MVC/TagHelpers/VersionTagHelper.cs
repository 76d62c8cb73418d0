using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Primitives;
using obsaLin.ITSMPortal.Models.SDK;
using System;
using System.Linq;
using System.Reflection;

namespace obsaLin.ITSMPortal.Helpers.MVC.TagHelpers
{
    /// <summary>
    /// Version tag helper custom implementation
    /// </summary>
    [HtmlTargetElement("itx-version", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class VersionTagHelper : TagHelper
    {
        private ISdkService sdkService;
        IStringLocalizer<GlobalStrings> globalLocalizer;

        public VersionTagHelper(ISdkService sdkService, IStringLocalizer<GlobalStrings> globalLocalizer)
        {
            this.sdkService = sdkService;
            this.globalLocalizer = globalLocalizer;
        }


        /// <summary>
        /// Performs the tag helper content output
        /// </summary>
        /// <param name="context">Tag helper context</param>
        /// <param name="output">Tag helper output</param>
        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            output.TagName = "p";
            output.Attributes.Add("class", "text-center copyright");

            Assembly assembly = Assembly.GetExecutingAssembly();
            string outputContent = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
            outputContent += " v." + VersionTagHelper.GetVersionString();

            //
            // Get license info from cache
            //
            var licenseModel = sdkService.CacheHelper.LicenseModel;
            // Shows the free-mode notice when no license state is cached, or when neither the
            // suite nor the end-user license is present; an analyst license alone does not count.
            if (licenseModel == null || (licenseModel.SuiteLicenseState == Licensing.LicenseModel.LicenseStateEnum.NotPresent && licenseModel.EndUserLicenseState == Licensing.LicenseModel.LicenseStateEnum.NotPresent))
            {
                outputContent += $" {globalLocalizer["LicenseFreeMode"]}";
            }
            else if ((licenseModel.EndUserLicenseState == Licensing.LicenseModel.LicenseStateEnum.Expired) || ((licenseModel.SuiteLicenseState == Licensing.LicenseModel.LicenseStateEnum.Expired) && (licenseModel.EndUserLicenseState != Licensing.LicenseModel.LicenseStateEnum.Valid)))
            {
                // Shows the expired notice when the end-user license expired, or the suite license
                // expired and no valid end-user license covers it. For example, suite Expired with
                // end user Valid fails all three tests and adds no notice.
                outputContent +=  $" {globalLocalizer["LicenseEndUserLicenseExpired"]}";
            }
            else if ((licenseModel.EndUserLicenseState == Licensing.LicenseModel.LicenseStateEnum.Invalid) || ((licenseModel.SuiteLicenseState == Licensing.LicenseModel.LicenseStateEnum.Invalid) && (licenseModel.EndUserLicenseState != Licensing.LicenseModel.LicenseStateEnum.Valid)))
            {
                // Same rule as the expired case, checked only after it, so an expired end-user
                // license wins over an invalid suite one.
                outputContent +=  $" {globalLocalizer["LicenseEndUserLicenseInvalid"]}";
            }

            output.Content.SetContent(outputContent);
            // Forces separate start and end tags, so the self-closing form still shows its
            // content.
            output.TagMode = TagMode.StartTagAndEndTag;
        }


        /// <summary>
        /// Returns portal version
        /// </summary>
        /// <returns>Version string</returns>
        public static string GetVersionString()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

            return version; 
        }
    }

    /// <summary>
    /// Assembly extensions
    /// </summary>
    public static class AssemblyExtensions
    {
        /// <summary>
        /// Get custome attributes
        /// </summary>
        /// <typeparam name="T">Return class type</typeparam>
        public static T GetCustomerAttributes<T>(this Assembly assembly)
        {
            // Takes the first attribute of type T declared on the assembly; when none is declared,
            // the index fails with IndexOutOfRangeException.
            return (T)assembly.GetCustomAttributes(typeof(T), false)[0];
        }
    }
}
