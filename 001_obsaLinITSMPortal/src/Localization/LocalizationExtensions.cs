/*
 * Builds request localization options from the portal's localization settings and the cultures
 * found by the resource reader, then registers a custom middleware with them. Formatting cultures
 * and UI languages are chosen the same way. Each is empty when its Force flag is set, filtered to
 * the allowed names when such a list is given, and otherwise the reader's full list.
 * Parent-culture fallback is on for both. A second helper swaps a resource type's static
 * "resourceMan" field for a newly built ResourceManager.
 */
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.Settings;
using System.Linq;
using System.Globalization;
using System.Resources;
using System.Reflection;
using System;

namespace obsaLin.ITSMPortal.Localization
{
  public static class LocalizationExtensions
  {
    public static void UseitnetXLocalization(this IApplicationBuilder app)
    {

      using (var t = new Tracer())
      {
        var resources = app.ApplicationServices.GetService<IResourceReader>();
        var itsmSettings = app.ApplicationServices.GetService<IOptions<ITSMPortalSettings>>();

        var localizSettings = itsmSettings.Value.LocalizationSettings;
        var localizeOptions = new RequestLocalizationOptions()
        {
          DefaultRequestCulture = new RequestCulture(localizSettings.DefaultCulture, localizSettings.DefaultUICulture),
          SupportedCultures = localizSettings.ForceDefaultCulture ?
            new CultureInfo[0] :
            (localizSettings.AllowedCultures != null && localizSettings.AllowedCultures.Length > 0 ?
             resources.AvailibleCulture.Where(c => localizSettings.AllowedCultures.Contains(c.Name)).ToArray() :
             resources.AvailibleCulture),
          SupportedUICultures = localizSettings.ForceDefaultLanguage ? new CultureInfo[0]
                                : ( localizSettings.AllowedLanguages != null && localizSettings.AllowedLanguages.Length > 0 ?
                                    resources.AvailibleUICulture.Where(c => localizSettings.AllowedLanguages.Contains(c.Name)).ToArray() :
                                    resources.AvailibleUICulture),
          FallBackToParentCultures = true,
          FallBackToParentUICultures = true
        };
        // The options object is wrapped with Options.Create and passed, together with the portal
        // settings, as constructor arguments of the middleware.
        app.UseMiddleware<PortalRequestLocalizationMiddleware>(Options.Create(localizeOptions), itsmSettings);
      }

    }

    public static void PatchResourcesForDnx(Type resourceType)
    {
      FieldInfo resourceManField = resourceType.GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static);
      // The field is static, so it is set with a null instance, and every later lookup through
      // that type uses a manager keyed on the type's full name.
      resourceManField.SetValue(null, new ResourceManager(resourceType.FullName, Assembly.Load(resourceType.Assembly.GetName())));
    }
  }
}
