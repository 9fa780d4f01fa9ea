/*
 * Holds the outcome of validating one certificate: an overall state, flags for chain building,
 * self-issuance, revocation checking and issuer trust, and the built chain. ToString joins most of
 * them into one pipe-separated line.
 */
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using Org.BouncyCastle.X509;

namespace Norvatec.Crypto
{
    public class CertValidatorResponse
    {
        public CertValidationState State;
        public bool BuildOk;
        public bool SelfIssued;
        public bool RevocationChecked;
        public bool RevocationUnknown;
        public bool IsIssuedByTrustedAuthority;
        public bool IsTrustedTimestampAuthority;
        public bool IsAccreditedAuthority;

        public CertValidator.IX509Chain Chain;

        public override string ToString()
        {
            // Reads Chain.ChainElements, so Chain must be assigned before this is called or it
            // throws a NullReferenceException.
            return "State: " + State + " | SelfIssued: " + SelfIssued + " | RevocationChecked: " + RevocationChecked + " | RevocationUnknown: " + RevocationUnknown + " | IsIssuedByTrustedAuthority: " + IsIssuedByTrustedAuthority + " | IsTrustedTimestampAuthority: " + IsTrustedTimestampAuthority + " | IsAccreditedAuthority: " + IsAccreditedAuthority + " | Chain Length: " + Chain.ChainElements.Count();
        }
    }
}
