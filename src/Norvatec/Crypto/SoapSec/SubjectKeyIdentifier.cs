/*
 * Computes a certificate's Subject Key Identifier by reading, through CryptoAPI, the native
 * certificate context behind an X509Certificate handle. The value comes from the certificate's
 * Subject Key Identifier extension when present. Otherwise it is either the SHA-1 of the public
 * key bits or the key identifier property CryptoAPI keeps for the certificate, chosen by the RFC
 * 3280 flag. The raw bytes are cached on first use and returned as Base64. NativeMethods holds the
 * crypt32 declarations these readers call.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Norvatec.Crypto.SoapSec
{
    public class SubjectKeyIdentifier
    {
        /// <summary>
        /// Default for instances built without the flag: the CryptoAPI property, not the public key
        /// hash, is used as the fallback.
        /// </summary>
        private const bool USE_RFC_3280 = false;

        /// <summary>
        /// Null means the flag was not set, so UseRfc3280 falls back to USE_RFC_3280.
        /// </summary>
        private bool? _UseRfc3280 = null;
        /// <summary>
        /// Cached raw identifier; it is filled once and then returned on every later call, whatever
        /// the flag.
        /// </summary>
        private byte[] _keyIdentifier = null;

        /// <summary>
        /// Native certificate context pointer taken from the certificate; every reader dereferences
        /// it, so the certificate must stay alive and undisposed while this instance is in use.
        /// </summary>
        private IntPtr _handle;

        private bool UseRfc3280
        {
            get
            {
                if (_UseRfc3280.HasValue == false)
                {
                    return USE_RFC_3280;
                }
                return _UseRfc3280.Value;
            }
            set
            {
                _UseRfc3280 = value;
            }
        }

        public SubjectKeyIdentifier(X509Certificate cert)
        {
            _handle = cert.Handle;
        }

        public SubjectKeyIdentifier(X509Certificate2 cert)
        {
            _handle = cert.Handle;
        }

        public SubjectKeyIdentifier(X509Certificate cert, bool useRFC3280)
        {
            _handle = cert.Handle;
            this.UseRfc3280 = useRFC3280;
        }

        public SubjectKeyIdentifier(X509Certificate2 cert, bool useRFC3280)
        {
            _handle = cert.Handle;
            this.UseRfc3280 = useRFC3280;
        }

        public string GetKeyIdentifier()
        {
            // If no source yields an identifier, the null array makes Convert.ToBase64String throw
            // ArgumentNullException.
            return Convert.ToBase64String(GetKeyIdentifier(this.UseRfc3280));
        }

        private byte[] GetKeyIdentifier(bool useRFC3280)
        {
            if (_keyIdentifier == null)
            {
                _keyIdentifier = GetKeyIdentifierFromExtension();
                if (_keyIdentifier == null)
                {
                    if (useRFC3280)
                    {
                        _keyIdentifier = GetKeyIdentifierFromPublicKey();
                    }
                    else
                    {
                        _keyIdentifier = GetKeyIdentifierFromCAPI();
                    }
                }
                // Keeps this instance reachable until the native reads above have finished.
                GC.KeepAlive(this);
            }
            return _keyIdentifier;
        }

        private byte[] GetKeyIdentifierFromExtension()
        {
            byte[] retVal = null;
            // Follows CERT_CONTEXT.pCertInfo to the CERT_INFO, whose rgExtension points at an
            // array of cExtension CERT_EXTENSION structures.
            CERT_INFO certInfo = (CERT_INFO)Marshal.PtrToStructure(((CERT_CONTEXT)Marshal.PtrToStructure(_handle, typeof(CERT_CONTEXT))).pCertInfo, typeof(CERT_INFO));

            IntPtr pos = certInfo.rgExtension;
            for (int i = 0; i < certInfo.cExtension; i++)
            {
                CERT_EXTENSION certExtension = (CERT_EXTENSION)Marshal.PtrToStructure(pos, typeof(CERT_EXTENSION));
                if (certExtension.pszObjId == Constants.szOID_SUBJECT_KEY_IDENTIFIER)
                {
                    IntPtr pInfo = IntPtr.Zero;
                    uint pcbStructInfo = 0;

                    try
                    {
                        // With the alloc flag, the API allocates the decoded structure itself and
                        // returns it in pInfo; a failed decode throws a bare Exception instead of
                        // falling back to another source.
                        if (NativeMethods.CryptDecodeObjectEx(CertEncodingType.PKCS_7_OR_X509_ASN_ENCODING, certExtension.pszObjId, certExtension.Value.pbData, certExtension.Value.cbData, Constants.CRYPT_DECODE_ALLOC_FLAG, IntPtr.Zero, ref pInfo, ref pcbStructInfo) == false)
                        {
                            throw new Exception();
                        }

                        // The decoded extension is a data blob; its bytes are copied out before
                        // the native buffer is freed in finally.
                        CRYPTOAPI_BLOB blob = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(pInfo, typeof(CRYPTOAPI_BLOB));

                        retVal = new byte[blob.cbData];
                        Marshal.Copy(blob.pbData, retVal, 0, (int)(blob.cbData));
                    }
                    finally
                    {
                        if (pInfo != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(pInfo);
                        }
                    }

                    // Only the first Subject Key Identifier extension found is used.
                    break;
                }
                // Steps to the next array entry by the managed size of CERT_EXTENSION, which must
                // match the native layout.
                pos = new IntPtr(pos.ToInt64() + Marshal.SizeOf(typeof(CERT_EXTENSION)));
            }
            GC.KeepAlive(this);
            return retVal;
        }

        /// <summary>
        /// RFC 3280 method 1: SHA-1 over the subject public key bits, giving 20 bytes.
        /// </summary>
        private byte[] GetKeyIdentifierFromPublicKey()
        {
            byte[] retVal = null;
            CERT_INFO certInfo = (CERT_INFO)Marshal.PtrToStructure(((CERT_CONTEXT)Marshal.PtrToStructure(_handle, typeof(CERT_CONTEXT))).pCertInfo, typeof(CERT_INFO));

            byte[] pubKey = new byte[certInfo.SubjectPublicKeyInfo.PublicKey.cbData];
            SHA1 sha1 = SHA1.Create();

            Marshal.Copy(certInfo.SubjectPublicKeyInfo.PublicKey.pbData, pubKey, 0, (int)(certInfo.SubjectPublicKeyInfo.PublicKey.cbData));
            retVal = sha1.ComputeHash(pubKey);

            sha1.Clear();

            return retVal;
        }

        private byte[] GetKeyIdentifierFromCAPI()
        {
            IntPtr pInfo = IntPtr.Zero;
            int pcbData = 0;
            byte[] retVal = null;

            try
            {
                // Two-call pattern: the first call with a null buffer returns the needed size in
                // pcbData, and the second fills a buffer of that size; if either call fails, the
                // result stays null.
                if (NativeMethods.CertGetCertificateContextProperty(_handle, CertContextProperty.CERT_KEY_IDENTIFIER_PROP_ID, IntPtr.Zero, ref pcbData) == true)
                {
                    pInfo = Marshal.AllocHGlobal(pcbData);
                    if (NativeMethods.CertGetCertificateContextProperty(_handle, CertContextProperty.CERT_KEY_IDENTIFIER_PROP_ID, pInfo, ref pcbData) == true)
                    {
                        retVal = new byte[pcbData];
                        Marshal.Copy(pInfo, retVal, 0, pcbData);
                    }
                }
            }
            finally
            {
                if (pInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInfo);
                }
            }
            GC.KeepAlive(this);
            return retVal;
        }
    }

    /// <summary>
    /// Declarations of the crypt32 functions used above. The attribute demands unmanaged-code
    /// permission from callers, and the private constructor keeps the class from being
    /// instantiated.
    /// </summary>
    [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, UnmanagedCode = true)]
    internal class NativeMethods
    {
        //http://msdn.microsoft.com/en-us/library/aa378132(VS.85).aspx
        [DllImportAttribute("crypt32", SetLastError = true, CharSet = CharSet.Ansi)]
        internal static extern bool CryptDecodeObjectEx(
          CertEncodingType dwCertEncodingType,
          string lpszStructType,
          IntPtr pbEncoded,
          uint cbEncoded,
          uint dwFlags,
          IntPtr pDecodePara,
          ref IntPtr pvStructInfo,
          ref uint pcbStructInfo);

        /// <summary>
        /// pcbData is both input and output: the buffer size going in, and the bytes needed or
        /// written coming out.
        /// </summary>
        [DllImportAttribute("crypt32", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool CertGetCertificateContextProperty(
          IntPtr pCertContext,
          CertContextProperty dwPropId,
          IntPtr pvData,
          ref Int32 pcbData);

        private NativeMethods() { }
    }
}
