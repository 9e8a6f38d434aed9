/*
 * Data for a signing request: the token from an earlier certificate choice, and the bytes to sign
 * in base64 under ToBeSigned.
 */
using System;

namespace Renredex.SignForElo.Client.DesktopSigner.Model
{
    public class CertificateRequest
    {
        public String TokenId { get; set; }

        public TToBeSigned ToBeSigned { get; set; }

        public class TToBeSigned
        {
            /// <summary>Data k podpisu (base64).</summary>
            public String Bytes { get; set; }
        }
    }
}
