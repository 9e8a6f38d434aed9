using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.SelfHost;

namespace Renredex.SignForElo.Client.DesktopSigner.Service
{
    public class RestService
    {
        /// <summary>Spustí HTTP službu pro webovou aplikaci na adrese, kterou rezervuje AclUrlInstaller, a obsluhuje ji.</summary>
        public static void ExecuteHttp()
        {
            for (int attempt = 1; ; attempt++)
            {
                HttpSelfHostConfiguration config = new HttpSelfHostConfiguration("http://localhost:9797");
                config.Routes.MapHttpRoute("DefaultApi", "api/{controller}");
                config.MessageHandlers.Add(new CorsHandler());
                // Under Mono each request the server waits for holds a pool thread; the default of 100 per processor
                // would take all of the pool's threads (200 on two processors) and the service would stop answering.
                config.MaxConcurrentRequests = 16;
                HttpSelfHostServer server = new HttpSelfHostServer(config);
                try
                {
                    server.OpenAsync().Wait();
                    break;
                }
                // Mono's channel listener now and then hands back no IAsyncResult when it accepts the first
                // channel at once, which faults OpenAsync; closing the listener and opening it again serves.
                catch (AggregateException ex) when (attempt < 3)
                {
                    Logger.Warning("RestService open, attempt " + attempt, ex);
                    server.CloseAsync().Wait();
                    server.Dispose();
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Stránka webové aplikace běží na jiném původu, proto každá odpověď povoluje její čtení.</summary>
        private class CorsHandler : DelegatingHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                HttpResponseMessage response = await base.SendAsync(request, cancellationToken);
                response.Headers.Add("Access-Control-Allow-Origin", "*");
                response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
                return response;
            }
        }
    }
}
