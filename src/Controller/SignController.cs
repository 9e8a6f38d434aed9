/*
 * Signs a base64 payload with the certificate selected on the shared signing form, but only when
 * the request's token matches the form's current token. GetSignature hashes with SHA-256 and signs
 * with the certificate's RSA private key, first through the legacy provider and, for two specific
 * error codes, again through GetRSAPrivateKey with PKCS#1 padding. Every failure is logged and
 * reported in the reply instead of as an HTTP error.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Http;

using Renredex.SignForElo.Client.DesktopSigner.Model;

namespace Renredex.SignForElo.Client.DesktopSigner.Controller
{
    public class SignController : ApiController
    {
        [HttpPost]
        public CertificatesReply Post([FromBody]CertificateRequest request)
        {
            CertificatesReply reply = new CertificatesReply();

            try
            {
                String currentTokenId = Service.SigningToolContext.signingForm.TokenId;
                // A null TokenId throws here and ends up in the catch below as an unsuccessful
                // reply.
                if (request.TokenId.Equals(currentTokenId))
                {
                    // Malformed base64 throws a FormatException, which the catch below handles the
                    // same way.
                    byte[] bytesToBeSigned = Convert.FromBase64String(request.ToBeSigned.Bytes);

                    byte[] signedBytes = GetSignature(bytesToBeSigned, Service.SigningToolContext.signingForm.SelectedCertificate);

                    reply.Response = new CertificatesReply.TResponse();
                    reply.Response.SignatureValue = Convert.ToBase64String(signedBytes);
                    reply.Success = true;
                }
                else
                {
                    reply.Success = false;
                    reply.Error = "Token don't match.";
                }
            }
            catch (Exception ex)
            {
                Logger.Error("SignController Post", ex);
                reply.Success = false;
                reply.Error = ex.Message;
            }

            return reply;
        }
        
        [HttpOptions]
        public String Options()
        {
            return "";
        }



        public static byte[] GetSignature(byte[] message, X509Certificate2 certificate)
        {
            // Only the OID's dotted value is passed to SignData, which uses it to select the
            // SHA-256 hash.
            Oid oid = Oid.FromFriendlyName("SHA256", OidGroup.All);
            try
            {
                // When the private key is not an RSACryptoServiceProvider, the cast yields null,
                // and the resulting NullReferenceException lands in the generic catch, giving the
                // "(2)" message.
                return (certificate.PrivateKey as RSACryptoServiceProvider).SignData(message, oid.Value);
            }
            catch (CryptographicException ex)
            {
                // Both recognised HResult codes retry through the newer RSA API; any other code
                // falls through to the "(1)" message, which also carries the numeric code.
                // Exceptions thrown inside this catch are not caught by the generic catch below.
                if (ex.HResult == -2146893816)
                {
                    try
                    {
                        return certificate.GetRSAPrivateKey().SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    }
                    catch (Exception ex2)
                    {
                        throw new CryptographicException("Digital signature cannot be created (alternate method 1): " + ex2.Message);
                    }
                }
                if (ex.HResult == -2146893804)
                {
                    try
                    {
                        return certificate.GetRSAPrivateKey().SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    }
                    catch (Exception ex3)
                    {
                        throw new CryptographicException("Digital signature cannot be created (alternate method 2): " + ex3.Message);
                    }
                }
                throw new CryptographicException("Digital signature cannot be created (1): " + ex.Message + "; " + ex.HResult.ToString());
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Digital signature cannot be created (2): " + ex.Message);
            }

        }
    }
}
