/*
 * Lets the user pick a certificate from the current user's personal store and decides whether that
 * certificate may be used. The candidates are time-valid certificates that are below version 3,
 * lack an extended key usage extension, or list one of two accepted usages. GetCertificateByUI
 * shows these in a selection dialog, while GetCertificates returns them without any UI.
 * ValidateCertificate rejects blocked organizations and out-of-date certificates, then asks the
 * OCSP responder named in the certificate, and falls back to the CRL distribution point when OCSP
 * gives no definite answer. Network and parsing failures on these paths become Unknown rather than
 * exceptions, so an unreachable responder or CRL does not by itself reject a certificate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Utilities;
using Renredex.SignForElo.Client.DesktopSigner.Properties;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;


namespace Renredex.SignForElo.Client.DesktopSigner.ui
{
    public static partial class DesktopHelper
    {
        /// <summary>
        /// Returns the chosen certificate only if ValidateCertificate accepts it. It returns null
        /// when the user cancels, when the store or dialog throws, and after showing a rejection
        /// reason in front of owner.
        /// </summary>
        public static X509Certificate2 GetCertificateByUI(Form owner)
        {
            X509Certificate2 result;
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                Logger.Debug("GetCertificateByUI");
                // OpenExistingOnly makes Open throw when the store does not exist, and the catch
                // turns that into a null result.
                store.Open(OpenFlags.OpenExistingOnly);
                // The final true keeps only certificates that also pass chain validation, on top
                // of being inside their validity period at this moment.
                X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
                X509Certificate2Collection collection = new X509Certificate2Collection();
                Logger.Debug("certificates.Count: " + certificates.Count);
                foreach (X509Certificate2 cert in certificates)
                {
                    Logger.Debug("certificate: " + cert.ToString());
                    Logger.Debug("certificate.Version: " + cert.Version);
                    // Certificates below version 3 cannot carry extensions, so they are offered
                    // without a key-usage check.
                    if (cert.Version < 3)
                    {
                        collection.Add(cert);
                        continue;
                    }
                    // A certificate without this extension has no usage restriction and reaches
                    // the unconditional Add at the end of the loop.
                    X509EnhancedKeyUsageExtension extension = cert.Extensions["2.5.29.37"] as X509EnhancedKeyUsageExtension;
                    if (extension != null)
                    {
                        Logger.Debug("X509EnhancedKeyUsageExtension: " + extension.ToString());
                        Logger.Debug("eku.EnhancedKeyUsages[\"1.3.6.1.5.5.7.3.4\"] " + extension.EnhancedKeyUsages["1.3.6.1.5.5.7.3.4"]);
                        Logger.Debug("eku.EnhancedKeyUsages[\"1.3.6.1.4.1.311.10.3.12\"] " + extension.EnhancedKeyUsages["1.3.6.1.4.1.311.10.3.12"]);
                        // Either usage admits the certificate. A certificate that has the
                        // extension but neither usage is dropped by the continue.
                        if (extension.EnhancedKeyUsages["1.3.6.1.5.5.7.3.4"] != null)
                        {
                            collection.Add(cert);
                        }
                        else if (extension.EnhancedKeyUsages["1.3.6.1.4.1.311.10.3.12"] != null)
                        {
                            collection.Add(cert);
                        }
                        continue;
                    }
                    collection.Add(cert);
                }
                X509Certificate2 selectedCertificate = null;
                // SingleSelection returns at most one certificate. A cancelled dialog returns an
                // empty collection, which leaves selectedCertificate null.
                X509Certificate2Collection selected = X509Certificate2UI.SelectFromCollection(collection,
                  SignResource.chooseCertTitle,
                  SignResource.chooseCertMessage,
                  X509SelectionFlag.SingleSelection,
                  owner.Handle);
                if (selected.Count > 0)
                {
                    X509Certificate2Enumerator enumerator = selected.GetEnumerator();
                    enumerator.MoveNext();
                    selectedCertificate = enumerator.Current;
                    Logger.Debug("Selected: " + selectedCertificate);
                }
                else
                {
                    Logger.Debug("Selected.Count: 0");
                }
                result = selectedCertificate;
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
                result = null;
            }
            finally
            {
                // Closing in finally releases the store even when Find or the dialog throws.
                // Validation runs only after the store is closed.
                store.Close();
            }
            if (result != null)
            {
                string reason = "";
                if (ValidateCertificate(result, out reason))
                {
                    return result;
                }
                // TopMost and BringToFront put the owner in front, so the modal message box is not
                // hidden behind other windows.
                owner.TopMost = true;
                owner.BringToFront();
                MessageBox.Show(owner, "Tento certifikát nelze použít!" + Environment.NewLine + "Důvod: " + Environment.NewLine + reason, "Chyba", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return null;
            }
            return null;
        }


        /// <summary>
        /// Applies the same filter as GetCertificateByUI but without logging or a dialog. A store
        /// error is swallowed, and whatever was collected before it is returned, possibly an empty
        /// collection.
        /// </summary>
        public static X509Certificate2Collection GetCertificates()
        {
            X509Certificate2Collection collection = new X509Certificate2Collection();
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
                X509Certificate2Enumerator enumerator = certificates.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    X509Certificate2 cert = enumerator.Current;
                    if (cert.Version < 3)
                    {
                        collection.Add(cert);
                        continue;
                    }
                    X509EnhancedKeyUsageExtension extension = cert.Extensions["2.5.29.37"] as X509EnhancedKeyUsageExtension;
                    if (extension != null)
                    {
                        if (extension.EnhancedKeyUsages["1.3.6.1.5.5.7.3.4"] != null)
                        {
                            collection.Add(cert);
                        }
                        else if (extension.EnhancedKeyUsages["1.3.6.1.4.1.311.10.3.12"] != null)
                        {
                            collection.Add(cert);
                        }
                        continue;
                    }
                    collection.Add(cert);
                }
            }
            catch (Exception) { }
            finally
            {
                store.Close();
            }
            return collection;
        }

        /// <summary>
        /// Opens the parent of a key, writable, by splitting its full name. For example,
        /// "HKEY_CURRENT_USER\A\B\C" gives startIndex 17 and lastIndex 21, so subkey is "A\B\" and
        /// mainkey is "HKEY_CURRENT_USER". Hives other than HKLM and HKCU give null.
        /// </summary>
        public static RegistryKey GetParent(this RegistryKey value)
        {
            int startIndex = value.Name.IndexOf(@"\");
            int lastIndex = value.Name.LastIndexOf(@"\");
            string subkey = value.Name.Substring(startIndex + 1, lastIndex - startIndex);
            string mainkey = value.Name.Substring(0, startIndex);

            RegistryKey key = null;
            switch (mainkey)
            {
                case "HKEY_LOCAL_MACHINE":
                    key = Registry.LocalMachine;
                    break;
                case "HKEY_CURRENT_USER":
                    key = Registry.CurrentUser;
                    break;
            }
            return key != null ? key.OpenSubKey(subkey, true) : null;
        }

        /// <summary>
        /// Empty means no check has run. Unknown means a check ran or failed without a definite
        /// answer. NotPresent means the certificate names no OCSP or CRL location.
        /// </summary>
        enum ValidationStatus
        {
            Empty,
            Unknown,
            NotPresent,
            Expired,
            Revoked,
            Valid
        }

        /// <summary>
        /// Collects every failure in reason instead of stopping at the first, so an out-of-date
        /// certificate from a blocked organization reports both texts. The result starts true and
        /// only ever turns false.
        /// </summary>
        public static bool ValidateCertificate(X509Certificate2 certificate, out string reason)
        {
            ValidationStatus ocspStatus = ValidationStatus.Empty;
            ValidationStatus crlStatus = ValidationStatus.Empty;
            bool result = true;
            reason = "";
            X509CertificateParser certificateParser = new X509CertificateParser();
            // Joins all O attributes of the subject. Two values X and Y give "X, Y", and that
            // whole string must then equal a blocked name.
            string organization = string.Join(", ", certificateParser.ReadCertificate(certificate.RawData).SubjectDN.GetValueList(X509Name.O));
            // Read from the same parent registry key as the log settings. When the value is
            // missing, the empty default leaves only the built-in name appended below.
            string[] blockedOrganization = (string[])DesktopHelper.GetParent(Application.UserAppDataRegistry).GetValue("BlockedOrganization", new string[0]);
            // Growing the array by one keeps the registry entries and adds a built-in name that is
            // checked whatever the registry holds.
            Array.Resize(ref blockedOrganization, blockedOrganization.Length + 1);
            blockedOrganization[blockedOrganization.Length - 1] = "Ředitelství silnic a dálnic ČR";
            foreach (string orgName in blockedOrganization)
            {
                // The comparison is whole-string and case-insensitive under the current culture.
                if (organization.Equals(orgName, StringComparison.CurrentCultureIgnoreCase))
                {
                    reason += "Certifikát s organizací '" + organization + "' nelze použít.";
                    result = false;
                }
            }
            // Checked against the local clock, independently of the revocation checks that follow.
            if (certificate.NotAfter < DateTime.Now || certificate.NotBefore > DateTime.Now)
            {
                reason += "Certifikát již není platný.";
                result = false;
            }
            try
            {
                Uri ocspUrl = GetAuthorityInformationAccessOcspUrl(certificateParser.ReadCertificate(certificate.RawData));
                if (ocspUrl != null)
                {
                    // The issuer is needed because an OCSP request identifies the certificate by
                    // hashes of the issuer's name and key plus the serial number.
                    X509Certificate issuer = GetIssuerCertificate(certificate);
                    if (issuer != null)
                    {
                        ocspStatus = (issuer == null) ? ValidationStatus.Unknown : OCSPValidation(certificateParser.ReadCertificate(certificate.RawData), issuer, ocspUrl);
                    }
                    else
                    {
                        ocspStatus = ValidationStatus.Unknown;
                    }
                }
                else
                {
                    ocspStatus = ValidationStatus.NotPresent;
                }
            }
            catch
            {
                ocspStatus = ValidationStatus.Unknown;
            }
            // Only an Empty, Unknown or NotPresent OCSP outcome falls back to the CRL. A Valid
            // answer skips the CRL entirely, and Revoked or Expired fails without consulting it.
            switch (ocspStatus)
            {
                case ValidationStatus.Empty:
                case ValidationStatus.Unknown:
                case ValidationStatus.NotPresent:
                    try
                    {
                        string crlUrl = GetCertCRL(certificate);
                        // IsRevoked returns Valid when the CRL does not list the certificate, and
                        // Unknown on any download or parse failure.
                        crlStatus = crlUrl != null ? IsRevoked(crlUrl, certificateParser.ReadCertificate(certificate.RawData)) : ValidationStatus.NotPresent;
                    }
                    catch
                    {
                        crlStatus = ValidationStatus.Unknown;
                    }
                    // Inconclusive CRL outcomes leave result unchanged, so a certificate whose
                    // revocation could not be determined is still accepted if no earlier check
                    // failed.
                    switch (crlStatus)
                    {
                        case ValidationStatus.Empty:
                        case ValidationStatus.Unknown:
                        case ValidationStatus.NotPresent:
                        case ValidationStatus.Valid:
                            break;
                        case ValidationStatus.Expired:
                            // Certificate is expired!
                            reason += "Certifikát již není platný.";
                            result = false;
                            break;
                        case ValidationStatus.Revoked:
                            // Certificate is revoked!
                            reason += "Certifikát je odvolaný.";
                            result = false;
                            break;
                    }
                    break;
                case ValidationStatus.Expired:
                    // Certificate is expired!
                    reason += "Certifikát již není platný.";
                    result = false;
                    break;
                case ValidationStatus.Revoked:
                    // Certificate is revoked!
                    reason += "Certifikát je odvolaný.";
                    result = false;
                    break;
                case ValidationStatus.Valid:
                    // Certificate is OK!
                    break;
            }
            return result;
        }

        /// <summary>
        /// Builds the request, posts it and interprets the reply. A failed download yields null
        /// bytes, and ProcessOcspResponse turns that into Unknown.
        /// </summary>
        private static ValidationStatus OCSPValidation(X509Certificate certificate, X509Certificate issuerCert, Uri ocspUrl)
        {
            try
            {
                OcspReq request = GenerateOcspRequest(issuerCert, certificate.SerialNumber);
                byte[] ocspResponse = GetOCSPResponseFromURL(ocspUrl, request.GetEncoded(), "application/ocsp-request", "application/ocsp-response");
                return ProcessOcspResponse(certificate, issuerCert, ocspResponse);
            }
            catch
            {
                return ValidationStatus.Unknown;
            }
        }

        /// <summary>
        /// Revocation checking is turned off here because revocation is checked separately. The
        /// bool that Build returns is ignored, so the chain is returned with whatever elements
        /// could be built.
        /// </summary>
        private static X509Chain GetChain(X509Certificate2 signingCertificate)
        {
            try
            {
                X509Chain chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.Build(signingCertificate);
                return chain;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the chain element whose subject simple name equals the signing certificate's
        /// issuer simple name, converted to a BouncyCastle certificate. For a leaf issued by CA X,
        /// that is the element named X. A one-element chain, such as a self-signed certificate,
        /// gives null, as does any failure.
        /// </summary>
        private static X509Certificate GetIssuerCertificate(X509Certificate2 signingCertificate)
        {
            try
            {
                X509Chain chain = GetChain(signingCertificate);
                if (chain.ChainElements.Count != 1)
                {
                    string name = signingCertificate.GetNameInfo(X509NameType.SimpleName, true);
                    foreach (X509ChainElement element in chain.ChainElements)
                    {
                        if (element.Certificate.GetNameInfo(X509NameType.SimpleName, false) == name)
                        {
                            return new X509CertificateParser().ReadCertificate(element.Certificate.RawData);
                        }
                    }
                    return null;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The certificate returns the extension wrapped in an OCTET STRING. GetOctets unwraps it,
        /// and the inner bytes are parsed as the extension's own structure. A missing extension
        /// ends in the catch and yields null.
        /// </summary>
        private static Asn1Object GetExtensionValue(X509Certificate cert, string oid)
        {
            try
            {
                if (cert != null)
                {
                    byte[] octets = cert.GetExtensionValue(new DerObjectIdentifier(oid)).GetOctets();
                    if (octets != null)
                    {
                        Asn1InputStream aIn = new Asn1InputStream(octets);
                        return aIn.ReadObject();
                    }
                    else
                        return null;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first access description whose method is OCSP and whose location is a URI,
        /// skipping other entries. It returns null when the extension is missing or holds no such
        /// entry.
        /// </summary>
        private static Uri GetAuthorityInformationAccessOcspUrl(X509Certificate cert)
        {
            Asn1Object aia = GetExtensionValue(cert, X509Extensions.AuthorityInfoAccess.Id);
            if (aia == null)
            {
                return null;
            }
            foreach (AccessDescription description in AuthorityInformationAccess.GetInstance(aia).GetAccessDescriptions())
            {
                if (description.AccessMethod.Equals(AccessDescription.IdADOcsp) && description.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
                {
                    return new Uri(DerIA5String.GetInstance(description.AccessLocation.Name).GetString());
                }
            }
            return null;
        }

        /// <summary>
        /// The SHA-1 CertificateID built here is the same form that ValidateCertificateId later
        /// rebuilds to compare against the response.
        /// </summary>
        private static OcspReq GenerateOcspRequest(X509Certificate issuerCert, BigInteger serialNumber)
        {
            try
            {
                return GenerateOcspRequest(new CertificateID(CertificateID.HashSha1, issuerCert, serialNumber));
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Adds one non-critical request extension, keyed by OcspObjectIdentifiers.PkixOcsp, whose
        /// value is the fixed byte array wrapped in two octet strings.
        /// </summary>
        private static OcspReq GenerateOcspRequest(CertificateID id)
        {
            try
            {
                OcspReqGenerator ocspRequestGenerator = new OcspReqGenerator();
                ocspRequestGenerator.AddRequest(id);
                Asn1OctetString asn1OctetString = new DerOctetString(new DerOctetString(new byte[] { 1, 3, 6, 1, 5, 5, 7, 48, 1, 1 }));
                Dictionary<DerObjectIdentifier, X509Extension> extensions = new Dictionary<DerObjectIdentifier, X509Extension>();
                extensions.Add(OcspObjectIdentifiers.PkixOcsp, new X509Extension(false, asn1OctetString));
                ocspRequestGenerator.SetRequestExtensions(new X509Extensions(extensions));

                return ocspRequestGenerator.Generate();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Posts the DER request with the given content type and Accept header. ContentLength has
        /// to be set before the request stream is opened. It returns the whole body, or null on any
        /// network error or error status, since GetResponse throws for those.
        /// </summary>
        private static byte[] GetOCSPResponseFromURL(Uri url, byte[] data, string contentType, string accept)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                request.Method = "POST";
                request.ContentType = contentType;
                request.Accept = accept;

                request.ContentLength = data.Length;

                Stream stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                stream = response.GetResponseStream();

                byte[] resp = ToByteArray(stream);
                stream.Close();

                return resp;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Yields Valid only when the responder status is successful, the signature checks out,
        /// exactly one single response is present, its ID matches and its status is good. A
        /// mismatched ID throws inside ValidateCertificateId and ends here as Unknown, and only an
        /// explicit revoked status gives Revoked.
        /// </summary>
        private static ValidationStatus ProcessOcspResponse(X509Certificate eeCert, X509Certificate issuerCert, byte[] binaryResp)
        {
            try
            {
                OcspResp resp = new OcspResp(binaryResp);
                if (resp.Status != OCSPRespGenerator.Successful)
                {
                    return ValidationStatus.Unknown;
                }
                BasicOcspResp brep = (BasicOcspResp)resp.GetResponseObject();
                if (!IsOcspResponseSignatureValid(brep, issuerCert))
                {
                    return ValidationStatus.Unknown;
                }
                if (brep.Responses.Length == 1)
                {
                    SingleResp r = brep.Responses[0];
                    ValidateCertificateId(issuerCert, eeCert, r.GetCertID());
                    object status = r.GetCertStatus();
                    // BouncyCastle represents the good status as a null constant, so an equality
                    // test is used instead of a type test.
                    if (status == CertificateStatus.Good)
                    {
                        return ValidationStatus.Valid;
                    }
                    else if (status is RevokedStatus)
                    {
                        return ValidationStatus.Revoked;
                    }
                    else if (status is UnknownStatus)
                    {
                        return ValidationStatus.Unknown;
                    }
                }
                return ValidationStatus.Unknown;
            }
            catch{
                return ValidationStatus.Unknown;
            }
        }

        /// <summary>
        /// Accepts a response signed directly by the issuer key. Otherwise it accepts one signed by
        /// an embedded responder certificate that the issuer signed, that is currently valid and
        /// that carries the OCSP signing usage. A responder certificate that fails any step throws
        /// and is skipped by the empty catch.
        /// </summary>
        private static bool IsOcspResponseSignatureValid(BasicOcspResp brep, X509Certificate issuerCert)
        {
            if (brep.Verify(issuerCert.GetPublicKey()))
            {
                return true;
            }
            X509Certificate[] certs = brep.GetCerts();
            if (certs == null)
            {
                return false;
            }
            DerObjectIdentifier ocspSigning = new DerObjectIdentifier("1.3.6.1.5.5.7.3.9");
            foreach (X509Certificate responderCert in certs)
            {
                try
                {
                    responderCert.Verify(issuerCert.GetPublicKey());
                    responderCert.CheckValidity();
                    bool canSignOcsp = false;
                    IList<DerObjectIdentifier> usages = responderCert.GetExtendedKeyUsage();
                    if (usages != null)
                    {
                        foreach (DerObjectIdentifier usage in usages)
                        {
                            if (ocspSigning.Equals(usage))
                            {
                                canSignOcsp = true;
                            }
                        }
                    }
                    if (canSignOcsp && brep.Verify(responderCert.GetPublicKey()))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Recomputes the expected ID and compares the serial number and the issuer name hash. A
        /// mismatch throws, so the caller reports Unknown.
        /// </summary>
        private static void ValidateCertificateId(X509Certificate issuerCert, X509Certificate certificate, CertificateID certificateId)
        {
            try
            {
                CertificateID id = new CertificateID(CertificateID.HashSha1, issuerCert, certificate.SerialNumber);
                if (!id.SerialNumber.Equals(certificateId.SerialNumber))
                {
                    throw new Exception("Invalid certificate ID in response");
                }

                if (!Arrays.AreEqual(id.GetIssuerNameHash(), certificateId.GetIssuerNameHash()))
                {
                    throw new Exception("Invalid certificate Issuer in response");
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Scans all extensions and returns the first full-name URI in the CRL distribution points
        /// that starts with http, ignoring case, which also matches https. Other schemes are
        /// skipped. It returns null when there is no match or on any parse error.
        /// </summary>
        private static string GetCertCRL(X509Certificate2 cert)
        {
            try
            {
                X509Extensions extensions = X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(cert.RawData)).TbsCertificate.Extensions;
                if (extensions != null)
                {
                    foreach (DerObjectIdentifier oid in extensions.ExtensionOids)
                    {
                        Asn1Object extensionValue = Asn1Object.FromByteArray(extensions.GetExtension(oid).Value.GetOctets());
                        if (oid.Equals(X509Extensions.CrlDistributionPoints))
                        {
                            foreach (DistributionPoint point in CrlDistPoint.GetInstance(extensionValue).GetDistributionPoints())
                            {
                                DistributionPointName pointName = point.DistributionPointName;
                                if ((pointName != null) && (pointName.Type == DistributionPointName.FullName))
                                {
                                    GeneralName[] names = GeneralNames.GetInstance(pointName.Name).GetNames();
                                    for (int i = 0; i < names.Length; i++)
                                    {
                                        if (names[i].TagNo == GeneralName.UniformResourceIdentifier)
                                        {
                                            string url = DerIA5String.GetInstance(names[i].Name).GetString();
                                            if (url.ToLower().StartsWith("http"))
                                            {
                                                return url;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads and parses the CRL, then looks up the certificate in it. A failed download
        /// yields null data, the parse then throws, and the result is Unknown.
        /// </summary>
        private static ValidationStatus IsRevoked(string crlUrl, X509Certificate revokedCert)
        {
            try
            {
                byte[] data = DownloadBytesFromURL(new Uri(crlUrl));
                CertificateList cl = CertificateList.GetInstance(Asn1Object.FromByteArray(data));
                X509Crl crl = new X509Crl(cl);
                crl.GetRevokedCertificates();
                return crl.IsRevoked(revokedCert) ? ValidationStatus.Revoked : ValidationStatus.Valid;
            }
            catch
            {
                return ValidationStatus.Unknown;
            }
        }

        /// <summary>
        /// Fetches the URL with a plain request and reads the whole body. It returns null on any
        /// failure.
        /// </summary>
        private static byte[] DownloadBytesFromURL(Uri url)
        {
            try
            {
                WebRequest request = WebRequest.Create(url);
                Stream s = request.GetResponse().GetResponseStream();
                byte[] buf = ToByteArray(s);
                s.Close();
                return buf;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0, so partial network reads are handled. A
        /// 10000-byte body arrives in reads of at most 4096, 4096 and 1808 bytes. A read error
        /// gives null.
        /// </summary>
        private static byte[] ToByteArray(Stream stream)
        {
            try
            {
                byte[] buf = new byte[0x1000];
                MemoryStream outs = new MemoryStream();
                int readCount = 0;
                while ((readCount = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    outs.Write(buf, 0, readCount);
                }
                return outs.ToArray();
            }
            catch
            {
                return null;
            }
        }
    }
}
