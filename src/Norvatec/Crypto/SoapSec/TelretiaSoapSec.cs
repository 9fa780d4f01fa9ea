/*
 * Variant of SoapSec that ships the signer's certificate inside the message instead of a key
 * identifier. While signing, _AppendAdditionalElements adds a wsse:BinarySecurityToken holding the
 * Base64 certificate and a fresh wsu:Id, stores that ID in _BinarySecurityTokenId and, by default,
 * adds it to the signed IDs. _CreateSecurityTokenReference then points at the token with a
 * "#"-prefixed URI, so it depends on that call having run first on the same instance. On
 * verification the referenced token is resolved by ID and decoded back into a certificate, so no
 * local certificate store is needed.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace Norvatec.Crypto.SoapSec
{
    public class TelretiaSoapSec : SoapSec
    {
        private const string PREFIX_SEC_TOKEN = "SecurityToken-";
        /// <summary>
        /// Per-instance ID of the last token added, linking the token to the reference built after
        /// it; before any token is added, the URI becomes just "#".
        /// </summary>
        private string _BinarySecurityTokenId;

        public TelretiaSoapSec()
            : base()
        {
        }

        /// <summary>
        /// Subclasses can return false to keep the certificate token out of the signed elements.
        /// </summary>
        protected virtual bool _SignSecurityToken
        {
            get { return true; }
        }

        protected override X509Certificate2 _GetCertificateByKeyInfo(XmlDocument soapDom, SignedXml signed, XmlElement keyInfo)
        {
            XmlNamespaceManager namespaceManager = _GetSoapNamespaces(soapDom.NameTable);
            XmlNode certRef = keyInfo.SelectSingleNode("./wsse:SecurityTokenReference/wsse:Reference/@URI", namespaceManager);
            if (certRef == null)
            {
                return null;
            }
            // Strips the leading "#" of the fragment URI; an empty URI makes Substring throw.
            string tokenId = certRef.InnerText.Substring(1);
            // Resolution goes through the SignedXml instance passed in, so with SignedXmlWsuId the
            // token is found by its wsu:Id.
            XmlNode certNode = signed.GetIdElement(soapDom, tokenId);
            if (certNode == null)
            {
                return null;
            }
            return new X509Certificate2(Convert.FromBase64String(certNode.InnerText));
        }

        protected override void _AppendAdditionalElements(XmlDocument soapDom, XmlElement securityElement, X509Certificate2 cert, List<string> signedElementIDs)
        {
            XmlNamespaceManager namespaceManager = _GetSoapNamespaces(soapDom.NameTable);

            string certStr = Convert.ToBase64String(cert.GetRawCertData());

            XmlElement certNode = soapDom.CreateElement("wsse:BinarySecurityToken", namespaceManager.LookupNamespace("wsse"));
            certNode.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
            certNode.SetAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
            // A new GUID on each call keeps the ID unique within the message, for example
            // SecurityToken- followed by the GUID text.
            _BinarySecurityTokenId = PREFIX_SEC_TOKEN + Guid.NewGuid().ToString();
            if (_SignSecurityToken)
            {
                signedElementIDs.Add(_BinarySecurityTokenId);
            }
            _AppendWsuIdAttribute(certNode, namespaceManager.LookupNamespace("wsu"), _BinarySecurityTokenId);
            certNode.InnerText = certStr;
            securityElement.AppendChild(certNode);
        }

        protected override XmlElement _CreateSecurityTokenReference(XmlDocument soapDom, X509Certificate2 cert)
        {
            XmlNamespaceManager namespaceManager = _GetSoapNamespaces(soapDom.NameTable);
            XmlElement certRef = soapDom.CreateElement("wsse:Reference", namespaceManager.LookupNamespace("wsse"));

            certRef.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
            certRef.SetAttribute("URI", "#" + _BinarySecurityTokenId);

            return certRef;
        }
    }
}
