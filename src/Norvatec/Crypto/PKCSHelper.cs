/*
 * Verifies CMS/PKCS#7 signed data and reports each signer's outcome as a SignatureInfo inside a
 * VerifySignatureResponse. Two private VerifySignedData overloads do the work: one walks signers
 * through BouncyCastle's CmsSignedData, the other through .NET's SignedCms. Both fill in signer
 * names, signing time, signature result and data from the first counter-signature, and can also
 * validate certificates through CertValidator. UnpackSignedData wraps the BouncyCastle path and
 * turns any failed check into an exception. VerifyDetachedSignature and VerifySignedData pass in
 * detached or encapsulated content. VerifyIndirectSignature uses the SignedCms path, then compares
 * a hash stored in the signed content with one computed over the supplied data.
 */
using System;
using System.Linq;

using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto;


namespace Norvatec.Crypto
{
  public static class PKCSHelper
  {
    /// <summary>
    /// None returns the content unchecked; SignatureOnly requires every signer's signature to
    /// verify; SignatureAndCert also requires an Ok certificate state issued by a trusted
    /// authority.
    /// </summary>
    public enum VerificationMode
    {
      None = 0,
      SignatureOnly = 1,
      SignatureAndCert = 2
    }

      
    /// <summary>
    /// Used by the SignedCms path to find the signing-time attribute among a signer's signed
    /// attributes.
    /// </summary>
    private const string OID_SIGNING_TIME = "1.2.840.113549.1.9.5";
    /// <summary>
    /// VerifyIndirectSignature rejects any signature whose content type differs from this value.
    /// </summary>
    private const string OID_spcIndirectDataContext = "1.3.6.1.4.1.311.2.1.4";


    /// <summary>
    /// Unpacks signed data
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public static byte[] UnpackSignedData(byte[] data, VerificationMode mode)
    {
      try
      {
        CmsSignedData signedData = new CmsSignedData(data);

        if (mode != VerificationMode.None)
        {
          // Certificates are validated only in SignatureAndCert mode, so CertState is neither
          // filled nor consulted in SignatureOnly mode.
          VerifySignatureResponse response = VerifySignedData(signedData, mode == VerificationMode.SignatureAndCert);

          foreach (SignatureInfo sigInfo in response.SignatureInfos)
          {
            if (!sigInfo.SignatureOK)
            {
              throw new Exception("Selhalo ověření podpisu");
            }

            if (mode == VerificationMode.SignatureAndCert)
            {
              if (sigInfo.CertState.State != CertValidationState.Ok || !sigInfo.CertState.IsIssuedByTrustedAuthority)
              {
                throw new Exception("Selhalo ověření certifikátu");
              }
            }
          }

          // A message with no signers would pass the loop untouched, so an empty signer list is
          // rejected explicitly.
          if (response.SignatureInfos.Count == 0)
          {
            throw new Exception("Selhalo ověření podpisu");
          }
        }

        // The encapsulated content is returned exactly as parsed; the checks above only decide
        // whether the call throws.
        return Org.BouncyCastle.Utilities.IO.Streams.ReadAll(((CmsReadable)signedData.SignedContent).GetInputStream());

      }
      catch (Exception e)
      {
        // Every failure, including parse errors and the checks above, is rewrapped with a prefixed
        // message and kept as the inner exception.
        throw new Exception("Podepsaná zpráva nemohla být rozbalena. " + e.Message, e);
      }
    }




    /// <summary>
    /// The data bytes become the content that the CMS structure in signature covers; certificates
    /// are always validated.
    /// </summary>
    public static VerifySignatureResponse VerifyDetachedSignature(byte[] data, byte[] signature)
    {
      return VerifySignedData(
          new CmsSignedData(new CmsProcessableByteArray(data), signature),
          true
        );
    }


    /// <summary>
    /// For signed data with encapsulated content; certificates are always validated.
    /// </summary>
    public static VerifySignatureResponse VerifySignedData(byte[] data)
    {
      return VerifySignedData(new CmsSignedData(data), true);
    }

    #region private helpers

    private static VerifySignatureResponse VerifySignedData(CmsSignedData signedData, bool verifyCert)
    {
      // IsSigned is set up front; each signer's outcome is appended to SignatureInfos.
      VerifySignatureResponse response = new VerifySignatureResponse { IsSigned = true };


      var x509CertStore = signedData.GetCertificates();


      // verify signatures
      foreach (SignerInformation signer in signedData.GetSignerInfos().GetSigners())
      {
        // The signer's certificate must be embedded in the message: First throws when the store
        // has no match.
        Org.BouncyCastle.X509.X509Certificate cert = (Org.BouncyCastle.X509.X509Certificate)x509CertStore.EnumerateMatches(signer.SignerID).First();


        SignatureInfo sigInfo = new SignatureInfo();

        sigInfo.Signer = cert.SubjectDN.ToString();
        sigInfo.Issuer = cert.IssuerDN.ToString();
        sigInfo.CertNumber = Utils.ToHexString(cert.SerialNumber.ToByteArray());

        // SignTime is set only when the attribute holds exactly one UTCTime value; any other
        // encoding leaves it null.
        Org.BouncyCastle.Asn1.Cms.Attribute signingTime = signer.SignedAttributes[PkcsObjectIdentifiers.Pkcs9AtSigningTime];
        if (signingTime != null && signingTime.AttrValues.Count == 1 && signingTime.AttrValues[0] is Asn1UtcTime)
        {
          Asn1UtcTime datum = (Asn1UtcTime)signingTime.AttrValues[0];
          sigInfo.SignTime = datum.ToAdjustedDateTime();
        }


        // Verification errors are folded into SignatureOK = false instead of being propagated.
        try
        {
          sigInfo.SignatureOK = signer.Verify(cert.GetPublicKey());
        }
        catch
        {
          sigInfo.SignatureOK = false;
        }

        SignerInformationStore counterSigners = signer.GetCounterSignatures();

        bool firstTsSignerInfo = true;

        // Starts as Success when counter-signatures exist; any counter-signature that fails or
        // throws downgrades it to Fail, and nothing sets it back.
        sigInfo.QTSState = counterSigners.Count > 0 ? QTimestampState.Success : QTimestampState.NotTimeStamped;

        foreach (SignerInformation tsSigner in counterSigners.GetSigners())
        {
          // Each counter-signer's certificate must also be embedded, or First throws.
          Org.BouncyCastle.X509.X509Certificate tsCert = (Org.BouncyCastle.X509.X509Certificate)x509CertStore.EnumerateMatches(tsSigner.SignerID).First();

          try
          {
            if (!tsSigner.Verify(tsCert.GetPublicKey()))
            {
              sigInfo.QTSState = QTimestampState.Fail;
            }
          }
          catch
          {
            sigInfo.QTSState = QTimestampState.Fail;
          }

          // Only the first counter-signer supplies the authority, issuer, time and certificate
          // state; later ones only affect QTSState.
          if (firstTsSignerInfo)
          {
            firstTsSignerInfo = false;
            sigInfo.QTSAuthority = tsCert.SubjectDN.ToString();
            sigInfo.QTSIssuer = tsCert.IssuerDN.ToString();

            Org.BouncyCastle.Asn1.Cms.Attribute qtsigningTime = tsSigner.SignedAttributes[PkcsObjectIdentifiers.Pkcs9AtSigningTime];
            if (qtsigningTime != null && qtsigningTime.AttrValues.Count == 1 && qtsigningTime.AttrValues[0] is Asn1UtcTime)
            {
              Asn1UtcTime tstamp = (Asn1UtcTime)qtsigningTime.AttrValues[0];
              sigInfo.QTSTime = tstamp.ToAdjustedDateTime();
            }

            if (verifyCert)
            {
              X509Certificate2 tsCert2 = new X509Certificate2(tsCert.GetEncoded());
              // The timestamp certificate is validated at the timestamp's own time when known,
              // otherwise at the current local time.
              sigInfo.QTSCertState = CertValidator.Validate(tsCert2, sigInfo.QTSTime.HasValue ? sigInfo.QTSTime.Value : DateTime.Now, true);
            }

          }



        }

        if (verifyCert)
        {
          X509Certificate2 cert2 = new X509Certificate2(cert.GetEncoded());
          // Example: with a successful counter-signature at 10:00 and a signing-time attribute of
          // 09:55, the certificate is checked at 10:00; if the counter-signature failed, at 09:55;
          // with neither time, now.
          sigInfo.CertState = CertValidator.Validate(
                cert2, 
                // pouziva se QTSTime overeneho protipodpisu, protoze to je presny cas podepsani,
                // jinak signingTime, pokud existuje, jinak aktualni cas
                sigInfo.QTSTime.HasValue && sigInfo.QTSState == QTimestampState.Success ? sigInfo.QTSTime.Value :
                  sigInfo.SignTime.HasValue ? sigInfo.SignTime.Value : DateTime.Now, 
                true
              );
        }


        response.SignatureInfos.Add(sigInfo);
      }


      return response;
    }



    /// <summary>
    /// Spc indirect data are for signing EXE files on windows - used by MS authenticode
    /// </summary>
    /// <param name="data"></param>
    /// <param name="signature"></param>
    /// <returns></returns>
    public static VerifySignatureResponse VerifyIndirectSignature(byte[] data, byte[] signature)
    {
      // load signature
      SignedCms signedMessage = new SignedCms();
      // Decode only parses; signatures are checked later in VerifySignedData.
      signedMessage.Decode(signature);

      if (signedMessage.ContentInfo.ContentType.Value != OID_spcIndirectDataContext)
      {
        throw new ArgumentException("Podpis neobsahuje spcIndirectDataContext", "signature");
      }

      // verify signature
      VerifySignatureResponse response = VerifySignedData(signedMessage, true);

      // verify indirect content
      // although template content says that it should be 3 bytes in length (and that's how CmsVerifier parses it)
      // it is actualy 2 bytes (there is something like empty PCE <A0 00> before it, what remains unchanged)

      byte[] content = new byte[signedMessage.ContentInfo.Content.Length - 2];
      // Example: a 60-byte content yields a 58-byte copy starting at offset 2.
      Array.Copy(signedMessage.ContentInfo.Content, 2, content, 0, content.Length);

      byte[] digestPart, expectedDigestPart;
      HashAlgorithm digestAlgorithm;

      // Only the first signer's digest algorithm selects the hash, and the offsets below are
      // counted back from the end of the content.
      string digestAlgOid = signedMessage.SignerInfos[0].DigestAlgorithm.Value;

      switch (digestAlgOid)
      {
        case "1.2.840.113549.2.5" : // MD5
          // An 8-byte slice starting 28 bytes before the end is compared with a fixed byte
          // sequence; the hash itself fills the last 16 bytes.
          digestPart = new byte[8];
          Array.Copy(content, content.Length - 28, digestPart, 0, digestPart.Length);
          expectedDigestPart = new byte[] { 42, 134, 72, 134, 247, 13, 2, 5 };
          digestAlgorithm = MD5.Create();
          break;
        case "1.3.14.3.2.26" : // SHA1
          // A 5-byte slice starting 29 bytes before the end is compared with a fixed sequence; the
          // hash fills the last 20 bytes.
          digestPart = new byte[5];
          Array.Copy(content, content.Length - 29, digestPart, 0, digestPart.Length);
          expectedDigestPart = new byte[] { 43, 14, 3, 2, 26 };
          digestAlgorithm = SHA1.Create();
          break;
        default:
          throw new NotImplementedException("Currently only MD5 and SHA1 hash algorithms are supported");

      }

      // A mismatch here throws instead of returning a response.
      if (!Utils.ArrayEquals(digestPart, expectedDigestPart))
      {
        throw new Exception("Hash algorithm used for indirect signature doesn't match the hash algorithm of signature");
      }


      byte[] expectedHash;
      // HashSize is in bits: 128 gives 16 bytes for MD5 and 160 gives 20 for SHA1.
      expectedHash = new byte[digestAlgorithm.HashSize / 8];


      Array.Copy(content, content.Length - expectedHash.Length, expectedHash, 0, expectedHash.Length);

      byte[] hash = digestAlgorithm.ComputeHash(data);

      // A hash mismatch marks every signer as failed but still returns the response, so callers
      // must inspect SignatureOK.
      if (!Utils.ArrayEquals(expectedHash, hash))
      {
        foreach (SignatureInfo si in response.SignatureInfos)
        {
          si.SignatureOK = false;
        }
      }

      return response;
    }




    /// <summary>
    /// Same result shape as the BouncyCastle overload, but the certificate comes from the
    /// SignerInfo and CertNumber is the .NET serial number string.
    /// </summary>
    private static VerifySignatureResponse VerifySignedData(SignedCms signedData, bool verifyCert)
    {
      VerifySignatureResponse response = new VerifySignatureResponse { IsSigned = true };

      // verify signatures
      SignerInfoEnumerator seSignerInfo = signedData.SignerInfos.GetEnumerator();

      while (seSignerInfo.MoveNext())
      {
        System.Security.Cryptography.Pkcs.SignerInfo signer = seSignerInfo.Current;

        SignatureInfo sigInfo = new SignatureInfo();

        // verify signature
        try
        {
          // CheckSignature(true) checks the signature only, not the certificate; any exception
          // becomes SignatureOK = false.
          signer.CheckSignature(true);
          sigInfo.SignatureOK = true;
        }
        catch
        {
          sigInfo.SignatureOK = false;
        }

        // verify cert
        sigInfo.Signer = signer.Certificate.Subject;
        sigInfo.Issuer = signer.Certificate.Issuer;
        sigInfo.CertNumber = signer.Certificate.SerialNumber;



        // vyhledat podepisovaci cas
        CryptographicAttributeObjectEnumerator seAttribute = signer.SignedAttributes.GetEnumerator();
        while (seAttribute.MoveNext())
        {
          CryptographicAttributeObject attribute = seAttribute.Current;
          // The first signing-time attribute ends the search; a value that fails the cast leaves
          // SignTime null.
          if (attribute.Oid.Value.Equals(OID_SIGNING_TIME))
          {
            try
            {
              Pkcs9SigningTime sTime = (Pkcs9SigningTime)attribute.Values[0];
              sigInfo.SignTime = sTime.SigningTime;
            }
            catch { }
            break;
          }
        }

        bool firstTsSignerInfo = true;

        // Starts as Success when counter-signatures exist and is downgraded to Fail by any
        // counter-signature that throws.
        sigInfo.QTSState = signer.CounterSignerInfos.Count > 0 ? QTimestampState.Success : QTimestampState.NotTimeStamped;


        SignerInfoEnumerator cssie = signer.CounterSignerInfos.GetEnumerator();
        while (cssie.MoveNext())
        {
          System.Security.Cryptography.Pkcs.SignerInfo cSigner = cssie.Current;


          try
          {
            // Failure is signalled only by an exception, since CheckSignature returns nothing.
            cSigner.CheckSignature(true);
          }
          catch
          {
            sigInfo.QTSState = QTimestampState.Fail;
          }

          if (firstTsSignerInfo)
          {
            firstTsSignerInfo = false;
            sigInfo.QTSAuthority = cSigner.Certificate.Subject;
            sigInfo.QTSIssuer = cSigner.Certificate.Issuer;

            // vyhledat podepisovaci cas qualifikovaneho casoveho razitka
            seAttribute = cSigner.SignedAttributes.GetEnumerator();
            while (seAttribute.MoveNext())
            {
              CryptographicAttributeObject attribute = seAttribute.Current;
              if (attribute.Oid.Value.Equals(OID_SIGNING_TIME))
              {
                try
                {
                  Pkcs9SigningTime qtstime = (Pkcs9SigningTime)attribute.Values[0];
                  sigInfo.QTSTime = qtstime.SigningTime;
                }
                catch { }
                break;
              }
            }

            if (verifyCert)
            {
              // The counter-signer's certificate is validated at the timestamp's time, or now if
              // none was found.
              sigInfo.QTSCertState = CertValidator.Validate(cSigner.Certificate, sigInfo.QTSTime.HasValue ? sigInfo.QTSTime.Value : DateTime.Now, true);
            }

          }
        }

        if (verifyCert)
        {
          sigInfo.CertState = CertValidator.Validate(signer.Certificate, 
                // pouziva se QTSTime overeneho protipodpisu, protoze to je presny podepisovaci cas,
                // jinak signingTime, pokud existuje, jinak aktualni cas
                sigInfo.QTSTime.HasValue && sigInfo.QTSState == QTimestampState.Success ? sigInfo.QTSTime.Value :
                  sigInfo.SignTime.HasValue ? sigInfo.SignTime.Value : DateTime.Now, 
                true
              );
        }


        response.SignatureInfos.Add(sigInfo);
      }

      return response;
    }
    #endregion
  }



}
