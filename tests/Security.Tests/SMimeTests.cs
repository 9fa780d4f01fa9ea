/*
 * Tests SMimeSignature on hand-built mail text. SignedMail wraps parts in a multipart/signed body
 * with boundary hranice and appends a detached signature over signedPart, so a test can sign one
 * text and send another. The cases cover a valid message, a changed part, an extra part, a renamed
 * signature part, an opaque application/pkcs7-mime message and an unsigned plain mail.
 */
using System;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Norvatec.Crypto;
using Xunit;

namespace Security.Tests
{
    public class SMimeTests
    {
        /// <summary>
        /// Lines end in CRLF and the part carries its own MIME headers. The signature covers the
        /// part exactly as written, headers included.
        /// </summary>
        private const string Part = "Content-Type: text/plain; charset=us-ascii\r\nContent-Transfer-Encoding: 7bit\r\n\r\nDobry den,\r\ntoto je podepsana zprava.";

        private static string Base64Signature(string content, bool detached)
        {
            SignedCms cms = new SignedCms(new ContentInfo(Encoding.ASCII.GetBytes(content)), detached);
            CmsSigner signer = new CmsSigner(TestCerts.Signer) { IncludeOption = X509IncludeOption.EndCertOnly };
            signer.SignedAttributes.Add(new Pkcs9SigningTime());
            cms.ComputeSignature(signer, false);
            // InsertLineBreaks wraps the base64 at 76 characters, as mail bodies need.
            return Convert.ToBase64String(cms.Encode(), Base64FormattingOptions.InsertLineBreaks);
        }

        private static string Headers(string contentType)
        {
            return "From: jan@example.cz\r\nTo: urad@example.cz\r\nSubject: Podepsano\r\nMIME-Version: 1.0\r\nContent-Type: " + contentType + "\r\n\r\n";
        }

        public static string SignedMail(string signedPart, params string[] parts)
        {
            StringBuilder mail = new StringBuilder(Headers("multipart/signed; protocol=\"application/pkcs7-signature\"; micalg=sha-256; boundary=\"hranice\""));
            mail.Append("This is an S/MIME signed message\r\n");
            // Each part gets its own boundary. Passing two parts, as
            // MalformedMultipartSignedIsInvalidFormat does, gives three parts with the signature,
            // which the verifier rejects.
            foreach (string part in parts)
                mail.Append("\r\n--hranice\r\n").Append(part);
            mail.Append("\r\n--hranice\r\nContent-Type: application/pkcs7-signature; name=\"smime.p7s\"\r\nContent-Transfer-Encoding: base64\r\n\r\n")
                .Append(Base64Signature(signedPart, true)).Append("\r\n--hranice--\r\n");
            return mail.ToString();
        }

        [Fact]
        public void VerifiesMultipartSigned()
        {
            VerifySignatureResponse r = SMimeSignature.VerifySMIMESignature(SignedMail(Part, Part));
            Assert.True(r.IsSigned);
            SignatureInfo si = Assert.Single(r.SignatureInfos);
            Assert.True(si.SignatureOK);
            Assert.Contains("CN=Jan Tester", si.Signer);
            Assert.NotNull(si.SignTime);
        }

        [Fact]
        public void ChangedPartFails()
        {
            VerifySignatureResponse r = new SMimeSignature().Verify(Encoding.ASCII.GetBytes(SignedMail(Part, Part.Replace("Dobry", "Zly"))));
            Assert.False(Assert.Single(r.SignatureInfos).SignatureOK);
        }

        [Fact]
        public void MalformedMultipartSignedIsInvalidFormat()
        {
            VerifySignatureResponse twoParts = SMimeSignature.VerifySMIMESignature(SignedMail(Part, Part, Part));
            Assert.False(twoParts.IsValidFormat);
            Assert.False(twoParts.IsSigned);

            // Only the signature part's file name changes, yet the format is reported invalid.
            string noSignature = SignedMail(Part, Part).Replace("name=\"smime.p7s\"", "name=\"priloha.bin\"");
            Assert.False(SMimeSignature.VerifySMIMESignature(noSignature).IsValidFormat);
        }

        [Fact]
        public void VerifiesOpaqueSignedDataAndPlainMail()
        {
            // The Replace puts a base64 transfer-encoding header before the blank line that ends
            // the headers. The body is the non-detached signature with the content inside.
            string opaque = Headers("application/pkcs7-mime; smime-type=signed-data; name=\"smime.p7m\"") .Replace("\r\n\r\n", "\r\nContent-Transfer-Encoding: base64\r\n\r\n")
                + Base64Signature(Part, false) + "\r\n";
            VerifySignatureResponse r = SMimeSignature.VerifySMIMESignature(opaque);
            Assert.True(r.IsSigned);
            Assert.True(Assert.Single(r.SignatureInfos).SignatureOK);

            VerifySignatureResponse plain = SMimeSignature.VerifySMIMESignature(Headers("text/plain") + "Nepodepsano\r\n");
            Assert.False(plain.IsSigned);
            Assert.True(plain.IsValidFormat);
        }
    }
}
