/*
 * Catches any exception thrown further down the request pipeline, logs it and, if nothing has been
 * sent yet, replaces the response with a 500 error page. The page is rendered from the ErrorPage
 * view with an ErrorPageModel when a view renderer is available, and written as inline HTML
 * otherwise. If writing the page fails, or the response had already started, the original
 * exception is rethrown.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using obsaLin.ITSMPortal.Helpers.dotnet;
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.EnterpriseManagement.Common;

namespace obsaLin.ITSMPortal.Helpers.ExceptionMiddleware
{
    public class ExceptionGeneralMiddleware
    {
        private readonly RequestDelegate _next;
        private RazorViewToStringRenderer viewRenderer;
        private IHttpContextAccessor httpContextAccessor;

        public ExceptionGeneralMiddleware(RequestDelegate next, RazorViewToStringRenderer viewRenderer, IHttpContextAccessor httpContextAccessor)
        {
            _next = next;
            this.viewRenderer = viewRenderer;
            this.httpContextAccessor = httpContextAccessor;
        }

        public async Task Invoke(HttpContext context)
        {
            using (var tracer = new Tracer("ExceptionGeneral"))
            {
                try
                {
                    // Everything registered after this middleware runs inside the try, so it must
                    // come ahead of the components whose errors it should catch.
                    await _next(context);
                }
                catch (Exception ex)
                {
                    tracer.WriteExceptionTrace(ex, "General error occured");

                    // Once headers are sent, the status and body can no longer be replaced, so the
                    // exception is passed on unchanged.
                    if (context.Response.HasStarted)
                    {
                        tracer.WriteTrace(LogTraceLevel.Warn, "Response already started");
                        throw;
                    }
                    try
                    {
                        // Clearing drops any headers and body the failed handler had set before
                        // the 500 status is applied.
                        context.Response.Clear();

                        context.Response.StatusCode = 500;

                        if (viewRenderer == null)
                        {
                            string msg1 = ex.Message;

                            var isp = ex as InvalidSortPropertyException;
                            // Same formatting as ErrorPageModel: the message acts as a template
                            // whose {0} receives the sort property name.
                            if (isp != null)
                            {
                                msg1 = String.Format(ex.Message, isp.PropertyName);
                            }
                            // return a plain http response with the exception on top of the stacktrace
                            await context.Response.WriteAsync(
                            $@"<!DOCTYPE html>
<html>
<head>
    <meta charset=""utf-8"" />
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"" />
</head>
<body>
<h2>{msg1}</h2>
<p>View renderer not found.</p>
<p>{ex.StackTrace}</p>
</body>
</html>
");
                            // Returning here skips the rethrow at the end, so the client receives
                            // this page as the final response.
                            return;
                        }
                        else
                        {
                            // create the model for the error page
                            var model = new ErrorPageModel(context, ex, httpContextAccessor.GetService<ISdkService>());

                            // render the error page to a html string via the view runtime
                            var response = await viewRenderer.RenderViewToStringAsync<ErrorPageModel>("ErrorPage", model, context);

                            // write the html string back to the client
                            await context.Response.WriteAsync(response);
                            return;
                        }
                    }
                    catch (Exception ex2)
                    {
                        tracer.WriteExceptionTrace(ex2, "Unable to render error page");
                    }

                    throw;
                }
            }
        }
    }
}
