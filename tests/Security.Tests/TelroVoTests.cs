using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Norvatec.Crypto.SoapSec;
using telroVo;
using Xunit;

namespace Security.Tests
{
    public class TelroVoTests
    {
        /// <summary>
        /// Namespace of the request elements; the tests look up UIDkey, TimeStamp and Query in the
        /// reply under this namespace, so it must match the prefix declared in Query.
        /// </summary>
        private const string Ns = "http://www.vendor.example/telreTia/v0200";
        /// <summary>
        /// Smallest well-formed request the client accepts; tests that need malformed input pass
        /// plain text instead.
        /// </summary>
        private const string Query = "<?xml version=\"1.0\"?><telreTia:Request xmlns:telreTia=\"" + Ns + "\"><telreTia:Query>obec Brno</telreTia:Query></telreTia:Request>";

        public TelroVoTests()
        {
            // Touching StandIns runs its static constructor, so both servers listen before this
            // test sends anything.
            StandIns.Start();
        }

        /// <summary>
        /// Gives names to the few DoComunicate arguments these tests vary and passes null or 0 for
        /// the rest; input goes by ref, so the call may replace it, and the local copy is
        /// discarded.
        /// </summary>
        private static Response Send(string url, string input, string envelope, int appendIAA, string secSign,
                                     string certSn = null, bool secCrypt = false, string password = null, string passwordHash = null, string srvUcer = null)
        {
            return new Comunicate().DoComunicate(url, ref input, null, 0, null, null, srvUcer, certSn, envelope, appendIAA, null,
                                                 secSign, secCrypt, password, passwordHash);
        }

        private static XmlDocument Load(string xml)
        {
            // Whitespace is kept so a signed reply is verified over exactly the text that was
            // signed; normalising it could break the digest.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            return doc;
        }

        [Fact]
        public void SendsSignedQuery()
        {
            // Send receives only the certificate's serial number (certSn), so the certificate and
            // its key are installed in the CurrentUser My store first; the loaded copy is kept for
            // comparing thumbprint and serial.
            byte[] pfx = TestCerts.CreatePfx("CN=Jan Tester, O=Firma, E=jan@example.cz", null);
            X509Certificate2 cert = new X509Certificate2(pfx, TestCerts.Password);
            TestCerts.AddToMyStoreWithKey(pfx);
            try
            {
                Response r = Send(StandIns.TelretiaUrl, Query, "SOA", (int)AppendIAA.EXTENDED, "TELRETIA", cert.SerialNumber);
                Assert.True(r.ExC == "0", r.ExT);
                XmlDocument reply = Load(r.resp);
                X509Certificate2 signer;
                // The test expects a valid signature by this same certificate, plus UIDkey
                // attributes taken from its serial number and from the E= and CN= parts of its
                // subject.
                Assert.Equal(SignatureState.Valid, new TelretiaSoapSec().VerifySignature(reply, out signer));
                Assert.Equal(cert.Thumbprint, signer.Thumbprint);
                XmlElement uid = (XmlElement)reply.GetElementsByTagName("UIDkey", Ns)[0];
                Assert.Equal(cert.SerialNumber, uid.GetAttribute("certificateSN"));
                Assert.Equal("jan@example.cz", uid.GetAttribute("email"));
                Assert.Equal("Jan Tester", uid.GetAttribute("certificateOwner"));
            }
            finally
            {
                // Removing both the store entry and the key container keeps later tests and runs
                // from finding a stale certificate under a new serial.
                TestCerts.RemoveFromStore(StoreName.My, cert);
                TestCerts.RemoveKey(cert);
            }
        }

        [Fact]
        public void HashTokenAndBizTalkEnvelope()
        {
            // The token made from the plain password must verify against CreatePasswordHash of the
            // same password, so both paths produce the same hash.
            Response hashed = Send(StandIns.TelretiaUrl, Query, "SOA", 0, "SHA512HASH", password: "heslo");
            Assert.Equal("0", hashed.ExC);
            Assert.Equal(SignatureState.Valid, Sha512HashSec.VerifyTelretiaHash(Load(hashed.resp), Sha512HashSec.CreatePasswordHash("heslo")));

            // A blank (single space) password is refused with a code instead of producing a token.
            Assert.Equal("X130003", Send(StandIns.TelretiaUrl, Query, "SOA", 0, "SHA512HASH", password: " ").ExC);

            // The SOB envelope is sent unsigned, and srvUcer names a fresh temporary directory;
            // the test expects exactly one file there, whose text equals resp.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            Response sob = Send(StandIns.TelretiaUrl, Query, "SOB", 0, null, srvUcer: dir);
            Assert.Equal("0", sob.ExC);
            // the reply is also stored in the srvUcer directory
            Assert.Equal(sob.resp, File.ReadAllText(Assert.Single(Directory.GetFiles(dir))));
            Directory.Delete(dir, true);
            XmlDocument doc = Load(sob.resp);
            // The reply must carry one BizTalk endpoints element and still exactly one Query
            // element.
            Assert.Single(doc.GetElementsByTagName("endpoints", "http://schemas.biztalk.org/btf-2-0/endpoints"));
            Assert.Single(doc.GetElementsByTagName("Query", Ns));
        }

        [Fact]
        public void ShortUrlReturnsBuiltQueryInOrder()
        {
            // With an empty URL nothing is sent, and resp is the built request; EXTENDED puts
            // UIDkey, TimeStamp and AppInfo ahead of Query in that order.
            Response r = Send("", Query, "NO", (int)AppendIAA.EXTENDED, null);
            Assert.Equal("0", r.ExC);
            XmlElement request = Load(r.resp).DocumentElement;
            // Because whitespace is preserved, any text node between the elements would shift
            // these indexes, so the built request must have none.
            Assert.Equal(new[] { "UIDkey", "TimeStamp", "AppInfo", "Query" },
                         new[] { request.ChildNodes[0].LocalName, request.ChildNodes[1].LocalName, request.ChildNodes[2].LocalName, request.ChildNodes[3].LocalName });
        }

        [Fact]
        public void TimeStampIsGregorianInAnyCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar by default, where the year is 543 higher, so
            // the prefix check catches a timestamp formatted with the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                Response r = Send("", Query, "NO", (int)AppendIAA.EXTENDED, null);
                string time = Load(r.resp).GetElementsByTagName("TimeStamp", Ns)[0].InnerText;
                Assert.StartsWith(DateTime.Now.Year + "-", time);
            }
            finally
            {
                // Restores the culture even on failure, so later tests keep their formatting.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AdditionalParamsDictionarySetsConfiguration()
        {
            CommunicateConfiguration conf = new CommunicateConfiguration();
            // The key "soapAction" sets the SOAPAction property, so key case need not match;
            // DoNotShowXmlTxt must be accepted but is not checked.
            conf.AdditionalParamsAsDictionary = new Dictionary<string, string> { { "soapAction", "urn:dotaz" }, { "AppendTimeStamp", "true" }, { "DoNotShowXmlTxt", "true" } };
            Assert.Equal("urn:dotaz", conf.AdditionalParams.SOAPAction);
            Assert.True(conf.AdditionalParams.AppendTimeStamp);
        }

        [Fact]
        public void QueryErrorsComeBackAsCodes()
        {
            // Each failure becomes a code, not an exception: secCrypt with no certificate, plain
            // text instead of XML, envelopes "ISVS" and "99", and a closed port. Only CreateQuery
            // with an empty SrvInput throws.
            Assert.Equal("X000003", Send(StandIns.TelretiaUrl, Query, "SOA", 0, null, secCrypt: true).ExC);
            Assert.Equal("X100001", Send(StandIns.TelretiaUrl, "obec Brno", "SOA", 0, null).ExC);
            Assert.Equal("X111113", Send(StandIns.TelretiaUrl, Query, "ISVS", 0, null).ExC);
            Assert.Equal("X111112", Send(StandIns.TelretiaUrl, Query, "99", 0, null).ExC);
            Assert.Equal("X200001", Send("http://127.0.0.1:1/", Query, "SOA", 0, null).ExC);
            Assert.Throws<ResponseException>(() => new CreateQuery(new CommunicateConfiguration { SrvInput = "" }));
        }

        [Fact]
        public void ConfigurationStringsThatDontParse()
        {
            // The value "soa" is rejected because only "SOA" is accepted; ExC is XConf002, and ExT
            // names the setting that failed, as with "RSA" for SecSign.
            Response envelope = Send(StandIns.TelretiaUrl, Query, "soa", 0, null);
            Assert.Equal("XConf002", envelope.ExC);
            Assert.Equal("Envelope", envelope.ExT);
            Assert.Equal("SecSign", Send(StandIns.TelretiaUrl, Query, "SOA", 0, "RSA").ExT);
        }

        [Fact]
        public void StartSendsThroughConfiguredProxyWithSoapAction()
        {
            // a proxy on this machine that answers by itself; srvURL is reachable only through it
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the OS pick a free port, which is read back later for the config file.
            proxy.Start();
            Task<string> head = Task.Run(() =>
            {
                using (TcpClient client = proxy.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    StringBuilder received = new StringBuilder();
                    // Reads one byte at a time until the blank line that ends the headers; any
                    // body is never read.
                    while (!received.ToString().Contains("\r\n\r\n"))
                    {
                        received.Append((char)stream.ReadByte());
                    }
                    // Content-Length is 10 because the body "<a>ok</a>" is 9 characters plus the
                    // newline; Connection: close lets the client finish without waiting for more.
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 10\r\nConnection: close\r\n\r\n<a>ok</a>\n");
                    stream.Write(reply, 0, reply.Length);
                    return received.ToString();
                }
            });
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string config = Path.Combine(dir, "config.xml"), input = Path.Combine(dir, "query.xml");
            File.WriteAllText(input, Query);
            // The .invalid host never resolves, so the request can only succeed through the proxy,
            // and the proxy then sees the absolute URL in the request line.
            File.WriteAllText(config, "<Config><proxyAddress>127.0.0.1</proxyAddress><proxyPort>" + ((IPEndPoint)proxy.LocalEndpoint).Port
                + "</proxyPort><srvURL>http://telretia.invalid/</srvURL><Envelope>SOA</Envelope><SOAPAction>urn:dotaz</SOAPAction></Config>");
            try
            {
                // Arguments are the config path and then the input path; the return value 0 means
                // success.
                Assert.Equal(0, Program.Main(new[] { config, input }));
                // head.Result blocks until the listener task has answered and returned the headers
                // it received.
                Assert.StartsWith("POST http://telretia.invalid/ ", head.Result);
                Assert.Contains("SOAPAction: urn:dotaz", head.Result);

                // a CONFIG that doesn't read is reported, not thrown
                File.WriteAllText(config, "<Config><srvAut>abc</srvAut></Config>");
                // An srvAut value that does not parse makes Main return 1 instead of throwing.
                Assert.Equal(1, Program.Main(new[] { config, input }));
            }
            finally
            {
                proxy.Stop();
                Directory.Delete(dir, true);
            }
        }
    }
}
