// Stand-in for the OWIN self-host (Microsoft.Owin.Hosting and Microsoft.AspNet.WebApi.Owin, not
// served here): serves the address given to WebApp.Start with HttpListener and hands every request
// to the Web API handler that the startup registered through UseWebApi.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            return builder.Use(new HttpServer(configuration));
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var host = new ListenerHost(url);
            startup(host);
            host.Open();
            return host;
        }

        private class ListenerHost : IAppBuilder, IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private HttpMessageInvoker _invoker;

            public ListenerHost(string url)
            {
                _listener.Prefixes.Add(url);
            }

            public IAppBuilder Use(object middleware, params object[] args)
            {
                // Each call replaces the single handler and ignores args, so only the last Use
                // serves requests. In OWIN, each Use adds one more middleware to a chain instead.
                _invoker = new HttpMessageInvoker((HttpMessageHandler)middleware);
                return this;
            }

            public void Open()
            {
                _listener.Start();
                Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext context;
                        try
                        {
                            context = await _listener.GetContextAsync();
                        }
                        catch (Exception) when (!_listener.IsListening)
                        {
                            return;
                        }
                        var _ = Task.Run(() => Serve(context));
                    }
                });
            }

            private async Task Serve(HttpListenerContext context)
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url)
                {
                    Content = new StreamContent(context.Request.InputStream)
                };
                foreach (var name in context.Request.Headers.AllKeys)
                {
                    var values = context.Request.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                        request.Content.Headers.TryAddWithoutValidation(name, values);
                }

                using (var response = await _invoker.SendAsync(request, CancellationToken.None))
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    context.Response.StatusDescription = response.ReasonPhrase;
                    var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
                    foreach (var header in headers.Where(h => h.Key != "Content-Length"))
                        context.Response.Headers.Add(header.Key, string.Join(", ", header.Value));
                    if (response.Content != null)
                        await response.Content.CopyToAsync(context.Response.OutputStream);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                _listener.Close();
                _invoker.Dispose();
            }
        }
    }
}
