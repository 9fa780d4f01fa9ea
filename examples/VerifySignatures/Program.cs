/*
 * Command-line tool with two modes. With "sign IN OUT CERT PWD" it signs a PDF using a certificate
 * loaded from a PFX file and its password. Otherwise it picks a verifier for each named file by
 * its extension and prints whether the file is signed, whether its format is valid, and one line
 * per signature found.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Norvatec.Crypto.Examples
{
    /// <summary>
    /// VerifySignatures.exe FILE...                          verifies the signatures of each file
    /// VerifySignatures.exe sign IN.pdf OUT.pdf CERT.pfx PWD  signs a PDF to try it on
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Only exactly five arguments with "sign" first take the signing path; "sign" with any
            // other count is treated as a file name to verify.
            if (args.Length == 5 && args[0] == "sign")
            {
                PdfSigner signer = new PdfSigner(null, null, null, null);
                signer.SetSignatureCertificate(new X509Certificate2(args[3], args[4]));
                using (Stream input = File.OpenRead(args[1]), output = File.Create(args[2]))
                {
                    signer.SignPdf(input, output, "Example");
                }
                return;
            }

            ISigVerify[] verifiers = { new PdfVerify(), new SMimeSignature() };
            foreach (string file in args)
            {
                // The extension is compared without its dot and in lower case, so Report.PDF is
                // looked up as "pdf".
                string extension = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
                // The first verifier in array order whose list holds the extension is used.
                ISigVerify verifier = verifiers.FirstOrDefault(v => v.SupportedExtensions.Contains(extension));
                if (verifier == null)
                {
                    Console.WriteLine(file + ": not supported");
                    continue;
                }
                VerifySignatureResponse response = verifier.Verify(File.ReadAllBytes(file));
                Console.WriteLine(file + ": IsSigned=" + response.IsSigned + "; IsValidFormat=" + response.IsValidFormat);
                foreach (SignatureInfo info in response.SignatureInfos)
                {
                    Console.WriteLine("  " + info);
                }
            }
        }
    }
}
