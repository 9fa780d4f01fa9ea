/*
 * Verifies every signature field of a PDF with iTextSharp and returns one SignatureInfo per field,
 * ordered by signed-area size. For each field it checks that the byte ranges fit inside the file.
 * It then verifies either an ordinary PKCS#7 signature or an RFC 3161 document timestamp whose
 * imprint is recomputed over those ranges. A signature timestamp's imprint is checked against the
 * signature value. Signer and timestamp certificates are validated through CertValidator at the
 * timestamp time or the reported sign time. Input that cannot be parsed yields a response marked
 * not signed and invalid format; a password error is rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

using iTextSharp.text;
using iTextSharp.text.pdf;

using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;



namespace Norvatec.Crypto
{
  public class PdfVerify: ISigVerify
  {
    /// <summary>
    /// Extensions reported through ISigVerify.SupportedExtensions.
    /// </summary>
    private static readonly string[] _SupportedExtensions = new string[] { "pdf" };


    public IReadOnlyList<string> SupportedExtensions { get => _SupportedExtensions; }

    public VerifySignatureResponse Verify(byte[] data)
    {
      return VerifyPdfSignature(data);
    }


    /// <summary>
    /// verify PDF document signature. Based on http://itextsharp.sourceforge.net/examples/com/lowagie/examples/directcontent/signatures/verifysignatures.java
    /// </summary>
    public static VerifySignatureResponse VerifyPdfSignature(byte[] data)
    {
      PdfReader reader;

      // verify that input data is pdf file
      try
      {
        reader = new PdfReader(data);
      }
      catch (BadPasswordException) { throw; }
      catch
      {
        // Any parse failure other than a password error is reported as unsigned, invalid-format
        // data instead of an exception.
        return new VerifySignatureResponse { IsSigned = false, IsValidFormat = false };
      }

      AcroFields af = reader.AcroFields;
      IList<string> names = af.GetSignatureNames();

      VerifySignatureResponse response = new VerifySignatureResponse { IsSigned = (names.Count > 0) };

      for (int k = 0; k < names.Count; ++k)
      {
        string name = names[k];
        // Parsed for every field, including document timestamps, because its certificate is used
        // for validation below.
        PdfPkcs7 pk = af.VerifySignature(name);
        PdfDictionary sigDict = af.GetSignatureDictionary(name);
        PdfObject subFilter = sigDict.Get(PdfName.Subfilter);

        // A document timestamp (ETSI.RFC3161) is checked here: its /Contents is the token, whose
        // message imprint is the digest of the signed byte ranges.
        TimeStampToken docTimestamp = null;
        IDigest docDigest = null;
        // Only for this subfilter is a digest prepared; otherwise docDigest stays null and the
        // range loop skips hashing.
        if (new PdfName("ETSI.RFC3161").Equals(subFilter))
        {
          docTimestamp = new TimeStampToken(new CmsSignedData(new System.IO.MemoryStream(sigDict.GetAsString(PdfName.Contents).GetOriginalBytes())));
          docDigest = DigestUtilities.GetDigest(docTimestamp.TimeStampInfo.MessageImprintAlgOid);
        }

        // Compute signed area size
        int signedAreaSize = 0;
        bool isSignatureFormatValid = false;
        try
        {
          PdfArray b = af.GetSignatureDictionary(name).Get(PdfName.Byterange) as PdfArray;
          // The array must hold a nonzero, even count of start/length pairs. Example: [0 1000 1500
          // 2000] on a 3500-byte file gives 3000; a pair running past the file's end resets the
          // size to 0 and stops.
          if (b != null && b.ArrayList.Count > 0 && b.ArrayList.Count % 2 == 0)
          {
            int arraySize = data.Length;
            for (int i = 0; i < b.ArrayList.Count; i += 2)
            {
              int start = ((PdfNumber)b.ArrayList[i]).IntValue;
              int length = ((PdfNumber)b.ArrayList[i + 1]).IntValue;

              if (start < 0 || length <= 0 || start + length > arraySize)
              {
                signedAreaSize = 0;
                break;
              }

              signedAreaSize += length;
              if (docDigest != null)
              {
                docDigest.BlockUpdate(data, start, length);
              }

            }

            // Valid only with exactly two ranges, the first starting at offset 0; a cast or parse
            // error leaves it false through the empty catch.
            isSignatureFormatValid = (signedAreaSize > 0 && b.ArrayList.Count == 4 && ((PdfNumber)b.ArrayList[0]).IntValue == 0);
          }
        }
        catch { }


        SignatureInfo sigInfo = new SignatureInfo();
        // Kept for the size-ordered insertion at the end of the loop.
        sigInfo._SignedAreaSize = (uint)signedAreaSize;
        sigInfo.IsTimestampOnly = docTimestamp != null;
        sigInfo.IsAdES = PdfName.EtsiCadesDetached.Equals(subFilter);

        Org.BouncyCastle.X509.X509Certificate cert = pk.SigningCertificate;

        if (!sigInfo.IsTimestampOnly)
        {
          sigInfo.SignTime = pk.SignDate;
          sigInfo.Issuer = cert.IssuerDN.ToString();
          sigInfo.Signer = cert.SubjectDN.ToString();
          sigInfo.CertNumber = Utils.ToHexString(cert.SerialNumber.ToByteArray());
        }

        bool docTimestampOk = false;
        if (docTimestamp != null)
        {
          try
          {
            // Validates the token against the certificate embedded for its signer, then compares
            // the recomputed range digest with the token's imprint; any exception leaves
            // docTimestampOk false.
            docTimestamp.Validate(docTimestamp.GetCertificates().EnumerateMatches(docTimestamp.SignerID).First());
            docTimestampOk = Org.BouncyCastle.Utilities.Arrays.AreEqual(DigestUtilities.DoFinal(docDigest), docTimestamp.TimeStampInfo.GetMessageImprintDigest());
          }
          catch { }
        }

        // Document timestamps rely only on the imprint check, and pk.Verify is not called for
        // them.
        sigInfo.SignatureOK = isSignatureFormatValid && (docTimestamp != null ? docTimestampOk : pk.Verify());

        X509Certificate2 cert2 = new X509Certificate2(cert.GetEncoded());

        TimeStampToken tsToken = docTimestamp ?? pk.TimeStampToken;
        if (tsToken != null)
        {
          // The generation time's ticks are relabelled as UTC without conversion.
          sigInfo.QTSTime = new DateTime(tsToken.TimeStampInfo.GenTime.Ticks, DateTimeKind.Utc);

          // The served PdfPkcs7.VerifyTimestampImprint hashes with SHA-1 only: the imprint of a signature
          // timestamp is checked here with the token's own algorithm over the signature value.
          bool imprintOk = docTimestampOk;
          if (docTimestamp == null)
          {
            byte[] signatureValue = new CmsSignedData(new System.IO.MemoryStream(sigDict.GetAsString(PdfName.Contents).GetOriginalBytes())).GetSignerInfos().GetSigners().First().GetSignature();
            imprintOk = Org.BouncyCastle.Utilities.Arrays.AreEqual(DigestUtilities.CalculateDigest(tsToken.TimeStampInfo.MessageImprintAlgOid, signatureValue), tsToken.TimeStampInfo.GetMessageImprintDigest());
          }
          // For a document timestamp this reuses the range-digest result computed above.
          sigInfo.QTSState = imprintOk ? (QTimestampState.Success) : (QTimestampState.Fail);
          sigInfo.TimeStampToken = tsToken;

          if (!sigInfo.IsTimestampOnly)
          {
            // pk.SignDate is not true signing time - it is always DateTime.Now
            sigInfo.CertState = CertValidator.Validate(cert2, sigInfo.QTSTime.Value, true);
          }


          // FirstOrDefault, unlike the First used for document timestamps, tolerates a token
          // without its signer's certificate.
          Org.BouncyCastle.X509.X509Certificate tsCert =
              tsToken.GetCertificates().EnumerateMatches(tsToken.SignerID).FirstOrDefault();

          // A token that does not embed the authority's certificate leaves QTSCertState empty.
          if (tsCert != null)
          {
            X509Certificate2 tsCert2 = new X509Certificate2(tsCert.GetEncoded());

            sigInfo.QTSCertState = CertValidator.Validate(tsCert2, sigInfo.QTSTime.Value, true);
          }


          sigInfo.QTSIssuer = tsToken.SignerID.Issuer.ToString();

          if (tsToken.TimeStampInfo.Tsa != null)
          {
            sigInfo.QTSAuthority = tsToken.TimeStampInfo.Tsa.Name.ToString();
          }
          else if (tsCert != null && tsCert.SubjectDN != null)
          {
            // certficate subject
            sigInfo.QTSAuthority = tsCert.SubjectDN.ToString();
          }
          else
          {
            // it should never happen but display at least something
            sigInfo.QTSAuthority = null; 
          }
        }
        else
        {
          // Without a timestamp the certificate is validated at the sign time reported by the
          // signature.
          sigInfo.CertState = CertValidator.Validate(cert2, sigInfo.SignTime.Value, true);
        }



        // Fill list ordered by Signed Area size
        int iListItem = 0;
        // Keeps descending order: the new entry goes before the first entry with a smaller area
        // and after all entries of equal size. Example: existing sizes [5000, 3000] and a new 4000
        // give index 1.
        foreach (SignatureInfo sigInfoExisting in response.SignatureInfos)
        {
          if (sigInfoExisting._SignedAreaSize < sigInfo._SignedAreaSize)
          {
            break;
          }
          else
          {
            ++iListItem;
          }
        }

        response.SignatureInfos.Insert(iListItem, sigInfo);
      }

      reader.Close();

      return response;
    }
  }
}
