/*
 * Reply to a certificate choice or a signing request. On success, Response holds the token and the
 * base64 DER certificate or signature; on failure, Success is false and Error holds the reason.
 */
using System;

namespace Renredex.SignForElo.Client.DesktopSigner.Model
{
    public class CertificatesReply
    {
        public bool Success { get; set; }

        public String Error { get; set; }

        public TResponse Response { get; set; }

        public class TResponse
        {
            public String TokenId { get; set; }

            /// <summary>Certifikát (DER v base64).</summary>
            public String Certificate { get; set; }

            /// <summary>Podpis (base64).</summary>
            public String SignatureValue { get; set; }
        }
    }
}
