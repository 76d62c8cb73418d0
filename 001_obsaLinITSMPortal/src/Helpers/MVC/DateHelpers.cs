/*
 * HtmlHelper extensions that convert dates between UTC and the user's local time, using the
 * request's ISdkService. Both directions prefer the cached TimeZoneInfo and otherwise apply a
 * fixed minute offset with opposite signs, so with the offset a value converted one way and back
 * returns unchanged.
 */
using obsaLin.ITSMPortal.Models.SDK;
using System;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc;
using Jaldania.ITSMPortal.Shared.Helpers;

namespace obsaLin.ITSMPortal.Helpers.MVC
{
    public static class DateHelpers
    {
        public static DateTime DateFromUTCToClient(this IHtmlHelper html, DateTime utcDateValue)
        {
            using (Tracer tracer=new Tracer("DateFromUTCToClient"))
            {
                ISdkService sdlService = (ISdkService)html.ViewContext.HttpContext.RequestServices.GetService(typeof(ISdkService));
                if (sdlService.CacheHelper.UserTimeZoneInfo != null)
                {
                    tracer.WriteTrace(LogTraceLevel.Debug,"Try to parse from UTC to client time using time zone {0}", sdlService.CacheHelper.UserTimeZoneInfo);
                    return TimeZoneInfo.ConvertTimeFromUtc(utcDateValue, sdlService.CacheHelper.UserTimeZoneInfo);
                }
                else
                {
                    // The fallback offset is subtracted: with an offset of -120, 10:00 UTC becomes
                    // 12:00 local.
                    return utcDateValue.AddMinutes(sdlService.CacheHelper.UserTimeZoneOffset * -1);
                }
            }
        }

        public static DateTime DateFromClientToUTC(this IHtmlHelper html, string clientDateValue)
        {
            if (String.IsNullOrEmpty(clientDateValue))
            {
                throw new ArgumentException("clientDateValue");
            }
            
            // Parses with the default request culture, then uses the user's cached time zone when
            // present, otherwise adds the offset, so with -120, 12:00 becomes 10:00 UTC.
            ISdkService sdlService = (ISdkService)html.ViewContext.HttpContext.RequestServices.GetService(typeof(ISdkService));
            var culture = sdlService.Localization.DefaultRequestCulture.Culture;
            if (culture == null)
            {
                throw new Exception(string.Format("DateFromClientToUTC: Unable to get the CultureInfo"));
            }

            // DateTime.Parse throws FormatException for text the culture cannot read.
            DateTime parsedDate = DateTime.Parse(clientDateValue, culture);
            if (sdlService.CacheHelper.UserTimeZoneInfo != null)
            {
                // The kind is forced to Unspecified because ConvertTimeToUtc throws when a
                // Local-kind value is paired with a zone other than the machine's local one.
                return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(parsedDate, DateTimeKind.Unspecified), sdlService.CacheHelper.UserTimeZoneInfo);
            }

            return parsedDate.AddMinutes(sdlService.CacheHelper.UserTimeZoneOffset);
        }

    }
}
