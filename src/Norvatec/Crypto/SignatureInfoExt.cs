/*
 * Adds certificate validation results to signature info; VerifyCertificateState fills them in
 * after the signatures are verified.
 */
namespace Norvatec.Crypto
{
    using System;

    using System.Security.Cryptography.X509Certificates;

    public class SignatureInfoExt : SignatureInfo
    {
        /// <summary>
        /// Stays unset for timestamp-only signatures that have a timestamp state.
        /// </summary>
        public CertValidatorResponse CertState;
        /// <summary>
        /// Set only when the timestamp state is not Unknown.
        /// </summary>
        public CertValidatorResponse TSCertState;
        public override string ToString()
        {
            return String.Format("{0}; CertState: {1}; TSCertState: {2}",base.ToString(), CertState, TSCertState);
        }
    }
}
