/*
 * End-to-end tests of the local HTTP API. RunningProgram starts RestService and the
 * SigningToolContext message loop on background threads once for the test class, and the tests
 * post JSON to localhost:9797 through one shared HttpClient. The certificate picker is driven from
 * the test thread: the test finds its open form and clicks it through Invoke while the request
 * that opened it is still pending. Test parallelization is off for the whole assembly, and the
 * tests share the port, the single signing form and the user's My store.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Renredex.SignForElo.Client.DesktopSigner.Service;
using Renredex.SignForElo.Client.DesktopSigner.ui;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renredex.SignForElo.Client.DesktopSigner.Tests
{
    /// <summary>The HTTP service and the signing form, started as Program.Main starts them.</summary>
    public class RunningProgram
    {
        /// <summary>
        /// xUnit builds this once for HttpApiTests; both threads are background threads, so they do
        /// not keep the test process alive.
        /// </summary>
        public RunningProgram()
        {
            new Thread(RestService.ExecuteHttp) { IsBackground = true }.Start();
            Thread ui = new Thread(() => Application.Run(new SigningToolContext())) { IsBackground = true };
            // WinForms needs a single-threaded apartment on the thread that runs the message loop
            // and shows the dialogs.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // This polls for up to 30 seconds until the form exists and api/status answers; while
            // the port is still closed, the GET task faults instead of running to completion, so
            // polling goes on.
            SpinWait.SpinUntil(() => SigningToolContext.signingForm != null && client.GetAsync("api/status").ContinueWith(t => t.Status == TaskStatus.RanToCompletion).Result, TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// A static initializer runs before the first instance constructor, so client is ready when
        /// the constructor's wait uses it.
        /// </summary>
        public static readonly HttpClient client = new HttpClient { BaseAddress = new Uri("http://localhost:9797/") };
    }

    public class HttpApiTests : IClassFixture<RunningProgram>
    {
        private static readonly HttpClient client = RunningProgram.client;

        [Fact]
        public void StatusAnswersWithVersionAndCertificateCountForAnotherOrigin()
        {
            string version = SigningToolContext.signingForm.ProductVersion;
            // Counting before the extra certificate is added lets the assertion hold whatever the
            // user's store already contains.
            int before = CertificatesOnStatusPage();
            using (TestPki pki = new TestPki())
            {
                pki.Trust();
                pki.AddToMy(pki.Issue("CN=Status"));
                HttpResponseMessage page = client.GetAsync("api/status").Result;
                Assert.Contains("<h4>Version: " + version + "</h4>", page.Content.ReadAsStringAsync().Result);
                Assert.Equal(before + 1, CertificatesOnStatusPage());
                // The CORS header must be present on a plain GET as well, not only on preflight
                // requests.
                Assert.Equal("*", page.Headers.GetValues("Access-Control-Allow-Origin").Single());
            }

            // Posting an empty JSON string to api/status returns JSON with a Version field instead
            // of the HTML page.
            HttpResponseMessage posted = client.PostAsync("api/status", Json("\"\"")).Result;
            Assert.Equal(version, (string)JObject.Parse(posted.Content.ReadAsStringAsync().Result)["Version"]);

            // The OPTIONS preflight to api/sign must succeed and carry both CORS headers;
            // otherwise a browser page on another origin could not post JSON.
            HttpResponseMessage preflight = client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "api/sign")).Result;
            Assert.True(preflight.IsSuccessStatusCode);
            Assert.Equal("*", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("Content-Type", preflight.Headers.GetValues("Access-Control-Allow-Headers").Single());
        }

        [Fact]
        public void ChosenCertificateSignsAndIsKeptForTheNextRequest()
        {
            using (TestPki pki = new TestPki())
            {
                pki.Trust();
                X509Certificate2 certificate = pki.AddToMy(pki.Issue("CN=Podepisující, O=Zkušební organizace"));
                // The reply arrives only after the picker is answered, so the request starts as a
                // task and AnswerPicker runs while it waits.
                Task<JObject> choice = Post("api/certificates", "\"\"");
                AnswerPicker(certificate);
                JObject reply = choice.Result;
                Assert.True((bool)reply["Success"], (string)reply["Error"]);
                string tokenId = (string)reply["Response"]["TokenId"];
                Assert.Equal(Convert.ToBase64String(certificate.RawData), (string)reply["Response"]["Certificate"]);

                byte[] data = Encoding.UTF8.GetBytes("Dokument k podpisu");
                // The signature is made with the token from the choice and checked against the
                // certificate's RSA public key as SHA-256 with PKCS#1 v1.5 padding.
                JObject signed = Post("api/sign", SignRequest(tokenId, data)).Result;
                Assert.True((bool)signed["Success"], (string)signed["Error"]);
                byte[] signature = Convert.FromBase64String((string)signed["Response"]["SignatureValue"]);
                Assert.True(certificate.GetRSAPublicKey().VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

                Task<JObject> again = Post("api/certificates", "\"\"");
                // The certificate is still in the store, so a second choice must complete within
                // 30 seconds without a picker and return the same token.
                Assert.True(again.Wait(TimeSpan.FromSeconds(30)), "the second request asked for a certificate again");
                Assert.Equal(tokenId, (string)again.Result["Response"]["TokenId"]);
            }
        }

        [Fact]
        public void CancelledChoiceAndForeignTokenAreRefused()
        {
            using (TestPki pki = new TestPki())
            {
                pki.Trust();
                pki.AddToMy(pki.Issue("CN=Nevybraný"));
                Task<JObject> choice = Post("api/certificates", "\"\"");
                // Passing null cancels the picker, which leaves the form with no certificate and
                // no token.
                AnswerPicker(null);
                JObject reply = choice.Result;
                Assert.False((bool)reply["Success"]);
                Assert.False(string.IsNullOrEmpty((string)reply["Error"]));
            }

            // A random GUID matches no token, and after the cancelled choice above no token is
            // held anyway.
            JObject signed = Post("api/sign", SignRequest(Guid.NewGuid().ToString(), new byte[] { 1, 2, 3 })).Result;
            Assert.False((bool)signed["Success"]);
            Assert.Equal("Token don't match.", (string)signed["Error"]);
        }

        private static int CertificatesOnStatusPage()
        {
            string page = client.GetStringAsync("api/status").Result;
            // If the header is missing, Groups[1] is empty and int.Parse throws, which fails the
            // test.
            return int.Parse(Regex.Match(page, @"<h4>Certificates: (\d+)</h4>").Groups[1].Value);
        }

        private static StringContent Json(string json)
        {
            return new StringContent(json, Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// The method is async, so callers can start a request, answer the picker and only then
        /// block on Result.
        /// </summary>
        private static async Task<JObject> Post(string path, string json)
        {
            HttpResponseMessage response = await client.PostAsync(path, Json(json));
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        private static string SignRequest(string tokenId, byte[] data)
        {
            // The JSON has the same shape as CertificateRequest: TokenId plus ToBeSigned.Bytes in
            // base64.
            return new JObject { ["TokenId"] = tokenId, ["ToBeSigned"] = new JObject { ["Bytes"] = Convert.ToBase64String(data) } }.ToString();
        }

        /// <summary>Waits for the certificate picker and chooses the certificate in it, or cancels it for null.</summary>
        private static void AnswerPicker(X509Certificate2 choice)
        {
            // The SigningForm is excluded by type, so the picker is the other visible form.
            Form picker = WaitForForm(f => !(f is SigningForm), TimeSpan.FromSeconds(30));
            Assert.True(picker != null, "no certificate picker was shown");
            // The picker's controls belong to the UI thread, so the selection and the click run
            // there through Invoke.
            picker.Invoke((MethodInvoker)delegate
            {
                foreach (ListViewItem item in picker.Controls.OfType<ListView>().Single().Items)
                {
                    // For a choice, only the item whose Tag equals the certificate ends up
                    // selected; for null, no item is selected.
                    item.Selected = choice != null && choice.Equals(item.Tag);
                }
                ((Button)(choice != null ? picker.AcceptButton : picker.CancelButton)).PerformClick();
            });
        }

        /// <summary>Waits for a visible form that matches, and gives null when none is shown in time.</summary>
        internal static Form WaitForForm(Func<Form, bool> match, TimeSpan timeout)
        {
            Form form = null;
            // The open forms are re-read on every spin, and the assignment inside the lambda
            // leaves the matching form in form.
            SpinWait.SpinUntil(() => (form = OpenForms().FirstOrDefault(f => f.Visible && match(f))) != null, timeout);
            return form;
        }

        private static Form[] OpenForms()
        {
            try
            {
                // OpenForms can change while this thread enumerates it; the resulting
                // InvalidOperationException counts as no forms, and the next spin tries again.
                return Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (InvalidOperationException)
            {
                return new Form[0];
            }
        }
    }
}
