using Renredex.SignForElo.Client.DesktopSigner.Model;
using From = System.Web.Http.FromBodyAttribute;
using System;
using System.Web.Http;

namespace Renredex.SignForElo.Client.DesktopSigner.Controller
{
    public class CertificatesController : ApiController
    {
        [HttpPost]
        public CertificatesReply Post([From]string value)
        {
            try
            {
                if (!Service.SigningToolContext.signingForm.IsCertificateReady())
                {
                    Service.SigningToolContext.signingForm.Visible = false;
                    Service.SigningToolContext.signingForm.ShowDialog();
                }

                CertificatesReply reply = Service.SigningToolContext.signingForm.CertificatesReply;
                return reply;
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
