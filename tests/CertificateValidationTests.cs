/*
 * xUnit tests for DesktopHelper.ValidateCertificate and GetCertificates. TestPki issues throwaway
 * certificates for them, and LoopbackServer serves their CRL and OCSP answers over local HTTP. The
 * tests check both the boolean result and the exact Czech reason text. Registry values are removed
 * in finally blocks, and store entries are removed when the TestPki that added them is disposed.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;
using Renredex.SignForElo.Client.DesktopSigner.ui;
using Xunit;

namespace Renredex.SignForElo.Client.DesktopSigner.Tests
{
    public class CertificateValidationTests
    {
        private static bool Validate(X509Certificate2 certificate, out string reason)
        {
            return DesktopHelper.ValidateCertificate(certificate, out reason);
        }

        [Fact]
        public void BlockedOrganizationsAreRefused()
        {
            // BlockedOrganization is a multi-string value under the parent of the application's
            // per-user registry key, and it is set before any certificate is validated.
            RegistryKey settings = DesktopHelper.GetParent(Application.UserAppDataRegistry);
            settings.SetValue("BlockedOrganization", new[] { "Blokovaná firma a.s." }, RegistryValueKind.MultiString);
            try
            {
                TestPki pki = new TestPki();
                string reason;
                Assert.False(Validate(pki.Issue("CN=Jan, O=Blokovaná firma a.s."), out reason));
                Assert.Equal("Certifikát s organizací 'Blokovaná firma a.s.' nelze použít.", reason);
                // This organization is not in the registry value set above, yet the test expects
                // it to be refused too, so refusal does not rest on that value alone.
                Assert.False(Validate(pki.Issue("CN=Petr, O=Ředitelství silnic a dálnic ČR"), out reason));
                Assert.Equal("Certifikát s organizací 'Ředitelství silnic a dálnic ČR' nelze použít.", reason);
                Assert.True(Validate(pki.Issue("CN=Eva, O=Jiná firma s.r.o."), out reason), reason);
                // A subject with no O attribute has no organization to refuse, so it is expected
                // to pass.
                Assert.True(Validate(pki.Issue("CN=Bez organizace"), out reason), reason);
            }
            finally
            {
                // Deleting the value in finally keeps a failed assertion from leaving the blocked
                // list for later tests.
                settings.DeleteValue("BlockedOrganization");
            }
        }

        [Fact]
        public void ExpiredCertificateIsRefused()
        {
            string reason;
            // A validDays of -1 puts NotAfter one day before now, while NotBefore lies 60 days
            // back, so the certificate has already expired.
            Assert.False(Validate(new TestPki().Issue("CN=Prošlý", validDays: -1), out reason));
            Assert.Equal("Certifikát již není platný.", reason);
        }

        [Fact]
        public void OnlySigningAndEmailKeyUsagesAreOffered()
        {
            using (TestPki pki = new TestPki())
            {
                // Trust makes the CA a trusted root, so only the key-usage filter decides which of
                // the four certificates GetCertificates offers.
                pki.Trust();
                // These are the standard extended key usage OIDs for e-mail protection and
                // document signing; the certificate with no extension is expected to be offered,
                // and the one limited to server authentication is not.
                X509Certificate2 email = pki.AddToMy(pki.Issue("CN=E-mail", usages: "1.3.6.1.5.5.7.3.4"));
                X509Certificate2 document = pki.AddToMy(pki.Issue("CN=Dokumenty", usages: "1.3.6.1.4.1.311.10.3.12"));
                X509Certificate2 any = pki.AddToMy(pki.Issue("CN=Bez omezení"));
                X509Certificate2 server = pki.AddToMy(pki.Issue("CN=Server", usages: "1.3.6.1.5.5.7.3.1"));

                // AddToMy put all four certificates into the user's My store, and the offered list
                // is compared with them by certificate equality.
                X509Certificate2[] offered = DesktopHelper.GetCertificates().Cast<X509Certificate2>().ToArray();
                Assert.Contains(email, offered);
                Assert.Contains(document, offered);
                Assert.Contains(any, offered);
                Assert.DoesNotContain(server, offered);
            }
        }

        [Fact]
        public void CertificateListedInItsCrlIsRefused()
        {
            TestPki pki = new TestPki();
            X509Certificate2 listed = null;
            // The handler reads listed when a request arrives, so the CRL names the certificate
            // assigned below, even though the server starts first.
            using (LoopbackServer crl = new LoopbackServer(request => pki.Crl(listed)))
            {
                listed = pki.Issue("CN=Odvolaný", crl: crl.Url);
                string reason;
                Assert.False(Validate(listed, out reason));
                Assert.Equal("Certifikát je odvolaný.", reason);
                // The same CRL lists only the first certificate, so a second certificate pointing
                // at it passes.
                Assert.True(Validate(pki.Issue("CN=Platný", crl: crl.Url), out reason), reason);
            }
        }

        [Fact]
        public void OcspAnswerDecidesBeforeTheCrl()
        {
            using (TestPki pki = new TestPki())
            {
                // The CA goes into the intermediate store rather than the trusted roots, so
                // X509Chain can find the issuer that an OCSP request identifies the certificate
                // by.
                pki.AddCaToIntermediateStore();
                X509Certificate2 good = null, revoked = null;
                // The OCSP handler parses each posted request and answers revoked only for
                // revoked, while the CRL handler lists only good; both read the variables at
                // request time, after they are assigned below.
                using (LoopbackServer ocsp = new LoopbackServer(request => pki.Ocsp(request, revoked)))
                using (LoopbackServer crl = new LoopbackServer(request => pki.Crl(good)))
                {
                    // The CRL lists the certificate that OCSP calls good: it passes only when the OCSP answer is taken.
                    good = pki.Issue("CN=Dobrý", crl: crl.Url, ocsp: ocsp.Url);
                    // This certificate has an OCSP URL but no CRL, so only the OCSP answer can
                    // refuse it.
                    revoked = pki.Issue("CN=Odvolaný", ocsp: ocsp.Url);
                    string reason;
                    Assert.True(Validate(good, out reason), reason);
                    Assert.False(Validate(revoked, out reason));
                    Assert.Equal("Certifikát je odvolaný.", reason);
                }
            }
        }
    }
}
