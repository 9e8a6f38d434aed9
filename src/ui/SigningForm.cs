/*
 * Keeps the result of one interactive certificate choice. Each time the form becomes visible, it
 * queues ChooseCertificate. That method asks DesktopHelper's picker for a certificate, stores it
 * together with a fresh token and a CertificatesReply, and then closes the form.
 * IsCertificateReady lets callers reuse the stored choice only while the certificate is still
 * among those that DesktopHelper.GetCertificates returns.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Renredex.SignForElo.Client.DesktopSigner.Model;

namespace Renredex.SignForElo.Client.DesktopSigner.ui
{
    public partial class SigningForm : Form
    {
        public X509Certificate2 SelectedCertificate { get; private set; }

        public String TokenId { get; private set; }

        public CertificatesReply CertificatesReply { get; private set; }

        public SigningForm()
        {
            InitializeComponent();
        }

        /// <summary>Certifikát byl vybrán a je stále k dispozici (karta či token nebyly odebrány).</summary>
        public bool IsCertificateReady()
        {
            // A certificate chosen earlier stops counting as ready once GetCertificates no longer
            // lists it, even though SelectedCertificate keeps it.
            return SelectedCertificate != null && DesktopHelper.GetCertificates().Contains(SelectedCertificate);
        }

        /// <summary>Při každém zobrazení (ShowDialog) požádá uživatele o certifikát, jakmile běží smyčka dialogu.</summary>
        private void SigningForm_VisibleChanged(object sender, EventArgs e)
        {
            if (Visible)
            {
                // BeginInvoke defers the picker until VisibleChanged has returned, so the picker
                // opens while the form's own message loop runs, and the Close at the end can end
                // that loop.
                BeginInvoke(new MethodInvoker(ChooseCertificate));
            }
        }

        private void ChooseCertificate()
        {
            X509Certificate2 certificate = DesktopHelper.GetCertificateByUI(this);
            CertificatesReply reply = new CertificatesReply();
            // This is overwritten on every choice, so a cancelled choice also clears a certificate
            // that was chosen earlier.
            SelectedCertificate = certificate;
            if (certificate != null)
            {
                // Every successful choice gets a new GUID as its token, while a failed choice
                // leaves no token at all.
                TokenId = Guid.NewGuid().ToString();
                reply.Success = true;
                reply.Response = new CertificatesReply.TResponse();
                reply.Response.TokenId = TokenId;
                reply.Response.Certificate = Convert.ToBase64String(certificate.RawData);
            }
            else
            {
                TokenId = null;
                reply.Success = false;
                reply.Error = "Nebyl vybrán žádný použitelný certifikát.";
            }
            CertificatesReply = reply;
            // Callers read CertificatesReply once the form has closed.
            Close();
        }
    }
}
