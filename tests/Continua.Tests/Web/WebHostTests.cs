using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Continua.Tests.Web
{
    /// <summary>
    /// The web application served as the README serves it (build/Continua.Web/serve.sh: fastcgi-mono-server4
    /// behind nginx). No server runs, and under Mono every call of the web to the server fails anyway (Mono's WCF
    /// has no named-pipe client: "Channel type IDuplexSessionChannel is not supported"), so the pages show the
    /// controllers' own handling of that failure.
    /// </summary>
    public class WebHostTests : IClassFixture<WebHostTests.Host>
    {
        private const string ServerCallFailed = "Channel type IDuplexSessionChannel is not supported.";

        public sealed class Host : IDisposable
        {
            private readonly Process _process;

            public readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

            public Host()
            {
                var port = FreePort();
                var script = System.IO.Path.Combine(WebFolder.Root, "build", "Continua.Web", "serve.sh");
                _process = Process.Start(new ProcessStartInfo("bash", $"\"{script}\" {port} {FreePort()}") { UseShellExecute = false });
                Client.BaseAddress = new Uri($"http://localhost:{port}/");
                var deadline = DateTime.UtcNow.AddMinutes(1);
                while (true)
                {
                    try
                    {
                        // nginx answers Bad Gateway until fastcgi-mono-server4 listens.
                        using (var response = Client.GetAsync("").Result)
                            if (response.StatusCode != HttpStatusCode.BadGateway || DateTime.UtcNow >= deadline)
                                return;
                    }
                    catch (AggregateException) when (DateTime.UtcNow < deadline && !_process.HasExited)
                    {
                    }
                    Thread.Sleep(200);
                }
            }

            private static int FreePort()
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }

            public void Dispose()
            {
                Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
                _process.WaitForExit(10000);
                Client.Dispose();
            }
        }

        private readonly HttpClient _client;

        public WebHostTests(Host host)
        {
            _client = host.Client;
        }

        /// <summary>
        /// A project's build page (slug route), an administration page and the same under a project's slug reach
        /// their actions, which handle the failed server call and render their view, the layout showing the error.
        /// </summary>
        [Theory]
        [InlineData("my_project/builds/issues/5")]
        [InlineData("_agents/viewall")]
        [InlineData("my_project/_agents/online")]
        public void PageShowsTheControllersErrorWhenTheServerCallFails(string url)
        {
            using (var response = _client.GetAsync(url).Result)
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("<p class=\"Error\">" + ServerCallFailed + "</p>", response.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void AjaxActionAnswersWithTheControllersJsonError()
        {
            using (var response = _client.PostAsync("my_project/builds/issues/5", new StringContent("")).Result)
            {
                Assert.Equal("{\"IsError\":true,\"ErrorOverride\":false,\"ErrorMessage\":\"" + ServerCallFailed + "\"}", response.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        /// An Ajax action read with GET answers a failed server call with the same Json error.
        /// </summary>
        [Theory]
        [InlineData("my_project/builds/unittestmessage/0f8fad5b-d9cb-469f-a165-70867728950e")]
        [InlineData("my_project/builds/shelveinfo?buildId=5")]
        [InlineData("my_project/builds/unittestshelvedfor?buildId=5")]
        [InlineData("my_project/builds/stopbuild/5")]
        [InlineData("_agents/property/0f8fad5b-d9cb-469f-a165-70867728950e?propertyId=0f8fad5b-d9cb-469f-a165-70867728950e")]
        [InlineData("_agents/editconditions?agentId=0f8fad5b-d9cb-469f-a165-70867728950e")]
        [InlineData("_agents/editlimit?agentId=0f8fad5b-d9cb-469f-a165-70867728950e")]
        [InlineData("_cleanup/editrule/0f8fad5b-d9cb-469f-a165-70867728950e?configurationId=0f8fad5b-d9cb-469f-a165-70867728950e")]
        public void AjaxGetActionAnswersWithTheControllersJsonError(string url)
        {
            using (var response = _client.GetAsync(url).Result)
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("\"ErrorMessage\":\"" + ServerCallFailed + "\"}", response.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        /// The API's actions let a caller through only once the server has authenticated its Basic credentials:
        /// without them the action's filter asks for them; with them it hands them to the server, which fails here.
        /// </summary>
        [Fact]
        public void ApiActionAsksForBasicCredentialsAndAuthenticatesThemWithTheServer()
        {
            using (var response = _client.GetAsync("api/v1/builds/getbuild/1").Result)
            {
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                Assert.Equal("Basic", Assert.Single(response.Headers.WwwAuthenticate).Scheme);
            }

            using (var response = _client.GetAsync("api/v1/builds/nosuchaction/1").Result)
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);

            var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/builds/getbuild/1");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret")));
            using (var response = _client.SendAsync(request).Result)
            {
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Contains("\"ExceptionMessage\":\"" + ServerCallFailed + "\"", response.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
