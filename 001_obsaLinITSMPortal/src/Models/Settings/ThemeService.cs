/*
 * Exposes the configured portal theme name, read once from ITSMPortalSettings when the service is
 * built, so later changes to the options do not reach an existing instance.
 */
using Microsoft.Extensions.Options;

namespace obsaLin.ITSMPortal.Models.Settings
{
    public class ThemeService : IThemeService
    {
        private string themeName;

        public ThemeService(IOptions<ITSMPortalSettings> optionsAccessor)
        {            
            themeName = optionsAccessor.Value.ThemeName;
        }


        public string ThemeName
        {
            get
            {
                return themeName;
            }
        }
    }
}
