using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

using iTextSharp.text;
using iTextSharp.text.pdf;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;

namespace Norvatec.Crypto
{
    public class PdfSigner
    {
        /// <summary>
        /// Certificate used to sign the time stamp token
        /// </summary>
        private X509Certificate2 _TSCert;

        /// <summary>
        /// Certificate used for the PDF signature
        /// </summary>
        private X509Certificate2 _SigCert;

        /// <summary>
        /// Cached result of building the certificate chain
        /// </summary>
        private bool? _HasCertificateChain;

        /// <summary>
        /// Cached size of the certificate chain in bytes
        /// </summary>
        private int? _CertificateChainSize;

        /// <summary>
        /// Is font directories already registered in MS iText FontFactory
        /// </summary>
        private static bool _FontDirectoriesRegistered = false;

        /// <summary>
        /// this singleton object is used just for lock
        /// </summary>
        private static object _RegisterFontDirectoriesLock = new object();

        /// <summary>
        /// Argument s pro callback nastavení PDF podpisu a jeho vzhledu
        /// </summary>
        public class ModifySignatureAppearanceArgs
        {
            #region Public fields

            /// <summary>
            /// READ ONLY Podkladový PDF reader poskytující informace o dokumentu
            /// </summary>
            public readonly PdfReader Reader;

            /// <summary>
            /// READ ONLY Důvod podepsání
            /// </summary>
            public readonly string Reason;

            /// <summary>
            /// READ ONLY Lokalita podepsání
            /// </summary>
            public readonly string Location;

            /// <summary>
            /// READ ONLY Datum podepsání
            /// </summary>
            public readonly DateTime SignDate;

            /// <summary>
            /// READ ONLY Certifikát použitý pro podpis
            /// </summary>
            public readonly X509Certificate2 Certificate;

            #endregion

            #region Constructor

            /// <summary>
            /// Konstruktor
            /// </summary>
            /// <param name="reader">Podkladový PDF reader poskytující informace o dokumentu</param>
            /// <param name="reason">Důvod podepsání</param>
            /// <param name="location">Lokalita podepsání</param>
            /// <param name="signDate">Datum podepsání</param>
            /// <param name="certificate">Certifikát použitý pro podpis</param>
            public ModifySignatureAppearanceArgs(PdfReader reader, string reason, string location, DateTime signDate, X509Certificate2 certificate)
            {
                Reader = reader;
                Reason = reason;
                Location = location;
                SignDate = signDate;
                Certificate = certificate;
            }
            #endregion

            #region Public properties

            /// <summary>
            /// READ ONLY Počet stránek v PDF (read only)
            /// </summary>
            public int PdfPageCount => Reader.NumberOfPages;

            #endregion
        }

        /// <summary>
        /// Delegát pro callback nastavení PDF podpisu a jeho vzhledu
        /// </summary>
        public delegate void ModifySignatureAppearanceCallback(PdfSigner sender, bool usingExistingSigField, PdfSignatureAppearance sap, ModifySignatureAppearanceArgs parameters);

        public delegate void PreSignCallback(PdfSigner sender, PdfReader reader, bool mustAppend);


        public static void RegisterFontDirectoriesOnce()
        {
            // Double-checked locking: the first test avoids taking the lock once registration is
            // done, and the second prevents two threads from both registering.
            if(!_FontDirectoriesRegistered)
            {
                lock(_RegisterFontDirectoriesLock)
                {
                    //Is font directories already registered in MS iText FontFactory ? (Check already done outside lock for performance. Repeat there to make thread safe)
                    if(!_FontDirectoriesRegistered)
                    {
                        //Register font directories. (need to be here before any PDF is parsed)
                        iTextSharp.text.FontFactory.RegisterDirectories();
                        _FontDirectoriesRegistered = true;
                    }
                }
            }

        }

        /// <summary>
        /// Initializes a PDF signer using the given store and SHA256 hashing function.
        /// </summary>
        /// <param name="certSn">Alias/serial number of certificate to sign the PDF. May be null to set later.</param>
        public PdfSigner(StoreLocation certStore, string certSn) :
            this(certStore, certSn, null, null, null, null, SigHashAlgorithm.SHA256) { }

        /// <summary>
        /// Initializes a PDF signer using the given store and hash algorithm.
        /// </summary>
        /// <param name="useDefaultTimestamp">Use default timestamp provider</param>
        public PdfSigner(StoreLocation certStore, string certSn, bool useDefaultTimestamp, SigHashAlgorithm hashAlgo)
        {
            CertStoreLocation = certStore;
            CertificateSN = certSn;

            TimestampUrl = null;
            TimestampLogin = null;
            TimestampPassword = null;
            TimestampCertSN = null;
            UseDefaultTimestampSvc = useDefaultTimestamp;

            HashAlgorithm = hashAlgo;
            UseExistingSignatureField = true;

            ModifySignatureAppearance = null;
        }

        /// <summary>
        /// Initializes a PDF signer using the given store and SHA256 hashing function.
        /// </summary>
        /// <param name="certSn">Alias/serial number of certificate to sign the PDF. May be null to set later.</param>
        /// <param name="timestampUrl">URL for a RFC3161-compliant Time Stamping Authority. May be null if no timestamp wanted.</param>
        /// <param name="timestampLogin">Login for the Timestamp Server. May be null.</param>
        /// <param name="timestampPwd">Password for the Timestamp Server. May be null.</param>
        public PdfSigner(StoreLocation certStore, string certSn, string timestampUrl, string timestampLogin, string timestampPwd) :
            this(certStore, certSn, timestampUrl, timestampLogin, timestampPwd, null, SigHashAlgorithm.SHA256) { }

        /// <summary>
        /// Initializes a PDF signer.
        /// </summary>
        /// <param name="certSn">Alias/serial number of certificate to sign the PDF. May be null to set later.</param>
        /// <param name="timestampUrl">URL for a RFC3161-compliant Time Stamping Authority. May be null if no timestamp wanted.</param>
        /// <param name="timestampLogin">Login for the Timestamp Server. May be null.</param>
        /// <param name="timestampPwd">Password for the Timestamp Server. May be null.</param>
        /// <param name="timestampCertSn">Alias/serial number of a certificate used to sign the timestamp itself.</param>
        public PdfSigner(StoreLocation certStore, string certSn, string timestampUrl, string timestampLogin, string timestampPwd, string timestampCertSn, SigHashAlgorithm hashAlgo)
        {
            CertStoreLocation = certStore;
            CertificateSN = certSn;

            TimestampUrl = timestampUrl;
            TimestampLogin = timestampLogin;
            TimestampPassword = timestampPwd;
            TimestampCertSN = timestampCertSn;
            UseDefaultTimestampSvc = false;

            HashAlgorithm = hashAlgo;
            UseExistingSignatureField = true;

            ModifySignatureAppearance = null;
        }

        /// <summary>
        /// Initializes a PDF signer using StoreLocation.CurrentUser and SHA256 hashing function.
        /// </summary>
        /// <param name="certSn">Alias/serial number of certificate to sign the PDF. May be null to set later.</param>
        /// <param name="timestampUrl">URL for a RFC3161-compliant Time Stamping Authority. May be null if no timestamp wanted.</param>
        /// <param name="timestampLogin">Login for the Timestamp Server. May be null.</param>
        /// <param name="timestampPwd">Password for the Timestamp Server. May be null.</param>
        public PdfSigner(string certSn, string timestampUrl, string timestampLogin, string timestampPwd) :
            this(certSn, timestampUrl, timestampLogin, timestampPwd, null) { }

        /// <summary>
        /// Initializes a PDF signer using StoreLocation.CurrentUser and SHA256 hashing function.
        /// </summary>
        /// <param name="certSn">Alias/serial number of certificate to sign the PDF. May be null to set later.</param>
        /// <param name="timestampUrl">URL for a RFC3161-compliant Time Stamping Authority. May be null if no timestamp wanted.</param>
        /// <param name="timestampLogin">Login for the Timestamp Server. May be null.</param>
        /// <param name="timestampPwd">Password for the Timestamp Server. May be null.</param>
        /// <param name="timestampCertSn">Alias/serial number of a certificate used to sign the timestamp itself.</param>
        public PdfSigner(string certSn, string timestampUrl, string timestampLogin, string timestampPwd, string timestampCertSn) :
                        this(StoreLocation.CurrentUser, certSn, timestampUrl, timestampLogin, timestampPwd, timestampCertSn, SigHashAlgorithm.SHA256)
        { }

        /// <summary>
        /// Hash algorithm that will be use to calculate of signature
        /// </summary>
        public SigHashAlgorithm HashAlgorithm { get; set; }

        /// <summary>
        /// Hash algorithm that will be use to calculate of timestamp. If null, hash algorithm of signature will be used.
        /// </summary>
        public SigHashAlgorithm? TimestampHashAlgorithm { get; set; }

        /// <summary>
        /// Should the first empty AcroFields.Field of type unsigned signature be used instead of adding a new one ?
        /// </summary>
        public bool UseExistingSignatureField { get; set; }

        /// <summary>
        /// Which store will be use (LocalMachine / CurrentUser)
        /// </summary>
        public StoreLocation CertStoreLocation { get; set; }

        /// <summary>
        /// Sets or gets the alias/serial number of the certificate for the PDF signature
        /// </summary>
        public string CertificateSN
        {
            get
            {
                return _SigCert == null ? null : _SigCert.SerialNumber;
            }
            set
            {
                if(value == null)
                {
                    _SigCert = null;
                    _HasCertificateChain = null;
                    _CertificateChainSize = null;
                }
                else
                {
                    if(value == string.Empty)
                        throw new ArgumentException("Číslo certifikátu nemůže být prázdné");
                    // The certificate is looked up in the store given by CertStoreLocation, so
                    // that property must be set before the serial number.
                    X509Certificate2 cert = CertStoreHelper.GetCertFromStore(value, new X509Store(StoreName.My, CertStoreLocation));
                    if(cert == null)
                        throw new Exception("Nenalezen certifikát pro podpis číslo " + value + " v úložišti " + CertStoreLocation.ToString());
                    SetSignatureCertificate(cert);
                }
            }
        }

        /// <summary>
        /// URL of timestamping provider for timestamp extension
        /// </summary>
        public string TimestampUrl { get; set; }

        /// <summary>
        /// Login for timestamping provider
        /// </summary>
        public string TimestampLogin { get; set; }

        /// <summary>
        /// Password for timestamping provider
        /// </summary>
        public string TimestampPassword { private get; set; }

        /// <summary>
        /// Sets the certificate by serial number for the time stamp token
        /// </summary>
        public string TimestampCertSN
        {
            get
            {
                return _TSCert == null ? null : _TSCert.SerialNumber;
            }
            set
            {
                if(value == null)
                {
                    _TSCert = null;
                }
                else
                {
                    X509Certificate2 cert = CertStoreHelper.GetCertFromStore(value, new X509Store(StoreName.My, CertStoreLocation));
                    if(cert == null)
                        throw new Exception("Nenalezen certifikát pro časovou značku číslo " + value + " v úložišti " + CertStoreLocation.ToString());
                    _TSCert = cert;
                }
            }
        }

        public bool UseDefaultTimestampSvc { get; set; }

        /// <summary>
        /// Callback invoked before the signature is created
        /// </summary>
        public PreSignCallback PreSignAction { get; set; }

        /// <summary>
        /// Callback to change parameters of signature appearance
        /// </summary>
        public ModifySignatureAppearanceCallback ModifySignatureAppearance { get; set; }

        /// <summary>
        /// Priame nastavenie certifikatu pre PDF podpis pomocou objketu triedy X509Certificate2
        /// </summary>
        /// <param name="cert">Objekt triedy X509Certificate2 s certifikatom pre podpis PDF</param>
        /// <exception cref="System.ArgumentException">Generovana ak certifikat nema privatny kluc</exception>
        public void SetSignatureCertificate(X509Certificate2 cert)
        {
            if(cert == null)
            {
                _SigCert = null;
                _HasCertificateChain = null;
                _CertificateChainSize = null;
            }
            else
            {
                // Only a certificate with a private key can sign. Replacing the certificate clears
                // the cached chain data, which belonged to the old one.
                if(!cert.HasPrivateKey)
                    throw new ArgumentException("Certifikát číslo " + cert.SerialNumber + " nelze použít k podepsání - nemá privátní klíč");
                _SigCert = cert;
                _HasCertificateChain = null;
                _CertificateChainSize = null;
            }
        }

        /// <summary>
        /// Estimates the size of the certificate chain and stores it in _CertificateChainSize and _HasCertificateChain.
        /// </summary>
        /// <returns>Size of the chain in bytes</returns>
        private int _GetCertificateChainSize()
        {
            if(_CertificateChainSize != null)
                return (int)_CertificateChainSize;

            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
            chain.ChainPolicy.VerificationTime = DateTime.Now;

            // When Build fails, the chain elements found so far are still counted, and the
            // signature later includes only the end certificate.
            bool hasChain = chain.Build(_SigCert);

            int length = 0;
            foreach(var ch in chain.ChainElements)
                length += ch.Certificate.RawData.Length;

            // Cache the results
            _CertificateChainSize = length;
            _HasCertificateChain = hasChain;

            return length;
        }

        /// <summary>
        /// Odhaduje velikost obálky podpisu/obnovení časové značky.
        /// </summary>
        /// <returns>Odhadnutá velikost v bajtech.</returns>
        private int _EstimateSignatureBlobSize(PdfSignatureSubFilter subFilter, bool useTimestamp)
        {
            int blobSize = 0;

            switch (subFilter)
            {
                case PdfSignatureSubFilter.ETSI_CADES_DETACHED:
                    {
                        // It contains an ESSCertIDv2 attribute, so certificate + algorithm OID + hash + size of SignatureBlob
                        HashAlgorithm hashAlgo = GetHashAlgo(HashAlgorithm);
                        // Room for the ESSCertIDv2 attribute: issuer name, serial number, the hash
                        // counted twice and 110 bytes of encoding overhead. With SHA256 the hash
                        // part is 32 * 2 = 64 bytes.
                        blobSize += _SigCert.IssuerName.RawData.Length + _SigCert.GetSerialNumber().Length + hashAlgo.HashSize / 8 * 2 + 110;
                        hashAlgo.Dispose();
                        // CAdES also needs everything the plain PKCS#7 signature needs, so its
                        // size is added on top by falling through.
                        goto case PdfSignatureSubFilter.ADBE_PKCS7_DETACHED;
                    }
                case PdfSignatureSubFilter.ADBE_PKCS7_DETACHED:
                    {
                        // Chain bytes plus issuer and serial for the SignerInfo, the RSA signature
                        // value (key size / 8, so 256 bytes for a 2048-bit key) and 130 bytes of
                        // structure overhead.
                        blobSize += _GetCertificateChainSize() + _SigCert.IssuerName.RawData.Length + _SigCert.GetSerialNumber().Length + _SigCert.PublicKey.Key.KeySize / 8 + 130;
                        break;
                    }
                case PdfSignatureSubFilter.ETSI_RFC3161:
                    {
                        // A document timestamp has no signer certificate, so only the timestamp
                        // allowance added below counts.
                        blobSize = 0;
                        break;
                    }
                default:
                    throw new NotImplementedException("Podpis typu " + subFilter.ToString() + " není implementován.");
            }

            if(useTimestamp)
                return blobSize + 7000;

            return blobSize;
        }

        /// <summary>
        /// Applies a PDF signature and optionally an RFC 3161-compliant secure timestamp using the current settings of the PdfSigner and the parameters set.
        /// </summary>
        /// <param name="input">PDF document to be signed in a stream.</param>
        /// <param name="output">Output location.</param>
        /// <param name="reason">Reason for signing.</param>
        public void SignPdf(Stream input, Stream output, string reason)
        {
            SignPdf(input, output, reason, null, false);
        }

        public void SignPdf(Stream input, Stream output, string reason, bool forceAppend)
        {
            SignPdf(input, output, reason, null, forceAppend);
        }

        public void SignPdf(Stream input, Stream output, string reason, string location, bool forceAppend)
        {
            SignPdf(input, output, reason, location, forceAppend, PdfSignatureSubFilter.ADBE_PKCS7_DETACHED);
        }

        public void SignPdf(Stream input, Stream output, string reason, string location, bool forceAppend, PdfSignatureSubFilter subFilter)
        {
            if(input == null)
                throw new ArgumentNullException("input");
            if(output == null)
                throw new ArgumentNullException("output");
            // A document timestamp does not need a signing certificate, but it does need a
            // timestamp service.
            if(_SigCert == null && subFilter != PdfSignatureSubFilter.ETSI_RFC3161)
                throw new Exception("Není načten certifikát pro podpis");
            if(subFilter == PdfSignatureSubFilter.ETSI_RFC3161 && string.IsNullOrEmpty(TimestampUrl) && !UseDefaultTimestampSvc)
                throw new Exception("Není nastaven server pro časové značky");

            PdfReader reader = new PdfReader(input);
            bool dontAppend = false;
            if(reader.AcroForm != null)
            {
                PdfObject sigFlags = reader.AcroForm.Get(PdfName.Sigflags);
                // The SigFlags bit SIGNATURE_APPEND_ONLY marks the document as append-only, so
                // an existing signature would be invalidated by a full rewrite; the stamper is
                // then forced into incremental append mode.
                if(sigFlags != null && sigFlags is PdfNumber)
                    dontAppend = (((PdfNumber)sigFlags).IntValue & PdfWriter.SIGNATURE_APPEND_ONLY) == PdfWriter.SIGNATURE_APPEND_ONLY;
            }

            // The callback receives the reader before the stamper is created, so it can still
            // change the document; mustAppend tells it that the output will be written
            // incrementally.
            if(PreSignAction != null)
                PreSignAction(this, reader, dontAppend || forceAppend);

            // Append mode is used when the document demands it or the caller forces it; otherwise
            // the whole file is rewritten and earlier revisions are not preserved.
            PdfSignatureAppearance sap = PdfStamper.CreateSignature(
                reader, output, '\0',
                null, dontAppend || forceAppend
                ).SignatureAppearance;

            PdfSignature dics;

            if(subFilter == PdfSignatureSubFilter.ETSI_RFC3161)
            {
                //Prep to create timestamp signature
                dics = new PdfSignature(PdfName.AdobePpklite, new PdfName("ETSI.RFC3161"));
                dics.Put(PdfName.TYPE, new PdfName("DocTimeStamp"));
            }
            else
            {
                //Parse the certificate applying BouncyCastle's paser
                X509CertificateParser certParser = new X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { certParser.ReadCertificate(_SigCert.RawData) };

                //Set custom parameters to PDF signature appearance
                DateTime signDate = DateTime.Now;
                sap.SignDate = signDate;
                sap.SetCrypto(null, chain, null, null);
                sap.Reason = reason;
                sap.Location = location;
                sap.Acro6Layers = true;

                sap.Render = PdfSignatureAppearance.SignatureRender.NameAndDescription;

                bool fieldUsed = false;
                //If a signature field is to be used, place the signature into it
                if(UseExistingSignatureField)
                {
                    //Use the first blank AcroForm signature field. If there is none, look for an XFA signature field
                    //that is not present among the AcroForm fields.
                    AcroFields a = reader.AcroFields;
                    if(a != null)
                    {
                        IList<string> names = a.GetBlankSignatureNames();
                        if(names.Count > 0)
                        {
                            sap.SetVisibleSignature(names[0]);
                            fieldUsed = true;
                        }
                    }
                    // The XFA fallback applies only when no blank AcroForm signature field was
                    // found; it takes the first template node with a ui/signature child that has
                    // no AcroForm field of the same name.
                    if(!fieldUsed && a != null && a.Xfa != null && a.Xfa.TemplateSom != null && a.Xfa.TemplateSom.Name2Node != null)
                    {
                        foreach(KeyValuePair<string, XmlNode> entry in a.Xfa.TemplateSom.Name2Node)
                        {
                            string key = entry.Key;
                            XmlNode val = entry.Value;
                            XmlNode uiSigNode = val.SelectSingleNode("./*[local-name()='ui']/*[local-name()='signature']");
                            if(uiSigNode != null && !a.Fields.ContainsKey(key))
                            {
                                SetAppearanceParametersFromXfa(reader, sap, key, val);
                                fieldUsed = true;
                                break;
                            }
                        }
                    }
                }


                // The callback runs after the field is chosen and before the signature dictionary
                // is built, so its changes to Reason or Location end up in the dictionary.
                if(ModifySignatureAppearance != null)
                    ModifySignatureAppearance(this, fieldUsed, sap, new ModifySignatureAppearanceArgs(reader, reason, location, signDate, _SigCert));

                //We must determine the length of the digital signature ahead of time..
                PdfName subFilterName;
                switch(subFilter)
                {
                    case PdfSignatureSubFilter.ADBE_PKCS7_DETACHED:
                        subFilterName = PdfName.AdbePkcs7Detached;
                        break;
                    case PdfSignatureSubFilter.ETSI_CADES_DETACHED:
                        subFilterName = PdfName.EtsiCadesDetached;
                        break;
                    default:
                        throw new NotImplementedException("Podpis typu " + subFilter.ToString() + " není implementován.");
                }
                dics = new PdfSignature(PdfName.AdobePpklite, subFilterName);
                dics.Date = new PdfDate(sap.SignDate);
                // The signer name in the dictionary is the CN taken from the subject of the
                // signing certificate.
                dics.Name = PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN");
                if(sap.Reason != null)
                    dics.Reason = sap.Reason;
                if(sap.Location != null)
                    dics.Location = sap.Location;
            }
            
            bool useTimestamp = UseDefaultTimestampSvc || !string.IsNullOrEmpty(TimestampUrl);
            
            sap.CryptoDictionary = dics;

            //PreClose must be called before the RangeStream is read, so the size of the signature
            //is estimated beforehand and the real contents are written by Close afterwards.
            int estimatedSize = _EstimateSignatureBlobSize(subFilter, useTimestamp);

            System.util.NullValueDictionary<PdfName, int> exc = new System.util.NullValueDictionary<PdfName, int>();
            // The Contents placeholder is written as hex inside angle brackets, so each byte takes
            // two characters plus two for the brackets; an estimate of 8000 bytes reserves 16002
            // characters.
            exc[PdfName.Contents] = estimatedSize * 2 + 2;
            sap.PreClose(exc);
            Stream source = sap.RangeStream;

            int totalWritten = 0;
            try
            {
                // The buffer starts at the input length plus 25000 bytes, for example 100000 bytes
                // of input gives an initial capacity of 125000. Streams that cannot report Length
                // throw here, and the buffer then starts empty and grows as needed.
                totalWritten = (int)input.Length + 25000;
            }
            catch { }

            MemoryStream bigBuffer = new MemoryStream(totalWritten);
            int read = 0;
            byte[] buff = new byte[8192];
            while((read = source.Read(buff, 0, buff.Length)) > 0)
            {
                bigBuffer.Write(buff, 0, read);
            }
            source.Close();

            byte[] sigBlob;
            try
            {
                switch(subFilter)
                {
                    case PdfSignatureSubFilter.ETSI_RFC3161:
                        sigBlob = GetPdfTimestamp(bigBuffer.ToArray());
                        break;
                    case PdfSignatureSubFilter.ETSI_CADES_DETACHED:
                        // The chain is included only if it built completely; _HasCertificateChain
                        // is filled by the size estimate above, which must run before this call.
                        sigBlob = SignData(bigBuffer.ToArray(), _SigCert, _HasCertificateChain.GetValueOrDefault(), true, true);
                        if(useTimestamp)
                            sigBlob = TimestampSignature(sigBlob);
                        break;
                    default:
                        sigBlob = SignData(bigBuffer.ToArray(), _SigCert, _HasCertificateChain.GetValueOrDefault(), true, false);
                        if(useTimestamp)
                            sigBlob = TimestampSignature(sigBlob);
                        break;
                }
            }
            finally
            {
                bigBuffer.Close();
                bigBuffer.Dispose();
                bigBuffer = null;
            }

            // The blob is zero-padded up to the exact reserved length so the hex string fills the
            // placeholder completely.
            byte[] outC = new byte[estimatedSize];
            PdfDictionary dic2 = new PdfDictionary();
            // A blob larger than the reserved gap cannot be written without moving the byte
            // ranges, so signing fails here instead of producing a broken file.
            if(sigBlob.Length > estimatedSize)
                throw new Exception("Výsledná velikost podpisu překročila alokovanou délku pole. Estimate=" + estimatedSize + ", Length=" + sigBlob.Length);

            Array.Copy(sigBlob, 0, outC, 0, sigBlob.Length);
            dic2.Put(PdfName.Contents, new PdfString(outC).SetHexWriting(true));

            sap.Close(dic2);
        }

        private byte[] SignData(byte[] msg, X509Certificate2 signerCert, bool includeChain, bool detached, bool includeSigningCertificate)
        {
            // Detached mode keeps the message out of the encoding; the PDF holds the content
            // itself, and only the signature goes into Contents.
            SignedCms signedCms = new SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(msg), detached);

            CmsSigner cmsSigner = new CmsSigner(signerCert);
            cmsSigner.IncludeOption = includeChain ? X509IncludeOption.WholeChain : X509IncludeOption.EndCertOnly;
            cmsSigner.DigestAlgorithm = new System.Security.Cryptography.Oid(GetHashAlgoOid(HashAlgorithm));
            if(includeSigningCertificate)
            {
                X509CertificateParser certParser = new X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate cert = certParser.ReadCertificate(signerCert.RawData);

                IssuerSerial issuerSerial = new IssuerSerial(
                    new GeneralNames(new GeneralName(cert.IssuerDN)),
                    new DerInteger(cert.SerialNumber)
                    );

                HashAlgorithm hashAlgo = GetHashAlgo(HashAlgorithm);
                // The certificate hash is taken over the DER encoding of the whole certificate,
                // with the same algorithm as the signature.
                byte[] hash = hashAlgo.ComputeHash(signerCert.RawData);
                hashAlgo.Dispose();

                // The SHA1 form uses the older SigningCertificate attribute with ESSCertID, which
                // has no algorithm field; any other algorithm needs SigningCertificateV2, which
                // names the hash algorithm.
                if(HashAlgorithm == SigHashAlgorithm.SHA1)
                {
                    string oid = PkcsObjectIdentifiers.IdAASigningCertificate.Id;

                    Org.BouncyCastle.Asn1.Ess.SigningCertificate signCert = new Org.BouncyCastle.Asn1.Ess.SigningCertificate(new EssCertID(hash, issuerSerial));
                    cmsSigner.SignedAttributes.Add(new Pkcs9AttributeObject(oid, signCert.GetDerEncoded()));
                }
                else
                {
                    string oid = PkcsObjectIdentifiers.IdAASigningCertificateV2.Id;

                    SigningCertificateV2 signCertV2 = new SigningCertificateV2(new EssCertIDv2[]
                    {
                        new EssCertIDv2(new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(new DerObjectIdentifier(GetHashAlgoOid(HashAlgorithm))),hash, issuerSerial)
                    });

                    cmsSigner.SignedAttributes.Add(new Pkcs9AttributeObject(oid, signCertV2.GetDerEncoded()));
                }
            }

            // The second argument is false, so no PIN or selection dialog appears; a key that
            // needs user interaction makes this call fail.
            signedCms.ComputeSignature(cmsSigner, false);

            return signedCms.Encode();
        }

        /// <summary>
        /// Test if PDF is PDF-A
        /// </summary>
        public static bool IsPDFA(byte[] data)
        {
            try
            {
                PdfReader r = new PdfReader(data);
                bool result = IsPDFA(r);
                r.Close();
                return result;
            }
            catch { }
            // Any failure to parse is reported as not PDF/A.
            return false;
        }

        /// <summary>
        /// Test if PDF is PDF-A
        /// </summary>
        public static bool IsPDFA(PdfReader reader)
        {
            // Only the PDF/A-1 output intent is recognised.
            if(reader.Catalog.Contains(PdfName.Outputintents))
            {
                PdfArray outputIntents = reader.Catalog.GetAsArray(PdfName.Outputintents);
                if(outputIntents != null)
                {
                    for(int i = 0; i < outputIntents.Size; i++)
                    {
                        PdfDictionary outputIntent = PdfReader.GetPdfObjectRelease(outputIntents[i]) as PdfDictionary;
                        if(outputIntent != null
                            && PdfName.Outputintent.Equals(outputIntent.Get(PdfName.TYPE))
                            && PdfName.GtsPdfa1.Equals(outputIntent.Get(PdfName.S)))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public byte[] TimestampSignature(byte[] contentsKey)
        {
            Asn1InputStream din = new Asn1InputStream(new MemoryStream(contentsKey));
            Asn1Object pkcs;

            try
            {
                pkcs = (Asn1Object)din.ReadObject();
            }
            catch
            {
                throw new ArgumentException("Can't decode pkcs7signeddata object");
            }

            if(!(pkcs is Asn1Sequence))
            {
                throw new ArgumentException("Not a valid pkcs 7 object: not a sequence");
            }

            Asn1Sequence signedData = (Asn1Sequence)pkcs;
            if(!((DerObjectIdentifier)signedData[0]).Id.Equals(PkcsObjectIdentifiers.SignedData.Id))
            {
                throw new ArgumentException("not.a.valid.pkcs.7.object.not.signed.data");
            }

            // The content of SignedData sits in the explicit [0] tag, at index 1 of the
            // ContentInfo sequence.
            Asn1Sequence content = (Asn1Sequence)((DerTaggedObject)signedData[1]).GetObject();

            // SignedData holds version, digestAlgorithms and encapContentInfo at 0 to 2, then
            // optional tagged certificates and CRLs; the first untagged element after them is the
            // SignerInfos set.
            int next = 3;
            while(content[next] is DerTaggedObject) next++;

            Asn1Set signerInfos = (Asn1Set)content[next];

            // Only one signer can receive a timestamp, because the token is attached to a single
            // encrypted digest.
            if(signerInfos.Count != 1)
            {
                throw new ArgumentException("this.pkcs.7.object.has.multiple.signerinfos.only.one.is.supported.at.this.time");
            }

            Asn1Sequence signerInfo = (Asn1Sequence)signerInfos[0];

            //the positions that we care are
            //0 - version
            //1 - the signing certificate issuer and serial number
            //2 - the digest algorithm
            //3 or 4 - digest encryption algorithm
            //4 or 5 - encrypted digest
            //5 or 6 - unauthenticatedAttributes 

            next = 3;

            //skip authenticatedAttributes
            if(signerInfo[next] is Asn1TaggedObject) ++next;
            DerObjectIdentifier o = (DerObjectIdentifier)((Asn1Sequence)signerInfo[next++])[0];
            string hashAlgorithm = o.Id;
            DerOctetString digestString = (DerOctetString)signerInfo[next++];
            byte[] digest = digestString.GetOctets();

            /*
             * Get the time stamp
             */
            byte[] tsImprint = GetPdfTimestamp(digest);


            // add unauthenticatedAttributes to signerInfo
            Asn1EncodableVector v = BuildUnauthenticatedAttributes(tsImprint);

            if(v == null)
            {
                throw new Exception("Can't BuildUnauthenticatedAttributes");
            }

            Asn1EncodableVector signerInfo2 = new Asn1EncodableVector();
            foreach(Asn1Object o2 in signerInfo)
            {
                if(o2 == signerInfos) continue; //skip old signerInfo.
                signerInfo2.Add(o2);
            }
            // The token is added as unsigned attributes with implicit tag [1], so it does not
            // alter the signed data and the existing signature stays valid.
            signerInfo2.Add(new DerTaggedObject(false, 1, new DerSet(v)));


            Asn1EncodableVector content2 = new Asn1EncodableVector();
            foreach(Asn1Object o1 in content)
            {
                if(o1 == signerInfos) continue; //skip old signerInfo.
                content2.Add(o1);
            }
            // The rebuilt SignerInfo is wrapped in a new set and put where the old SignerInfos set
            // was, which was skipped above.
            content2.Add(new DerSet(new DerSequence(signerInfo2)));


            Asn1EncodableVector block = new Asn1EncodableVector();
            block.Add(new DerObjectIdentifier(PkcsObjectIdentifiers.SignedData.Id)); // p7s pkcs7-signedData
            block.Add(new DerTaggedObject(0, new DerSequence(content2)));

            MemoryStream bOut = new MemoryStream();
            Asn1OutputStream dout = Asn1OutputStream.Create(bOut);
            dout.WriteObject(new DerSequence(block));
            dout.Close();

            return bOut.ToArray();

        }

        private byte[] GetPdfTimestamp(byte[] digest)
        {
            DateTime startTime = DateTime.Now;
            // The nonce mixes clock ticks with the tick count since boot so that repeated requests
            // in quick succession get different values.
            BigInteger nonce = BigInteger.ValueOf(startTime.Ticks + Environment.TickCount);

            SigHashAlgorithm hashAlgo;
            // With no separate timestamp algorithm set, the signature hash algorithm is used for
            // the imprint as well.
            if (TimestampHashAlgorithm == null)
                hashAlgo = HashAlgorithm;
            else
                hashAlgo = (SigHashAlgorithm)TimestampHashAlgorithm;

            string oid = GetHashAlgoOid(hashAlgo);
            HashAlgorithm h = GetHashAlgo(hashAlgo);

            // The imprint is the hash of the given bytes: the document byte ranges for a document
            // timestamp, or the signature value for a signature timestamp.
            byte[] tsImprint = h.ComputeHash(digest);
            h.Dispose();

            TspRequest reqHndl;
            if (UseDefaultTimestampSvc)
                reqHndl = new TspRequest();
            else
                reqHndl = new TspRequest(TimestampCertSN, TimestampLogin, TimestampPassword, TimestampUrl);

            // The timestamp request looks up its client certificate in the same store location as
            // the signing certificate.
            reqHndl.UseCertFromMachineStore = CertStoreLocation == StoreLocation.LocalMachine;

            return reqHndl.GetDigitalTimestamp(tsImprint, oid);
        }

        HashAlgorithm GetHashAlgo(SigHashAlgorithm algo)
        {
            switch (algo)
            {
                case SigHashAlgorithm.SHA1:   return System.Security.Cryptography.SHA1.Create();
                case SigHashAlgorithm.SHA256: return System.Security.Cryptography.SHA256.Create();
                case SigHashAlgorithm.SHA384: return System.Security.Cryptography.SHA384.Create();
                case SigHashAlgorithm.SHA512: return System.Security.Cryptography.SHA512.Create();
                default:                      throw new NotImplementedException("Unsupported hash algorithm.");
            }
        }

        string GetHashAlgoOid(SigHashAlgorithm algo)
        {
            switch (algo)
            {
                case SigHashAlgorithm.SHA1:   return OiwObjectIdentifiers.IdSha1.Id;
                case SigHashAlgorithm.SHA256: return NistObjectIdentifiers.IdSha256.Id;
                case SigHashAlgorithm.SHA384: return NistObjectIdentifiers.IdSha384.Id;
                case SigHashAlgorithm.SHA512: return NistObjectIdentifiers.IdSha512.Id;
                default:                      throw new NotImplementedException("Unsupported hash algorithm.");
            }
        }

        Asn1EncodableVector BuildUnauthenticatedAttributes(byte[] timeStampToken)
        {
            if (timeStampToken == null)
            {
                return null;
            }

            string id = PkcsObjectIdentifiers.IdAASignatureTimeStampToken.Id;
            Asn1InputStream ASN1Stream = new Asn1InputStream(new MemoryStream(timeStampToken));
            


            Asn1EncodableVector unauthAttributes = new Asn1EncodableVector();

            Asn1EncodableVector v = new Asn1EncodableVector();
            v.Add(new DerObjectIdentifier(id));

            Asn1Sequence tst = (Asn1Sequence)ASN1Stream.ReadObject();
            v.Add(new DerSet(tst));
            

            unauthAttributes.Add(new DerSequence(v));

            return unauthAttributes;
        }

        void SetAppearanceParametersFromXfa(PdfReader reader, PdfSignatureAppearance sap, string nameKey, XmlNode fieldElem)
        {
            int pageNumber = 1;
            Rectangle pageRect = reader.GetPageSizeWithRotation(pageNumber);
            float rectX = 0;
            float rectY = 0;
            float rectWidth = 0;
            float rectHeight = 0;
            string alternateName = null;
            string fontName = null;
            int textVAlignment = Element.ALIGN_TOP;
            int textAlignment = Element.ALIGN_LEFT;

            try
            {
                // XFA y coordinates run down from the top while PDF coordinates run up, so y is
                // subtracted from the height of the nearest enclosing subform that has one, or
                // else from the page height.
                float rootH = pageRect.Height;

                for(XmlNode searchRoot = fieldElem.ParentNode; searchRoot != null; searchRoot = searchRoot.ParentNode)
                {
                    if(searchRoot.NodeType == XmlNodeType.Element && searchRoot.Name == "subform" && searchRoot.Attributes["h"] != null)
                    {
                        rootH = ConvertSizeToPT(searchRoot.Attributes["h"].InnerText);
                        break;
                    }
                }

                // Each of x, y, w and h must be present; a missing one ends the parsing, and the
                // values read so far are kept.
                rectX = ConvertSizeToPT(fieldElem.Attributes["x"].InnerText);
                rectY = rootH - ConvertSizeToPT(fieldElem.Attributes["y"].InnerText);
                rectWidth = ConvertSizeToPT(fieldElem.Attributes["w"].InnerText);
                rectHeight = ConvertSizeToPT(fieldElem.Attributes["h"].InnerText);

                XmlNode marginNode = fieldElem.SelectSingleNode("./*[local-name()='margin']");
                if(marginNode != null)
                {
                    if(marginNode.Attributes["leftInset"] != null)
                    {
                        float l = ConvertSizeToPT(marginNode.Attributes["leftInset"].InnerText);
                        rectX += l;
                        rectWidth -= l;
                    }
                    if(marginNode.Attributes["rightInset"] != null)
                    {
                        float r = ConvertSizeToPT(marginNode.Attributes["rightInset"].InnerText);
                        rectWidth -= r;
                    }
                    if(marginNode.Attributes["topInset"] != null)
                    {
                        float t = ConvertSizeToPT(marginNode.Attributes["topInset"].InnerText);
                        // A top inset moves the top edge down and shrinks the height; the bottom
                        // edge comes from rectY - rectHeight, so a bottom inset only reduces the
                        // height.
                        rectY -= t;
                        rectHeight -= t;
                    }
                    if(marginNode.Attributes["bottomInset"] != null)
                    {
                        float b = ConvertSizeToPT(marginNode.Attributes["bottomInset"].InnerText);
                        rectHeight -= b;
                    }
                }

                XmlNode fontNode = fieldElem.SelectSingleNode("./*[local-name()='font']/@typeface");
                if(fontNode != null)
                    fontName = fontNode.InnerText;
                XmlNode paraNode = fieldElem.SelectSingleNode("./*[local-name()='para']/@vAlign");
                if(paraNode != null)
                {
                    switch(paraNode.InnerText)
                    {
                        case "top":
                            textVAlignment = Element.ALIGN_TOP;
                            break;
                        case "middle":
                            textVAlignment = Element.ALIGN_MIDDLE;
                            break;
                        case "bottom":
                            textVAlignment = Element.ALIGN_BOTTOM;
                            break;
                    }
                }
                paraNode = fieldElem.SelectSingleNode("./*[local-name()='para']/@hAlign");
                if(paraNode != null)
                {
                    switch(paraNode.InnerText)
                    {
                        case "left":
                            textAlignment = Element.ALIGN_LEFT;
                            break;
                        case "center":
                            textAlignment = Element.ALIGN_CENTER;
                            break;
                        case "right":
                            textAlignment = Element.ALIGN_RIGHT;
                            break;
                        case "justify":
                            textAlignment = Element.ALIGN_JUSTIFIED;
                            break;
                        case "justifyAll":
                            textAlignment = Element.ALIGN_JUSTIFIED_ALL;
                            break;
                    }
                }

                if(fieldElem.Attributes["name"] != null)
                    alternateName = fieldElem.Attributes["name"].InnerText;
            }
            catch { }

            // The field always goes on page 1. If the XFA data is incomplete, the try block leaves
            // zero values and the rectangle is empty at the origin.
            sap.SetVisibleSignature(new Rectangle(rectX, rectY - rectHeight, rectX + rectWidth, rectY), pageNumber, nameKey);
            if(fontName != null)
            {
                // Fonts must be registered before FontFactory can resolve a typeface name taken
                // from the form.
                RegisterFontDirectoriesOnce();
                sap.Layer2Font = FontFactory.GetFont(fontName, BaseFont.IDENTITY_H, false);
            }
        }

        float ConvertSizeToPT(string sizeStr)
        {
            double size;
            // Sizes are converted to PDF points at 72 per inch; for example 25.4mm equals 1in
            // equals 72pt. Numbers are parsed with the invariant culture, so the decimal separator
            // is always a dot.
            if(sizeStr.EndsWith("mm"))
            {
                sizeStr = sizeStr.Substring(0, sizeStr.Length - 2);
                size = (Convert.ToDouble(sizeStr, System.Globalization.CultureInfo.InvariantCulture) / 25.4) * 72.0;
            }
            else if(sizeStr.EndsWith("in"))
            {
                sizeStr = sizeStr.Substring(0, sizeStr.Length - 2);
                size = Convert.ToDouble(sizeStr, System.Globalization.CultureInfo.InvariantCulture) * 72.0;
            }
            else if(sizeStr.EndsWith("pt"))
            {
                sizeStr = sizeStr.Substring(0, sizeStr.Length - 2);
                size = Convert.ToDouble(sizeStr, System.Globalization.CultureInfo.InvariantCulture);
            }
            else
                throw new ArgumentException("Unknown units of measure: " + sizeStr);
            return (float)size;
        }
    }
}
