/*
 * Settings lookup by free name or by known enum key, plus a theme-name source.
 */
namespace obsaLin.ITSMPortal.Models.Settings
{
    public interface IPortalSettings
    {
        T GetSetting<T>(string settingName);

        T GetSetting<T>(KnownSettingsEnum setting);
    }

    public interface IThemeService
    {
        string ThemeName { get; }
    }

    public enum KnownSettingsEnum
    {
        /// <summary>
        /// The explicit zero start makes defaultROPageSize equal 1.
        /// </summary>
        useServiceCatalogPlainView = 0,
        defaultROPageSize,
    }
}
