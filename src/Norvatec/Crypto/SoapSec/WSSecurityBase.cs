/*
 * Signs and verifies SOAP 1.1 or 1.2 envelopes with XML digital signatures laid out as
 * WS-Security. SignMessage replaces the SOAP header, lets the subclass fill it and collect the
 * wsu:Id values to sign, and gives soap:Body a new wsu:Id. It then builds one signature over all
 * those IDs and appends it to the element the subclass returned. VerifySignature finds the header
 * and signature through the subclass, checks that every reference is a local ID with only
 * canonicalization transforms and that soap:Body is signed exactly once, and then checks the
 * signature against a certificate that the subclass resolves from KeyInfo. Subclasses can also
 * change the signature and digest algorithms, the key info and the namespace table.
 */
using System;
using System.Security.Cryptography.X509Certificates;

using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Collections.Generic;
using System.Globalization;

namespace Norvatec.Crypto.SoapSec
{
    /// <summary>
    /// Support for WS-Security.
    /// </summary>
    public abstract class WSSecurityBase
    {
        #region CONSTANTS
        /// <summary>
        /// 'T' and 'Z' are not format specifiers here, so they are copied as literals and the value
        /// has whole seconds only; callers must pass a UTC time for the 'Z' to be true.
        /// </summary>
        private const string TIMESTAMP_DATE_FORMAT = "yyyy-MM-ddTHH:mm:ssZ";
        // uniquely identifies the signed element in 'Id' attribute
        protected const string PREFIX_ELEMENT_ID = "Id-";
        /// <summary>
        /// Not used in this class; it is kept for subclasses that put a wsu:Id on a timestamp.
        /// </summary>
        protected const string PREFIX_TIMESTAMP_ID = "Timestamp-";
        /// <summary>
        /// Default Time-to-Live value for signatures in seconds.
        /// </summary>
        public const int DEFAULT_TTL_IN_SECONDS = 300;
        #endregion
        #region ABSTRACT INTERFACE
        /// <summary>
        /// Finds the digital signature in SOAP.
        /// Must return a XmlElement if found, or return null if cannot find.
        /// Return null if signature not found (or cannot find).
        /// </summary>
        protected abstract XmlElement _FindDigitalSignature( XmlDocument soapDom, XmlElement header );
        /// <summary>
        /// Reads the Key Info element and returns the corresponding certificate.
        /// </summary>
        protected abstract X509Certificate2 _GetCertificateByKeyInfo( XmlDocument soapDom, SignedXml signed, XmlElement keyInfo );

        /// <summary>
        /// Gets the new, empty soap:Header and adds the subclass's elements to it. Each wsu:Id that
        /// must be signed has to be added to signedElementIDs. The element it returns becomes the
        /// parent of the signature.
        /// </summary>
        protected abstract XmlElement _AppendSoapHeaderElements( XmlElement header, X509Certificate2 cert, List<string> signedElementIDs );

        /// <summary>
        /// Returns the single element that _CreateKeyInfo places inside wsse:SecurityTokenReference
        /// to identify the signing certificate.
        /// </summary>
        protected abstract XmlElement _CreateSecurityTokenReference( XmlDocument soapDom, X509Certificate2 cert );
        #endregion
        #region SIGNATURE ALGORITHM OVERRIDES
        /// <summary>
        /// Null lets _CreateSignature pick RSA-SHA256 or RSA-SHA1 from the signing key's type; a
        /// non-null URI is always used as is.
        /// </summary>
        protected virtual string SignatureMethod { get { return null; } }
        /// <summary>
        /// Null keeps the default digest of the library's Reference for every signed element.
        /// </summary>
        protected virtual string DigestMethod { get { return null; } }
        /// <summary>
        /// A negative value, as set by the constructor, makes _CreateTimestamp leave out
        /// wsu:Expires.
        /// </summary>
        public int TtlInSeconds { get; set; }

        #endregion
        #region CONSTRUCTORS
        public WSSecurityBase()
        {
            this.TtlInSeconds = -1;
        }
        #endregion
        #region INTERFACE HIGH-LEVEL
        /// <summary>
        /// Returns None when the envelope has no soap:Header or the subclass finds no signature,
        /// with cert set to null. A bad reference or a missing certificate throws instead.
        /// Otherwise it returns Valid or Invalid depending on whether the signature checks against
        /// the certificate's public key.
        /// </summary>
        public SignatureState VerifySignature( XmlDocument soapDom, out X509Certificate2 cert )
        {
            #region INITIAL CHECK
            if (soapDom == null)
            {
                throw new ArgumentNullException( "soapDom" );
            }
            // The manager is only used here to look up the two SOAP envelope namespaces that are
            // accepted.
            XmlNamespaceManager ns = _GetSoapNamespaces(soapDom.NameTable);
            if (soapDom.DocumentElement.LocalName != "Envelope" || (soapDom.DocumentElement.NamespaceURI != ns.LookupNamespace("soap") && soapDom.DocumentElement.NamespaceURI != ns.LookupNamespace("soap12")))
            {
                throw new ArgumentException("soapDom is not soap:Envelope");
            }
            #endregion
            #region FIND SOAP-HEADER
            XmlElement header = null;
            // Only the first Header child in the envelope's own namespace is searched; any later
            // ones are ignored.
            foreach (XmlNode n in soapDom.DocumentElement.ChildNodes)
            {
                if( n.NamespaceURI == soapDom.DocumentElement.NamespaceURI && n.LocalName == "Header" )
                {
                    header = n as XmlElement;
                    break;
                }
            }
            #endregion
            #region CHECK WS-SECURITY
            if (header == null)
            {
                // no WS-Security headers
                cert = null;
                return SignatureState.None;
            }
            #endregion
            #region FIND DIGITAL SIGNATURE
            XmlElement signature = _FindDigitalSignature( soapDom, header );

            if (signature == null)
            {
                // cannot find signature
                cert = null;
                return SignatureState.None;
            }
            #endregion
            #region READ RAW SIGNATURE
            // read whole signature first, because is contains IDs of other SOAP-header elements
            SignedXmlWsuId signed = new SignedXmlWsuId(signature);
            // LoadXml fills SignedInfo and KeyInfo from the element, so the reference checks and
            // the certificate lookup below can use them before any cryptographic work is done.
            signed.LoadXml(signature);
            // This throws before the signature is checked, so a signature that covers only header
            // elements, or points outside the document, never reaches CheckSignature.
            _TestSignatureReferences( soapDom, header, signature, signed );
            #endregion
            #region GET AND CHECK CERTIFICATE
            // read certificate (used for signature validation)
            XmlElement x_keyInfo = signed.Signature.KeyInfo.GetXml();
            // The subclass gets both the raw KeyInfo XML and the document, because a security
            // token reference may point to a token that is elsewhere in the header.
            cert = _GetCertificateByKeyInfo( soapDom, signed, x_keyInfo );
            if (cert == null)
            {
                throw new Exception( "Cannot find certificate!" );
            }
            #endregion
            // CheckSignature recomputes each reference digest over the element resolved by ID and
            // verifies SignedInfo with the public key; any mismatch yields Invalid rather than an
            // exception.
            if (!signed.CheckSignature(cert.PublicKey.Key) )
            {
                return SignatureState.Invalid;
            }
            return SignatureState.Valid;
        }

        /// <summary>
        /// Each reference must be a same-document "#id" URI that resolves through
        /// signed.GetIdElement. Exactly one of them must resolve to a Body that is a direct child
        /// of the envelope. For example, references "#Id-a" (a timestamp) and "#Id-b" (the body)
        /// pass, while "#Id-a" alone throws "soap:Body is not signed!".
        /// </summary>
        protected virtual void _TestSignatureReferences( XmlDocument soapDom, XmlElement header, XmlElement signature, SignedXml signed )
        {
            // make sure soap:Body is signed
            bool s_Body_found = false;
            foreach (Reference r in signed.SignedInfo.References)
            {
                _TestTransformIsAllowed( r.TransformChain );
                // test reference is within this document:
                string refUri = r.Uri;
                // An empty URI would mean the whole document and an external URI would be fetched
                // elsewhere, so both are rejected here.
                if (refUri.Length < 1 || refUri[0] != '#')
                {
                    throw new ApplicationException( "Only local references allowed!" );
                }
                // find the element by ID
                string refId = refUri.Substring( 1 );
                XmlElement refElement = signed.GetIdElement( soapDom, refId );
                if (refElement == null)
                {
                    throw new ApplicationException( "Element not found: " + refId );
                }
                // check whether soap:Body is referenced
                if( refElement.NamespaceURI == soapDom.DocumentElement.NamespaceURI && refElement.LocalName == "Body" )
                {
                    // A Body element nested somewhere else could carry the signed ID while the
                    // envelope's real body stays unsigned, so the parent must be the envelope
                    // itself.
                    if( refElement.ParentNode != soapDom.DocumentElement )
                    {
                        throw new ApplicationException( "Wrong parent of soap:Body!" );
                    }
                    if( s_Body_found )
                    {
                        throw new ApplicationException( "Duplicate reference to soap:Body!" );
                    }
                    s_Body_found = true;
                }
            }
            if (!s_Body_found)
            {
                throw new ApplicationException( "soap:Body is not signed!" );
            }

        }
        /// <summary>
        /// Adds Wsu-signature into SOAP envelope. Adds SOAP-header into the soap-document.
        /// </summary>
        /// <param name="soapDom"></param>
        /// <param name="cert"></param>
        public void SignMessage(XmlDocument soapDom, X509Certificate2 cert)
        {
            #region INITIALIZATION + CHECK
            // Order matters: the header is built first so the subclass can collect its IDs, then
            // the body ID is added, and the signature is computed last over the complete list.
            if (soapDom == null)
            {
                throw new ArgumentNullException("soapDom");
            }
            if (cert == null)
            {
                throw new ArgumentNullException("cert");
            }
            XmlNamespaceManager ns = _GetSoapNamespaces(soapDom.NameTable);
            if (soapDom.DocumentElement.LocalName != "Envelope" || (soapDom.DocumentElement.NamespaceURI != ns.LookupNamespace("soap") && soapDom.DocumentElement.NamespaceURI != ns.LookupNamespace("soap12")))
            {
                throw new ArgumentException("soapDom is not soap:Envelope");
            }
            #endregion
            // prerequisite
            soapDom.DocumentElement.SetAttribute("xmlns:wsu", ns.LookupNamespace("wsu"));
            #region SIGNED ELEMENT IDs
            List<string> signedElementIDs = new List<string>();
            #endregion
            #region CREATE SOAP HEADERS
            // The returned element is whatever the subclass chose as the signature's parent, not
            // necessarily soap:Header itself.
            XmlElement header = _CreateSoapHeader( soapDom, cert, signedElementIDs );
            #endregion
            #region LOCATE SOAP BODY
            XmlElement body = null;
            foreach (XmlNode n in soapDom.DocumentElement.ChildNodes)
            {
                if( n.LocalName == "Body" && n.NamespaceURI == soapDom.DocumentElement.NamespaceURI )
                {
                    body = n as XmlElement;
                    break;
                }
            }
            if (body == null)
            {
                throw new ArgumentException("soapDom doesn't contain soap:Body");
            }
            #endregion
            #region WSU:ID FOR SOAP ELEMENTS
            // The GUID makes each call's body ID new, e.g. "Id-" followed by 36 GUID characters;
            // _AppendWsuIdAttribute replaces any wsu:Id the body already had.
            string bodyWsuId = PREFIX_ELEMENT_ID + Guid.NewGuid().ToString();
            signedElementIDs.Add(bodyWsuId);
            _AppendWsuIdAttribute(body, ns.LookupNamespace("wsu"), bodyWsuId );
            #endregion
            #region APPEND SIGNATURE TO HEADER
            XmlElement signature = _CreateSignature( header, cert, signedElementIDs );
            // The signature is appended only after ComputeSignature, so it is not inside any
            // element it signs.
            header.AppendChild( signature );
            #endregion
        }
        /// <summary>
        /// Any existing soap:Header is swapped for an empty one with the envelope's prefix and
        /// namespace, so its old children are dropped. When there is none, the new header goes
        /// first in the envelope.
        /// </summary>
        protected virtual XmlElement _CreateSoapHeader(XmlDocument soapDom, X509Certificate2 cert, List<string> signedElementIDs)
        {
            XmlElement envelope = soapDom.DocumentElement;
            XmlElement header = soapDom.CreateElement( envelope.Prefix, "Header", envelope.NamespaceURI );
            // replace header
            XmlElement oldHeader = null;
            foreach (XmlNode n in envelope.ChildNodes)
            {
                if( n.LocalName == "Header" && n.NamespaceURI == envelope.NamespaceURI )
                {
                    oldHeader = n as XmlElement;
                    break;
                }
            }
            if (oldHeader == null)
            {
                envelope.PrependChild( header );
            }
            else
            {
                envelope.ReplaceChild( header, oldHeader );
            }
            return _AppendSoapHeaderElements( header, cert, signedElementIDs );
        }

        #endregion
        #region INTERFACE - XML CONSTRUCTION LOW / MID - LEVEL

        /// <summary>
        /// XmlAttributeCollection.Append removes an attribute with the same qualified name first,
        /// so an element keeps at most one wsu:Id.
        /// </summary>
        protected void _AppendWsuIdAttribute(XmlElement element, string wsuNamespace, string attrValue)
        {
            XmlAttribute idAttr = element.OwnerDocument.CreateAttribute("wsu", "Id", wsuNamespace);
            idAttr.InnerText = attrValue;
            element.Attributes.Append(idAttr);
        }
        protected void _AppendMustUnderstandAttribute(XmlElement soapHeader, XmlElement element)
        {
            // The attribute takes the header's prefix and namespace, so it matches whichever SOAP
            // version the envelope uses; "1" marks the element as mandatory.
            XmlAttribute mustUnderstandAttr = element.OwnerDocument.CreateAttribute(soapHeader.Prefix, "mustUnderstand", soapHeader.NamespaceURI);
            mustUnderstandAttr.InnerText = "1";
            element.Attributes.Append(mustUnderstandAttr);
        }


        /// <summary>
        /// Only the two inclusive and two exclusive canonicalization algorithms, with or without
        /// comments, are accepted. Any other transform, such as XPath, XSLT or enveloped-signature,
        /// throws, because it could change which content the digest actually covers.
        /// </summary>
        protected void _TestTransformIsAllowed(TransformChain chain)
        {
            foreach (object o in chain)
            {
                Transform t = (Transform)o;
                // Transforms that modify the signed XML are by default dissalowed
                // only transforms that do not modify are allowed:
                // http://reference.e-government.gv.at/uploads/tx_elmelectronicsignatures/WS-I-Security-details.pdf
                string s_t = t.Algorithm;
                if (s_t != @"http://www.w3.org/TR/2001/REC-xml-c14n-20010315" &&
                    s_t != @"http://www.w3.org/TR/2001/REC-xml-c14n-20010315#WithComments" &&
                    s_t != @"http://www.w3.org/2001/10/xml-exc-c14n#" &&
                    s_t != @"http://www.w3.org/2001/10/xml-exc-c14n#WithComments"
                    )
                {
                    throw new ApplicationException( "Disallowed transform: " + s_t );
                }
            }
        }
        protected XmlElement _CreateSignature(XmlElement signatureElementParent, X509Certificate2 cert, List<string> signedElementIDs)
        {
            // The object is built on the future parent element, so references are resolved against
            // that element's document when ComputeSignature runs.
            SignedXmlWsuId xmlSignature = new SignedXmlWsuId(signatureElementParent);
            xmlSignature.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            // get private key prepared for signature
            if (cert.PublicKey.Key is System.Security.Cryptography.RSACryptoServiceProvider)
            {
                // For a CSP-backed RSA certificate the key comes from GetRSAPrivateKey; any other
                // key type uses the PrivateKey property as is.
                xmlSignature.SigningKey = cert.GetRSAPrivateKey();
            }
            else
            {
                xmlSignature.SigningKey = cert.PrivateKey;
            }
            // Properly signing SHA256 is needed, but a "sane" library + .NET CLR version needed
            if (SignatureMethod != null)
            {
                xmlSignature.SignedInfo.SignatureMethod = SignatureMethod;
            }
            else
            {
                // With no override, a CSP key from one of the two named enhanced RSA and AES
                // providers, or an RSACng key, gets RSA-SHA256 only when CryptoConfig can create
                // that algorithm, and RSA-SHA1 otherwise. Any other CSP uses RSA-SHA1. Other key
                // types keep the library default.
                if (xmlSignature.SigningKey is System.Security.Cryptography.RSACryptoServiceProvider provider)
                    if (provider.CspKeyContainerInfo.ProviderName == "Microsoft Enhanced RSA and AES Cryptographic Provider" ||
                        provider.CspKeyContainerInfo.ProviderName == "Microsoft Enhanced RSA and AES Cryptographic Provider (Prototype)")
                    {
                        if (CryptoConfig.CreateFromName("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256") != null)
                        {
                            xmlSignature.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                        }
                        else
                        {
                            xmlSignature.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
                        }
                    }
                    else
                    {
                        xmlSignature.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
                    }
                else if (xmlSignature.SigningKey is System.Security.Cryptography.RSACng)
                {
                    if (CryptoConfig.CreateFromName("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256") != null)
                    {
                        xmlSignature.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                    }
                    else
                    {
                        xmlSignature.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
                    }
                }
            }
            Signature sign = xmlSignature.Signature;
            // References must all be added before ComputeSignature, since SignedInfo is what gets
            // signed.
            _AddReferences(sign, signedElementIDs);
            XmlElement keyInfo = _CreateKeyInfo( signatureElementParent.OwnerDocument, cert );
            // An override of _CreateKeyInfo that returns null produces a signature with no KeyInfo
            // element.
            if( keyInfo != null )
            {
                KeyInfo ki = new KeyInfo();
                ki.LoadXml( keyInfo );
                sign.KeyInfo = ki;
            }
            xmlSignature.ComputeSignature();
            return xmlSignature.GetXml();
        }
        /// <summary>
        /// Builds wsu:Timestamp with wsu:Created set to the current UTC time. With TtlInSeconds =
        /// 300, a Created of 10:00:00Z gets an Expires of 10:05:00Z. The caller must append the
        /// element and register its ID if it is to be signed.
        /// </summary>
        protected XmlElement _CreateTimestamp(XmlDocument soapDom)
        {
            XmlNamespaceManager ns = _GetSoapNamespaces(soapDom.NameTable);
            XmlElement timestamp = soapDom.CreateElement("wsu:Timestamp", ns.LookupNamespace("wsu"));
            DateTime createDate = DateTime.UtcNow;
            XmlElement created = soapDom.CreateElement("wsu:Created", ns.LookupNamespace("wsu"));
            created.InnerText = createDate.ToString(TIMESTAMP_DATE_FORMAT, CultureInfo.InvariantCulture);
            timestamp.AppendChild(created);
            if (TtlInSeconds >= 0)
            {
                DateTime expiryDate = createDate.AddSeconds(TtlInSeconds);
                XmlElement expires = soapDom.CreateElement("wsu:Expires", ns.LookupNamespace("wsu"));
                expires.InnerText = expiryDate.ToString(TIMESTAMP_DATE_FORMAT, CultureInfo.InvariantCulture);
                timestamp.AppendChild(expires);
            }
            return timestamp;
        }
        #endregion
        #region Add References to Signature

        // this must be last - everything that is to be signed must be already defined...
        private Signature _AddReferences(Signature xmlSignature, List<String> signedElementIDs)
        {

            //Referencing signed Elements, like Body
            foreach (string str in signedElementIDs)
            {
                // empty URI would reference everything, so we add to location referece ID sign
                Reference reference = new Reference("#" + str);
                reference.AddTransform(new XmlDsigExcC14NTransform());
                if (DigestMethod != null)
                {
                    reference.DigestMethod = DigestMethod;
                }
                xmlSignature.SignedInfo.AddReference(reference);
            }
            return xmlSignature;
        }
        #endregion
        #region Signature Element Creation
        /// <summary>
        /// The KeyInfo element is created in the XML-DSig namespace without a prefix. It wraps
        /// wsse:SecurityTokenReference around the subclass's token reference, and _CreateSignature
        /// reloads it into a KeyInfo object.
        /// </summary>
        protected virtual XmlElement _CreateKeyInfo( XmlDocument soapDom, X509Certificate2 cert )
        {
            XmlNamespaceManager ns = _GetSoapNamespaces(soapDom.NameTable);
            string sDS = ns.LookupNamespace( "ds" );
            XmlElement keyInfo = soapDom.CreateElement( "KeyInfo", sDS );
            // <wsse:SecurityTokenReference>
            XmlElement stref = soapDom.CreateElement("wsse:SecurityTokenReference", ns.LookupNamespace("wsse"));
            stref.AppendChild( _CreateSecurityTokenReference( soapDom, cert ) );
            keyInfo.AppendChild( stref );
            // </wsse:SecurityTokenReference>
            return keyInfo;
        }
        #endregion
        #region Auxilliary functions
        /// <summary>
        /// Returns XmlNamespaceManager with common SOAP namespace bindings.
        /// </summary>
        protected virtual XmlNamespaceManager _GetSoapNamespaces( XmlNameTable nameTable )
        {
            XmlNamespaceManager ret = new XmlNamespaceManager( nameTable );
            ret.AddNamespace( "soap", "http://schemas.xmlsoap.org/soap/envelope/" );
            ret.AddNamespace( "soap12", "http://www.w3.org/2003/05/soap-envelope" );
            ret.AddNamespace( "ds", "http://www.w3.org/2000/09/xmldsig#" );
            ret.AddNamespace( "wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd" );
            ret.AddNamespace( "wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd" );
            ret.AddNamespace( "wsa200403", "http://schemas.xmlsoap.org/ws/2004/03/addressing" );
            ret.AddNamespace( "wsa200408", "http://schemas.xmlsoap.org/ws/2004/08/addressing" );
            ret.AddNamespace("wsa10", "http://www.w3.org/2005/08/addressing");
            return ret;
        }
        #endregion
    }
}
