// Stand-in for the OWIN packages (Owin, Microsoft.Owin, Microsoft.Owin.Hosting), which NuGet here does
// not serve. WebApp.Start creates the startup class, calls its Configuration(IAppBuilder), and serves
// the url with HttpListener, running the handler the startup registered. Only the members this
// project, its example and its tests call are here.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Owin;
using Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        void Run(Func<IOwinContext, Task> handler);
    }
}

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinResponse Response { get; }
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
        string ReasonPhrase { get; set; }
        string ContentType { get; set; }
        Stream Body { get; set; }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var server = new Server(url);
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(Activator.CreateInstance<TStartup>(), new object[] { server });
            server.Listen();
            return server;
        }

        private class Server : IAppBuilder, IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            // As in OWIN, a request that no handler answers gets 404.
            private Func<IOwinContext, Task> handler = context =>
            {
                context.Response.StatusCode = 404;
                return Task.FromResult(0);
            };

            public Server(string url)
            {
                listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            }

            /// <summary>
            /// Each call replaces the handler, so the last one registered answers every request; in
            /// OWIN, Run is an extension method that appends a terminal step to the pipeline, so
            /// the first registered handler answers and any later ones are never reached.
            /// </summary>
            public void Run(Func<IOwinContext, Task> handler)
            {
                this.handler = handler;
            }

            public void Listen()
            {
                listener.Start();
                Task.Run(acceptAsync);
            }

            private async Task acceptAsync()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    var serving = serveAsync(context.Response);
                }
            }

            private async Task serveAsync(HttpListenerResponse response)
            {
                try { await handler(new Context(response)); }
                catch (Exception) { response.StatusCode = 500; }
                finally { response.Close(); }
            }

            public void Dispose()
            {
                listener.Close();
            }
        }

        private class Context : IOwinContext, IOwinResponse
        {
            private readonly HttpListenerResponse response;

            public Context(HttpListenerResponse response)
            {
                this.response = response;
                Body = response.OutputStream;
            }

            public IOwinResponse Response => this;
            public int StatusCode { get => response.StatusCode; set => response.StatusCode = value; }
            public string ReasonPhrase { get => response.StatusDescription; set => response.StatusDescription = value; }
            public string ContentType { get => response.ContentType; set => response.ContentType = value; }
            public Stream Body { get; set; }
        }
    }
}
