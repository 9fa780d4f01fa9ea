/*
 * Applies WS-Security to a SOAP 1.2 envelope. It puts a wsu:Id on the Body, builds the security
 * header and signature through _CreateSoapHeader and _CreateSignature, and encrypts the first
 * element inside the Body. That element is encrypted with a fresh Triple DES key, which is in turn
 * RSA-encrypted for the recipient's certificate. PerformSoapSecurity runs _PerformEncryption after
 * creating the signature and before appending it. DecryptSoapData reverses the encryption for
 * every EncryptedKey found in a received document, and From and ReplyTo expose the base endpoint
 * references as plain address strings.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using Norvatec.Crypto;

namespace Norvatec.Crypto.SoapSec
{
    public class EncryptedSoapSec : TelretiaSoapSec
    {
        public EncryptedSoapSec()
        {
            // Marks the Action and To addressing headers as mustUnderstand and selects the
            // WSAddressing200408 version.
            MustUnderstand = IncludeOptions.Action | IncludeOptions.To;
            WSAddressingVersion = WSAddressingVersion.WSAddressing200408;
        }

        protected override bool _SignSecurityToken { get => false; }

        /// <summary>
        /// The getter returns null when no endpoint is set and otherwise only its Address. The
        /// setter wraps whatever string it is given in a new EndpointReferenceType.
        /// </summary>
        public string From
        {
            get
            {
                if (base.From == null)
                    return null;
                return base.From.Address;
            }
            set => base.From = new WSSecurityWithAddressingBase.EndpointReferenceType(value);
        }

        public string ReplyTo
        {
            get
            {
                if (base.ReplyTo == null)
                    return null;
                return base.ReplyTo.Address;
            }
            set => base.ReplyTo = new WSSecurityWithAddressingBase.EndpointReferenceType(value);
        }

        [Obsolete("Nahrazeno SignatureIncludeOptions")]
        public IncludeOptions IncludeOptions { get => SignatureIncludeOptions; set => SignatureIncludeOptions = value; }

        
        /// <summary>
        /// All three arguments are required, and the document is changed in place with nothing
        /// returned.
        /// </summary>
        public void PerformSoapSecurity (XmlDocument soapDom, X509Certificate2 signingCert, X509Certificate2 encryptionCert) {
            if (soapDom == null)
                throw new ArgumentNullException("soapDom");
            if (signingCert == null)
                throw new ArgumentNullException("signingCert");
            if (encryptionCert == null)
                throw new ArgumentNullException("encryptionCert");

            // WCF soap message namespace prefixed
            XmlNamespaceManager ns = _GetSoapNamespaces (soapDom.NameTable);

            // The root must be an Envelope in the namespace that _GetSoapNamespaces maps to the
            // soap12 prefix; otherwise an ArgumentException is thrown.
            if (soapDom.DocumentElement.LocalName != "Envelope" || soapDom.DocumentElement.NamespaceURI != ns.LookupNamespace ("soap12"))
                throw new ArgumentException("soapDom is not soap:Envelope");

            // Declaring the wsse, wsu and xenc prefixes on the Envelope makes them available to
            // the header, Id attribute and encryption elements added beneath it.
            soapDom.DocumentElement.SetAttribute("xmlns:wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            soapDom.DocumentElement.SetAttribute("xmlns:wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
            soapDom.DocumentElement.SetAttribute("xmlns:xenc", "http://www.w3.org/2001/04/xmlenc#");

            // Collects the wsu:Id values passed to _CreateSignature. _CreateSoapHeader gets the
            // list first, and the Body ID is added after it returns.
            System.Collections.Generic.List<string> referencedNodes = new System.Collections.Generic.List<string>();
            // add wsa headers
            XmlElement securityHeader = _CreateSoapHeader(soapDom, signingCert, referencedNodes);

            XmlNode body = null;
            foreach (XmlNode node in soapDom.DocumentElement.ChildNodes)
            {
                // Only a direct child of the Envelope in the Envelope's own namespace counts as
                // the Body, and the first match wins.
                if (node.LocalName == "Body" && node.NamespaceURI == soapDom.DocumentElement.NamespaceURI)
                {
                    body = node;
                    break;
                }
            }
            if (body == null)
                throw new ArgumentException("soapDom doesn't contain soap:Body");

            // A new GUID on each call keeps the Body ID distinct from IDs generated for other
            // elements and other messages.
            string bodyID = PREFIX_ELEMENT_ID + Guid.NewGuid().ToString();
            referencedNodes.Add(bodyID);
            XmlAttribute bIdAttrib = soapDom.CreateAttribute("wsu", "Id", ns.LookupNamespace("wsu"));
            bIdAttrib.InnerText = bodyID;
            body.Attributes.Append(bIdAttrib);

            // The signature is created before encryption but appended after it, so the
            // EncryptedKey that _PerformEncryption adds comes before the signature in the security
            // header.
            XmlElement signature = _CreateSignature(securityHeader, signingCert, referencedNodes);
            // Perform encryption
            if (encryptionCert != null)
            {
                _PerformEncryption(soapDom, securityHeader, encryptionCert);
            }

            securityHeader.AppendChild(signature);
        }

        private void _PerformEncryption(XmlDocument soapDom, XmlElement securityElement, X509Certificate2 encryptionCert)
        {
            XmlNamespaceManager ns = _GetSoapNamespaces(soapDom.NameTable);
            // Finds the Body by the SOAP 1.2 namespace and takes its first child node. If that
            // node is not an element, such as whitespace text, the cast gives null and an
            // XmlException is thrown.
            XmlElement bodyElement = soapDom.GetElementsByTagName("Body", "http://www.w3.org/2003/05/soap-envelope")[0].FirstChild as XmlElement;
            if (bodyElement == null)
                throw new XmlException("The specified element was not found");

            // The new provider holds a randomly generated key, which serves once as the session
            // key and is wiped in finally.
            TripleDESCryptoServiceProvider sessionKey = new TripleDESCryptoServiceProvider();
            sessionKey.Mode = CipherMode.ECB;
            sessionKey.Padding = PaddingMode.PKCS7;
            try
            {
                // Encrypt the body data
                EncryptedXml encryptedXML = new EncryptedXml();
                // With content set to false, the whole element, tags included, is encrypted.
                // ReplaceElement with false later swaps that whole element for the EncryptedData.
                byte[] encryptedElement = encryptedXML.EncryptData(bodyElement, sessionKey, false);

                // create EncryptedData element
                EncryptedData encryptedData = new EncryptedData();
                encryptedData.Type = EncryptedXml.XmlEncElementContentUrl;

                // add id to encrypted data
                string encryptedDataID = PREFIX_ELEMENT_ID + Guid.NewGuid().ToString();
                encryptedData.Id = encryptedDataID;
                encryptedData.EncryptionMethod = new EncryptionMethod("http://www.w3.org/2001/04/xmlenc#tripledes-cbc");

                // encrypt the session key and add it to an EncryptedKey element.
                EncryptedKey encryptedKey = new EncryptedKey();
                // The session key is wrapped with the certificate's RSA public key using PKCS#1
                // v1.5 padding (useOAEP false), which matches the RSA15 method URI set next.
                byte[] encryptedSessionKey = EncryptedXml.EncryptKey(sessionKey.Key, encryptionCert.PublicKey.Key as RSACryptoServiceProvider, false);

                encryptedKey.CipherData = new CipherData(encryptedSessionKey);
                encryptedKey.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSA15Url);

                // Create a new DataReference element for the KeyInfo element.  This optional
                // element specifies which EncryptedData uses this key.
                DataReference dataRef = new DataReference();

                // Specify the EncryptedData URI.
                dataRef.Uri = "#" + encryptedDataID;

                // Add the DataReference to the EncryptedKey.
                encryptedKey.AddReference(dataRef);

                // Embedding the encryption certificate in the KeyInfo lets the receiver find which
                // private key unwraps the session key.
                KeyInfoX509Data kiXmldSig = new KeyInfoX509Data(encryptionCert);
                encryptedKey.KeyInfo.AddClause(kiXmldSig);

                // The EncryptedKey is wrapped in a KeyInfo clause, and its XML is imported into
                // soapDom before being appended to the security header.
                XmlNode key = soapDom.ImportNode(new KeyInfoEncryptedKey(encryptedKey).GetXml(), true);                                      
                securityElement.AppendChild(key);

                encryptedData.CipherData.CipherValue = encryptedElement;

                // Replace the body element with the encrypted element. Set the second param to true to replace the content of the element only.
                EncryptedXml.ReplaceElement(bodyElement, encryptedData, false);
            }
            catch (Exception exc) { throw exc; }
            finally
            {
                if (sessionKey != null)
                    sessionKey.Clear();
            }
        }

        /// <summary>
        /// Handles every xenc:EncryptedKey anywhere in the document. Each key is unwrapped through
        /// EncryptedXml, and each EncryptedData listed in its ReferenceList is decrypted and
        /// replaced in place. A document with no EncryptedKey is left unchanged, and so is any data
        /// that no key references.
        /// </summary>
        public void DecryptSoapData(XmlDocument soapDom) {
            EncryptedXml encryptedXml = new EncryptedXml(soapDom);
            XmlNamespaceManager nsMan = new XmlNamespaceManager(soapDom.NameTable);
            nsMan.AddNamespace("enc", "http://www.w3.org/2001/04/xmlenc#");
            try
            {
                // A single EncryptedKey object is reused, and LoadXml refills it for each node.
                EncryptedKey t_EncryptedKey = new EncryptedKey();
                XmlNodeList keyList = soapDom.SelectNodes("//enc:EncryptedKey", nsMan);
                if (keyList != null)
                {
                    foreach (XmlNode t_Node in keyList)
                    {
                        t_EncryptedKey.LoadXml((XmlElement)t_Node);

                        // DecryptEncryptedKey finds the key to unwrap with from the KeyInfo
                        // clauses of the loaded EncryptedKey.
                        byte[] a_DecryptedKey = encryptedXml.DecryptEncryptedKey(t_EncryptedKey);

                        TripleDESCryptoServiceProvider a_Alghoritm = new TripleDESCryptoServiceProvider();

                        a_Alghoritm.Key = a_DecryptedKey;
                        // The mode and padding are set to the same values that _PerformEncryption
                        // uses.
                        a_Alghoritm.Mode = System.Security.Cryptography.CipherMode.ECB;
                        a_Alghoritm.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

                        if (t_EncryptedKey.ReferenceList != null && t_EncryptedKey.ReferenceList.Count > 0)
                        {
                            foreach (EncryptedReference t_Reference in t_EncryptedKey.ReferenceList)
                            {
                                // References have the form #id, so the hash is stripped to let
                                // GetIdElement find the element that carries that Id.
                                String a_ID = t_Reference.Uri.TrimStart(new char[] { '#' });

                                XmlElement t_XMLElement = encryptedXml.GetIdElement(soapDom, a_ID);

                                EncryptedData t_EncryptedData = new EncryptedData();
                                t_EncryptedData.LoadXml(t_XMLElement);

                                if (a_Alghoritm == null)
                                {
                                    throw new System.Security.Cryptography.CryptographicException("Error");
                                }
                                
                                byte[] t_DecryptedData = encryptedXml.DecryptData(t_EncryptedData, a_Alghoritm);

                                // ReplaceData parses the decrypted bytes and puts the result in
                                // place of the EncryptedData element.
                                encryptedXml.ReplaceData(t_XMLElement, t_DecryptedData);
                            }
                        }
                        if (a_Alghoritm != null)
                        {
                            a_Alghoritm.Clear();
                        }                        
                    }
                }
            }
            catch(Exception ex) { throw ex; }                       
        }
    }
}
