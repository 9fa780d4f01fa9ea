/*
 * xUnit tests of the certificate helpers. They cover finding a certificate in the current user's
 * My store by serial number, and reading alternative names, OCSP addresses and qualified policies
 * from extensions. They also check that non-sequence ASN.1 input is rejected. Certificates come
 * from TestCerts.Create, whose callback adds extensions to the BouncyCastle generator.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Norvatec.Crypto;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Xunit;

namespace Security.Tests
{
    public class CertStoreAndExtensionsTests
    {
        [Fact]
        public void FindsUserCertificateBySerial()
        {
            // A GUID in the subject makes each run's certificate distinct.
            X509Certificate2 cert = TestCerts.Create("CN=Store Test " + Guid.NewGuid(), null);
            TestCerts.AddToStore(StoreName.My, cert);
            try
            {
                // SerialNumber is uppercase hex, so passing it lowercased checks that the lookup
                // ignores case.
                Assert.Equal(cert.Thumbprint, CertStoreHelper.GetCertFromUserStore(cert.SerialNumber.ToLowerInvariant()).Thumbprint);
                // A serial with no match is expected to give null rather than throw.
                Assert.Null(CertStoreHelper.GetCertFromUserStore("0102030405"));
                Assert.Throws<ArgumentNullException>(() => CertStoreHelper.GetCertFromUserStore(null));
                // The plain test certificate must not be listed as fully qualified.
                Assert.DoesNotContain(CertStoreHelper.GetFullyQualifiedCertsFromUserStore(false).Cast<X509Certificate2>(), c => c.Thumbprint == cert.Thumbprint);
            }
            finally
            {
                // Removal runs even when an assertion fails, so the certificate does not stay in
                // the user store for later runs.
                TestCerts.RemoveFromStore(StoreName.My, cert);
            }
        }

        [Fact]
        public void ReadsNamesOcspAndQualifiedPolicies()
        {
            X509Certificate2 cert = TestCerts.Create("CN=Extensions", gen =>
            {
                // One DNS name and one e-mail name check that each getter returns only names of
                // its own type.
                gen.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new[] {
                    new GeneralName(GeneralName.DnsName, "www.example.cz"),
                    new GeneralName(GeneralName.Rfc822Name, "jan@example.cz") }));
                // The caIssuers address must be skipped, so only the OCSP address is expected
                // back.
                gen.AddExtension(X509Extensions.AuthorityInfoAccess, false, new AuthorityInformationAccess(new[] {
                    new AccessDescription(AccessDescription.IdADOcsp, new GeneralName(GeneralName.UniformResourceIdentifier, "http://ocsp.example.cz")),
                    new AccessDescription(AccessDescription.IdADCAIssuers, new GeneralName(GeneralName.UniformResourceIdentifier, "http://ca.example.cz")) }));
                gen.AddExtension(X509Extensions.CertificatePolicies, false, new DerSequence(
                    new PolicyInformation(new DerObjectIdentifier("0.4.0.194112.1.2")),
                    new PolicyInformation(new DerObjectIdentifier("2.23.134.1.4.1.1.5")),
                    new PolicyInformation(new DerObjectIdentifier("2.23.134.1.4.1.18.1")),
                    new PolicyInformation(new DerObjectIdentifier("2.23.134.1.4.1.17")),
                    new PolicyInformation(new DerObjectIdentifier("1.2.3.4"))));
            });

            Assert.Equal(new[] { "www.example.cz" }, cert.GetAlternativeDnsNames());
            Assert.Equal(new[] { "jan@example.cz" }, cert.GetAlternativeRfc822Names());
            Assert.Equal(new[] { "http://ocsp.example.cz" }, cert.GetOcspUris());
            // Qualified policies are read from a BouncyCastle certificate parsed from the same DER
            // bytes.
            Org.BouncyCastle.X509.X509Certificate bc = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.RawData);
            // the arc itself (…1.17) is no prefix match, an unknown policy yields nothing
            Assert.Equal(new[] { QualifiedCertificatePolicy.ETSI_Natural_QSCD, QualifiedCertificatePolicy.Czech_FO, QualifiedCertificatePolicy.Czech_PO },
                         bc.GetQualifiedCertificatePolicies().ToArray());
        }

        [Fact]
        public void ReadAsn1SequenceRejectsOtherData()
        {
            // A DER INTEGER is well-formed but not a SEQUENCE.
            Assert.Throws<ArgumentException>(() => CertificateExtensions.ReadAsn1Sequence(new DerInteger(5).GetEncoded()));
            // 0x30 is the DER SEQUENCE tag and 0x05 its length, but only one content byte follows,
            // so the data is truncated.
            Assert.Throws<ArgumentException>(() => CertificateExtensions.ReadAsn1Sequence(new byte[] { 0x30, 0x05, 0x01 }));
        }
    }
}
