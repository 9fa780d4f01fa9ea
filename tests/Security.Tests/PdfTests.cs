/*
 * Exercises PDF signing with PdfSigner and checking with PdfVerify. MakePdf builds a one-page
 * document with iTextSharp, Sign runs it through a PdfSigner for a chosen sub-filter, and each
 * test reads back the SignatureInfo that comes out. The cases cover plain PKCS#7, CAdES into an
 * existing blank field, document timestamps, tampered bytes, unsigned and non-PDF input, a missing
 * certificate or timestamp server, and PDF/A detection. Contents finds the CMS blob in /Contents
 * so one test can rewrite its unsigned attributes in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Norvatec.Crypto;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Xunit;

namespace Security.Tests
{
    public class PdfTests
    {
        public PdfTests()
        {
            // xUnit creates a new instance for each test, so this runs before every test in the
            // class.
            StandIns.Start();
        }

        public static byte[] MakePdf(bool blankSignatureField)
        {
            MemoryStream ms = new MemoryStream();
            Document doc = new Document();
            PdfWriter writer = PdfWriter.GetInstance(doc, ms);
            doc.Open();
            doc.Add(new Paragraph("Smlouva k podpisu"));
            // With blankSignatureField the page gets an empty signature field named Podpis1 at
            // (100,100)-(300,150). SignsCadesWithTimestampIntoBlankField expects the signer to
            // fill that field rather than add a new one.
            if (blankSignatureField)
            {
                PdfFormField field = PdfFormField.CreateSignature(writer);
                field.FieldName = "Podpis1";
                field.SetWidget(new Rectangle(100, 100, 300, 150), PdfAnnotation.HighlightInvert);
                field.Flags = PdfAnnotation.FLAGS_PRINT;
                writer.AddAnnotation(field);
            }
            doc.Close();
            return ms.ToArray();
        }

        private static byte[] Sign(byte[] pdf, PdfSignatureSubFilter subFilter, string timestampUrl, PdfSigner signer = null)
        {
            // A signer passed in keeps its own settings, such as hash algorithm and appearance
            // callback; otherwise a fresh one gets only the timestamp URL.
            signer = signer ?? new PdfSigner(null, timestampUrl, null, null);
            // A document timestamp (ETSI_RFC3161) comes from the timestamp server alone, so no
            // signing certificate is set. SignPdfNeedsCertificateAndTimestampServer shows that the
            // other sub-filters throw without one.
            if (subFilter != PdfSignatureSubFilter.ETSI_RFC3161)
                signer.SetSignatureCertificate(TestCerts.Signer);
            MemoryStream output = new MemoryStream();
            signer.SignPdf(new MemoryStream(pdf), output, "Souhlas", "Praha", false, subFilter);
            return output.ToArray();
        }

        [Fact]
        public void SignsAndVerifies()
        {
            byte[] signed = Sign(MakePdf(false), PdfSignatureSubFilter.ADBE_PKCS7_DETACHED, null);
            VerifySignatureResponse r = PdfVerify.VerifyPdfSignature(signed);
            Assert.True(r.IsSigned);
            SignatureInfo si = Assert.Single(r.SignatureInfos);
            Assert.True(si.SignatureOK);
            Assert.False(si.IsAdES);
            Assert.Contains("CN=Jan Tester", si.Signer);
            Assert.NotNull(si.SignTime);
            Assert.Equal(QTimestampState.NotTimeStamped, si.QTSState);
            Assert.NotNull(si.CertState);
            // the short constructors sign with SHA-256
            Assert.Equal("2.16.840.1.101.3.4.2.1", Assert.Single(Contents(signed).Item1.GetSignerInfos().GetSigners()).DigestAlgOid);
        }

        /// <summary>The signature in /Contents, with where its hex stands in the file.</summary>
        private static Tuple<CmsSignedData, int, int> Contents(byte[] pdf)
        {
            // Code page 28591 maps each byte to exactly one char, so string positions equal byte
            // offsets and can be used to write back into the array.
            string text = Encoding.GetEncoding(28591).GetString(pdf);
            int start = text.IndexOf("/Contents <") + "/Contents <".Length;
            int end = text.IndexOf('>', start);
            // Item2 is the offset of the first hex digit and Item3 that of the closing '>', so
            // Item3 - Item2 is the room reserved for the hex.
            return Tuple.Create(new CmsSignedData(new MemoryStream(Hex.Decode(text.Substring(start, end - start)))), start, end);
        }

        [Fact]
        public void SignatureTimestampWithoutAuthorityCertificate()
        {
            // the stand-in's token is replaced by one without certificates
            byte[] signed = Sign(MakePdf(false), PdfSignatureSubFilter.ADBE_PKCS7_DETACHED, StandIns.TsaUrl);
            Tuple<CmsSignedData, int, int> contents = Contents(signed);
            CmsSignedData cms = contents.Item1;
            SignerInformation signer = cms.GetSignerInfos().GetSigners().First();
            // The imprint is the SHA-256 digest of the signer's signature value, which the
            // verifier must match for QTSState to come out Success.
            Org.BouncyCastle.Tsp.TimeStampToken token = TestCerts.Timestamp(DigestUtilities.CalculateDigest("SHA-256", signer.GetSignature()));
            Org.BouncyCastle.Asn1.Cms.AttributeTable unsigned = new Org.BouncyCastle.Asn1.Cms.AttributeTable(new Asn1EncodableVector(
                new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(Asn1Object.FromByteArray(token.GetEncoded())))));
            // ReplaceUnsignedAttributes swaps the whole unsigned table, so only the new token
            // remains. The signed attributes and signature value are untouched, which is why
            // SignatureOK must still hold.
            cms = CmsSignedData.ReplaceSigners(cms, new SignerInformationStore(SignerInformation.ReplaceUnsignedAttributes(signer, unsigned)));
            // Padding with '0' to the reserved width keeps the byte ranges and every later offset
            // in the file unchanged. The new blob must fit inside that width.
            string hex = Hex.ToHexString(cms.GetEncoded()).PadRight(contents.Item3 - contents.Item2, '0');
            // The hex lies outside the signed byte ranges, so editing it in place leaves the
            // document digest valid.
            Array.Copy(Encoding.ASCII.GetBytes(hex), 0, signed, contents.Item2, hex.Length);

            SignatureInfo si = Assert.Single(PdfVerify.VerifyPdfSignature(signed).SignatureInfos);
            Assert.True(si.SignatureOK);
            Assert.Equal(QTimestampState.Success, si.QTSState);
            Assert.Null(si.QTSCertState);
        }

        [Fact]
        public void SignsCadesWithTimestampIntoBlankField()
        {
            bool fieldUsed = false;
            PdfSigner signer = new PdfSigner(null, StandIns.TsaUrl, null, null) { HashAlgorithm = SigHashAlgorithm.SHA256 };
            // The callback records whether the signer reported reusing an existing field.
            signer.ModifySignatureAppearance = (sender, usingExistingSigField, sap, args) => fieldUsed = usingExistingSigField;
            byte[] signed = Sign(MakePdf(true), PdfSignatureSubFilter.ETSI_CADES_DETACHED, StandIns.TsaUrl, signer);
            Assert.True(fieldUsed);

            AcroFields af = new PdfReader(signed).AcroFields;
            Assert.Equal("Podpis1", string.Join(",", af.GetSignatureNames()));

            SignatureInfo si = Assert.Single(PdfVerify.VerifyPdfSignature(signed).SignatureInfos);
            Assert.True(si.SignatureOK);
            Assert.True(si.IsAdES);
            Assert.Equal(QTimestampState.Success, si.QTSState);
            // QTSTime comes from the token, so it must lie within five minutes of the current UTC
            // time.
            Assert.True(Math.Abs((DateTime.UtcNow - si.QTSTime.Value).TotalMinutes) < 5);
            Assert.Contains("Stub Timestamp Authority", si.QTSAuthority);
        }

        [Fact]
        public void DocumentTimestamp()
        {
            byte[] signed = Sign(MakePdf(false), PdfSignatureSubFilter.ETSI_RFC3161, StandIns.TsaUrl);
            SignatureInfo si = Assert.Single(PdfVerify.VerifyPdfSignature(signed).SignatureInfos);
            Assert.True(si.IsTimestampOnly);
            Assert.True(si.SignatureOK);
            Assert.Equal(QTimestampState.Success, si.QTSState);
            Assert.NotNull(si.TimeStampToken);
            Assert.NotNull(si.QTSCertState);
        }

        [Fact]
        public void ChangedSignedBytesFailVerification()
        {
            foreach (PdfSignatureSubFilter subFilter in new[] { PdfSignatureSubFilter.ADBE_PKCS7_DETACHED, PdfSignatureSubFilter.ETSI_RFC3161 })
            {
                byte[] signed = Sign(MakePdf(false), subFilter, StandIns.TsaUrl);
                // ASCII decoding yields one char per byte, with '?' for non-ASCII bytes, so i is a
                // byte offset. i + 2 is the 'r' of /Producer, which lies in the signed range, so
                // the digest no longer matches for either sub-filter.
                int i = System.Text.Encoding.ASCII.GetString(signed).IndexOf("/Producer");
                signed[i + 2] = (byte)'X';
                SignatureInfo si = Assert.Single(PdfVerify.VerifyPdfSignature(signed).SignatureInfos);
                Assert.False(si.SignatureOK);
            }
        }

        [Fact]
        public void VerifyReportsUnsignedAndInvalidInput()
        {
            Assert.False(PdfVerify.VerifyPdfSignature(MakePdf(false)).IsSigned);
            VerifySignatureResponse notPdf = new PdfVerify().Verify(new byte[] { 1, 2, 3, 4 });
            Assert.False(notPdf.IsValidFormat);
            Assert.False(notPdf.IsSigned);
        }

        [Fact]
        public void SignPdfNeedsCertificateAndTimestampServer()
        {
            // Both checks throw the plain Exception type with the messages asserted below;
            // Assert.Throws<Exception> matches only that exact type.
            Exception noCert = Assert.Throws<Exception>(() => new PdfSigner(null, null, null, null).SignPdf(new MemoryStream(MakePdf(false)), new MemoryStream(), "r"));
            Assert.Equal("Není načten certifikát pro podpis", noCert.Message);
            Exception noTsa = Assert.Throws<Exception>(() => new PdfSigner(null, null, null, null).SignPdf(new MemoryStream(MakePdf(false)), new MemoryStream(), "r", null, false, PdfSignatureSubFilter.ETSI_RFC3161));
            Assert.Equal("Není nastaven server pro časové značky", noTsa.Message);
        }

        [Fact]
        public void RecognisesPdfA()
        {
            Assert.False(PdfSigner.IsPDFA(MakePdf(false)));

            PdfReader reader = new PdfReader(MakePdf(false));
            MemoryStream ms = new MemoryStream();
            PdfStamper stamper = new PdfStamper(reader, ms);
            // An OutputIntent of subtype GTS_PDFA1 in the catalog is enough here for IsPDFA to
            // report true; no other PDF/A metadata is added.
            PdfDictionary intent = new PdfDictionary(PdfName.Outputintent);
            intent.Put(PdfName.S, PdfName.GtsPdfa1);
            stamper.Writer.ExtraCatalog.Put(PdfName.Outputintents, new PdfArray(intent));
            stamper.Close();
            Assert.True(PdfSigner.IsPDFA(ms.ToArray()));
        }
    }
}
