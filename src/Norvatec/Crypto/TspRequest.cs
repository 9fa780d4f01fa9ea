/*
 * Obtains RFC 3161 timestamp tokens over HTTP and parses existing ones with BouncyCastle.
 * GetDigitalTimestamp builds a request for a digest and posts it through GetTspServerResponse,
 * which adds optional Basic credentials, a client certificate and a proxy. TestTSResponseStatus
 * then checks the reply, and only the encoded token is returned. Connection settings come from the
 * constructor arguments, or, for the parameterless constructor, from the appSettings keys declared
 * at the end of the class. ParseTimestamp needs no instance and reads the generation time, signer
 * issuer, TSA name and hashed message from either a full response or a bare token.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Collections;
using System.Configuration;
using System.IO;

using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Cms;

using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace Norvatec.Crypto
{
    public class TspRequest
    {
        /// <summary>
        /// An appSettings key that is missing comes back as null, which leaves that option off. A
        /// null URL fails only when a request is made.
        /// </summary>
        public TspRequest() : this(ConfigurationManager.AppSettings[TSP_CERT_KEY], ConfigurationManager.AppSettings[TSP_LOGIN_KEY], ConfigurationManager.AppSettings[TSP_PASSWORD_KEY], ConfigurationManager.AppSettings[TSP_URL_KEY]) { }

        public TspRequest (string ClientCertificateSn, string TspServerUrl) : this (ClientCertificateSn, null, null, TspServerUrl) { }

        public TspRequest (string login, string password, string TspServerUrl) : this(null, login, password, TspServerUrl) { }

        private bool _UseCertFromMachineStore = true;

        public TspRequest(string ClientCertificateSn, string login, string password, string TspServerUrl) {

            // Serials are upper-cased before the store lookup, and a null serial leaves client
            // certificates off.
            if (ClientCertificateSn != null)
                _ClientCertificateSn = ClientCertificateSn.ToUpper();
            _Login = login;
            _Password = password;
            _TspServerUrl = TspServerUrl;
            // The SHA-512 OID is fixed here and never reassigned, so it always matches the SHA-512
            // digest that the string overload computes.
            _HashOid = NistObjectIdentifiers.IdSha512.Id;
        }

        public bool UseCertFromMachineStore
        {
            get => _UseCertFromMachineStore;
            set => _UseCertFromMachineStore = value;
        }

        #region Public
        /// <summary>
        /// This class is the result type of ParseTimestamp. HashString gives Hash as upper-case
        /// hex, or null when Hash is null.
        /// </summary>
        public class TSInfo
        {
            public DateTime GenTime;
            public TspRequest.SubjInfo SignerIdIssuer;
            public TspRequest.SubjInfo TsaInfo;
            public byte[] Hash;

            public string HashString
            {
                get => Utils.ToHexString(Hash);
            }
        }

        public class SubjInfo
        {
            public string C;
            public string O;
            public string OU;
            public string CN;

            /// <summary>
            /// Joins the parts that are set in the order C, O, OU, CN, separated by commas. The
            /// flag named empty becomes true once any part has been written. For example, with only
            /// O=Example and CN=TSA set, the result is O=Example,CN=TSA, and with nothing set it is
            /// an empty string.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                bool empty = false;
                if (C != null)
                {
                    sb.Append("C=");
                    sb.Append(C);
                    empty = true;
                }
                if (O != null)
                {
                    if (empty)
                        sb.Append(",");
                    sb.Append("O=");
                    sb.Append(O);
                    empty = true;
                }
                if (OU != null)
                {
                    if (empty)
                        sb.Append(",");
                    sb.Append("OU=");
                    sb.Append(OU);
                    empty = true;
                }
                if (CN != null)
                {
                    if (empty)
                        sb.Append(",");
                    sb.Append("CN=");
                    sb.Append(CN);
                    empty = true;
                }
                return sb.ToString();
            }

            /// <summary>
            /// Expects a DER sequence of RDN sets and reads only the first attribute of each set,
            /// ignoring unknown attribute types. Any cast failure is swallowed and the object is
            /// returned with whatever fields were filled so far.
            /// </summary>
            internal static SubjInfo FromAsn1Object(Asn1Object seq)
            {
                SubjInfo info = null;
                try
                {
                    info = new SubjInfo();
                    foreach (DerSet set in (DerSequence)seq)
                    {
                        DerSequence subseq = (DerSequence)set[0];
                        // Get the object ID type
                        DerObjectIdentifier oID = (DerObjectIdentifier)subseq[0];
                        DerStringBase derValue = (DerStringBase)subseq[1];
                        if (oID.Id == X509Name.C.Id)
                            info.C = derValue.ToString();
                        else if (oID.Id == X509Name.CN.Id)
                            info.CN = derValue.ToString();
                        else if (oID.Id == X509Name.O.Id)
                            info.O = derValue.ToString();
                        else if (oID.Id == X509Name.OU.Id)
                            info.OU = derValue.ToString();
                    }
                }
                catch { }
                return info;
            }
        }
        #endregion

        public byte[] GetDigitalTimestamp(string data)
        {
            System.Security.Cryptography.SHA512 hash = System.Security.Cryptography.SHA512.Create();
            byte[] dataToBeStamped = hash.ComputeHash(new System.Text.UTF8Encoding().GetBytes(data));
            return GetDigitalTimestamp(dataToBeStamped, _HashOid);
        }

        public byte[] GetDigitalTimestamp(byte[] messageDigest)
        {
            return GetDigitalTimestamp(messageDigest, _HashOid);
        }

        /// <summary>
        /// SetCertReq(true) asks the TSA to include its certificate, which TestTSResponseStatus
        /// needs in order to find the signer.
        /// </summary>
        public byte[] GetDigitalTimestamp(byte[] messageDigest, string hashOid)
        {
            TimeStampRequestGenerator tsRequestGenerator = new TimeStampRequestGenerator();
            tsRequestGenerator.SetCertReq(true);

            DateTime currDateTime = DateTime.Now;
            // The nonce adds the current ticks to the milliseconds since system start, so it
            // differs from request to request.
            BigInteger nonce = BigInteger.ValueOf(currDateTime.Ticks + Environment.TickCount);
            TimeStampRequest tsRequest = tsRequestGenerator.Generate(hashOid, messageDigest, nonce);

            byte[] tsRequestBytes = tsRequest.GetEncoded();
            byte[] tsResponseBytes = GetTspServerResponse(tsRequestBytes);
            TimeStampResponse tsResp = null;
            try
            {
                tsResp = new TimeStampResponse(tsResponseBytes);
            }
            catch (TspException ex)
            {
                throw new Exception("Chyba při načítání časového razítka", ex);
            }

            // Throws unless the status is granted, the imprint algorithm and digest echo the
            // request, and the signer certificate passes TspUtil.ValidateCertificate.
            TestTSResponseStatus(tsResp, messageDigest, hashOid);

            //-- response is correct. We will return tsRequst's timestamp. --//
            tsResponseBytes = tsResp.TimeStampToken.GetEncoded();
            // Only the token is returned, without the response status wrapper, and ParseTimestamp
            // accepts this form.
            return tsResponseBytes;
        }

        /// <summary>
        /// Maps the PKIStatus values 0 to 5 to their names. Any other value, including a negative
        /// one, gives unknown.
        /// </summary>
        public static string GetTimestampResponseStatusName(int status)
        {
            switch (status)
            {
                case (int)PkiStatus.Granted: return "granted";
                case (int)PkiStatus.GrantedWithMods: return "grantedWithMods";
                case (int)PkiStatus.Rejection: return "rejection";
                case (int)PkiStatus.Waiting: return "waiting";
                case (int)PkiStatus.RevocationWarning: return "revocationWarning";
                case (int)PkiStatus.RevocationNotification: return "revocationNotification";
                default: return "unknown";
            }
        }

        private void TestTSResponseStatus (TimeStampResponse tsResp, byte[] messageDigest, string hashOid)
        {
            if (tsResp == null)
                throw new ArgumentNullException("tsResp");

            // Both Granted and GrantedWithMods count as success. The message shows the numeric
            // status, its name, the failure bits as eight hex digits and any status text. For
            // example, failure info 4 becomes 0x00000004, and null parts add nothing to the
            // concatenation.
            if (tsResp.Status != (int)PkiStatus.Granted && tsResp.Status != (int)PkiStatus.GrantedWithMods)
            {
                string stat = tsResp.GetStatusString();
                PkiFailureInfo failInfo = tsResp.GetFailInfo();
                throw new Exception(
                    string.Format ("Chyba časového razítka: Status = {0} ({1})",
                        tsResp.Status, GetTimestampResponseStatusName(tsResp.Status))
                        + (failInfo != null ? ", failureInfo=0x" + failInfo.IntValue.ToString("X8") : null)
                        + (stat != null ? ", " + stat : null));
            }

            //-- all fields must match. --//
            if (tsResp.TimeStampToken.TimeStampInfo.MessageImprintAlgOid != hashOid)
                throw new Exception("Chyba časového razítka: Nesouhlasí algoritmus hashe");
            // The digest must match byte for byte, so a reply that stamps a different digest is
            // rejected.
            if (!Org.BouncyCastle.Utilities.Arrays.AreEqual(messageDigest, tsResp.TimeStampToken.TimeStampInfo.GetMessageImprintDigest()))
                throw new Exception("Chyba časového razítka: Nesouhlasí hash");

            //-- Test the signing certificate (like CAdES) --//
            {
                // Picks the certificate that matches the token's SignerID from those embedded in
                // the token. First throws if none matches.
                Org.BouncyCastle.X509.X509Certificate signCert = tsResp.TimeStampToken.GetCertificates().EnumerateMatches(tsResp.TimeStampToken.SignerID).First();
                try
                {
                    TspUtil.ValidateCertificate(signCert);
                }
                catch (Exception ex)
                {
                    throw new Exception("Chyba časového razítka: " + ex.Message, ex);
                }
            }
        }

        public byte[] GetTspServerResponse(byte[] tsReq)
        {
            byte[] responseBytes = null;

            try
            {
                HttpWebRequest tspRequest = (HttpWebRequest)WebRequest.Create(_TspServerUrl);
                // KeepAlive is off, so the connection closes after this single exchange.
                tspRequest.KeepAlive = false;

                //proxy
                try
                {
                    // A proxy is applied only when both host and port are set. A bad port string,
                    // or any other error here, is swallowed and the request goes out without a
                    // proxy.
                    string proxyHost = ConfigurationManager.AppSettings[TSP_PROXY_HOST_KEY];
                    string proxyPortString = ConfigurationManager.AppSettings[TSP_PROXY_PORT_KEY];
                    if (!string.IsNullOrEmpty(proxyHost) && !string.IsNullOrEmpty(proxyPortString))
                    {
                        int proxyPort = Convert.ToInt32(proxyPortString);
                        tspRequest.Proxy = new WebProxy(proxyHost, proxyPort);
                    }
                }
                catch { }

                // Credentials
                if (_Login != null && _Password != null)
                {
                    // Basic credentials are registered for the exact service URI and are used only
                    // when both login and password are set. PreAuthenticate is enabled only for
                    // https URLs.
                    CredentialCache cache = new CredentialCache();
                    tspRequest.Credentials = cache;
                    cache.Add(new Uri(_TspServerUrl), "Basic", new NetworkCredential(_Login, _Password));
                    if (_TspServerUrl.StartsWith ("https://"))
                        tspRequest.PreAuthenticate = true;
                }


                if (_ClientCertificateSn != null)
                {
                    System.Security.Cryptography.X509Certificates.X509Certificate cert = null;
                    // UseCertFromMachineStore selects exactly one store. If the serial is not
                    // found there, the request goes without a client certificate and the other
                    // store is not tried.
                    if (_UseCertFromMachineStore)
                    {
                        cert = CertStoreHelper.GetCertFromMachineStore(_ClientCertificateSn);
                        if (cert != null)
                            tspRequest.ClientCertificates.Add(cert);
                    }
                    
                    if (!_UseCertFromMachineStore)
                    {
                        cert = CertStoreHelper.GetCertFromUserStore(_ClientCertificateSn);
                        if (cert != null)
                        {
                            tspRequest.ClientCertificates.Add(cert);
                        }
                    }
                }

                tspRequest.Method = "POST";
                tspRequest.ContentType = "application/timestamp-query";
                // The body is the DER-encoded request, written in one piece with the RFC 3161
                // query media type.
                tspRequest.ContentLength = tsReq.Length;

                System.IO.Stream reqStream = tspRequest.GetRequestStream();
                reqStream.Write(tsReq, 0, tsReq.Length);
                reqStream.Close();

                HttpWebResponse resp = (HttpWebResponse)tspRequest.GetResponse();
                // Any other Content-Type, for example an HTML error page, is refused before the
                // body is read.
                if (resp.ContentType != "application/timestamp-reply")
                    throw new Exception("Expected Content-Type application/timestamp-reply, received " + resp.ContentType);

                // A base64 content encoding is decoded from text; otherwise the raw body is copied
                // as bytes.
                if (resp.ContentEncoding != null && resp.ContentEncoding.Equals("base64", StringComparison.InvariantCultureIgnoreCase))
                {
                    responseBytes = Convert.FromBase64String(new StreamReader(resp.GetResponseStream()).ReadToEnd());
                }
                else
                {
                    MemoryStream ms = new MemoryStream();
                    CopyStream(resp.GetResponseStream(), ms);
                    responseBytes = ms.ToArray();
                }
                // Only WebException is wrapped below, so the Content-Type exception and other
                // errors propagate as thrown.
                try { resp.Close(); }
                catch { }
    
            }
            catch (WebException ex)
            {
                throw new Exception("Chyba při komunikaci se serverem", ex);
            }

            return responseBytes;
        }

        private string _ClientCertificateSn;
        private string _Login;
        private string _Password;
        private string _TspServerUrl;
        private string _HashOid;
        
        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0, and leaves both streams open.
        /// </summary>
        private static void CopyStream(System.IO.Stream input, System.IO.Stream output)
        {
            byte[] buffer = new byte[4096];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
            output.Flush();
        }

        public static TSInfo ParseTimestamp (string b64data) {
            return ParseTimestamp(Convert.FromBase64String(b64data));
        }

        /// <summary>
        /// Accepts either a full TimeStampResponse or a bare token encoded as CMS SignedData.
        /// Parsing as a response is tried first, and a TspException triggers the token fallback. If
        /// the fallback also fails, the first error is reported as the inner exception.
        /// </summary>
        public static TSInfo ParseTimestamp(byte[] data)
        {
            TimeStampResponse tResp;
            TimeStampToken tToken;
            try
            {
                tResp = new TimeStampResponse(data);
                // Statuses above GrantedWithMods throw a plain Exception, which the TspException
                // handler does not catch, so a rejected response is not retried as a token.
                if (tResp.Status > (int)PkiStatus.GrantedWithMods)
                    throw new Exception("Chyba časového razítka: TResp.Status = " + tResp.Status);
                tToken = tResp.TimeStampToken;
            }
            catch (TspException error1)
            {
                try
                {
                    tToken = new TimeStampToken(new CmsSignedData(data));
                }
                catch (Exception)
                {
                    throw new Exception("Chyba při otevírání časového razítka", error1);
                }
            }

            // GenTime is rebuilt from ticks with kind Utc, TsaInfo is null when the token names no
            // TSA, and Hash is the stamped message imprint.
            return new TSInfo()
            {
                GenTime = new DateTime(tToken.TimeStampInfo.GenTime.Ticks, DateTimeKind.Utc),
                SignerIdIssuer = SubjInfo.FromAsn1Object(tToken.SignerID.Issuer.ToAsn1Object()),
                TsaInfo = tToken.TimeStampInfo.Tsa == null ? null : SubjInfo.FromAsn1Object(tToken.TimeStampInfo.Tsa.Name.ToAsn1Object()),
                Hash = tToken.TimeStampInfo.TstInfo.MessageImprint.GetHashedMessage()
            };
        }

        private const string TSP_URL_KEY = "Norvatec.Crypto.TspService.Url";
        private const string TSP_CERT_KEY = "Norvatec.Crypto.TspService.Cert";
        private const string TSP_LOGIN_KEY = "Norvatec.Crypto.TspService.Login";
        private const string TSP_PASSWORD_KEY = "Norvatec.Crypto.TspService.Password";
        private const string TSP_PROXY_HOST_KEY = "Norvatec.Crypto.TspService.Proxy.Host";
        private const string TSP_PROXY_PORT_KEY = "Norvatec.Crypto.TspService.Proxy.Port";

    }
}
