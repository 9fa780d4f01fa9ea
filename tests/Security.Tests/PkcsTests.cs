/*
 * Tests PKCSHelper on CMS signed data. It covers unpacking attached content under each
 * VerificationMode, refusing altered or signerless data, and checking detached signatures.
 * Indirect signatures are checked against a file's SHA-1 hash, and a failed counter-signature's
 * time must stay out of the certificate check. Signatures come from .NET SignedCms with
 * TestCerts.Signer, or from BouncyCastle where a test assembles the structure by hand.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Norvatec.Crypto;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Xunit;
using ContentInfo = System.Security.Cryptography.Pkcs.ContentInfo;

namespace Security.Tests
{
    public class PkcsTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("Podepsaná data");

        private static byte[] Sign(ContentInfo content, bool detached)
        {
            SignedCms cms = new SignedCms(content, detached);
            // EndCertOnly embeds only the signer's certificate, so no chain travels in the
            // message. The signing-time attribute gives SignTime a value.
            CmsSigner signer = new CmsSigner(TestCerts.Signer) { IncludeOption = X509IncludeOption.EndCertOnly };
            signer.SignedAttributes.Add(new Pkcs9SigningTime());
            // The false argument is the silent flag, so no prompt is shown for the key.
            cms.ComputeSignature(signer, false);
            return cms.Encode();
        }

        [Fact]
        public void UnpacksSignedDataInEachMode()
        {
            byte[] signed = Sign(new ContentInfo(Data), false);
            Assert.Equal(Data, PKCSHelper.UnpackSignedData(signed, PKCSHelper.VerificationMode.None));
            Assert.Equal(Data, PKCSHelper.UnpackSignedData(signed, PKCSHelper.VerificationMode.SignatureOnly));
            // a self-signed certificate is no trusted authority
            Exception ex = Assert.Throws<Exception>(() => PKCSHelper.UnpackSignedData(signed, PKCSHelper.VerificationMode.SignatureAndCert));
            Assert.Contains("Selhalo ověření certifikátu", ex.Message);
        }

        [Fact]
        public void ChangedContentFailsSignatureCheck()
        {
            byte[] signed = Sign(new ContentInfo(Data), false);
            int i = FindIndex(signed, Data);
            // Flipping the low bit of the first content byte changes the digest but keeps the
            // structure parseable, so only the signature check can fail.
            signed[i] ^= 1;
            Exception ex = Assert.Throws<Exception>(() => PKCSHelper.UnpackSignedData(signed, PKCSHelper.VerificationMode.SignatureOnly));
            Assert.Contains("Selhalo ověření podpisu", ex.Message);

            // signed data with no signer at all is no verified content
            byte[] unsigned = new CmsSignedDataGenerator().Generate(new CmsProcessableByteArray(Data), true).GetEncoded();
            // The generator had no signers added, so the SignedData has an empty signer set, and
            // SignatureOnly must refuse it rather than return the content.
            ex = Assert.Throws<Exception>(() => PKCSHelper.UnpackSignedData(unsigned, PKCSHelper.VerificationMode.SignatureOnly));
            Assert.Contains("Selhalo ověření podpisu", ex.Message);
        }

        [Fact]
        public void FailedCounterSignatureTimeIsNotUsedForCertificate()
        {
            Org.BouncyCastle.X509.X509Certificate cert = DotNetUtilities.FromX509Certificate(TestCerts.Signer);
            CmsSignedDataGenerator gen = new CmsSignedDataGenerator();
            gen.AddSigner(DotNetUtilities.GetKeyPair(TestCerts.Signer.PrivateKey).Private, cert, CmsSignedGenerator.DigestSha256);
            gen.AddCertificates(CollectionUtilities.CreateStore(new[] { cert }));
            CmsSignedData signed = gen.Generate(new CmsProcessableByteArray(Data), true);
            SignerInformation signer = signed.GetSignerInfos().GetSigners().First();

            // a counter-signature in the signer's name made with another key, claiming a time before the certificate
            RsaKeyPairGenerator keyGen = new RsaKeyPairGenerator();
            // The counter-signer names the real certificate but signs with a fresh key, so
            // verifying it fails and QTSState is Fail. The CertState assertion then shows its
            // claimed time was not used to judge the certificate.
            keyGen.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), 1024, 12));
            CmsSignedDataGenerator counterGen = new CmsSignedDataGenerator();
            counterGen.AddSigner(keyGen.GenerateKeyPair().Private, cert, CmsSignedGenerator.DigestSha256,
                new AttributeTable(new Asn1EncodableVector(new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.SigningTime, new DerSet(new Time(DateTime.UtcNow.AddDays(-10)))))), null);
            signer = SignerInformation.AddCounterSigners(signer, counterGen.GenerateCounterSigners(signer));
            byte[] data = CmsSignedData.ReplaceSigners(signed, new SignerInformationStore(signer)).GetEncoded();

            SignatureInfo info = PKCSHelper.VerifySignedData(data).SignatureInfos[0];
            Assert.True(info.SignatureOK);
            Assert.Equal(QTimestampState.Fail, info.QTSState);
            Assert.NotEqual(CertValidationState.NotTimeValid, info.CertState.State);
        }

        [Fact]
        public void VerifiesDetachedSignature()
        {
            byte[] signature = Sign(new ContentInfo(Data), true);
            VerifySignatureResponse r = PKCSHelper.VerifyDetachedSignature(Data, signature);
            Assert.True(r.IsSigned);
            Assert.True(r.SignatureInfos[0].SignatureOK);
            Assert.Contains("CN=Jan Tester", r.SignatureInfos[0].Signer);
            Assert.NotNull(r.SignatureInfos[0].SignTime);
            Assert.Equal(QTimestampState.NotTimeStamped, r.SignatureInfos[0].QTSState);
            Assert.NotNull(r.SignatureInfos[0].CertState);

            // The same signature over different bytes still yields a SignatureInfo, with
            // SignatureOK false rather than an exception.
            Assert.False(PKCSHelper.VerifyDetachedSignature(Encoding.UTF8.GetBytes("jiná data"), signature).SignatureInfos[0].SignatureOK);
        }

        [Fact]
        public void VerifiesIndirectSignature()
        {
            byte[] file = Encoding.UTF8.GetBytes("program.exe");
            // The signed content carries the SHA-1 digest of the file bytes, which
            // VerifyIndirectSignature must match against its own hash of file.
            VerifySignatureResponse ok = PKCSHelper.VerifyIndirectSignature(file, Sign(IndirectContent(SHA1.Create().ComputeHash(file)), false));
            Assert.True(ok.SignatureInfos[0].SignatureOK);

            // Twenty zero bytes have the SHA-1 length but differ from the file's digest.
            VerifySignatureResponse wrong = PKCSHelper.VerifyIndirectSignature(file, Sign(IndirectContent(new byte[20]), false));
            Assert.False(wrong.SignatureInfos[0].SignatureOK);

            // Plain data content is not the indirect type, so the call throws ArgumentException
            // instead of reporting a failed signature.
            Assert.Throws<ArgumentException>(() => PKCSHelper.VerifyIndirectSignature(file, Sign(new ContentInfo(Data), false)));
        }

        /// <summary>SpcIndirectDataContent with a SHA-1 DigestInfo at its end.</summary>
        private static ContentInfo IndirectContent(byte[] digest)
        {
            // The first element is a sequence holding only a type OID, with no value. The
            // DigestInfo with SHA-1 and NULL parameters is the part that carries the file digest.
            Org.BouncyCastle.Asn1.DerSequence content = new Org.BouncyCastle.Asn1.DerSequence(
                new Org.BouncyCastle.Asn1.DerSequence(new Org.BouncyCastle.Asn1.DerObjectIdentifier("1.3.6.1.4.1.311.2.1.15")),
                new Org.BouncyCastle.Asn1.X509.DigestInfo(
                    new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(Org.BouncyCastle.Asn1.Oiw.OiwObjectIdentifiers.IdSha1, Org.BouncyCastle.Asn1.DerNull.Instance), digest));
            return new ContentInfo(new Oid("1.3.6.1.4.1.311.2.1.4"), content.GetDerEncoded());
        }

        private static int FindIndex(byte[] haystack, byte[] needle)
        {
            // Tries each start i from 0 to Length - needle.Length and counts matching bytes; for
            // example, a 3-byte needle in 10 bytes tries i = 0..7. Returns -1 when absent.
            for (int i = 0; i <= haystack.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
