/*
 * Builds the view model for the error page from a caught exception and the request context. The
 * main message starts as the exception's own text. Known not-found, permission and SDK value
 * exceptions then replace it with a localized or fixed message for the user. RawErrorMessage
 * collects technical detail and the chain of inner messages. Any failure during that mapping is
 * swallowed, and the fields keep whatever was set before it.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Localization;
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Localization;

namespace obsaLin.ITSMPortal.Helpers.ExceptionMiddleware
{
    public class ErrorPageModel
    {
        /// <summary>
        /// Held so the error view can reach the request through Request and Context.
        /// </summary>
        private HttpContext context;

        public string MainMessage { get; set; }
        public string RawErrorMessage { get; set; }
        public string StackTrace { get; set; }
        public HttpRequest Request => context.Request;
        public HttpContext Context => context;


        public ErrorPageModel(HttpContext context, Exception er, ISdkService sdkService)
        {
            // These defaults stay in effect when no branch below matches or when the try block
            // fails part way.
            MainMessage = er.Message;
            StackTrace = er.StackTrace;
            this.context = context;

            RawErrorMessage = "";
            try
            {
                // Null when there is no SDK service; the branches below use this localizer only
                // after checking the service for null.
                // IStringLocalizer has no WithCulture since Microsoft.Extensions.Localization 3.0; the
                // localizer reads the current UI culture, so that is set to the request's.
                System.Globalization.CultureInfo.CurrentUICulture = context.Features.Get<IRequestCultureFeature>().RequestCulture.UICulture;
                var l = sdkService?.GlobalLocalizer;
                // Only one of the exception-specific branches runs; the inner-exception chain
                // below is added in every case.
                if (er is ObjectNotFoundException)
                {
                    var eo = er as ObjectNotFoundException;
                    // Only a not-found error whose message mentions EnterpriseManagementObject,
                    // compared without case, gets the permission-style message; other not-found
                    // errors keep their own message.
                    if (eo.Message.IndexOf(nameof(EnterpriseManagementObject), StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        RawErrorMessage = eo.Message;

                        if (sdkService != null)
                            MainMessage = l["ObjectNotFoundExceptionMessage"];
                        else
                            MainMessage = "You do not have permissions to access this item or item was removed. If you believe you receive this message by mistake, please contact your administrator.";
                    }
                }
                else if (er is UnauthorizedAccessEnterpriseManagementException || er is UnauthorizedAccessException)
                {
                    RawErrorMessage = er.Message;

                    if (sdkService != null)
                        MainMessage = l["UnauthorizedAccessEnterpriseManagementExceptionMessage"];
                    else
                        MainMessage = "You do not have permissions to access this item or perform the requested task. If you believe you receive this message by mistake, please contact your administrator.";

                    if (er is UnauthorizedAccessEnterpriseManagementException)
                    {
                        var eu = er as UnauthorizedAccessEnterpriseManagementException;

                        // Adds the object id, class id, operation names joined with semicolons and
                        // the method name on a new line after the raw message.
                        RawErrorMessage += string.Format("\r\nUnable to access to object {0} of class {1} by operations {2} and method {3}", eu.ObjectId, eu.ClassId, String.Join(";", eu.OperationNames?.ToArray()), eu.MethodName);
                    }
                }
                else if (er is InvalidSortPropertyException)
                {
                    var eo = er as InvalidSortPropertyException;

                    // The exception message is used as a format template: for example "Cannot sort
                    // by {0}" with PropertyName "Title" becomes "Cannot sort by Title".
                    MainMessage = String.Format(er.Message, eo.PropertyName);
                }
                else if (er is InvalidSimpleObjectValueException)
                {
                    var eo = er as InvalidSimpleObjectValueException;

                    MainMessage = String.Format("The property {0} of the class {1} has a wrong value. Error code: {2}", eo.PropertyName, eo.ClassName, eo.ErrorType);
                }

                if (er.InnerException != null)
                {
                    var errors = new List<string>();
                    // Walks down from the outer exception. If er wraps A and A wraps B, the list
                    // holds A's then B's message, joined as "A -> B". The result is appended with
                    // no separator after any text already in RawErrorMessage.
                    for (var ex = er; ex.InnerException != null; ex = ex.InnerException)
                    {
                        errors.Add(ex.InnerException.Message);
                    }
                    RawErrorMessage += String.Join(" -> ", errors.ToArray());
                }
            }
            catch { }
        }
    }
}
