/*
 * Checks CertValidator.Validate against certificates from a new test authority. A leaf whose root
 * sits in the Root store builds a two-element chain and reports Ok. The same setup without the
 * root gives PartialChain, and a check time two days ahead gives NotTimeValid. A Guid in each
 * root's subject keeps repeated runs from meeting an earlier root of the same name.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Norvatec.Crypto;
using Xunit;

namespace Security.Tests
{
    public class CertValidatorTests
    {
        [Fact]
        public void ChainToTrustedRootIsOk()
        {
            TestCA ca = new TestCA("Test Root " + Guid.NewGuid());
            X509Certificate2 leaf = ca.GenCert("Leaf");
            // The root is trusted only for this test. The finally block removes it even when an
            // assertion fails, so other tests still see it as untrusted.
            TestCerts.AddToStore(StoreName.Root, ca.Cert);
            try
            {
                CertValidatorResponse r = CertValidator.Validate(leaf, DateTime.Now, false);
                Assert.Equal(CertValidationState.Ok, r.State);
                Assert.True(r.BuildOk);
                Assert.Equal(2, System.Linq.Enumerable.Count(r.Chain.ChainElements));
                Assert.False(r.IsIssuedByTrustedAuthority);
            }
            finally
            {
                TestCerts.RemoveFromStore(StoreName.Root, ca.Cert);
            }
        }

        [Fact]
        public void UntrustedRootAndExpiredTime()
        {
            TestCA ca = new TestCA("Untrusted Root " + Guid.NewGuid());
            X509Certificate2 leaf = ca.GenCert("Leaf");
            CertValidatorResponse r = CertValidator.Validate(leaf, DateTime.Now, true);
            Assert.Equal(CertValidationState.PartialChain, r.State);
            Assert.False(r.RevocationChecked);
            Assert.True(r.RevocationUnknown);

            Assert.Equal(CertValidationState.NotTimeValid, CertValidator.Validate(leaf, DateTime.Now.AddDays(2), false).State);
            Assert.True(CertValidator.Validate(ca.Cert, DateTime.Now, false).SelfIssued);
        }
    }
}
