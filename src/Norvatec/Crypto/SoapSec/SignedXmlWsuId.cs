/*
 * SignedXml subclass that resolves signature reference IDs by the WS-Security utility wsu:Id
 * attribute in place of the base class lookup.
 */
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;

namespace Norvatec.Crypto.SoapSec
{
    public class SignedXmlWsuId : SignedXml
    {
        public SignedXmlWsuId(XmlDocument xml) : base(xml)
        {
        }

        public SignedXmlWsuId(XmlElement xmlElement) : base(xmlElement)
        {
        }

        /// <summary>
        /// Searches the whole document for elements whose wsu:Id equals id; id is passed through
        /// Utils.EscapeXPathStringLiteral before it goes into the XPath predicate. No match gives
        /// null, and more than one match throws, so a reference is never bound to one of several
        /// elements that share an ID.
        /// </summary>
        public override XmlElement GetIdElement(XmlDocument doc, string id)
        {
            if (doc == null)
            {
                return null;
            }

            var nsManager = new XmlNamespaceManager(doc.NameTable);
            nsManager.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
            XmlNodeList nodeList = doc.SelectNodes("//*[@wsu:Id=" + Utils.EscapeXPathStringLiteral(id) + "]", nsManager);
            XmlElement idElement = null;

            if (nodeList.Count == 1)
            {
                idElement = nodeList[0] as XmlElement;
            }
            else if (nodeList.Count > 1)
            {
                throw new CryptographicException("Malformed reference element: ambiguous ID");
            }

            return idElement;
        }
    }
}
