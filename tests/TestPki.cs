/*
 * A test certificate authority built with BouncyCastle. Each instance has its own RSA root, which
 * issues end-entity certificates with optional extended key usages, a CRL distribution point and
 * an OCSP URL, and signs CRLs and OCSP answers for them. Issue returns a certificate without its
 * key and keeps a PKCS#12 copy with the key for AddToMy. Trust, AddCaToIntermediateStore and
 * AddToMy install into Mono's per-user store through openssl and certmgr; Run records the files
 * each tool adds, so Dispose deletes them together with the temp files. LoopbackServer gives CRL
 * and OCSP URLs a local HTTP endpoint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace Renredex.SignForElo.Client.DesktopSigner.Tests
{
    /// <summary>A test CA that issues certificates, CRLs and OCSP answers, and removes from Mono's stores what it put there.</summary>
    internal sealed class TestPki : IDisposable
    {
        /// <summary>
        /// One generator serves every instance for keys, serial numbers, CA names and PKCS#12
        /// salts.
        /// </summary>
        private static readonly SecureRandom random = new SecureRandom();
        /// <summary>
        /// Field initializers run before the constructor body, so the CA key already exists when
        /// the constructor calls Generator.
        /// </summary>
        private readonly AsymmetricCipherKeyPair caKey = NewKey();
        /// <summary>
        /// Dispose runs these actions in order: deleting temp files and deleting the store files
        /// that the tools added.
        /// </summary>
        private readonly List<Action> cleanup = new List<Action>();
        /// <summary>
        /// AddToMy looks up the PKCS#12 bytes here, so a certificate that another instance issued
        /// is not found.
        /// </summary>
        private readonly Dictionary<X509Certificate2, byte[]> pfxFiles = new Dictionary<X509Certificate2, byte[]>();
        /// <summary>
        /// The root is self-signed, and its subject is the issuer of every certificate and CRL this
        /// instance signs.
        /// </summary>
        public readonly BcCertificate Ca;

        public TestPki()
        {
            // The random number gives each instance's CA a distinct subject; the CA is valid from
            // 60 days ago until 30 days from now.
            X509V3CertificateGenerator generator = Generator(new X509Name("CN=Test CA " + random.Next()), caKey.Public, 30);
            // Critical basic constraints mark the certificate as a CA, and its key usage allows
            // signing certificates and CRLs.
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
            // Ca is still null during the Generator call above, so that call uses the subject as
            // issuer, which makes this certificate self-signed.
            Ca = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", caKey.Private));
        }

        public X509Certificate2 Issue(string subject, int validDays = 30, string crl = null, string ocsp = null, params string[] usages)
        {
            AsymmetricCipherKeyPair key = NewKey();
            X509V3CertificateGenerator generator = Generator(new X509Name(subject), key.Public, validDays);
            // Without usages, the certificate gets no extended key usage extension at all, and the
            // tests expect such a certificate to be offered.
            if (usages.Length > 0)
            {
                generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(usages.Select(usage => new DerObjectIdentifier(usage))));
            }
            if (crl != null)
            {
                GeneralNames names = new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, crl));
                // The single distribution point names the CRL by its full URI.
                generator.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] { new DistributionPoint(new DistributionPointName(names), null, null) }));
            }
            if (ocsp != null)
            {
                generator.AddExtension(X509Extensions.AuthorityInfoAccess, false, new AuthorityInformationAccess(new AccessDescription(AccessDescription.IdADOcsp, new GeneralName(GeneralName.UniformResourceIdentifier, ocsp))));
            }
            BcCertificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", caKey.Private));
            Pkcs12Store pfx = new Pkcs12StoreBuilder().SetUseDerEncoding(true).Build();
            // The PKCS#12 holds the private key and this certificate only, without the CA.
            pfx.SetKeyEntry("key", new AsymmetricKeyEntry(key.Private), new[] { new X509CertificateEntry(certificate) });
            MemoryStream stream = new MemoryStream();
            // The password 'test' matches the -p test that AddToMy passes to certmgr.
            pfx.Save(stream, "test".ToCharArray(), random);
            // The returned object is built from the DER alone and carries no private key; the key
            // reaches the store only through AddToMy.
            X509Certificate2 issued = new X509Certificate2(certificate.GetEncoded());
            pfxFiles[issued] = stream.ToArray();
            return issued;
        }

        public byte[] Crl(params X509Certificate2[] revoked)
        {
            X509V2CrlGenerator generator = new X509V2CrlGenerator();
            generator.SetIssuerDN(Ca.SubjectDN);
            generator.SetThisUpdate(DateTime.UtcNow.AddMinutes(-5));
            // thisUpdate lies five minutes back and nextUpdate a day ahead, so the CRL counts as
            // current throughout a test run.
            generator.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            foreach (X509Certificate2 certificate in revoked)
            {
                // GetSerialNumberString gives hex, which is parsed back in base 16 so the entry
                // matches the issued serial; for example, '1A2B' gives 6699.
                generator.AddCrlEntry(new BigInteger(certificate.GetSerialNumberString(), 16), DateTime.UtcNow.AddMinutes(-5), CrlReason.KeyCompromise);
            }
            return generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", caKey.Private)).GetEncoded();
        }

        /// <summary>The CA's own OCSP answer to a request: revoked for the given serial numbers, good for the others.</summary>
        public byte[] Ocsp(byte[] request, params X509Certificate2[] revoked)
        {
            // The responder is identified by the CA's public key, and the CA signs the answer
            // itself.
            BasicOcspRespGenerator generator = new BasicOcspRespGenerator(Ca.GetPublicKey());
            foreach (Req single in new OcspReq(request).GetRequestList())
            {
                CertificateID id = single.GetCertID();
                // Only serial numbers are compared, not the issuer hashes in the CertID.
                bool isRevoked = revoked.Any(c => new BigInteger(c.GetSerialNumberString(), 16).Equals(id.SerialNumber));
                generator.AddResponse(id, isRevoked ? new RevokedStatus(DateTime.UtcNow.AddMinutes(-5), CrlReason.KeyCompromise) : CertificateStatus.Good);
            }
            // The null chain means no certificates are embedded in the answer; the answer's
            // production time is now.
            BasicOcspResp response = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", caKey.Private), null, DateTime.UtcNow);
            // The basic response is wrapped in an OCSP response with status successful.
            return new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, response).GetEncoded();
        }

        /// <summary>Makes the CA a trusted root for Mono, so that Find(FindByTimeValid, ..., true) keeps what it issued.</summary>
        public void Trust()
        {
            string der = TempFile(Ca.GetEncoded(), ".cer");
            Directory.CreateDirectory(MonoFolder("new-certs/Trust"));
            // The file is named by the subject hash that openssl prints plus '.0', in OpenSSL's
            // hashed-directory style.
            string hashed = Path.Combine(MonoFolder("new-certs/Trust"), Run("openssl", "x509 -inform der -hash -noout -in " + der).Trim() + ".0");
            // Without -outform, openssl writes PEM; passing the folder lets Dispose delete the new
            // file.
            Run("openssl", "x509 -inform der -in " + der + " -out '" + hashed + "'", "new-certs/Trust");
        }

        /// <summary>Puts the CA where X509Chain finds the issuer, as `certmgr -add -c CA` does.</summary>
        public void AddCaToIntermediateStore()
        {
            // Listing certs/CA makes the file that certmgr adds there part of the cleanup.
            Run("certmgr", "-add -c CA " + TempFile(Ca.GetEncoded(), ".cer"), "certs/CA");
        }

        /// <summary>Puts the certificate with its private key into the user's My store, as the README tells users to.</summary>
        public X509Certificate2 AddToMy(X509Certificate2 certificate)
        {
            // The import adds files under certs/My and keypairs, and those files are removed on
            // Dispose.
            Run("certmgr", "-add -c -p test My " + TempFile(pfxFiles[certificate], ".pfx"), "certs/My", "keypairs");
            return certificate;
        }

        public void Dispose()
        {
            // The actions run in the order they were registered; if one throws, the rest do not
            // run.
            cleanup.ForEach(action => action());
        }

        /// <summary>Runs a tool and removes afterwards the files that it added to the given folders of Mono's store.</summary>
        private string Run(string tool, string arguments, params string[] folders)
        {
            // This lists the files in the given store folders; a folder that does not exist
            // contributes nothing.
            Func<string[]> files = () => folders.Select(MonoFolder).Where(Directory.Exists).SelectMany(Directory.GetFiles).ToArray();
            string[] before = files();
            using (Process process = Process.Start(new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Reading all output before WaitForExit keeps a tool that fills the pipe from
                // blocking.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit fails the test and reports the command line and the output.
                Assert.True(process.ExitCode == 0, tool + " " + arguments + ": " + output);
                // Only files that appeared during the run are scheduled for deletion, so entries
                // already in the store stay.
                string[] added = files().Except(before).ToArray();
                cleanup.Add(() => Array.ForEach(added, File.Delete));
                return output;
            }
        }

        private static string MonoFolder(string folder)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", folder);
        }

        private string TempFile(byte[] content, string extension)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            File.WriteAllBytes(path, content);
            cleanup.Add(() => File.Delete(path));
            return path;
        }

        private X509V3CertificateGenerator Generator(X509Name subject, AsymmetricKeyParameter publicKey, int validDays)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            // Using 63 random bits keeps the serial non-negative, which DER serial numbers
            // require.
            generator.SetSerialNumber(new BigInteger(63, random));
            generator.SetIssuerDN(Ca != null ? Ca.SubjectDN : subject);
            generator.SetSubjectDN(subject);
            // NotBefore lies 60 days back; a negative validDays puts NotAfter in the past, so -1
            // gives a certificate that expired a day ago.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-60));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(validDays));
            generator.SetPublicKey(publicKey);
            return generator;
        }

        /// <summary>A 1024-bit key that Mono's store keeps: it pads d to 128 bytes and dp, dq, qInv to 64, and its BTLS
        /// layer drops the private key when one of them is more than 8 bits shorter than that (about 1 key in 20).</summary>
        private static AsymmetricCipherKeyPair NewKey()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 1024));
            while (true)
            {
                AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
                RsaPrivateCrtKeyParameters key = (RsaPrivateCrtKeyParameters)pair.Private;
                // Exponent is the private exponent d. For a 1024-bit modulus, d needs at least
                // 1016 bits and dp, dq and qInv at least 504 bits each; otherwise another pair is
                // drawn.
                if (key.Exponent.BitLength >= key.Modulus.BitLength - 8 && new[] { key.DP, key.DQ, key.QInv }.All(value => value.BitLength >= key.Modulus.BitLength / 2 - 8))
                {
                    return pair;
                }
            }
        }
    }

    /// <summary>An HTTP server on 127.0.0.1 and a free port that answers each request's body with the handler's bytes.</summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;

        public LoopbackServer(Func<byte[], byte[]> handler)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Binding to port 0 makes the system choose a free port; the probe is stopped again so
            // that HttpListener can use the port.
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                // Requests are served one at a time on this loop: the whole body is read, passed
                // to the handler, and the handler's bytes are written back with the default
                // status.
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    MemoryStream body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    byte[] answer = handler(body.ToArray());
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            // Closing the listener makes IsListening false, which ends the loop.
            listener.Close();
        }
    }
}
