/*
 * Writes the header of an outgoing SOAP message in a fixed order. First comes each WS-Addressing
 * header whose property is set, then a wsse:Security element holding a wsu:Timestamp and any
 * elements a subclass adds. Every written element gets a fresh wsu:Id, and the ids to be signed
 * are added to the signedElementIDs list passed in. The timestamp id is always added; an
 * addressing header's id is added only when its flag is in SignatureIncludeOptions. For incoming
 * messages, _FindDigitalSignature looks for ds:Signature directly under a wsse:Security header,
 * and WSAddressingVersion chooses the wsa namespace.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace Norvatec.Crypto.SoapSec
{
    /// <summary>
    /// WS-Addressing headers that WSSecurityWithAddressingBase writes.
    /// </summary>
    [Flags]
    public enum IncludeOptions
    {
        /// <summary>
        /// Values are bits, so they combine: Action | To is 3.
        /// </summary>
        None = 0,
        Action = 1,
        To = 2,
        From = 4,
        ReplyTo = 8
    }

    /// <summary>
    /// WS-Addressing namespace versions (see WSSecurityBase._GetSoapNamespaces).
    /// </summary>
    public enum WSAddressingVersion
    {
        WSAddressing200403,
        WSAddressing200408,
        WSAddressing10
    }

    /// <summary>
    /// WS-Security with WS-Addressing headers: the addressing headers that are set, then the
    /// wsse:Security header with a signed wsu:Timestamp.
    /// </summary>
    public abstract class WSSecurityWithAddressingBase : WSSecurityBase
    {
        /// <summary>
        /// An endpoint holding only an address, written as a wsa element with a single wsa:Address
        /// child.
        /// </summary>
        public class EndpointReferenceType
        {
            public EndpointReferenceType(string address)
            {
                Address = address;
            }

            public string Address { get; set; }
        }

        public string Action { get; set; }
        public string To { get; set; }
        public EndpointReferenceType From { get; set; }
        public EndpointReferenceType ReplyTo { get; set; }

        /// <summary>
        /// Addressing headers marked soap:mustUnderstand.
        /// </summary>
        public IncludeOptions MustUnderstand { get; set; }

        /// <summary>
        /// Addressing headers covered by the signature.
        /// </summary>
        public IncludeOptions SignatureIncludeOptions { get; set; }

        /// <summary>
        /// Defaults to WSAddressing200403, the first member; any value other than 200403 and 200408
        /// uses the wsa10 namespace.
        /// </summary>
        public WSAddressingVersion WSAddressingVersion { get; set; }

        public WSSecurityWithAddressingBase()
            : base()
        {
        }

        /// <summary>
        /// Adds further elements to wsse:Security, before the signature.
        /// </summary>
        protected virtual void _AppendAdditionalElements(XmlDocument soapDom, XmlElement securityElement, X509Certificate2 cert, List<string> signedElementIDs)
        {
        }

        protected override XmlElement _AppendSoapHeaderElements(XmlElement header, X509Certificate2 cert, List<string> signedElementIDs)
        {
            XmlDocument soapDom = header.OwnerDocument;
            XmlNamespaceManager ns = _GetSoapNamespaces(soapDom.NameTable);
            string wsuNs = ns.LookupNamespace("wsu");

            // These calls fix the order of the headers in the message, and a null property writes
            // nothing.
            _AppendAddressingHeader(header, "Action", Action, IncludeOptions.Action, signedElementIDs);
            _AppendAddressingHeader(header, "To", To, IncludeOptions.To, signedElementIDs);
            _AppendAddressingHeader(header, "From", From, IncludeOptions.From, signedElementIDs);
            _AppendAddressingHeader(header, "ReplyTo", ReplyTo, IncludeOptions.ReplyTo, signedElementIDs);

            XmlElement security = soapDom.CreateElement("wsse", "Security", ns.LookupNamespace("wsse"));
            _AppendMustUnderstandAttribute(header, security);
            // Security is appended after the addressing headers, so it follows them in the header.
            header.AppendChild(security);

            XmlElement timestamp = _CreateTimestamp(soapDom);
            // A new GUID per element keeps each wsu:Id unique in the document, so a signature
            // reference can point to exactly one element.
            string timestampId = PREFIX_TIMESTAMP_ID + Guid.NewGuid().ToString();
            _AppendWsuIdAttribute(timestamp, wsuNs, timestampId);
            // The timestamp is signed whatever SignatureIncludeOptions holds.
            signedElementIDs.Add(timestampId);
            security.AppendChild(timestamp);

            // Subclass elements come after the timestamp and can add their own ids to the same
            // list; the Security element is returned to the caller.
            _AppendAdditionalElements(soapDom, security, cert, signedElementIDs);
            return security;
        }

        private void _AppendAddressingHeader(XmlElement header, string name, object value, IncludeOptions option, List<string> signedElementIDs)
        {
            if (value == null)
            {
                return;
            }
            XmlDocument soapDom = header.OwnerDocument;
            XmlNamespaceManager ns = _GetSoapNamespaces(soapDom.NameTable);
            // Only the namespace depends on the version; the element prefix is always "wsa".
            string wsaNs = ns.LookupNamespace(WSAddressingVersion == WSAddressingVersion.WSAddressing200403 ? "wsa200403" :
                                              WSAddressingVersion == WSAddressingVersion.WSAddressing200408 ? "wsa200408" : "wsa10");
            XmlElement element = soapDom.CreateElement("wsa", name, wsaNs);
            EndpointReferenceType endpoint = value as EndpointReferenceType;
            if (endpoint != null)
            {
                XmlElement address = soapDom.CreateElement("wsa", "Address", wsaNs);
                address.InnerText = endpoint.Address;
                element.AppendChild(address);
            }
            else
            {
                // A value that is not an EndpointReferenceType is cast to string, which holds for
                // Action and To.
                element.InnerText = (string)value;
            }
            // Every header gets an id, even one that is not signed.
            string id = PREFIX_ELEMENT_ID + Guid.NewGuid().ToString();
            _AppendWsuIdAttribute(element, ns.LookupNamespace("wsu"), id);
            // Tests for a flag, so with SignatureIncludeOptions = Action | To (3), To (2) gives 3
            // & 2 = 2 and is signed, while From (4) gives 0 and is not.
            if ((SignatureIncludeOptions & option) == option)
            {
                signedElementIDs.Add(id);
            }
            if ((MustUnderstand & option) == option)
            {
                _AppendMustUnderstandAttribute(header, element);
            }
            header.AppendChild(element);
        }

        /// <summary>
        /// Returns the first ds:Signature that is a direct child of any wsse:Security child of the
        /// header, or null. A signature nested deeper, or outside Security, is not found.
        /// </summary>
        protected override XmlElement _FindDigitalSignature(XmlDocument soapDom, XmlElement header)
        {
            XmlNamespaceManager ns = _GetSoapNamespaces(soapDom.NameTable);
            foreach (XmlNode security in header.ChildNodes)
            {
                if (security.LocalName == "Security" && security.NamespaceURI == ns.LookupNamespace("wsse"))
                {
                    foreach (XmlNode n in security.ChildNodes)
                    {
                        if (n.LocalName == "Signature" && n.NamespaceURI == ns.LookupNamespace("ds"))
                        {
                            return n as XmlElement;
                        }
                    }
                }
            }
            return null;
        }
    }
}
