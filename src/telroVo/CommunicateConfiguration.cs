using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using Norvatec.Crypto;


namespace telroVo
{
    /// <summary>
    /// Konfigurační třída pro komunikaor s telreTia serverem
    /// </summary>
    [Serializable()]
    [XmlRoot(ElementName = "Config")]
    public class CommunicateConfiguration:Configuration
    {
        /// <summary>
        /// URL cílové služby telreTia
        /// </summary>
        [XmlElement("srvURL")]
        public string SrvUrl;          //URL služby telreTia serveru URL
        /// <summary>
        /// Vstup pro telreTia server
        /// </summary>
        [XmlIgnore]
        public string SrvInput;        //Vstup pro telreTia server - může být soubor, query nebo text obsahující urích v sobě

        /// <summary>
        /// Adresář s SSL certifikáty (*.cer) nebo Sha256 otisky (*.sha256)
        ///  </summary>
        [XmlElement("srvCert")]
        public string SrvCert;         //Uri to directory with SSL certificates (of telreTia HTTPS>= provider) both id thumpbint form (*.sha256) or certificate file (*.cer)

        /// <summary>
        /// Sériové číslo certiifkátu použitého pro XML podpis zprávy - pokud je prázdne bere se první nalezený certifikát
        /// </summary>
        [XmlElement("xmlSignCertSn")]
        public string XmlSignCertSn;   //certificate SN to sing xml messages first (empty = first found certificate)

        /// <summary>
        /// Způsob autentizace vůči telreTia serveru
        /// </summary>
        [XmlElement("srvAut")]
        public int? SrvAut;            //Authentification method
        /// <summary>
        /// Uživatelské jméno autentizace vůči telreTia serveru
        /// </summary>
        public string SrvLogin;        //Authentification login
        /// <summary>
        /// Heslo pro autentizace vůči telreTia serveru
        /// </summary>
        [XmlElement("srvPwd")]
        public string SrvPwd;          //authentification password
        /// <summary>
        /// Výstup operace klienta, bývá výpisovým souborem v csv formátu
        /// </summary>
        [XmlElement("srvUcer")]
        public string SrvUcer;         //Directory where to store created file (if processed by client)

        /// <summary>
        /// NORVATEC SOAP obálka odesílanáé zprávy
        /// </summary>
        [XmlIgnore]
        public Envelope? Envelope;     //Envelope type selected

        /// <summary>
        /// Přidat k odesílané xml zprávě prvky UIDKey, TimeStamp, AppInfo
        /// </summary>
        [XmlIgnore]
        public AppendIAA? AppendIAA;   //Add elements UIDKey, TimeStamp, AppInfo
        /// <summary>
        /// Identifikátor systému který odesílá zprávu
        /// </summary>
        [XmlElement("systemID")]
        public string SystemID;        //elements UIDKey, TimeStamp, AppInfo

        /// <summary>
        /// Typ bezpečnosti zprávy - tO/telreTia podpis nebo SHA512hash
        /// </summary>
        [XmlIgnore]
        public SecSign? SecSign;       //TELRETIA = telreTia signature; TELRETIA512 - telreTia512signature method; SHA512HASH use sha512 hash; NONE - Do not secure message
        /// <summary>
        ///  Má se odesílaná zpráva šifrovat?
        /// </summary>
        [XmlElement("secCrypt")]
        public string SecCryptString;//Encrypt message
        /// <summary>
        /// Heslo pro LDAP i v případě přístupu k SHA512 ohodnocení - osolení.
        /// </summary>
        [XmlElement("LdapPassword")]
        public string LdapPassword;    //Is present also for SHA512 hashing
        /// <summary>
        /// Heslo v SHA512 hashi zakódováno - pokud je zadáván ve své plné podobě jako parametr LdaoPassword,tento parametr se neuvádí.
        /// </summary>
        [XmlElement("LdapPasswordHash")]
        public string LdapPasswordHash;//Same as in LdapPassword incoded in hash512

        /// <summary>
        /// Written only when set; AdditionalParams copies it back out, and _Communicate sends it as
        /// a header only when it is not empty.
        /// </summary>
        [XmlElement("SOAPAction")]
        public string SOAPAction;      //Add SOAPAction header parameter

        /// <summary>
        /// Kept as the raw string so the XML holds exactly what was written; the
        /// SignatureHashAlgorithm getter parses it again on every read.
        /// </summary>
        private string _SignatureHashAlgorithmStr; //Digest algorithm used for signature creation

        /// <summary>
        /// URL časová razítka
        /// </summary>
        public string TimeStampUrl;    //Time Stamp URL

        /// <summary>
        /// Má se přidat časové razítko k odesílané zprávě?
        /// </summary>
        [XmlElement("AppendTimeStamp")]
        public string AppendTimeStampString;//Add Time Stamp element to send XML

        /// <summary>
        /// Same raw-string storage as _SignatureHashAlgorithmStr, read back through
        /// TimeStampHashAlgorithm.
        /// </summary>
        private string _TimeStampHashAlgorithmStr; //Digest algorithm used for Time Stamp denerating

        static CommunicateConfiguration()
        {
        }
        /// <summary>
        /// Obdobné jako ShouldSerialize{Name}, ale pro nullable typy - předchází chybě (Váóexception) při přířazení null
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializeSrvAut()
        {
            //Property is null
            return SrvAut != null; 
        }



        /// <summary>
        /// NORVATEC SOAP obálka odesílanáé zprávy jako string
        /// </summary>
        [XmlElement("Envelope")]
        public string EnvelopeAsString 
        {
            // Envelope is nullable, so a null value gives an empty string here rather than
            // throwing.
            get {
                return this.Envelope.ToString();
            }
            set {
                // An empty or missing value means no envelope, not an error, so EnvelopeAsString
                // never leaves Envelope null after it has been set.
                if (String.IsNullOrEmpty(value))
                {
                    this.Envelope = telroVo.Envelope.NO;
                    return;
                }
                try
                {
                    // The name must match the case exactly, unlike AppendIAA and SecSign, which
                    // are upper-cased first; a numeric string is also accepted by Enum.Parse.
                    this.Envelope = (Envelope)System.Enum.Parse(typeof(Envelope), value);
                }catch 
                {
                    // Any parse failure is turned into XConf002 with the element name, so callers
                    // see one configuration error code.
                    throw new ResponseException("XConf002", "Envelope");
                }
            }
        }

        /// <summary>
        /// NORVATEC SOAP obálka odesílanáé zprávy jako string (synonym)
        /// </summary>
        [XmlElement("envelopeType")]
        public string EnvelopeTypeAsString
        {
            get
            {
                // Both element names feed the same value; if both appear in the XML, whichever the
                // serializer reads last wins.
                return EnvelopeAsString;
            }
            set
            {
                EnvelopeAsString = value;
            }
        }
        /// <summary>
        /// Obdobné jako ShouldSerialize{Name}, ale pro nullable typy - předchází chybě (Váóexception) při přířazení null
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializeEnvelope()
        {
            //Property is null
            return this.Envelope != null;
        }

        /// <summary>
        /// NORVATEC přídat prvky appInfo,TimeSstamp a uídKEy jako string
        /// </summary>
        [XmlElement("appendIAA")]
        public string AppendIAAAsString
        {
            get {
                // AppendIAA is nullable, so a null value gives an empty string here rather than
                // throwing.
                return this.AppendIAA.ToString();
            }
            set {
                // An empty value maps to NONE, which CreateQuery treats as "do not add UIDkey,
                // TimeStamp and AppInfo".
                if (String.IsNullOrEmpty(value))
                {
                    this.AppendIAA = telroVo.AppendIAA.NONE;
                    return;
                }
                try
                {
                    // The value is upper-cased, so any casing of a member name works; DoComunicate
                    // passes a number as text, which Enum.Parse also accepts.
                    this.AppendIAA = (AppendIAA)System.Enum.Parse(typeof(AppendIAA), value.ToUpper());
                }catch
                {
                    throw new ResponseException("XConf002", "AppendIAA");
                }
            }
        }
        /// <summary>
        /// Způsob zabezpečení NORVATEC zprávy jako string
        /// </summary>
        [XmlElement("secSign")]
        public string SecSignAsString
        {
            get {
                return this.SecSign.ToString();
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    // Unlike Envelope and AppendIAA, an empty value leaves SecSign null, and
                    // CreateQuery treats null as no signing.
                    this.SecSign =null;
                    return;
                }
                try
                {
                    this.SecSign = (SecSign)System.Enum.Parse(typeof(SecSign), value.ToUpper());
                }
                catch
                {
                    throw new ResponseException("XConf002", "SecSign");
                }
            }
        }
        /// <summary>
        /// Má se odesílaná zpráva šifrovat?
        /// </summary>
        [XmlIgnore] //Serialized as SecCryptString
        public bool? SecCrypt {
            get {
                try
                {
                    // Anything bool.Parse rejects, including null, reads as null instead of
                    // throwing, so a bad value behaves like "not set".
                    return bool.Parse(SecCryptString);
                }catch { }
                return null;
            }
            set {
                // Assigning null stores an empty string, which then reads back as null.
                SecCryptString=value.ToString();
            }
        }
        /// <summary>
        /// Rozchytí additional params string a encoduje je na to parametry třídy
        /// </summary>
        [XmlIgnore]
        public AdditionalParams AdditionalParams
        {
            get {
                // A new snapshot is built on every read, so changing the returned object does not
                // change the configuration.
                return new AdditionalParams(this);
            }
        }
        /// <summary>
        /// Slovník s method parametry
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, string> AdditionalParamsAsDictionary
        {
            set
            {
                // A null or empty dictionary leaves the configuration unchanged.
                if (value !=null && value.Count>0)
                {
                    Type t = this.GetType();
                    // Each entry named like a public field of AdditionalParams, ignoring case, is
                    // converted to that field's type and set on the member of the same name here.
                    foreach (KeyValuePair<string, string> entry in value)
                    {
                        try
                        {
                            // Entries with no matching member, or whose value cannot be
                            // assigned, are skipped silently by the empty catch.
                            FieldInfo ap = this.AdditionalParams.GetType().GetField(entry.Key, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                            t.InvokeMember(ap.Name, BindingFlags.SetField | BindingFlags.SetProperty | BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance, null, this,
                                new object[] { Convert.ChangeType(entry.Value, Nullable.GetUnderlyingType(ap.FieldType) ?? ap.FieldType) });
                        }
                        catch { }
                    }
                }
            }
        }

        [XmlIgnore]
        public SigHashAlgorithm? SignatureHashAlgorithm
        {
            get
            {
                // Parsing again on read means a bad stored string throws XConf002 here, not only
                // when it is set.
                return ParseSigHashAlgorithm(_SignatureHashAlgorithmStr, "SignatureHashAlgorithm");
            }
            set
            {
                // Assigning null stores an empty string, which reads back as null.
                _SignatureHashAlgorithmStr = value.ToString();
            }
        }
        [XmlElement("SignatureHashAlgorithm")] //Serialized to this name as SignatureHashAlgorithmAsString
        public string SignatureHashAlgorithmAsString
        {
            get {
                return _SignatureHashAlgorithmStr;
            }
            set
            {
                // The value is only parsed to check it; an invalid name throws XConf002 before the
                // field is changed, so a bad value is never stored.
                ParseSigHashAlgorithm(value, "SignatureHashAlgorithm");
                _SignatureHashAlgorithmStr = value;
            }
        }

        [XmlIgnore]
        public SigHashAlgorithm? TimeStampHashAlgorithm
        {
            get
            {
                return ParseSigHashAlgorithm(_TimeStampHashAlgorithmStr, "TimeStampHashAlgorithm");
            }
            set
            {
                _TimeStampHashAlgorithmStr = value.ToString();
            }
        }
        [XmlElement("TimeStampHashAlgorithm")] //Serialized to this name as SignatureHashAlgorithmAsString
        public string TimeStampHashAlgorithmAsString
        {
            get {
                return _TimeStampHashAlgorithmStr;
            }
            set
            {
                // Checked first, as for SignatureHashAlgorithmAsString, so an invalid name throws
                // and the stored value stays as it was.
                ParseSigHashAlgorithm(value, "TimeStampHashAlgorithm");
                _TimeStampHashAlgorithmStr = value;
            }
        }

        /// <summary>
        /// Null or empty gives null; any other string must be an exact, case-sensitive member name
        /// or number of SigHashAlgorithm, otherwise XConf002 is thrown with propertyName.
        /// </summary>
        private SigHashAlgorithm? ParseSigHashAlgorithm(string str, string propertyName)
        {
            SigHashAlgorithm outAlg;

            if (!string.IsNullOrEmpty(str))
            {
                try
                {
                    outAlg = (SigHashAlgorithm)Enum.Parse(typeof(SigHashAlgorithm), str);
                }
                catch
                {
                    throw new ResponseException("XConf002", propertyName);
                }
            }
            else return null;

            return outAlg;
        }

        /// <summary>
        /// Má se přidat časové razítko?
        /// </summary>
        [XmlIgnore]
        public bool? AppendTimeStamp
        {
            get
            {
                try
                {
                    // Parsed on every read, as in SecCrypt; an unparsable or missing value reads
                    // as null.
                    return bool.Parse(this.AppendTimeStampString);
                }
                catch { }
                return null;
            }
            set
            {
                AppendTimeStampString = value.ToString();
            }
        }
    }
    /// <summary>
    /// Subset of CommunicateConfiguration passed on as method parameters; DoNotShowXmlTxt is not
    /// filled from the configuration.
    /// </summary>
    public class AdditionalParams
    {
        /// <summary>
        /// Add SOAPAction header parameter
        /// </summary>
        public string SOAPAction;      //Add SOAPAction header parameter
        /// <summary>   
        /// Time Stamp URL
        /// </summary>
        public string TimeStampUrl;    //Time Stamp URL - if sing used
        /// <summary>
        /// Add Time Stamp element to sended XML if sign used
        /// </summary>
        public bool? AppendTimeStamp;  //Add Time Stamp element to sended XML if sing used
        /// <summary>
        /// Don't show output XML text in client's main window.
        /// </summary>
        public bool? DoNotShowXmlTxt; //don shows output XMl text in client's main window.

        public AdditionalParams() { }

        public AdditionalParams(CommunicateConfiguration conf)
        {
            this.SOAPAction = conf.SOAPAction;
            this.TimeStampUrl = conf.TimeStampUrl;
            this.AppendTimeStamp = conf.AppendTimeStamp;
        }
    }
}
