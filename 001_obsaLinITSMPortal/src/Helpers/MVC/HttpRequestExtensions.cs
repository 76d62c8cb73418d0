/*
 * Request extension that treats a request as local when the remote address equals the server's
 * local address, or is loopback when no local address is known.
 */
using System;
using System.Net;
using Microsoft.AspNetCore.Http;

namespace obsaLin.ITSMPortal.Helpers.MVC
{
    public static class HttpRequestExtensions
    {
        /// <summary>
        /// Checks if the request is local
        /// </summary>
        public static bool IsLocal(this HttpRequest req)
        {
            var connection = req.HttpContext.Connection;
            if (connection.RemoteIpAddress != null)
            {
                if (connection.LocalIpAddress != null)
                {
                    // Equal addresses count as local even when not loopback, such as a browser on
                    // the server using its own LAN address.
                    return connection.RemoteIpAddress.Equals(connection.LocalIpAddress);
                }
                else
                {
                    return IPAddress.IsLoopback(connection.RemoteIpAddress);
                }
            }
            else if (connection.RemoteIpAddress == null && connection.LocalIpAddress == null)
            {
                // running locally in in-memory TestServer
                return true;
            }

            // Reached only when the remote address is null but the local one is not.
            return false;            

        }
    }
}
