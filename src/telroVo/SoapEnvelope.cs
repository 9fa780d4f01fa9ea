/*
 * Wraps a query document in a SOAP 1.1 Envelope with an empty Header and a Body holding a deep
 * copy of the query's root element. Header stays open for adding elements, and OuterXml gives the
 * full text.
 */
using System.Xml;

namespace telroVo
{
    /// <summary>
    /// SOAP 1.1 obálka, v jejímž Body je kořenový prvek dotazu
    /// </summary>
    class SoapEnvelope
    {
        public const string SOAP_NAMESPACE = "http://schemas.xmlsoap.org/soap/envelope/";

        private XmlDocument _Doc = new XmlDocument();

        public XmlElement Header;
        public XmlElement Body;

        public SoapEnvelope(XmlDocument query, string envelopePrefix, string headerPrefix, string bodyPrefix)
        {
            XmlElement envelope = _Doc.CreateElement(envelopePrefix, "Envelope", SOAP_NAMESPACE);
            _Doc.AppendChild(envelope);
            Header = (XmlElement)envelope.AppendChild(_Doc.CreateElement(headerPrefix, "Header", SOAP_NAMESPACE));
            Body = (XmlElement)envelope.AppendChild(_Doc.CreateElement(bodyPrefix, "Body", SOAP_NAMESPACE));
            if (query.DocumentElement != null)
            {
                // A query without a root element leaves Body empty; ImportNode copies the element,
                // leaving the query document unchanged.
                Body.AppendChild(_Doc.ImportNode(query.DocumentElement, true));
            }
        }

        public string OuterXml
        {
            get { return _Doc.OuterXml; }
        }
    }
}
