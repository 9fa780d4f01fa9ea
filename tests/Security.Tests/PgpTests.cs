/*
 * Tests PGPHelper.UnpackData on messages built with BouncyCastle OpenPGP. KeyRing makes
 * password-protected RSA key rings, Pack signs, compresses and encrypts Data for a recipient, and
 * Public exports a ring's public part. The right keys give back the plain data, and a wrong signer
 * or recipient key throws ArgumentException. An expired signing key throws PgpKeyExpiredException
 * unless the static AllowExpiredPublicKey is set.
 */
using System;
using System.IO;
using System.Text;
using Norvatec.Crypto;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Xunit;

namespace Security.Tests
{
    public class PgpTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("Tajná zpráva");

        private static PgpSecretKeyRing KeyRing(string id, DateTime created, long validSeconds)
        {
            RsaKeyPairGenerator gen = new RsaKeyPairGenerator();
            // 1024-bit keys with certainty 12 keep generation fast; 0x10001 is the common RSA
            // public exponent.
            gen.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), 1024, 12));
            PgpKeyPair kp = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, gen.GenerateKeyPair(), created);
            PgpSignatureSubpacketGenerator hashed = new PgpSignatureSubpacketGenerator();
            // Zero adds no expiry subpacket, so the key does not expire. A positive value counts
            // seconds from the key's creation time.
            if (validSeconds > 0)
                hashed.SetKeyExpirationTime(false, validSeconds);
            PgpKeyRingGenerator ringGen = new PgpKeyRingGenerator(PgpSignature.PositiveCertification, kp, id,
                SymmetricKeyAlgorithmTag.Aes256, "heslo".ToCharArray(), true, hashed.Generate(), null, new SecureRandom());
            return ringGen.GenerateSecretKeyRing();
        }

        /// <summary>Signed (with a one-pass signature unless told not to), compressed and encrypted for the recipient.</summary>
        private static byte[] Pack(PgpSecretKeyRing signer, PgpSecretKeyRing recipient, bool onePass = true)
        {
            MemoryStream output = new MemoryStream();
            PgpEncryptedDataGenerator enc = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true, new SecureRandom());
            enc.AddMethod(recipient.GetPublicKey());
            // The layers nest as literal data inside compressed data inside encrypted data. Each
            // using block closes its own layer, so the layers are finished from the inside out.
            using (Stream encOut = enc.Open(output, new byte[4096]))
            {
                PgpCompressedDataGenerator comp = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip);
                using (Stream compOut = comp.Open(encOut))
                {
                    PgpSignatureGenerator sig = new PgpSignatureGenerator(PublicKeyAlgorithmTag.RsaGeneral, HashAlgorithmTag.Sha256);
                    sig.InitSign(PgpSignature.BinaryDocument, signer.GetSecretKey().ExtractPrivateKey("heslo".ToCharArray()));
                    if (onePass)
                        sig.GenerateOnePassVersion(false).Encode(compOut);
                    PgpLiteralDataGenerator lit = new PgpLiteralDataGenerator();
                    using (Stream litOut = lit.Open(compOut, PgpLiteralData.Binary, "data", Data.Length, DateTime.UtcNow))
                    {
                        litOut.Write(Data, 0, Data.Length);
                    }
                    // The signature covers exactly the bytes written into the literal packet.
                    sig.Update(Data);
                    sig.Generate().Encode(compOut);
                }
            }
            return output.ToArray();
        }

        private static byte[] Public(PgpSecretKeyRing ring)
        {
            MemoryStream ms = new MemoryStream();
            // Re-reading the encoded primary public key gives a ring holding just that key and its
            // certification, the form UnpackData receives for the signer.
            new PgpPublicKeyRing(ring.GetPublicKey().GetEncoded()).Encode(ms);
            return ms.ToArray();
        }

        [Fact]
        public void DecryptsAndChecksSignature()
        {
            PgpSecretKeyRing signer = KeyRing("signer", DateTime.UtcNow, 0);
            PgpSecretKeyRing recipient = KeyRing("recipient", DateTime.UtcNow, 0);
            byte[] packed = Pack(signer, recipient);

            Assert.Equal(Data, PGPHelper.UnpackData(packed, Public(signer), recipient.GetEncoded(), "heslo"));

            PgpSecretKeyRing other = KeyRing("other", DateTime.UtcNow, 0);
            Assert.Throws<ArgumentException>(() => PGPHelper.UnpackData(packed, Public(other), recipient.GetEncoded(), "heslo"));
            Assert.Throws<ArgumentException>(() => PGPHelper.UnpackData(packed, Public(signer), other.GetEncoded(), "heslo"));
            Assert.Throws<ArgumentNullException>(() => PGPHelper.UnpackData(packed, null, null, null));
        }

        [Fact]
        public void ExpiredSigningKeyIsRefused()
        {
            // Created ten days ago with a one-day lifetime, so the key expired nine days ago.
            PgpSecretKeyRing signer = KeyRing("expired", DateTime.UtcNow.AddDays(-10), 24 * 3600);
            PgpSecretKeyRing recipient = KeyRing("recipient", DateTime.UtcNow, 0);
            byte[] packed = Pack(signer, recipient);

            Assert.Throws<PGPHelper.PgpKeyExpiredException>(() => PGPHelper.UnpackData(packed, Public(signer), recipient.GetEncoded(), "heslo"));
            Assert.Throws<PGPHelper.PgpKeyExpiredException>(() => PGPHelper.UnpackData(Pack(signer, recipient, false), Public(signer), recipient.GetEncoded(), "heslo"));
            // AllowExpiredPublicKey is static and shared with every other test, so finally resets
            // it even when the assertion fails.
            PGPHelper.AllowExpiredPublicKey = true;
            try
            {
                Assert.Equal(Data, PGPHelper.UnpackData(packed, Public(signer), recipient.GetEncoded(), "heslo"));
            }
            finally
            {
                PGPHelper.AllowExpiredPublicKey = false;
            }
        }
    }
}
