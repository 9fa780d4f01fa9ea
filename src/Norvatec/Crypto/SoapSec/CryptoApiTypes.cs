/*
 * These are the CryptoAPI constants and structures that let a certificate context be read field by
 * field through P/Invoke. CERT_CONTEXT holds the encoded bytes and points to a CERT_INFO. The
 * CERT_INFO's rgExtension points to an array of cExtension CERT_EXTENSION entries, and each entry
 * keeps its value as a length-and-pointer blob. With Sequential layout, fields are copied in
 * declaration order, so their order and types must stay exactly as declared.
 */
using System;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Norvatec.Crypto.SoapSec
{
    // CryptoAPI (crypt32, wincrypt.h) declarations used by SubjectKeyIdentifier, in their Windows layouts.

    internal static class Constants
    {
        internal const string szOID_SUBJECT_KEY_IDENTIFIER = "2.5.29.14";
        /// <summary>
        /// With this flag CryptDecodeObjectEx allocates the output buffer itself, and the caller
        /// frees it with LocalFree.
        /// </summary>
        internal const uint CRYPT_DECODE_ALLOC_FLAG = 0x8000;
    }

    internal enum CertEncodingType : uint
    {
        X509_ASN_ENCODING = 0x00000001,
        PKCS_7_ASN_ENCODING = 0x00010000,
        /// <summary>
        /// Both bits set, 0x00010001, accepts either X.509 or PKCS #7 encoding.
        /// </summary>
        PKCS_7_OR_X509_ASN_ENCODING = X509_ASN_ENCODING | PKCS_7_ASN_ENCODING
    }

    internal enum CertContextProperty : uint
    {
        /// <summary>
        /// Property id under which CryptoAPI keeps a key identifier with a certificate context.
        /// </summary>
        CERT_KEY_IDENTIFIER_PROP_ID = 20
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CRYPTOAPI_BLOB
    {
        /// <summary>
        /// cbData counts the bytes at pbData; IntPtr makes the pointer size follow the process
        /// bitness.
        /// </summary>
        public uint cbData;
        public IntPtr pbData;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CRYPT_BIT_BLOB
    {
        public uint cbData;
        public IntPtr pbData;
        /// <summary>
        /// Count of unused low bits in the last byte, so 3 means only the top five bits of that
        /// byte belong to the value.
        /// </summary>
        public uint cUnusedBits;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct CRYPT_ALGORITHM_IDENTIFIER
    {
        /// <summary>
        /// OID as a null-terminated ANSI string, converted to and from a managed string.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string pszObjId;
        public CRYPTOAPI_BLOB Parameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_PUBLIC_KEY_INFO
    {
        public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
        public CRYPT_BIT_BLOB PublicKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct CERT_EXTENSION
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string pszObjId;
        /// <summary>
        /// bool marshals by default as the 4-byte Win32 BOOL, matching the native field.
        /// </summary>
        public bool fCritical;
        public CRYPTOAPI_BLOB Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_INFO
    {
        public uint dwVersion;
        public CRYPTOAPI_BLOB SerialNumber;
        public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
        public CRYPTOAPI_BLOB Issuer;
        /// <summary>
        /// Counts 100-nanosecond ticks since 1601 UTC, split into two 32-bit halves.
        /// </summary>
        public FILETIME NotBefore;
        public FILETIME NotAfter;
        public CRYPTOAPI_BLOB Subject;
        public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
        public CRYPT_BIT_BLOB IssuerUniqueId;
        public CRYPT_BIT_BLOB SubjectUniqueId;
        public uint cExtension;
        /// <summary>
        /// The i-th CERT_EXTENSION lies at rgExtension + i *
        /// Marshal.SizeOf(typeof(CERT_EXTENSION)).
        /// </summary>
        public IntPtr rgExtension;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_CONTEXT
    {
        public uint dwCertEncodingType;
        public IntPtr pbCertEncoded;
        public uint cbCertEncoded;
        /// <summary>
        /// pbCertEncoded and cbCertEncoded give the DER bytes; pCertInfo points to their decoded
        /// CERT_INFO.
        /// </summary>
        public IntPtr pCertInfo;
        public IntPtr hCertStore;
    }
}
