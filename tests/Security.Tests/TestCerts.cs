using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;

namespace Security.Tests
{
    /// <summary>
    /// Certificates with private keys for the tests, and the CurrentUser stores they go into.
    /// </summary>
    public static class TestCerts
    {
        public const string Password = "heslo";

        private static readonly Lazy<X509Certificate2> _Signer = new Lazy<X509Certificate2>(() => Create("CN=Jan Tester, O=Firma, E=jan@example.cz", null));

        /// <summary>A self-signed signing certificate with its key.</summary>
        public static X509Certificate2 Signer { get { return _Signer.Value; } }

        /// <summary>
        /// Makes a self-signed certificate with an RSA key. Mono's key store writes a key whose
        /// parameters have leading zero bytes in a form it can't read back, so such keys are skipped.
        /// </summary>
        public static X509Certificate2 Create(string subject, Action<X509V3CertificateGenerator> extensions)
        {
            return new X509Certificate2(CreatePfx(subject, extensions), Password, X509KeyStorageFlags.Exportable);
        }

        /// <summary>A PFX with a new self-signed certificate and its key.</summary>
        public static byte[] CreatePfx(string subject, Action<X509V3CertificateGenerator> extensions)
        {
            RSAParameters p;
            do
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
                {
                    p = rsa.ExportParameters(true);
                }
            }
            while (new[] { p.Modulus, p.D, p.P, p.Q, p.DP, p.DQ, p.InverseQ }.Any(b => b[0] == 0));
            AsymmetricCipherKeyPair kp = DotNetUtilities.GetRsaKeyPair(p);

            X509Name name = new X509Name(subject);
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(BigInteger.ProbablePrime(120, new Random()));
            gen.SetIssuerDN(name);
            gen.SetSubjectDN(name);
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddDays(30));
            gen.SetPublicKey(kp.Public);
            if (extensions != null)
                extensions(gen);
            Org.BouncyCastle.X509.X509Certificate cert = gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", kp.Private));
            return ToPfx(cert, kp.Private);
        }

        /// <summary>
        /// An RFC 3161 token over a SHA-256 digest, as an authority gives it when no certificate is
        /// asked for and it names no TSA.
        /// </summary>
        public static TimeStampToken Timestamp(byte[] digest)
        {
            X509Certificate2 tsa = Create("CN=Test TSA", gen => gen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping)));
            TimeStampTokenGenerator tokenGen = new TimeStampTokenGenerator(DotNetUtilities.GetKeyPair(tsa.PrivateKey).Private,
                DotNetUtilities.FromX509Certificate(tsa), TspAlgorithms.Sha256, "1.2.3.4.1");
            return tokenGen.Generate(new TimeStampRequestGenerator().Generate(TspAlgorithms.Sha256, digest), BigInteger.One, DateTime.UtcNow);
        }

        /// <summary>A PFX that Mono reads (DER, 3DES and a SHA-1 MAC).</summary>
        public static byte[] ToPfx(Org.BouncyCastle.X509.X509Certificate cert, AsymmetricKeyParameter key)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder()
                .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetUseDerEncoding(true)
                .Build();
            store.SetKeyEntry("key", new AsymmetricKeyEntry(key), new[] { new X509CertificateEntry(cert) });
            MemoryStream ms = new MemoryStream();
            store.Save(ms, Password.ToCharArray(), new SecureRandom());
            return ms.ToArray();
        }

        /// <summary>
        /// Puts a certificate with its key into the CurrentUser My store the way README says (Mono's certmgr).
        /// </summary>
        public static void AddToMyStoreWithKey(byte[] pfxData)
        {
            string pfx = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pfx");
            File.WriteAllBytes(pfx, pfxData);
            try
            {
                Certmgr("-add -c -p " + Password + " My " + pfx);
                Certmgr("-importKey -c -p " + Password + " My " + pfx);
            }
            finally
            {
                File.Delete(pfx);
            }
        }

        /// <summary>
        /// Removes the key certmgr stored: Mono names its container by the SHA-256 hash of the
        /// certificate's TBS part (the certificates here are signed with SHA256WithRSA).
        /// </summary>
        public static void RemoveKey(X509Certificate2 cert)
        {
            byte[] tbs = new X509CertificateParser().ReadCertificate(cert.RawData).GetTbsCertificate();
            string name = BitConverter.ToString(SHA256.Create().ComputeHash(tbs)).Replace("-", "");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = name }))
            {
                rsa.PersistKeyInCsp = false;
            }
        }

        private static void Certmgr(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("certmgr", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
        }

        public static void AddToStore(StoreName name, X509Certificate2 cert)
        {
            X509Store store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            store.Close();
        }

        public static void RemoveFromStore(StoreName name, X509Certificate2 cert)
        {
            X509Store store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(cert);
            store.Close();
        }
    }
}
