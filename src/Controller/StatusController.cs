/*
 * Reports the running signer's version. POST answers with a small JSON object, and GET answers
 * with an HTML status page that also counts the certificates in the current user's personal store
 * that are valid now.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Http;

namespace Renredex.SignForElo.Client.DesktopSigner.Controller
{
    public class StatusController: ApiController
    {
        [HttpPost]
        public HttpResponseMessage Post([FromBody] string value)
        {
            String version = Service.SigningToolContext.signingForm.ProductVersion;
            // Doubled braces are literal braces in String.Format, so a version of 1.2 yields
            // {"Version": "1.2"}.
            String json_response = String.Format("{{\"Version\": \"{0}\"}}", version);
            var response = Request.CreateResponse(HttpStatusCode.OK);
            response.Content = new StringContent(json_response, Encoding.UTF8, "application/json");
            return response;
        }

        [HttpGet]
        public HttpResponseMessage Get([FromBody] string value)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            int certificatesCount = 0;

            try
            {
                store.Open(OpenFlags.OpenExistingOnly);
                // With validOnly set to true, only certificates within their validity period that
                // also pass chain validation are counted.
                X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
                certificatesCount = certs.Count;
            } catch
            {
            }
            finally
            {
                // Errors such as a missing store are swallowed, so the page then shows zero
                // certificates; the store is closed either way.
                store.Close();
            }

            String version = Service.SigningToolContext.signingForm.ProductVersion;
            String html_response = string.Format("<html><body><h1>Sign for ELO 5 - Web Edition</h1><h4>Desktop Signer - Status page</h4><h4>Version: {0}</h4><h5>(c) Renredex s.r.o.</h5><h4>Certificates: {1}</h4></body></html>", version, certificatesCount);
            var response = Request.CreateResponse(HttpStatusCode.OK);
            response.Content = new StringContent(html_response, Encoding.UTF8, "text/html");
            return response;
        }

        [HttpOptions]
        public String Options()
        {
            return "";
        }
    }
}
