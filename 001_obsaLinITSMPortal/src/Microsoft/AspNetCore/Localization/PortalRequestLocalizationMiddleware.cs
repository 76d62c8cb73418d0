/*
 * Middleware that settles the culture and UI culture of each request before the rest of the
 * pipeline runs. The configured culture providers are asked in order. The first whose result
 * matches a supported culture or UI culture wins, and the unmatched half is taken from the default
 * request culture. If none matches, the defaults are used. For analyst or admin requests, detected
 * by path or by Referer, the UI culture can then be forced to a configured language. The result is
 * stored as IRequestCultureFeature and applied to the current thread's cultures, and only then is
 * the next delegate awaited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.Settings;

namespace Microsoft.AspNetCore.Localization
{
    /// <summary>
    /// Middleware to identify the localization for the current request.
    /// </summary>
    public class PortalRequestLocalizationMiddleware
    {
        /// <summary>
        /// Caps the parent fallback walk. The first lookup runs at depth 0, and at most five
        /// shorter names follow. For example, "de-CH" may try "de", which takes one step.
        /// </summary>
        private static readonly int MaxCultureFallbackDepth = 5;

        private readonly RequestDelegate _next;
        private readonly IOptions<RequestLocalizationOptions> _options;
        private readonly ITSMPortalSettings _portalSettings;

        /// <summary>
        /// Settings are read from portalSettings.Value once here and kept for every later request.
        /// </summary>
        public PortalRequestLocalizationMiddleware(RequestDelegate next, IOptions<RequestLocalizationOptions> options, IOptions<ITSMPortalSettings> portalSettings)
        {
            if(next == null)
                throw new ArgumentNullException(nameof(next));
            if(options == null)
                throw new ArgumentNullException(nameof(options));
            if(portalSettings  == null)
                throw new ArgumentNullException(nameof(portalSettings));

            _next = next;
            _options = options;
            _portalSettings = portalSettings.Value;
        }

        /// <summary>
        /// Process an individual request.
        /// </summary>
        public async Task Invoke(HttpContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // Starts from the configured default and is replaced only when a provider's result
            // matches.
            var requestCulture = _options.Value.DefaultRequestCulture;
            IRequestCultureProvider winningProvider = null;
         
            if (_options.Value.RequestCultureProviders != null)
            {
                // Providers are tried in their configured order, and the loop stops at the first
                // one that gives a usable culture, so earlier providers take precedence.
                foreach (var provider in _options.Value.RequestCultureProviders)
                {
                    var providerResultCulture = await provider.DetermineProviderCultureResult(context);
                    if (providerResultCulture != null)
                    {
                        var cultures = providerResultCulture.Cultures;
                        var uiCultures = providerResultCulture.UICultures;

                        CultureInfo cultureInfo = null;
                        CultureInfo uiCultureInfo = null;
                        // Without a supported list the matching culture stays null, so that half
                        // cannot make this provider win.
                        if (_options.Value.SupportedCultures != null)
                        {
                            cultureInfo = GetCultureInfo(
                                cultures,
                                _options.Value.SupportedCultures,
                                _options.Value.FallBackToParentCultures);
                        }

                        if (_options.Value.SupportedUICultures != null)
                        {
                            uiCultureInfo = GetCultureInfo(
                                uiCultures,
                                _options.Value.SupportedUICultures,
                                _options.Value.FallBackToParentUICultures);
                        }

                        // A provider counts only if at least one half matched; otherwise the next
                        // provider is asked.
                        if (cultureInfo != null || uiCultureInfo != null)
                        {
                            // The unmatched half comes from the default request culture. Example:
                            // an unsupported culture with a supported UI culture "de" gives the
                            // default culture plus UI culture "de".
                            if (cultureInfo == null && uiCultureInfo != null)
                            {
                                cultureInfo = _options.Value.DefaultRequestCulture.Culture;
                            }
                            
                            if (cultureInfo != null && uiCultureInfo == null)
                            {
                                uiCultureInfo = _options.Value.DefaultRequestCulture.UICulture;
                            }

                            var result = new RequestCulture(cultureInfo, uiCultureInfo);
                            if (result != null)
                            {
                                requestCulture = result;
                                winningProvider = provider;
                                break;
                            }
                        }
                    }
                }
            }

            // No provider matched, so the defaults are used and the last configured provider is
            // recorded as the winner (null when the list is empty).
            if (winningProvider == null)
            {
                winningProvider = _options.Value.RequestCultureProviders.LastOrDefault();
                requestCulture = new RequestCulture(_options.Value.DefaultRequestCulture.Culture, _options.Value.DefaultRequestCulture.UICulture);
            }


            // Only the UI culture is replaced; the formatting culture chosen above is kept.
            // LimitToLanguage must be a name that CultureInfo accepts, or the constructor throws.
            if (_portalSettings.AnalystPortalSettings.IsLangLimited && CheckAnalystReferer(context))
            {
                requestCulture = new RequestCulture(
                    requestCulture.Culture,
                    new System.Globalization.CultureInfo(
                        _portalSettings.AnalystPortalSettings.LimitToLanguage
                    )
                );

               
            }

            // The feature and the thread cultures are set before _next is awaited, so downstream
            // components see the chosen culture.
            context.Features.Set<IRequestCultureFeature>(new RequestCultureFeature(requestCulture, winningProvider));
            SetCurrentThreadCulture(requestCulture);

            await _next(context);
        }

        private static void SetCurrentThreadCulture(RequestCulture requestCulture)
        {
            CultureInfo.CurrentCulture = requestCulture.Culture;
            CultureInfo.CurrentUICulture = requestCulture.UICulture;
        }

        /// <summary>
        /// Returns the first name, in provider order, that resolves to a supported culture directly
        /// or through its parents, or null if none does.
        /// </summary>
        private static CultureInfo GetCultureInfo(IList<StringSegment> cultureNames, IList<CultureInfo> supportedCultures, bool fallbackToParentCultures)
        {
            foreach (var cultureName in cultureNames)
            {
                if (cultureName != null)
                {
                    var cultureInfo = GetCultureInfo(cultureName, supportedCultures, fallbackToParentCultures, currentDepth: 0);
                    if (cultureInfo != null)
                    {
                        return cultureInfo;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// On a miss, drops the last hyphen segment and retries. Example: "en-US" is not supported
        /// but "en" is, so "en" is returned. A name with no hyphen, or one that starts with a
        /// hyphen, ends the walk.
        /// </summary>
        private static CultureInfo GetCultureInfo(StringSegment cultureName, IList<CultureInfo> supportedCultures, bool fallbackToParentCultures, int currentDepth)
        {
            var result = GetCultureInfo(cultureName, supportedCultures);

            // If we got a match then return the result. Else try to dig into the fallback options.
            if (result == null && fallbackToParentCultures && currentDepth < MaxCultureFallbackDepth)
            {
                var hyphen = cultureName.LastIndexOf('-');
                if (hyphen > 0)
                {
                    var fallback = cultureName.Substring(0, hyphen);
                    result = GetCultureInfo(fallback, supportedCultures, fallbackToParentCultures, currentDepth + 1);
                }
            }
            return result;
        }

        private static CultureInfo GetCultureInfo(StringSegment name, IList<CultureInfo> supportedCultures)
        {
            if (name == null || supportedCultures == null)
            {
                return null;
            }

            // The match is on Name, ordinal and case-insensitive, so "EN-us" finds "en-US".
            var culture = supportedCultures.FirstOrDefault(supportedCulture => StringSegment.Equals(supportedCulture.Name, name, StringComparison.OrdinalIgnoreCase));
            if (culture == null)
            {
                return null;
            }

            // When culture is found return a readonly copy.
            return CultureInfo.ReadOnly(culture);
        }

        /// <summary>
        /// Decides whether the request belongs to the analyst area. Paths under /Analyst or /Admin
        /// return true and /EndUser returns false, all compared case-insensitively. Any other path,
        /// such as "/", falls back to the Referer header.
        /// </summary>
        private bool CheckAnalystReferer(HttpContext context)
        {
            using (var tr = new Tracer())
            {

                // 01.12.2018
                // Neue URL-Struktur

                tr.WriteTrace(LogTraceLevel.Debug, "Check path: {0}", context.Request.Path);

                if (context.Request.Path.HasValue)
                {
                    if (context.Request.Path.Value.StartsWith("/Analyst", StringComparison.InvariantCultureIgnoreCase)
                    || context.Request.Path.Value.StartsWith("/Admin", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }

                if (context.Request.Path.HasValue)
                {
                    if (context.Request.Path.Value.StartsWith("/EndUser", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return false;
                    }
                }

                // Referer-Check (t.B. für die Startseite /), wenn kein Path angegeben ist (wäre neu in 02.02.0010)

                if (!context.Request.Headers.ContainsKey("Referer"))
                {
                    tr.WriteTrace(LogTraceLevel.Debug, "No Referer header found");
                    return false;
                }
                var refererFields = context.Request.Headers["Referer"];
                if (refererFields.Count > 0)
                {
                    var referer = refererFields.ToString();
                    tr.WriteTrace(LogTraceLevel.Debug, "Referer: {0}", referer);
                    if (context.Request.Host.HasValue)
                    {
                        referer = referer.Replace(context.Request.Scheme + "://" + context.Request.Host.Value, "");
                        tr.WriteTrace(LogTraceLevel.Debug, "Referer without host: {0}", referer);
                        var isAnalyst = referer.StartsWith("/Analyst");
                        tr.WriteTrace(LogTraceLevel.Info, "Referer '{0}' result: {1}", referer, isAnalyst);
                        return isAnalyst;
                    }
                }
                return false;

            }
        }
    }
}
