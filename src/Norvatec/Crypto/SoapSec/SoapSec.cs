/*
 * Signs and checks WS-Security messages, naming the signer's certificate by its Subject Key
 * Identifier. Signing writes a wsse:KeyIdentifier carrying the Base64 key identifier. Verification
 * reads that text back and looks in the current user's personal store for a certificate with the
 * same identifier. Both sides compute the identifier through SubjectKeyIdentifier in its default
 * mode, so the strings match only when both use that mode.
 */
using System;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;

namespace Norvatec.Crypto.SoapSec
{
    public class SoapSec : WSSecurityWithAddressingBase
    {
        public SoapSec()
            : base()
        {
        }

        [ObsoleteAttribute("Use SignDocument()")]
        public void PerformSoapSecurity(XmlDocument soapDom, X509Certificate2 cert)
        {
            SignMessage(soapDom, cert);
        }

        /// <summary>
        /// Looks up the signing certificate by subject name in the current user's personal store;
        /// when nothing matches, null is passed on to SignMessage.
        /// </summary>
        public void PerformSoapSecurity(XmlDocument soapDom, string certSubjName)
        {
            X509Certificate2 cert = _GetCertificate(certSubjName);

            SignMessage(soapDom, cert);
        }

        /// <summary>
        /// Reduces the three-way state to a bool: only Valid gives true, so None and Invalid both
        /// give false.
        /// </summary>
        public bool VerifySignature(XmlDocument soapDom, bool verifySignatureOnly)
        {
            X509Certificate2 cert;
            return VerifySignature(soapDom, out cert) == SignatureState.Valid;
        }

        protected override X509Certificate2 _GetCertificateByKeyInfo(XmlDocument soapDom, SignedXml signed, XmlElement keyInfo)
        {
            // The whole text of the KeyInfo element is taken as the key identifier, matching what
            // _CreateSecurityTokenReference writes.
            string keyId = keyInfo.InnerText;
            return _GetCertificateByKeyIdentifier(keyId);
        }

        protected override XmlElement _CreateSecurityTokenReference(XmlDocument soapDom, X509Certificate2 cert)
        {
            XmlNamespaceManager namespaceManager = _GetSoapNamespaces(soapDom.NameTable);

            string keyIdentifier = new SubjectKeyIdentifier(cert).GetKeyIdentifier();

            XmlElement keyIdentifierXml = soapDom.CreateElement("wsse:KeyIdentifier", namespaceManager.LookupNamespace("wsse"));
            keyIdentifierXml.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509SubjectKeyIdentifier");
            keyIdentifierXml.SetAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
            keyIdentifierXml.InnerText = keyIdentifier;

            return keyIdentifierXml;
        }

        protected X509Certificate2 _GetCertificate(string name)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            try
            {
                // validOnly is false, so expired or untrusted certificates also match; with
                // several matches, the first one in the collection is used.
                X509Certificate2Collection foundCerts = store.Certificates.Find(X509FindType.FindBySubjectName, name, false);
                if (foundCerts.Count >= 1)
                {
                    return foundCerts[0];
                }
                return null;
            }
            finally
            {
                store.Close();
            }
        }

        protected X509Certificate2 _GetCertificateByKeyIdentifier(string keyIdentifier)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            try
            {
                // Computes the key identifier of each certificate in the store and returns the
                // first whose Base64 form equals keyIdentifier, or null; the cost grows with the
                // size of the store.
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    SubjectKeyIdentifier subjectKeyIdentifier = new SubjectKeyIdentifier(cert);
                    if (subjectKeyIdentifier.GetKeyIdentifier() == keyIdentifier)
                    {
                        return cert;
                    }
                }
                return null;
            }
            finally
            {
                store.Close();
            }
        }

        public void DecryptSoapData(XmlDocument soapDom)
        {
            throw new NotImplementedException("Funkce není podporovaná");
        }
    }
}
