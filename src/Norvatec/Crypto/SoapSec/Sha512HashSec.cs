/*
 * Builds and checks a message token for a SOAP envelope: SHA-512 over the canonical form of
 * soap:Body, followed by a password hash. GenHash picks the password hash, either the SHA-1 of the
 * plain password or a decoded Base64 value, and passes it to AppendTelretiaHash.
 * AppendTelretiaHash finds Header and Body, computes the token through GenerateTelretiaToken and
 * writes it into a Token element in the header. VerifyTelretiaHash reads that element back through
 * GetWssTokenElement, recomputes the token over the current Body with the same password hash and
 * compares the Base64 strings. Sender and receiver must therefore use the same password hash
 * bytes, and the header itself never takes part in the hash.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.Security.Cryptography.Xml;

namespace Norvatec.Crypto.SoapSec
{
    public class Sha512HashSec
    {
        /// <summary>
        /// Namespace that identifies the Token element; GetWssTokenElement matches on it together
        /// with the local name, so a Token in any other namespace is ignored.
        /// </summary>
        private const string TELRETIA_WSS_NAMESPACE = "http://www.norvatec.eu/telreTia/v0200/wss";

        /// <summary>
        /// Returns the 20-byte SHA-1 digest of the UTF-8 bytes of the password; this is the value
        /// mixed into the token, and its Base64 form is what GenHash accepts as PwdHash.
        /// </summary>
        public static byte[] CreatePasswordHash(string password)
        {
            if (password == null) throw new ArgumentNullException("password");

            byte[] bytes = Encoding.UTF8.GetBytes(password);
            return SHA1.Create().ComputeHash(bytes);
        }

        /// <summary>
        /// Generování hashe digitálního obalu
        /// </summary>
        /// <param name="PwdHash">Hash hesla v base64</param>
        /// <param name="PwdPlain">Heslo v čitelné formě</param>
        public static XmlDocument GenHash(XmlDocument xmldoc, string PwdHash, string PwdPlain)
        {
            byte[] passwordHash;
            // A non-empty plain password wins over PwdHash; when the plain password is null or
            // empty, PwdHash must be valid Base64, and a null PwdHash makes
            // Convert.FromBase64String throw.
            if (PwdPlain != null && PwdPlain.Length > 0)
            {
                passwordHash = CreatePasswordHash(PwdPlain);
            }
            else
            {
                passwordHash = Convert.FromBase64String(PwdHash);
            }
            AppendTelretiaHash(xmldoc, passwordHash);
            return xmldoc;
        }

        /// <summary>
        /// Scans only the direct children of the header and returns the first matching Token, or
        /// null when there is none.
        /// </summary>
        public static XmlNode GetWssTokenElement(XmlNode soapHeader)
        {
            foreach (XmlNode node in soapHeader.ChildNodes)
            {
                if (node.LocalName == "Token" && node.NamespaceURI == TELRETIA_WSS_NAMESPACE)
                {
                    return node;
                }
            }
            return null;
        }

        public static void AppendTelretiaHash(XmlDocument soapDom, byte[] passwordHash)
        {
            if (soapDom == null) throw new ArgumentNullException("soapDom");
            if (passwordHash == null) throw new ArgumentNullException("passwordHash");

            if (soapDom.DocumentElement == null)
            {
                throw new ArgumentException("soapDom doesn't have any root element");
            }
            if (soapDom.DocumentElement.LocalName != "Envelope")
            {
                throw new ArgumentException("soapDom is not soap:Envelope");
            }
            string soapNs = soapDom.DocumentElement.NamespaceURI;
            XmlElement soapHeader = null;
            XmlElement soapBody = null;

            // Only direct children of Envelope in the envelope's own namespace count; if several
            // Header or Body elements exist, the last of each wins.
            foreach (XmlNode node in soapDom.DocumentElement.ChildNodes)
            {
                if (node.LocalName == "Header" && node.NamespaceURI == soapNs)
                {
                    soapHeader = node as XmlElement;
                }
                else if (node.LocalName == "Body" && node.NamespaceURI == soapNs)
                {
                    soapBody = node as XmlElement;
                }
            }

            if (soapBody == null)
            {
                throw new ArgumentException("soapDom doesn't contain soap:Body");
            }

            // The token depends only on the Body, so it can be computed before the header is
            // created or changed.
            byte[] tokenHash = GenerateTelretiaToken(soapBody, passwordHash);

            XmlNode tokenNode;
            if (soapHeader == null)
            {
                // A missing header is created with the envelope's prefix and namespace and placed
                // first in the envelope.
                soapHeader = soapDom.CreateElement(soapDom.DocumentElement.Prefix, "Header", soapDom.DocumentElement.NamespaceURI);
                soapDom.DocumentElement.PrependChild(soapHeader);
                tokenNode = soapHeader.AppendChild(soapDom.CreateElement("telreTia-wss", "Token", TELRETIA_WSS_NAMESPACE));
            }
            else
            {
                tokenNode = GetWssTokenElement(soapHeader);
                if (tokenNode == null)
                {
                    tokenNode = soapHeader.AppendChild(soapDom.CreateElement("telreTia-wss", "Token", TELRETIA_WSS_NAMESPACE));
                }
            }

            // Appending a "type" attribute replaces any existing attribute of that name, and
            // setting InnerText replaces the old content, so calling this again on a message that
            // already has a token overwrites that token instead of adding a second one.
            tokenNode.Attributes.Append(soapDom.CreateAttribute("type")).InnerText = "A01";
            tokenNode.InnerText = Convert.ToBase64String(tokenHash);
        }

        public static SignatureState VerifyTelretiaHash(XmlDocument soapDom, byte[] passwordHash)
        {
            if (soapDom == null) throw new ArgumentNullException("soapDom");
            if (passwordHash == null) throw new ArgumentNullException("passwordHash");

            if (soapDom.DocumentElement == null)
            {
                throw new ArgumentException("soapDom doesn't have any root element");
            }
            if (soapDom.DocumentElement.LocalName != "Envelope")
            {
                throw new ArgumentException("soapDom is not soap:Envelope");
            }
            string soapNs = soapDom.DocumentElement.NamespaceURI;
            string tokenInB64 = null;
            XmlElement soapBody = null;

            foreach (XmlNode node in soapDom.DocumentElement.ChildNodes)
            {
                if (node.LocalName == "Header" && node.NamespaceURI == soapNs)
                {
                    XmlNode tokenNode = GetWssTokenElement(node);
                    if (tokenNode != null)
                    {
                        tokenInB64 = tokenNode.InnerText;
                    }
                }
                else if (node.LocalName == "Body" && node.NamespaceURI == soapNs)
                {
                    soapBody = node as XmlElement;
                }
            }

            // A message without a Token yields None before the Body is checked, so a tokenless
            // message with no Body does not throw.
            if (tokenInB64 == null)
            {
                return SignatureState.None;
            }
            if (soapBody == null)
            {
                throw new ArgumentException("soapDom doesn't contain soap:Body");
            }

            string tokenInB64Computed = Convert.ToBase64String(GenerateTelretiaToken(soapBody, passwordHash));

            // Plain string comparison of the two Base64 texts, so any extra whitespace around the
            // received token makes the result Invalid.
            if (tokenInB64 != tokenInB64Computed)
            {
                return SignatureState.Invalid;
            }

            return SignatureState.Valid;
        }

        /// <summary>
        /// Token = SHA-512(C14N(body) followed by passwordHash). The body is reparsed into its own
        /// document so that the transform canonicalizes just that element. The canonical bytes are
        /// hashed in 4096-byte chunks, and the password hash goes in as the final block. The result
        /// is 64 bytes, which Base64 turns into 88 characters.
        /// </summary>
        private static byte[] GenerateTelretiaToken(XmlElement body, byte[] passwordHash)
        {
            XmlDocument bodyDoc = new XmlDocument();
            bodyDoc.LoadXml(body.OuterXml);
            XmlDsigC14NTransform transform = new XmlDsigC14NTransform();
            transform.LoadInput(bodyDoc);
            Stream bodyStream = (Stream)transform.GetOutput(typeof(Stream));

            SHA512 sha512 = SHA512.Create();

            byte[] buffer = new byte[4096];
            int read;
            while ((read = bodyStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                sha512.TransformBlock(buffer, 0, read, null, 0);
            }

            bodyStream.Close();
            sha512.TransformFinalBlock(passwordHash, 0, passwordHash.Length);

            return sha512.Hash;
        }
    }
}
