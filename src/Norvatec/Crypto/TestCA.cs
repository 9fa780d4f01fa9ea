/*
 * Creates a throwaway RSA certificate authority for tests and issues leaf certificates signed by
 * it. The constructor generates a 1024-bit key pair and a self-signed X.509 v1 certificate whose
 * subject and issuer are both CN= followed by the given name. GenCert issues v3 certificates with
 * that subject as issuer, signed with the CA private key kept in _kp. Every certificate is valid
 * from one hour before to one hour after the moment it is created.
 */
using System;
using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.X509;

namespace Norvatec.Crypto
{
    public class TestCA
    {
        protected Org.BouncyCastle.X509.X509Certificate _BcCert;
        protected Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair _kp;
        protected string _Cn;
        protected Org.BouncyCastle.Asn1.X509.X509Name _DnX509;
        
        public TestCA (string Cn) {
            _Cn = Cn;
            _DnX509 = new X509Name("CN=" + Cn);
            DateTime validFrom = DateTime.Now - new TimeSpan(1, 0, 0);
            DateTime validTo = DateTime.Now + new TimeSpan(1, 0, 0);
            // The serial is a 120-bit probable prime drawn with System.Random, so it is positive
            // and random rather than sequential.
            BigInteger serialNo = BigInteger.ProbablePrime(120, new Random());
            RsaKeyPairGenerator keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(new SecureRandom(new CryptoApiRandomGenerator()), 1024));
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair kp = keyGen.GenerateKeyPair();
            _kp = kp;
            X509V1CertificateGenerator certGen = new X509V1CertificateGenerator();
            certGen.SetSerialNumber(serialNo);
            certGen.SetIssuerDN(_DnX509);
            certGen.SetNotBefore(validFrom);
            certGen.SetNotAfter(validTo);
            certGen.SetSubjectDN(_DnX509);
            certGen.SetPublicKey(kp.Public);
            _BcCert = certGen.Generate (new Asn1SignatureFactory("SHA1WithRSA", kp.Private, new SecureRandom()));
        }
        
        /// <summary>
        /// Each access builds a new X509Certificate2 from the DER encoding, so the result holds
        /// only the public certificate and not the CA key.
        /// </summary>
        public X509Certificate2 Cert { get {
            return new X509Certificate2 (_BcCert.GetEncoded());
        }}

        public X509Certificate2 GenCert (string Cn) {
            DateTime validFrom = DateTime.Now - new TimeSpan(1, 0, 0);
            DateTime validTo = DateTime.Now + new TimeSpan(1, 0, 0);
            BigInteger serialNo = BigInteger.ProbablePrime(120, new Random());
            RsaKeyPairGenerator keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(new SecureRandom(new CryptoApiRandomGenerator()), 1024));
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair kp = keyGen.GenerateKeyPair();
            X509V3CertificateGenerator certGen = new X509V3CertificateGenerator();
            X509Name subjectDN = new X509Name("CN=" + Cn);
            certGen.SetSerialNumber (serialNo);
            // The issuer is copied from the CA subject, and the authority key identifier below is
            // derived from the CA certificate, so the leaf can be linked to this CA.
            certGen.SetIssuerDN (_BcCert.SubjectDN);
            certGen.SetNotBefore (validFrom);
            certGen.SetNotAfter (validTo);
            certGen.SetSubjectDN (subjectDN);
            certGen.SetPublicKey (kp.Public);
            certGen.AddExtension (
                X509Extensions.AuthorityKeyIdentifier,
                false,
                new Org.BouncyCastle.X509.Extension.AuthorityKeyIdentifierStructure(_BcCert));
            certGen.AddExtension (
                X509Extensions.SubjectKeyIdentifier,
                false,
                new Org.BouncyCastle.X509.Extension.SubjectKeyIdentifierStructure(kp.Public));
            // The certificate is signed with the CA key in _kp, not with the new pair. The new
            // private key is not kept, so the returned certificate carries only public data.
            Org.BouncyCastle.X509.X509Certificate cert = certGen.Generate (new Asn1SignatureFactory("SHA1WithRsa", _kp.Private));
            return new X509Certificate2(cert.GetEncoded());
        }
    }
}
