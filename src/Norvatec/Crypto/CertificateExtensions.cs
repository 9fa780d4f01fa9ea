/*
 * Reads X.509 extensions from certificates by decoding their raw DER bytes with BouncyCastle ASN.1
 * types. ReadAsn1Sequence is the shared decoding step. Each extension reader finds its extension
 * by OID string, parses the bytes as a sequence and walks it for CRL distribution point names,
 * subject alternative names of one tag, or authority-information-access locations. Two checks
 * classify a .NET certificate by its key usage bits as a certificate authority or as a
 * time-stamping authority. Certificate policy OIDs on a BouncyCastle certificate are mapped to
 * QualifiedCertificatePolicy values, either by exact match or by arc prefix.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Nist;
using Asn1X509 = Org.BouncyCastle.Asn1.X509;

namespace Norvatec.Crypto
{
    public static class CertificateExtensions
    {
        /// <summary>
        /// Starts at true and turns false only when a key usage extension lacks KeyCertSign, so a
        /// certificate with no key usage extension at all counts as an authority here.
        /// </summary>
        internal static bool IsCertificateAuthority(this X509Certificate2 cert)
        {
            var isCa = true;
            foreach (var extension in cert.Extensions)
            {
                if (extension is X509KeyUsageExtension keyUsageExtension)
                {
                    // The result is ANDed across extensions, so if several key usage extensions
                    // are present, every one of them must carry KeyCertSign.
                    isCa = isCa && (keyUsageExtension.KeyUsages & X509KeyUsageFlags.KeyCertSign) == X509KeyUsageFlags.KeyCertSign;
                }
            }
            return isCa;
        }

        /// <summary>
        /// Passes only when all three hold: DigitalSignature and NonRepudiation in key usage, and a
        /// critical extended key usage whose sole purpose is time stamping. All three flags start
        /// false, so a certificate missing either extension fails.
        /// </summary>
        internal static bool IsRfc3161TimestampAuthority(this X509Certificate2 cert)
        {
            var hasDigitalSignature = false;
            var hasNonRepudiation = false;
            var criticalTimeStampUsage = false;
            foreach (var extension in cert.Extensions)
            {
                if (extension is X509KeyUsageExtension keyUsageExtension)
                {
                    // ORed across extensions, so the bit may come from any key usage extension
                    // present.
                    hasNonRepudiation = hasNonRepudiation || ((keyUsageExtension.KeyUsages & X509KeyUsageFlags.NonRepudiation) == X509KeyUsageFlags.NonRepudiation);
                    hasDigitalSignature = hasDigitalSignature || (keyUsageExtension.KeyUsages & X509KeyUsageFlags.DigitalSignature) == X509KeyUsageFlags.DigitalSignature;
                }
                else if (extension is X509EnhancedKeyUsageExtension eKeyUsageExtension)
                {
                    foreach (var ekuO in eKeyUsageExtension.EnhancedKeyUsages)
                    {
                        // Compares dotted OID strings, the .NET Oid value against BouncyCastle's
                        // id-kp-timeStamping identifier.
                        if (ekuO.Value == KeyPurposeID.id_kp_timeStamping.Id)
                        {
                            criticalTimeStampUsage = true;
                            break;
                        }
                    }
                    // Narrows the flag after the search: the extension must be critical and list
                    // exactly one purpose. For example, a critical extension listing timeStamping
                    // and serverAuth has Count 2, so the flag ends false.
                    criticalTimeStampUsage = criticalTimeStampUsage && eKeyUsageExtension.Critical && eKeyUsageExtension.EnhancedKeyUsages.Count == 1;
                }
            }

            return hasDigitalSignature && hasNonRepudiation && criticalTimeStampUsage;
        }

        /// <summary>
        /// Returns every general name of every distribution point as text, or an empty list when
        /// the certificate has no CRL distribution points extension.
        /// </summary>
        private static List<string> GetCrlDistributionPoints(this X509Certificate2 cert)
        {
            var cdp = new List<string>();
            foreach (var extension in cert.Extensions)
            {
                if (extension.Oid.Value == X509Extensions.CrlDistributionPoints.Id)
                {
                    // .NET RawData holds the extension value itself, which for this extension is
                    // the CRLDistributionPoints sequence.
                    var sequence = ReadAsn1Sequence(extension.RawData);
                    CrlDistPoint dp = CrlDistPoint.GetInstance(sequence);
                    DistributionPoint[] distPoints = dp.GetDistributionPoints();
                    foreach (var distributionPoint in distPoints)
                    {
                        // Expects each point to carry a full name. A point whose name is given
                        // relative to the CRL issuer holds a different type and makes this cast
                        // throw. A point with no name at all gives a null DistributionPointName.
                        var generalNames = (GeneralNames)distributionPoint.DistributionPointName.Name;
                        var names = generalNames.GetNames();
                        foreach (GeneralName name in names)
                        {
                            // ToString on the inner name yields the URI text for a URI entry and
                            // the distinguished-name string for a directory entry.
                            cdp.Add(name.Name.ToString());
                        }
                    }
                }
            }

            return cdp;
        }

        /// <summary>
        /// Reads alternative DNS names from certificate.
        /// </summary>
        public static List<string> GetAlternativeDnsNames(this X509Certificate2 cert)
        {
            return GetAlternativeNames(cert, GeneralName.DnsName);
        }

        /// <summary>
        /// Reads e-mail address from certificate.
        /// </summary>
        public static List<string> GetAlternativeRfc822Names(this X509Certificate2 cert)
        {
            return GetAlternativeNames(cert, GeneralName.Rfc822Name);
        }

        /// <summary>
        /// nameTag is the GeneralName context tag number, 2 for DNS names and 1 for RFC 822 e-mail
        /// names. Only entries carrying that tag are returned, in certificate order.
        /// </summary>
        private static List<string> GetAlternativeNames(this X509Certificate2 cert, int nameTag)
        {
            var names = new List<string>();
            foreach (var extension in cert.Extensions)
            {
                if (extension.Oid.Value == X509Extensions.SubjectAlternativeName.Id)
                {
                    var sequence = ReadAsn1Sequence(extension.RawData);
                    // Each GeneralName inside the SubjectAltName sequence is context-tagged, so
                    // every element is read as a tagged object and filtered by its tag number.
                    foreach (Asn1TaggedObject tagged in sequence)
                    {
                        if (tagged.TagNo == nameTag)
                        {
                            GeneralName gn = GeneralName.GetInstance(tagged);
                            // DNS and e-mail names are encoded as IA5String, which BouncyCastle
                            // exposes through IAsn1String. That is what lets GetString return the
                            // plain text.
                            names.Add(((IAsn1String)gn.Name).GetString());
                        }
                    }
                }
            }
            return names;
        }

        public static List<string> GetOcspUris(this X509Certificate2 cert)
        {
            // Picks out only the access descriptions whose method is id-ad-ocsp. CA-issuer
            // locations in the same extension are skipped.
            return GetAuthorityInfoAccessLocations(cert, AccessDescription.IdADOcsp);
        }

        /// <summary>
        /// Matches access methods by dotted OID string. The result holds every matching location in
        /// extension order, and is empty when the extension is absent.
        /// </summary>
        private static List<string> GetAuthorityInfoAccessLocations(this X509Certificate2 cert, DerObjectIdentifier objectId)
        {
            var locations = new List<string>();
            string authorityInfoAccess = X509Extensions.AuthorityInfoAccess.Id;
            foreach (var extension in cert.Extensions)
            {
                if (extension.Oid.Value == authorityInfoAccess)
                {
                    var sequence = ReadAsn1Sequence(extension.RawData);
                    AuthorityInformationAccess authorityInformationAccess = AuthorityInformationAccess.GetInstance(sequence);
                    AccessDescription[] accessDescriptions = authorityInformationAccess.GetAccessDescriptions();
                    foreach (var ad in accessDescriptions)
                    {
                        if (ad.AccessMethod.Id == objectId.Id)
                        {
                            // AccessLocation is a GeneralName. For a URI entry, ToString of its
                            // Name gives the URI text.
                            locations.Add(ad.AccessLocation.Name.ToString());
                        }
                    }
                }
            }
            return locations;
        }

        /// <summary>
        /// Callers receive one exception type for both failure modes. Undecodable bytes become an
        /// ArgumentException that wraps the parser's exception. Well-formed ASN.1 that is not a
        /// sequence, such as a bare integer, also raises ArgumentException.
        /// </summary>
        public static Asn1Sequence ReadAsn1Sequence(byte[] asn1Data)
        {
            Asn1Object obj;
            try
            {
                obj = Asn1Object.FromByteArray(asn1Data);
            }
            catch (Exception e)
            {
                throw new ArgumentException("Can't decode Asn1Object", e);
            }

            if (!(obj is Asn1Sequence))
                throw new ArgumentException("Not a valid Asn1 object: not an Asn1Sequence");

            return (Asn1Sequence)obj;
        }

        /// <summary>
        /// OID constants used only by GetQualifiedCertificatePolicies. The first five are matched
        /// exactly. The remaining ones serve as arcs whose sub-identifiers are matched by prefix.
        /// </summary>
        private static class _QualifiedCertificatePolicy
        {
            public readonly static DerObjectIdentifier ETSI_Natural = new DerObjectIdentifier("0.4.0.194112.1.0");
            public readonly static DerObjectIdentifier ETSI_Legal = new DerObjectIdentifier("0.4.0.194112.1.1");
            public readonly static DerObjectIdentifier ETSI_Natural_QSCD = new DerObjectIdentifier("0.4.0.194112.1.2");
            public readonly static DerObjectIdentifier ETSI_Legal_QSCD = new DerObjectIdentifier("0.4.0.194112.1.3");
            public readonly static DerObjectIdentifier ETSI_Website = new DerObjectIdentifier("0.4.0.194112.1.4");
            public readonly static DerObjectIdentifier PostSignum_osobni_eIDAS = new DerObjectIdentifier("2.23.134.1.4.1.17");
            public readonly static DerObjectIdentifier PostSignum_pecet_eIDAS = new DerObjectIdentifier("2.23.134.1.4.1.18");
            public readonly static DerObjectIdentifier PostSignum_osobni = new DerObjectIdentifier("2.23.134.1.4.1.7");
            public readonly static DerObjectIdentifier PostSignum_systemovy = new DerObjectIdentifier("2.23.134.1.4.1.8");
            public readonly static DerObjectIdentifier PostSignum_podpis_zamestnance = new DerObjectIdentifier("2.23.134.1.4.1.1");
            public readonly static DerObjectIdentifier PostSignum_podpis_FO = new DerObjectIdentifier("2.23.134.1.4.1.5");
            public readonly static DerObjectIdentifier PostSignum_znacka_FO = new DerObjectIdentifier("2.23.134.1.4.1.6");
            public readonly static DerObjectIdentifier PostSignum_znacka = new DerObjectIdentifier("2.23.134.1.4.1.3");
            public readonly static DerObjectIdentifier ICA_osobni_eIDAS = new DerObjectIdentifier("1.3.6.1.4.1.23624.10.1.30");
            public readonly static DerObjectIdentifier ICA_pecet_eIDAS = new DerObjectIdentifier("1.3.6.1.4.1.23624.10.1.31");
            public readonly static DerObjectIdentifier ICA_pecet_QSeal_eIDAS = new DerObjectIdentifier("1.3.6.1.4.1.23624.10.1.38");
            public readonly static DerObjectIdentifier ICA_pecet_PSD2 = new DerObjectIdentifier("1.3.6.1.4.1.23624.10.1.34");
            public readonly static DerObjectIdentifier ICA_znacky = new DerObjectIdentifier("1.3.6.1.4.1.23624.10.1.33");
            public readonly static DerObjectIdentifier ICA_systemove_2009 = new DerObjectIdentifier("1.3.6.1.4.1.23624.1.1.40");
            public readonly static DerObjectIdentifier ICA_osobni_2009 = new DerObjectIdentifier("1.3.6.1.4.1.23624.1.1.30");
            public readonly static DerObjectIdentifier ICA_systemove_2008 = new DerObjectIdentifier("1.3.6.1.4.1.23624.1.4.11.3");
            public readonly static DerObjectIdentifier ICA_osobni_2008 = new DerObjectIdentifier("1.3.6.1.4.1.23624.1.4.10.5");
            public readonly static DerObjectIdentifier ACAeID_zaruceny_podpis = new DerObjectIdentifier("1.2.203.27112489.1.10.1");
            public readonly static DerObjectIdentifier ACAeID_kvalifikovany_podpis = new DerObjectIdentifier("1.2.203.27112489.1.10.5");
            public readonly static DerObjectIdentifier ACAeID_znacka = new DerObjectIdentifier("1.2.203.27112489.1.10.2");
            public readonly static DerObjectIdentifier ACAeID_kvalifikovana_pecet = new DerObjectIdentifier("1.2.203.27112489.1.10.6");
        }
        
        /// <summary>
        /// Get the qualified certificate policies from the certificate. There can be multiple.
        /// </summary>
        public static IEnumerable<QualifiedCertificatePolicy> GetQualifiedCertificatePolicies(this Org.BouncyCastle.X509.X509Certificate cert)
        {
            // Being an iterator, nothing here runs until enumeration starts, so decoding errors
            // from ReadAsn1Sequence surface while iterating, not at the call. A missing extension
            // comes back as null and yields an empty sequence.
            var certificatePoliciesBytes = cert.GetExtensionValue(Asn1X509.X509Extensions.CertificatePolicies);
            if (certificatePoliciesBytes != null)
            {
                // GetExtensionValue returns the extnValue octet string. GetOctets unwraps it to
                // the DER certificatePolicies sequence inside.
                var policies = ReadAsn1Sequence(certificatePoliciesBytes.GetOctets());
                // Each PolicyInformation is itself a sequence, so a non-sequence element would
                // fail this cast.
                foreach (Asn1Sequence o in policies)
                {
                    // Only the policy identifier is used; any policy qualifiers are ignored.
                    var policy = Asn1X509.PolicyInformation.GetInstance(o);
                    // Exact matches are tried first. Each branch ends with continue, so one policy
                    // yields at most one value, and several policies can yield duplicates.
                    if (policy.PolicyIdentifier.Id == _QualifiedCertificatePolicy.ETSI_Natural.Id)
                    {
                        yield return QualifiedCertificatePolicy.ETSI_Natural;
                        continue;
                    }

                    if (policy.PolicyIdentifier.Id == _QualifiedCertificatePolicy.ETSI_Legal.Id)
                    {
                        yield return QualifiedCertificatePolicy.ETSI_Legal;
                        continue;
                    }

                    if (policy.PolicyIdentifier.Id == _QualifiedCertificatePolicy.ETSI_Natural_QSCD.Id)
                    {
                        yield return QualifiedCertificatePolicy.ETSI_Natural_QSCD;
                        continue;
                    }

                    if (policy.PolicyIdentifier.Id == _QualifiedCertificatePolicy.ETSI_Legal_QSCD.Id)
                    {
                        yield return QualifiedCertificatePolicy.ETSI_Legal_QSCD;
                        continue;
                    }

                    if (policy.PolicyIdentifier.Id == _QualifiedCertificatePolicy.ETSI_Website.Id)
                    {
                        yield return QualifiedCertificatePolicy.ETSI_Website;
                        continue;
                    }

                    // The trailing dot restricts the match to OIDs strictly below an arc. For
                    // example, "2.23.134.1.4.1.17.2" starts with "2.23.134.1.4.1.17." and yields
                    // Czech_FO. Neither the bare arc "2.23.134.1.4.1.17" nor a sibling such as
                    // "2.23.134.1.4.1.170" matches.
                    if (policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.PostSignum_osobni_eIDAS.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.PostSignum_osobni.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.PostSignum_podpis_zamestnance.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.PostSignum_podpis_FO.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.ICA_osobni_eIDAS.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.ICA_osobni_2009.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.ICA_osobni_2008.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.ACAeID_zaruceny_podpis.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.ACAeID_kvalifikovany_podpis.Id + ".")
                    )
                    {
                        yield return QualifiedCertificatePolicy.Czech_FO;
                        continue;
                    }
                    
                    // Same trailing-dot prefix test over a second set of arcs, yielding Czech_PO.
                    // A policy matching no exact OID and no arc is skipped without yielding
                    // anything.
                    if (policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.PostSignum_pecet_eIDAS.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.PostSignum_systemovy.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.PostSignum_znacka_FO.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.PostSignum_znacka.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.ICA_pecet_eIDAS.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.ICA_pecet_QSeal_eIDAS.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.ICA_pecet_PSD2.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.ICA_znacky.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.ICA_systemove_2009.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.ICA_systemove_2008.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.ACAeID_znacka.Id + ".") ||
                        policy.PolicyIdentifier.Id.StartsWith(_QualifiedCertificatePolicy.ACAeID_kvalifikovana_pecet.Id + ".")
                    )
                    {
                        yield return QualifiedCertificatePolicy.Czech_PO;
                        continue;
                    }
                }
            }
        }
    }
}
