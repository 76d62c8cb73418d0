using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using obsaLin.ITSMPortal;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>
    /// The portal as the README's start command runs it, in memory: Program's host builder with the real
    /// Startup, the portal's build output as content root, its ScsmData as the SCSM stand-in's data and its
    /// refs for Razor. A test class shares one with IClassFixture&lt;PortalHost&gt;; new PortalHost(args) takes
    /// configuration overrides as on the start command's line, e.g.
    /// "--ITSMPortalSettings:EndUserPortalSettings:EnableAnonymousAccess=true".
    /// </summary>
    public sealed class PortalHost : IDisposable
    {
        /// <summary>The portal's build output (the test project names it at build).</summary>
        public static readonly string Output = typeof(PortalHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "PortalOutput").Value;

        private readonly string data;

        public TestServer Server { get; }

        /// <remarks>
        /// The SCSM stand-in keeps one in-memory store per set of data folders for the whole test run; each
        /// host gets a store of its own, read anew from ScsmData, so what an earlier host committed is not
        /// there (its data folders also name a folder that does not exist, which adds nothing). A test class
        /// that shares one host (IClassFixture&lt;PortalHost&gt;) shares its data.
        /// </remarks>
        public PortalHost() : this(new string[0])
        {
        }

        /// <param name="args">Configuration overrides as on the start command's line.</param>
        internal PortalHost(params string[] args)
        {
            var scsmData = Path.Combine(Output, "ScsmData");
            data = scsmData + Path.PathSeparator + Path.Combine(scsmData, "host-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("DOTNET_REFERENCE_ASSEMBLIES_PATH", Path.Combine(Output, "refs"));
            Environment.SetEnvironmentVariable("SCSM_STANDIN_DATA", data);
            Server = new TestServer(Program.CreateWebHostBuilder(args).UseContentRoot(Output));
        }

        /// <summary>A client that keeps the cookies the portal sets, as a browser does; not signed in.</summary>
        public HttpClient Client()
        {
            // Other tests may have pointed the stand-in elsewhere since this host started.
            Environment.SetEnvironmentVariable("SCSM_STANDIN_DATA", data);
            return new HttpClient(new CookieHandler(Server.CreateHandler())) { BaseAddress = Server.BaseAddress };
        }

        /// <summary>
        /// A client signed in as a user of the sign-in stand-in (enduser/EndUser1, analyst/Analyst1,
        /// scsmadmin/ScsmAdmin1) the way the portal's sign-in form does it: GET Auth/Login starts the session
        /// whose key holds the logon token, POST Auth/Login signs in.
        /// </summary>
        public async Task<HttpClient> SignInAsync(string userName, string password)
        {
            var client = Client();
            (await client.GetAsync("api/Auth/Login")).EnsureSuccessStatusCode();
            var response = await client.PostAsync("api/Auth/Login", new FormUrlEncodedContent(new Dictionary<string, string> { { "userName", userName }, { "password", password } }));
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Sign-in of {userName}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
            }
            return client;
        }

        public void Dispose()
        {
            Server.Dispose();
        }

        private sealed class CookieHandler : DelegatingHandler
        {
            private readonly CookieContainer cookies = new CookieContainer();

            public CookieHandler(HttpMessageHandler inner) : base(inner)
            {
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var header = cookies.GetCookieHeader(request.RequestUri);
                if (header.Length > 0)
                {
                    request.Headers.Add("Cookie", header);
                }
                var response = await base.SendAsync(request, cancellationToken);
                if (response.Headers.TryGetValues("Set-Cookie", out var values))
                {
                    foreach (var value in values)
                    {
                        cookies.SetCookies(request.RequestUri, value);
                    }
                }
                return response;
            }
        }
    }
}
