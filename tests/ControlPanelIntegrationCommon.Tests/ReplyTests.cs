/*
 * Checks the JSON replies of the library's web layer by two paths. One is a Web API controller
 * built on BaseApiController, driven in memory through HttpServer. The other is the
 * WriteResponseAsync extension on an OWIN response, served by a self-hosted app on a loopback
 * port. Plain data comes back wrapped under a Data key unless the request carries the
 * x-cpit-unwrap header, and an empty Ok or NotFound comes back as {}. The OWIN tests hand their
 * handler to the startup through a static field, which must be set before the app starts.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using ControlPanelIntegrationCommon.Webserver;
using Microsoft.Owin;
using Microsoft.Owin.Hosting;
using Owin;
using Xunit;

namespace ControlPanelIntegrationCommon.Tests
{
    public class Item
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A caller's controller, as a service built on the library would write one.
    /// </summary>
    public class ItemsController : BaseApiController
    {
        /// <summary>
        /// Three actions reached by route: found returns data, done an Ok with no content and
        /// missing a NotFound.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Found() => Ok(new Item { Name = "disk" });

        [HttpGet]
        public IHttpActionResult Done() => Ok();

        [HttpGet]
        public IHttpActionResult Missing() => NotFound();
    }

    /// <summary>
    /// An OWIN startup whose one handler answers with what the running test sets.
    /// </summary>
    public class ReplyStartup
    {
        /// <summary>
        /// Static because WebApp.Start creates the startup itself. xUnit runs the tests of one
        /// class one after another, so a single field serves each test in turn.
        /// </summary>
        public static Func<IOwinResponse, Task> Answer;

        public async Task Configuration(IAppBuilder app)
        {
            // Every request, whatever its path, is answered by the current Answer.
            app.Run(context => Answer(context.Response));
        }
    }

    public class ReplyTests
    {
        /// <summary>
        /// Web API looks for controllers in this assembly only: Common's PowerShell types need
        /// System.Management.Automation, which Mono lacks, and fail to load when scanned.
        /// </summary>
        private class ControllerAssembly : IAssembliesResolver
        {
            public ICollection<Assembly> GetAssemblies() => new[] { typeof(ItemsController).Assembly };
        }

        private static async Task<HttpResponseMessage> getFromApi(string action, bool unwrap = false)
        {
            // A fresh configuration per call, with a {controller}/{action} route, so items/found
            // reaches ItemsController.Found.
            var configuration = new HttpConfiguration();
            configuration.Services.Replace(typeof(IAssembliesResolver), new ControllerAssembly());
            configuration.Routes.MapHttpRoute("default", "{controller}/{action}");
            // HttpServer used as the client's handler runs the Web API pipeline in process, so no
            // port is opened.
            using (var client = new HttpClient(new HttpServer(configuration)))
            {
                var request = new HttpRequestMessage(HttpMethod.Get, $"http://localhost/items/{action}");
                if (unwrap)
                    request.Headers.Add("x-cpit-unwrap", "true");
                return await client.SendAsync(request);
            }
        }

        [Fact]
        public async Task OkWrapsContentInResultUnlessTheClientAsksToUnwrap()
        {
            var wrapped = await getFromApi("found");
            Assert.Equal(HttpStatusCode.OK, wrapped.StatusCode);
            Assert.Equal("application/json", wrapped.Content.Headers.ContentType.MediaType);
            // Ok with content wraps it as Data inside an outer object.
            Assert.Equal("{\"Data\":{\"Name\":\"disk\"}}", await wrapped.Content.ReadAsStringAsync());

            var unwrapped = await getFromApi("found", unwrap: true);
            Assert.Equal(HttpStatusCode.OK, unwrapped.StatusCode);
            Assert.Equal("{\"Name\":\"disk\"}", await unwrapped.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task OkAndNotFoundAnswerWithAnEmptyResult()
        {
            var ok = await getFromApi("done");
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            // Ok with no content still writes a JSON body of {} rather than nothing.
            Assert.Equal("{}", await ok.Content.ReadAsStringAsync());

            var notFound = await getFromApi("missing");
            Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
            Assert.Equal("application/json", notFound.Content.Headers.ContentType.MediaType);
            // NotFound also answers with a JSON {} and the JSON content type.
            Assert.Equal("{}", await notFound.Content.ReadAsStringAsync());
        }

        private static async Task<HttpResponseMessage> getFromOwin(Func<IOwinResponse, Task> answer)
        {
            // Binding port 0 lets the system pick a free port; the listener is stopped so the OWIN
            // app can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            ReplyStartup.Answer = answer;
            // GetAsync reads the whole body before it returns, so the reply can still be read
            // after the using blocks stop the host.
            using (WebApp.Start<ReplyStartup>($"http://127.0.0.1:{port}/"))
            using (var client = new HttpClient())
                return await client.GetAsync($"http://127.0.0.1:{port}/");
        }

        [Fact]
        public async Task WriteResponseAsyncWrapsPlainDataInResult()
        {
            // The status code and reason phrase passed in must reach the client unchanged.
            var reply = await getFromOwin(response => response.WriteResponseAsync(201, "Made", new Item { Name = "site" }));

            Assert.Equal(HttpStatusCode.Created, reply.StatusCode);
            Assert.Equal("Made", reply.ReasonPhrase);
            Assert.Equal("application/json", reply.Content.Headers.ContentType.MediaType);
            // Byte for byte: no byte order mark before the JSON.
            Assert.Equal("{\"Data\":{\"Name\":\"site\"}}", Encoding.ASCII.GetString(await reply.Content.ReadAsByteArrayAsync()));
        }

        [Fact]
        public async Task WriteResponseAsyncWritesAResultAsItIsAndNoBodyForNull()
        {
            // A value already of type Result is written as it is and not wrapped a second time.
            var result = await getFromOwin(response => response.WriteResponseAsync(404, "Gone", new Result<string>("site")));
            Assert.Equal(HttpStatusCode.NotFound, result.StatusCode);
            Assert.Equal("Gone", result.ReasonPhrase);
            Assert.Equal("{\"Data\":\"site\"}", await result.Content.ReadAsStringAsync());

            // The cast picks the Result overload. A null result writes no body and sets no content
            // type, while the status and reason still apply.
            var empty = await getFromOwin(response => response.WriteResponseAsync(202, "Queued", (Result)null));
            Assert.Equal(HttpStatusCode.Accepted, empty.StatusCode);
            Assert.Equal("Queued", empty.ReasonPhrase);
            Assert.Equal("", await empty.Content.ReadAsStringAsync());
            Assert.Null(empty.Content.Headers.ContentType);
        }
    }
}
