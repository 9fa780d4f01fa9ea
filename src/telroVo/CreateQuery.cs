/*
 * Turns the caller's XML input into the message to send: it checks and parses the input, and it
 * can stamp identity and application elements into the telreTia request. It then strips the XML
 * declaration and processing instructions, wraps the result in a SOAP envelope, and can sign or
 * hash it. The constructor validates the configuration and fixes the two switches that
 * DoCreateQuery later follows. DoCreateQuery runs the steps in that order on one shared
 * XmlDocument and returns its OuterXml in a Response with code "0". The telreTia namespace is
 * worked out once from the document and cached, and failures leave as coded ResponseExceptions.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Reflection;
using Norvatec.Crypto.SoapSec;



namespace telroVo
{
    class CreateQuery
    {
        /// <summary>
        /// The configuration is held by reference, so the SystemID default set in the constructor
        /// is also seen through the caller's object.
        /// </summary>
        public CommunicateConfiguration Conf;
        /// <summary>
        /// The one document that every step edits in place; the envelope step reloads it with new
        /// content.
        /// </summary>
        private XmlDocument _XmlDoc;
        /// <summary>
        /// True only for TELRETIA, TELRETIA512 and SHA512HASH; decides whether Sign runs and
        /// whether UIDkey gets certificate attributes.
        /// </summary>
        private bool _SecSignBool;
        /// <summary>
        /// True for any AppendIAA value other than NONE; when set, TimeStamp, AppInfo and UIDkey
        /// are added before cleaning.
        /// </summary>
        private bool _AppendIAA;

        public const string CONFIG_NAMESPACE_V1 = "http://vOKOserver/telreTia/XSD/telreTia/v0100";
        public const string CONFIG_NAMESPACE_V2 = "http://www.vendor.example/telreTia/v0200";

        /// <summary>
        /// Backing cache for _TelretiaNamespace, empty until first read.
        /// </summary>
        private string __TelretiaNamespace;

        public CreateQuery(CommunicateConfiguration p)
        {
            Conf = p;
            _XmlDoc = new XmlDocument();

            //Check and transform configuration
            if (string.IsNullOrEmpty(Conf.SrvInput))
            {
                throw new ResponseException("X000002", "Nebyl předán parametr Input, nebo je prázdný.");
            }
            // Encryption needs the recipient certificate location, so an explicit true without
            // SrvCert is refused; a SecCryptString that does not parse as a bool reads as null and
            // skips the check.
            if (Conf.SecCrypt != null)
            {
                if (Conf.SecCrypt.Value == true && string.IsNullOrEmpty(Conf.SrvCert))
                {
                    throw new ResponseException("X000003", "Nebyl předán parametr srvCert a bylo vyžádáno šifrování certifikátem příjemce.");
                }
            }
            try
            {
                // Assigning InnerXml parses the whole input; malformed XML is reported as X100001
                // and the parser's own message is dropped.
                _XmlDoc.InnerXml = Conf.SrvInput;
            }catch(Exception e)
            {
                throw new ResponseException("X100001", "Chyba při načítáni vstupu!");
            }
            if (Conf.SecSign != null)
            {
                if (Conf.SecSign == SecSign.TELRETIA
                    || Conf.SecSign == SecSign.TELRETIA512
                    || Conf.SecSign == SecSign.SHA512HASH
                    )
                {
                    _SecSignBool = true;
                }
                else
                {
                    _SecSignBool = false;
                }
            }
            else
            {
                _SecSignBool = false;
            }
            if (Conf.AppendIAA != null)
            {
                if (Conf.AppendIAA != AppendIAA.NONE)
                {
                    _AppendIAA = true;
                }else
                {
                    _AppendIAA = false;
                }
            }
            else
            {
                _AppendIAA = false;
            }
            // An empty SystemID is replaced with a default on the shared configuration.
            if (string.IsNullOrEmpty(Conf.SystemID))
            {
                Conf.SystemID = "telreTia";
            }
        }
        public Response DoCreateQuery()
        {
            //Priprav Xml Document
            try
            {
                // Order matters: _AppendAppInfo prepends TimeStamp and AppInfo, then
                // _AppendIdentity prepends UIDkey in front of them, so input without UIDkey ends
                // as UIDkey, TimeStamp, AppInfo. Both run before _ProcessEnvelope, so the
                // namespace cache is filled from the unwrapped document.
                if (_AppendIAA)
                {
                    _AppendAppInfo(_XmlDoc);
                    _AppendIdentity(_XmlDoc);
                }
                // Cleaning comes before enveloping, so the OuterXml later copied into a SOAP body
                // carries no XML declaration.
                _CleanXml(_XmlDoc);
                _ProcessEnvelope();

                //Sign XMLDocument
                if (_SecSignBool)
                {
                    // Signing runs last, so the signature or hash covers the enveloped document.
                    Sign(_XmlDoc);
                }
            }
            catch (ResponseException)
            {
                // Coded errors pass through unchanged; certificate store or key errors become
                // X999000 and anything else X100015, each with the original message.
                throw;
            }
            catch (System.Security.Cryptography.CryptographicException cex)
            {
                throw new ResponseException("X999000","Chyba přístupu k certifikátu: " + cex.Message);
            }
            catch (Exception ex)
            {
                throw new ResponseException("X100015", "Chyba při vytváření dotazu: " + ex.Message);
            }
            return new Response(_XmlDoc.OuterXml, "0", null);
        }
        /// <summary>
        /// Adds security to the given document according to Conf.SecSign; values other than the
        /// three handled ones leave it unchanged, and the same document is returned.
        /// </summary>
        public XmlDocument Sign(XmlDocument xmldoc)
        {
            if (Conf.SecSign != null)
            {
                switch (Conf.SecSign)
                {
                    case SecSign.TELRETIA:
                    case SecSign.TELRETIA512:
                        // Both telreTia methods use the server URL as both Action and To, and look
                        // up the signing certificate by XmlSignCertSn in the user's personal
                        // store; it is null when nothing matches.
                        TelretiaSoapSec sec = new TelretiaSoapSec();
                        sec.Action = Conf.SrvUrl;
                        sec.To = Conf.SrvUrl;
                        X509Certificate2 cert = this._GetCertificate(Conf.XmlSignCertSn);
                        sec.SignMessage(xmldoc, cert);
                        break;
                    case SecSign.SHA512HASH:
                        try
                        {
                            string password = null;
                            // A non-blank LdapPassword is taken first, else a non-blank
                            // LdapPasswordHash; with neither, X130003 is raised before any
                            // hashing.
                            if (Conf.LdapPassword != null && Conf.LdapPassword.Trim().Length>0)
                            {
                                password = Conf.LdapPassword;
                            }
                            else if (Conf.LdapPasswordHash != null && Conf.LdapPasswordHash.Trim().Length>0)
                            {
                                password = Conf.LdapPasswordHash;
                            }else if (password != null && password.Trim().Length > 0) { }
                            else
                            {
                                throw new ResponseException("X130003", "Nebylo předáno heslo!");
                            }
                            // Both configured values are handed over as they are, whichever of
                            // them is set.
                            Sha512HashSec.GenHash(xmldoc, Conf.LdapPasswordHash, Conf.LdapPassword);
                        }catch(ResponseException rex)
                        {
                            throw rex;
                        }
                        catch (System.Exception e)
                        {
                            // Other errors from hashing are wrapped with their message as X100143.
                            throw new ResponseException("X100143", "Chyba: " + e.Message);
                        }
                        break;
                }
            }
            return xmldoc;
        }
        /// <summary>
        /// Finds or creates TimeStamp and AppInfo in the telreTia namespace, refreshes their
        /// content, and places them right after UIDkey or, without UIDkey, at the start of the base
        /// element.
        /// </summary>
        private XmlDocument _AppendAppInfo(XmlDocument xmldoc)
        {
            XmlElement xmlEl;
            if (xmldoc.GetElementsByTagName("TimeStamp", _TelretiaNamespace).Count > 0)
            {
                xmlEl = (XmlElement)xmldoc.GetElementsByTagName("TimeStamp", _TelretiaNamespace)[0];
            }
            else
            {
                xmlEl = xmldoc.CreateElement("telreTia", "TimeStamp", _TelretiaNamespace);
            }
            // Attributes.Append replaces an existing attribute of the same name, so a reused
            // TimeStamp keeps a single type attribute.
            XmlAttribute attr = xmldoc.CreateAttribute("type");
            attr.InnerText = "base";
            xmlEl.Attributes.Append(attr);
            // Local time with its UTC offset, e.g. ending in +01:00 for a zone one hour ahead; the
            // invariant culture keeps digits and separators fixed.
            xmlEl.InnerXml = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
            XmlElement xmlAppInfo;
            if (xmldoc.GetElementsByTagName("AppInfo", _TelretiaNamespace).Count > 0)
            {
                xmlAppInfo = (XmlElement)xmldoc.GetElementsByTagName("AppInfo", _TelretiaNamespace)[0];
            }
            else
            {
                xmlAppInfo = xmldoc.CreateElement("telreTia", "AppInfo", _TelretiaNamespace);
            }
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            // Replaces any existing AppInfo content with one AppModule carrying this assembly's
            // file version.
            xmlAppInfo.InnerXml = "<telreTia:AppModule id=\"telroVo\" version=\"" + fvi.FileVersion + "\"  xmlns:telreTia=\"" + _TelretiaNamespace + "\" />";
            XmlElement baseElm = _GetBaseElement(xmldoc);
            XmlNodeList uidKeyList = xmldoc.GetElementsByTagName("UIDkey", _TelretiaNamespace);
            // Both go after the same UIDkey, AppInfo first, so TimeStamp ends up between UIDkey
            // and AppInfo; elements already in the tree are moved, not copied, because inserting a
            // node removes it from its old place.
            if (xmldoc.GetElementsByTagName("UIDkey", _TelretiaNamespace).Count > 0)
            {
                baseElm.InsertAfter(xmlAppInfo, uidKeyList[0]);
                baseElm.InsertAfter(xmlEl, uidKeyList[0]);
            }
            else
            {
                // Prepending AppInfo and then TimeStamp leaves TimeStamp first.
                baseElm.PrependChild(xmlAppInfo);
                baseElm.PrependChild(xmlEl);
            }
            return xmldoc;
        }
        /// <summary>
        /// Makes sure a UIDkey exists and, for telreTia signing, fills its attributes from the
        /// signing certificate; EXTENDED adds owner, organization, issuer and email as well.
        /// </summary>
        private XmlDocument _AppendIdentity(XmlDocument xmldoc)
        {
            try
            {
                XmlElement baseEl = _GetBaseElement(xmldoc);
                XmlNodeList uidList = xmldoc.GetElementsByTagName("UIDkey", _TelretiaNamespace);
                // A new empty UIDkey becomes the first child of Request or Document.
                if (uidList == null || uidList.Count == 0)
                {
                    XmlElement uid = xmldoc.CreateElement("telreTia", "UIDkey", _TelretiaNamespace);
                    baseEl.PrependChild(uid);
                }

                if (_SecSignBool)
                {
                    // SHA512HASH sets _SecSignBool but uses no certificate, so UIDkey then gets no
                    // attributes.
                    if (Conf.SecSign != SecSign.SHA512HASH) //Sha512hash nepodporuje ovoko certifikáty, takže se nic nedělá
                    {
                        X509Certificate2 cert = _GetCertificate(Conf.XmlSignCertSn);
                        // certificateSN is added even when no certificate is found and is left
                        // empty in that case.
                        XmlNode SNAttr = xmldoc.CreateAttribute("certificateSN");
                        uidList[0].Attributes.SetNamedItem(SNAttr);
                        if (cert != null) SNAttr.InnerText = cert.GetSerialNumberString();

                        if (Conf.AppendIAA == AppendIAA.EXTENDED)
                        {
                            XmlNode CertOwnAttr = xmldoc.CreateAttribute("certificateOwner");
                            uidList[0].Attributes.SetNamedItem(CertOwnAttr);
                            if (cert != null)
                            {
                                // The owner is the subject's simple name; without a certificate it
                                // is written as #NEDEF.
                                CertOwnAttr.InnerText = cert.GetNameInfo(X509NameType.SimpleName, false);
                            }
                            else
                            {
                                CertOwnAttr.InnerText = "#NEDEF";
                            }
                            if (cert != null)
                            {
                                if (!string.IsNullOrEmpty(cert.Subject))
                                {
                                    // certificateOrganization carries the whole Subject string,
                                    // not only its O part.
                                    XmlNode CertOrAttr = xmldoc.CreateAttribute("certificateOrganization");
                                    XmlNode CertOrg;
                                    try
                                    {
                                        CertOrg = xmldoc.CreateTextNode(cert.Subject);
                                    }
                                    catch
                                    {
                                        CertOrg = xmldoc.CreateTextNode("#NEDEF");
                                    }
                                    CertOrAttr.AppendChild(CertOrg);
                                    uidList[0].Attributes.SetNamedItem(CertOrAttr);
                                }
                                if (cert.Issuer != null && !cert.Issuer.Equals("") && !(cert.Issuer.Length == 0))
                                {
                                    XmlNode CertIssAttr = xmldoc.CreateAttribute("certificateIssuer");
                                    XmlNode CertIss;
                                    try
                                    {
                                        // The issuer's O= value is cut up to the next comma, or
                                        // taken to the end when O is last.
                                        int i = cert.Issuer.IndexOf("O=");
                                        // Example: issuer "CN=Root, O=Example Org, C=CZ" gives
                                        // "O=Example Org, C=CZ", then "O=Example Org", then
                                        // "Example Org". With no O= at all, i stays -1, Remove
                                        // throws and the catch writes #NEDEF.
                                        if (i < 0) { i = cert.Issuer.IndexOf("O ="); }
                                        string h = cert.Issuer.Remove(0, i);
                                        if (h.IndexOf(",") > -1) h = h.Substring(0, h.IndexOf(","));
                                        h = h.Replace("O =", "").Replace("O=", "").Replace("\"", "");
                                        CertIss = xmldoc.CreateTextNode(h);
                                    }
                                    catch (Exception exx)
                                    {
                                        CertIss = xmldoc.CreateTextNode("#NEDEF");
                                    }
                                    CertIssAttr.AppendChild(CertIss);
                                    uidList[0].Attributes.SetNamedItem(CertIssAttr);
                                }
                                // An email already present on the input UIDkey is kept; when the
                                // attribute is missing the lookup throws and tempStr stays null.
                                string tempStr = null;
                                try
                                {
                                    tempStr = uidList[0].Attributes["email"].InnerText;
                                }
                                catch { }
                                if (cert.Subject != null && !cert.Subject.Equals("") && !(cert.Subject.Length == 0))
                                {
                                    //Certifikat muze ale nemusi mit nastaveny e-mail
                                    if (tempStr == null || tempStr.Length < 1)
                                    {
                                        XmlNode CertEmAttr = xmldoc.CreateAttribute("email");
                                        XmlNode CertEm;
                                        try
                                        {
                                            // Same cut as for the issuer, but on E=; a subject
                                            // without E gets #NEDEF.
                                            int i = cert.Subject.IndexOf("E="); if (i < 0) { i = cert.Subject.IndexOf("E ="); }
                                            if (i > -1)
                                            {
                                                string h = cert.Subject.Remove(0, i);
                                                // Cut up to the next comma, or taken to the end
                                                // when E is last.
                                                if (h.IndexOf(",") > -1) h = h.Substring(0, h.IndexOf(","));
                                                h = h.Replace("E =", "").Replace("E=", "").Replace("\"", "");
                                                CertEm = xmldoc.CreateTextNode(h);
                                            }
                                            else { CertEm = xmldoc.CreateTextNode("#NEDEF"); }

                                        }
                                        catch (Exception exx)
                                        {
                                            CertEm = xmldoc.CreateTextNode("#NEDEF");
                                        }
                                        CertEmAttr.AppendChild(CertEm);
                                        uidList[0].Attributes.SetNamedItem(CertEmAttr);
                                    }

                                }
                            }

                        }

                    }

                }

                return xmldoc;
            }catch(ResponseException rx)
            {
                throw rx;
            }catch(Exception ex)
            {
                // Unexpected errors are reported as X100009a with their message.
                throw new ResponseException("X100009a", "Chyba při hledání telreTia:UIDkey elementu: " + ex.Message);
            }
        }
        /// <summary>
        /// Removes top-level XML declarations and processing instructions, then reparses the
        /// document from its own text; any failure is ignored and the document is returned as it
        /// stands at that point.
        /// </summary>
        private XmlDocument _CleanXml(XmlDocument xmldoc)
        {
            try
            {
                // A copy of ChildNodes is enumerated, so removing a node does not end the loop.
                foreach (XmlNode xn in xmldoc.ChildNodes.Cast<XmlNode>().ToList())
                {
                    if (xn.NodeType == XmlNodeType.XmlDeclaration || xn.NodeType == XmlNodeType.ProcessingInstruction)
                    {
                        xmldoc.RemoveChild(xn);
                    }
                }
                xmldoc.InnerXml = xmldoc.OuterXml;
            }catch
            { }
            return xmldoc;
        }
        /// <summary>
        /// Request is preferred over Document; only the telreTia namespace counts, and the first
        /// match in document order is used.
        /// </summary>
        private XmlElement _GetBaseElement(XmlDocument xmldoc)
        {
            XmlNodeList NodeList = xmldoc.GetElementsByTagName("Request", _TelretiaNamespace);
            if (NodeList.Count < 1)
            {
                NodeList = xmldoc.GetElementsByTagName("Document", _TelretiaNamespace);
            }
            if (NodeList.Count < 1) throw new ResponseException("X19001092","Nebyl nalezen žádný platný kořenový element.");
            
            return (XmlElement)NodeList[0];
        }
        /// <summary>
        /// Wraps _XmlDoc in the SOAP envelope chosen by Conf.Envelope; null or NO leaves it as is.
        /// </summary>
        void _ProcessEnvelope()
        {
            const string ns = "SOAP";
            if(Conf.Envelope != null )
            {
                switch(Conf.Envelope)
                {
                    case telroVo.Envelope.NO:
                        break;
                    case telroVo.Envelope.SOA:
                        // The envelope is built over the current document and its OuterXml is
                        // reloaded into _XmlDoc, replacing the old content.
                        SoapEnvelope soa = new SoapEnvelope(_XmlDoc, ns, ns, ns);
                        _XmlDoc.LoadXml(soa.OuterXml);
                        break;
                    case telroVo.Envelope.SOB:
                         // SOB puts the whole document text into the body and writes BizTalk
                         // framework header blocks: a new GUID identity, sentAt and sendBy set to
                         // now, and expiresAt five minutes later, all in local time without an
                         // offset.
                         SoapEnvelope sob = new SoapEnvelope(_XmlDoc, ns, "SOAP-ENV", ns);
                         sob.Body.InnerXml = _XmlDoc.OuterXml;
                         XmlElement head = sob.Header;
                         head.InnerXml = "<eps:endpoints xmlns:eps=\"http://schemas.biztalk.org/btf-2-0/endpoints\" " +
                             "SOAP-ENV:mustUnderstand=\"1\" Id=\"IdEndpoints\" " +
                             "xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                             "<eps:to>" +
                             "<eps:address>https://wwwinfo.mfcr.cz/cgi-bin/aresds/xar.cgi</eps:address>" +
                             "</eps:to>" +
                             "<eps:from>" +
                             "<eps:address>POK</eps:address>" +
                             "</eps:from>" +
                             "</eps:endpoints>" +
                             "<prop:properties SOAP-ENV:mustUnderstand=\"1\" " +
                             "xmlns:prop=\"http://schemas.biztalk.org/btf-2-0/properties\" " +
                             "Id=\"IdProperties\" " +
                             "xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                             "<prop:identity>" +
                             Guid.NewGuid().ToString() +
                             "</prop:identity>" +
                             "<prop:sentAt>" +
                             DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) +
                             "</prop:sentAt>"+
                             "<prop:expiresAt>" +
                             DateTime.Now.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) +
                             "</prop:expiresAt>" +
                             "<prop:topic>topic</prop:topic>"+
                             "</prop:properties>" +
                             "<srv:services xmlns:srv=\"http://schemas.biztalk.org/btf-2-0/services\" SOAP-ENV:mustUnderstand=\"1\" " +
                             "Id=\"IdServices\" " +
                             "xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                             "<srv:commitmentReceiptRequest>" +
                             "<srv:sendTo>" +
                             "<srv:address>POK</srv:address>" +
                             "</srv:sendTo>" +
                             "<srv:sendBy>" +
                             DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) +
                             "</srv:sendBy>" +
                             "</srv:commitmentReceiptRequest>" +
                             "</srv:services>";
                         _XmlDoc.LoadXml(sob.OuterXml);
                        break;
                    case telroVo.Envelope.SOW:
                        SoapEnvelope sow = new SoapEnvelope(_XmlDoc, ns, ns, ns);
                        // Setting InnerXml reparses the envelope text, as LoadXml does for SOA.
                        _XmlDoc.InnerXml = sow.OuterXml;
                        break;
                    // These names parse as valid Envelope values but are refused with X111113; any
                    // other unlisted value gets X111112.
                    case telroVo.Envelope.ISVS:
                    case telroVo.Envelope.SOW3:
                    case telroVo.Envelope.PVS:
                        throw new ResponseException("X111113", "Tento typ obálky není zatím podporován.");
                    default:
                        throw new ResponseException("X111112", "Neznámý typ obálky.");
                }
            }
                
        }
        /// <summary>
        /// Namespace used to find and create telreTia elements, worked out on first read and then
        /// cached. A root that is not Envelope and not in an xmlsoap schema namespace gives its own
        /// namespace. An Envelope root gives the namespace of its body's first child. Otherwise, or
        /// on any error, CONFIG_NAMESPACE_V1 stays.
        /// </summary>
        private string _TelretiaNamespace
        {
            get
            {
                if (string.IsNullOrEmpty(__TelretiaNamespace))
                {
                    // Computed from whatever _XmlDoc holds at first read; later reloads by the
                    // envelope step do not change the cached value.
                    string n = _XmlDoc.DocumentElement.LocalName;
                    __TelretiaNamespace = CONFIG_NAMESPACE_V1;
                    try
                    {
                        if (n != "Envelope" && !_XmlDoc.DocumentElement.NamespaceURI.StartsWith("http://schemas.xmlsoap.org"))
                        {
                            __TelretiaNamespace = _XmlDoc.DocumentElement.NamespaceURI;
                        }
                        else if(n=="Envelope")
                        {
                            //Is soa or sob Soap Envelope??
                            foreach (XmlNode no in _XmlDoc.DocumentElement.ChildNodes)
                            {
                                // Body is matched by local name ignoring case, so any prefix
                                // works; if its first child is not an element, the cast or read
                                // throws and the default stays.
                                if (no.LocalName.ToLower() == "body")
                                {
                                    __TelretiaNamespace = ((XmlElement)no.FirstChild).NamespaceURI;
                                }
                            }
                        }
                    }
                    catch
                    { }
                }
                return __TelretiaNamespace;
            }
        }
        /// <summary>
        /// Looks up a certificate by serial number in the current user's personal store, opened
        /// read-only; with validOnly false, certificates are returned whether or not they validate.
        /// The first match is returned, or null when there is none, and the store is closed on
        /// every path.
        /// </summary>
        protected X509Certificate2 _GetCertificate(string certSN)
        {
            X509Store store =new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try {
                X509Certificate2Collection certCollection = store.Certificates.Find(X509FindType.FindBySerialNumber, certSN, false);
                if (certCollection.Count >= 1)
                {
                    return certCollection[0];
                }
                else {
                    return null;
                }
            }finally {
                store.Close();
            }
        }
    }
}
