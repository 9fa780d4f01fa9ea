/*
 * Tests SOAP message security. TelretiaSoapSec signs and verifies envelopes, EncryptedSoapSec
 * encrypts the body and signs, and Sha512HashSec adds and checks a password hash token. Envelope
 * builds a minimal SOAP 1.1 or 1.2 message, and Signed signs it and reparses the result so
 * verification works on serialised text. Ns registers the prefixes the XPath queries use.
 */
using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using Norvatec.Crypto.SoapSec;
using Xunit;

namespace Security.Tests
{
    public class SoapSecTests
    {
        private const string Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string Soap12 = "http://www.w3.org/2003/05/soap-envelope";

        public static XmlDocument Envelope(string soapNs, bool header = false)
        {
            // PreserveWhitespace keeps whitespace text nodes, so the content canonicalised on
            // verify matches what was signed.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml("<s:Envelope xmlns:s=\"" + soapNs + "\">" + (header ? "<s:Header/>" : "") +
                        "<s:Body><q:Dotaz xmlns:q=\"urn:test\">obec Brno</q:Dotaz></s:Body></s:Envelope>");
            return doc;
        }

        private static XmlDocument Signed(string soapNs)
        {
            XmlDocument doc = Envelope(soapNs);
            new TelretiaSoapSec { Action = "urn:dotaz", To = "http://127.0.0.1/telretia", SignatureIncludeOptions = IncludeOptions.Action | IncludeOptions.To }
                .SignMessage(doc, TestCerts.Signer);
            // Reparsing from OuterXml means verification sees the text a receiver would get, not
            // the signer's in-memory tree.
            return Reload(doc);
        }

        private static XmlDocument Reload(XmlDocument doc)
        {
            XmlDocument copy = new XmlDocument { PreserveWhitespace = true };
            copy.LoadXml(doc.OuterXml);
            return copy;
        }

        private static XmlNamespaceManager Ns(XmlDocument doc)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            ns.AddNamespace("wsa", "http://schemas.xmlsoap.org/ws/2004/08/addressing");
            ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            ns.AddNamespace("xenc", "http://www.w3.org/2001/04/xmlenc#");
            return ns;
        }

        [Theory]
        [InlineData(Soap11)]
        [InlineData(Soap12)]
        public void SignsAndVerifiesWithBinaryToken(string soapNs)
        {
            XmlDocument doc = Signed(soapNs);
            X509Certificate2 cert;
            Assert.Equal(SignatureState.Valid, new TelretiaSoapSec().VerifySignature(doc, out cert));
            Assert.Equal(TestCerts.Signer.Thumbprint, cert.Thumbprint);
            // Action, To, Timestamp, token and Body are signed
            Assert.Equal(5, doc.GetElementsByTagName("Reference", "http://www.w3.org/2000/09/xmldsig#").Count);
        }

        [Fact]
        public void TimestampIsGregorianInAnyCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar by default, whose year differs from the
            // Gregorian one. A timestamp formatted with the current culture would therefore fail
            // the year check.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                XmlDocument doc = Signed(Soap11);
                string created = doc.GetElementsByTagName("Created", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd")[0].InnerText;
                Assert.Equal(DateTime.UtcNow.Year, DateTime.ParseExact(created, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture).Year);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ChangedBodyIsInvalid()
        {
            XmlDocument doc = Signed(Soap11);
            // Changing the text inside the signed Body breaks the Body reference digest.
            doc.GetElementsByTagName("Dotaz", "urn:test")[0].InnerText = "obec Praha";
            X509Certificate2 cert;
            Assert.Equal(SignatureState.Invalid, new TelretiaSoapSec().VerifySignature(doc, out cert));
        }

        [Fact]
        public void MissingHeaderOrSignatureIsNone()
        {
            X509Certificate2 cert;
            Assert.Equal(SignatureState.None, new TelretiaSoapSec().VerifySignature(Envelope(Soap11), out cert));
            Assert.Equal(SignatureState.None, new TelretiaSoapSec().VerifySignature(Envelope(Soap11, true), out cert));
            // A root without the SOAP namespace is not an envelope, so both signing and verifying
            // throw ArgumentException instead of returning None.
            XmlDocument notEnvelope = new XmlDocument();
            notEnvelope.LoadXml("<Envelope/>");
            Assert.Throws<ArgumentException>(() => new TelretiaSoapSec().VerifySignature(notEnvelope, out cert));
            Assert.Throws<ArgumentException>(() => new TelretiaSoapSec().SignMessage(notEnvelope, TestCerts.Signer));
        }

        [Fact]
        public void ReferenceRulesThrow()
        {
            X509Certificate2 cert;
            // verifyAfter signs a fresh envelope, applies one change and expects
            // ApplicationException; each change returns null because only its side effect is used.
            Func<Func<XmlDocument, XmlElement>, Exception> verifyAfter = change =>
            {
                XmlDocument doc = Signed(Soap11);
                change(doc);
                return Assert.Throws<ApplicationException>(() => new TelretiaSoapSec().VerifySignature(doc, out cert));
            };
            Func<XmlDocument, XmlNodeList> refs = doc => doc.SelectNodes("//ds:Reference", Ns(doc));

            Assert.Equal("Only local references allowed!", verifyAfter(doc => { ((XmlElement)refs(doc)[0]).SetAttribute("URI", "http://example.cz/x"); return null; }).Message);
            // Only the first Transform is altered, to the enveloped-signature algorithm, which the
            // verifier refuses.
            Assert.StartsWith("Disallowed transform", verifyAfter(doc => { ((XmlElement)doc.SelectSingleNode("//ds:Reference/ds:Transforms/ds:Transform", Ns(doc))).SetAttribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#enveloped-signature"); return null; }).Message);
            // Index 4 is the Body reference, the last of the five references.
            Assert.Equal("soap:Body is not signed!", verifyAfter(doc => { XmlNode body = refs(doc)[4]; body.ParentNode.RemoveChild(body); return null; }).Message);
            // Appending a copy of the Body reference makes two references to one element, which is
            // refused rather than checked twice.
            Assert.Equal("Duplicate reference to soap:Body!", verifyAfter(doc => { XmlNode body = refs(doc)[4]; body.ParentNode.AppendChild(body.CloneNode(true)); return null; }).Message);
        }

        [Fact]
        public void EncryptsBodyAndSigns()
        {
            XmlDocument doc = Envelope(Soap12);
            EncryptedSoapSec sec = new EncryptedSoapSec { Action = "urn:dotaz", To = "http://127.0.0.1/telretia", From = "urn:klient" };
            // The message is signed with TestCerts.Signer, and the second certificate, created
            // here, is the recipient one.
            sec.PerformSoapSecurity(doc, TestCerts.Signer, TestCerts.Create("CN=Prijemce", null));
            XmlNamespaceManager ns = Ns(doc);

            // After encryption the original Dotaz element is gone from the whole document.
            Assert.Empty(doc.GetElementsByTagName("Dotaz", "urn:test"));
            Assert.NotNull(doc.SelectSingleNode("/*/*[local-name()='Body']/xenc:EncryptedData", ns));
            XmlNode security = doc.SelectSingleNode("/*/*[local-name()='Header']/wsse:Security", ns);
            Assert.NotNull(security.SelectSingleNode("xenc:EncryptedKey", ns));
            Assert.NotNull(security.SelectSingleNode("wsse:BinarySecurityToken", ns));
            Assert.NotNull(security.SelectSingleNode("ds:Signature", ns));
            // Under SOAP 1.2 the mustUnderstand attribute lives in the SOAP 1.2 namespace with the
            // value "1".
            Assert.Equal("1", ((XmlElement)doc.SelectSingleNode("//wsa:Action", ns)).GetAttribute("mustUnderstand", Soap12));
            Assert.Equal("urn:klient", doc.SelectSingleNode("//wsa:From/wsa:Address", ns).InnerText);

            // EncryptedSoapSec throws ArgumentException on a SOAP 1.1 envelope.
            Assert.Throws<ArgumentException>(() => new EncryptedSoapSec().PerformSoapSecurity(Envelope(Soap11), TestCerts.Signer, TestCerts.Signer));
        }

        [Fact]
        public void HashTokenChecksPassword()
        {
            // GenHash takes either a base64 password hash or the plain password; here the hash is
            // null, so the password is used.
            XmlDocument doc = Sha512HashSec.GenHash(Envelope(Soap11), null, "heslo");
            Assert.Equal(SignatureState.Valid, Sha512HashSec.VerifyTelretiaHash(doc, Sha512HashSec.CreatePasswordHash("heslo")));
            Assert.Equal(SignatureState.Invalid, Sha512HashSec.VerifyTelretiaHash(doc, Sha512HashSec.CreatePasswordHash("jine")));

            // The other route passes the base64 of CreatePasswordHash with no password, on an
            // envelope that already has a Header.
            XmlDocument fromHash = Sha512HashSec.GenHash(Envelope(Soap11, true), Convert.ToBase64String(Sha512HashSec.CreatePasswordHash("heslo")), null);
            Assert.Equal(SignatureState.Valid, Sha512HashSec.VerifyTelretiaHash(fromHash, Sha512HashSec.CreatePasswordHash("heslo")));

            // An envelope without the token gives None whatever hash is passed.
            Assert.Equal(SignatureState.None, Sha512HashSec.VerifyTelretiaHash(Envelope(Soap11), new byte[20]));
        }
    }
}
