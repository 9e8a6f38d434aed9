/*
 * Web API endpoint that returns the certificate reply held by the shared signing form. If no
 * certificate is ready yet, it first shows that form as a modal dialog. Any failure becomes an
 * unsuccessful reply carrying the exception message.
 */
using Renredex.SignForElo.Client.DesktopSigner.Model;
using System;
using System.Web.Http;

namespace Renredex.SignForElo.Client.DesktopSigner.Controller
{
    public class CertificatesController : ApiController
    {
        [HttpPost]
        public CertificatesReply Post([FromBody]string value)
        {
            try
            {
                if (!Service.SigningToolContext.signingForm.IsCertificateReady())
                {
                    // ShowDialog throws on a form that is already visible, so the form is hidden
                    // first; the call blocks this request until the dialog closes.
                    Service.SigningToolContext.signingForm.Visible = false;
                    Service.SigningToolContext.signingForm.ShowDialog();
                }

                return Service.SigningToolContext.signingForm.CertificatesReply;
            }
            catch (Exception ex)
            {
                Logger.Error("CertificatesController Post", ex);
                CertificatesReply reply = new CertificatesReply();
                reply.Success = false;
                reply.Error = ex.Message;

                return reply;
            }
        }

        [HttpOptions]
        public String Options()
        {
            return "";
        }
    }
}
