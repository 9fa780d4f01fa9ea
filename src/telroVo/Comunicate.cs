/*
 * Turns either a flat list of call arguments or a ready CommunicateConfiguration into one server
 * exchange and returns its outcome as a Response. DoComunicate packs the arguments into a
 * configuration and hands it to _Communicate. _Communicate sends empty input straight through
 * SendQuery; otherwise CreateQuery first builds the XML message, which is then sent. Errors come
 * back as a Response rather than as an exception.
 */
using System;
using System.Net.Mime;
using System.Xml.Serialization;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Norvatec.Crypto;

namespace telroVo
{
    class Comunicate
    {

        public Response DoComunicate
                    (
                    string srvURL,
                    ref string srvInput,
                    string srvCert,
                    int srvAut,
                    string srvLogin,
                    string srvPwd,
                    string srvUcer,
                    string xmlSignCertSn,
                    string Envelope,
                    int appendIAA,
                    string systemID,
                    string secSign,
                    bool secCrypt,
                    string LdapPassword,
                    string LdapPasswordHash
                    )
        {
            CommunicateConfiguration conf= new CommunicateConfiguration();

            try
            {
                // The string setters parse enum names and throw ResponseException on an unknown
                // one; appendIAA goes in as its number, e.g. 1 becomes "1", which Enum.Parse maps
                // to the AppendIAA member with that value.
                conf = new CommunicateConfiguration
                {
                    SrvUrl = srvURL,
                    SrvInput = srvInput,
                    SrvCert = srvCert,
                    SrvAut = srvAut,
                    SrvLogin = srvLogin,
                    SrvPwd = srvPwd,
                    SrvUcer = srvUcer,
                    EnvelopeAsString = Envelope,
                    AppendIAAAsString = Convert.ToString(appendIAA),
                    SystemID = systemID,
                    SecSignAsString = secSign,
                    SecCrypt = secCrypt,
                    LdapPassword = LdapPassword,
                    LdapPasswordHash = LdapPasswordHash,
                    XmlSignCertSn = xmlSignCertSn
                };
            }catch(ResponseException rex)
            {
                return new Response(rex.Message);
            }

            return _Communicate(conf);
        }

        internal Response _Communicate(CommunicateConfiguration config)
        {
            Response resp;
            SendConfiguration sc;
            try
            {
                sc = new SendConfiguration
                {
                    SrvUrl = config.SrvUrl,
                    SrvInput = config.SrvInput,
                    SrvUcer=config.SrvUcer,
                    SrvLogin=config.SrvLogin,
                    SrvPwd=config.SrvPwd,
                    ProxyURL=config.ProxyUri,
                    ProxyPort=config.ProxyPort
                };

                // With no input there is nothing to build, so SendQuery runs on the bare
                // connection settings.
                if (string.IsNullOrEmpty(config.SrvInput))
                {
                    resp = new SendQuery(sc).Send();
                }
                else
                {

                    Response queryResp = null;
                    try
                    {
                        queryResp = new CreateQuery(config).DoCreateQuery();
                    }
                    catch (ResponseException rex)
                    {
                        // A failure inside CreateQuery leaves queryResp null, so the exception
                        // goes on to the outer catch and becomes the Response.
                        if (queryResp == null) throw rex;
                    }
                    
                    // The built message is returned unsent when it carries an error code with
                    // text, or when SrvUrl is missing or under five characters; e.g. an empty URL
                    // just yields the created XML.
                    if (queryResp.ExC != "0" && queryResp.ExT != null || (config.SrvUrl == null || (config.SrvUrl != null && config.SrvUrl.Length < 5)))
                    {
                        resp = queryResp;
                    }
                    else
                    {
                        // The built XML replaces the raw input as the body that SendQuery sends.
                        sc.SrvInput = queryResp.resp;
                        // AdditionalParams is rebuilt from this configuration on each read, so
                        // this value is config.SOAPAction.
                        if (config.AdditionalParams != null && !string.IsNullOrEmpty(config.AdditionalParams.SOAPAction))
                        {
                            sc.SOAPAction = config.AdditionalParams.SOAPAction;
                        }
                        resp = new SendQuery(sc).Send();

                    }

                }
            }catch(ResponseException rex)
            {
                resp = new Response(rex);
            }
            catch (Exception ex)
            {
                // Any other exception becomes a generic application error with code "1" and the
                // exception's message.
                resp = new Response("Chyba aplikace", "1", ex.Message);
            }

            return resp;
        }

    }
}
