using System;
using System.Collections;
using System.Collections.Generic;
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



namespace Norvatec.Crypto
{
  public class PdfVerify: ISigVerify
  {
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
        return new VerifySignatureResponse { IsSigned = false, IsValidFormat = false };
      }

      AcroFields af = reader.AcroFields;
      ArrayList names = af.GetSignatureNames();

      VerifySignatureResponse response = new VerifySignatureResponse { IsSigned = (names.Count > 0) };

      for (int k = 0; k < names.Count; ++k)
      {
        string name = (string)names[k];
        PdfPKCS7 pk = af.VerifySignature(name);

        // Compute signed area size
        int signedAreaSize = 0;
        bool isSignatureFormatValid = false;
        try
        {
          PdfArray b = af.GetSignatureDictionary(name).Get(PdfName.BYTERANGE) as PdfArray;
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

            }

            isSignatureFormatValid = (signedAreaSize > 0 && b.ArrayList.Count == 4 && ((PdfNumber)b.ArrayList[0]).IntValue == 0);
          }
        }
        catch { }


        SignatureInfo sigInfo = new SignatureInfo();
        sigInfo._SignedAreaSize = (uint)signedAreaSize;
        sigInfo.IsTimestampOnly = pk.IsTsp;
        sigInfo.IsAdES = pk.IsCades;

        Org.BouncyCastle.X509.X509Certificate cert = pk.SigningCertificate;

        if (!sigInfo.IsTimestampOnly)
        {
          sigInfo.SignTime = pk.SignDate;
          sigInfo.Issuer = cert.IssuerDN.ToString();
          sigInfo.Signer = cert.SubjectDN.ToString();
          sigInfo.CertNumber = Utils.ToHexString(cert.SerialNumber.ToByteArray());
        }

        sigInfo.SignatureOK = isSignatureFormatValid && pk.Verify();

        X509Certificate2 cert2 = new X509Certificate2(cert.GetEncoded());

        if (pk.TimeStampToken != null)
        {
          sigInfo.QTSTime = new DateTime(pk.TimeStampDate.Ticks, DateTimeKind.Utc);

          sigInfo.QTSState = (pk.VerifyTimestampImprint()) ? (QTimestampState.Success) : (QTimestampState.Fail);
          sigInfo.TimeStampToken = pk.TimeStampToken;

          if (!sigInfo.IsTimestampOnly)
          {
            // pk.SignDate is not true signing time - it is always DateTime.Now
            sigInfo.CertState = CertValidator.Validate(cert2, sigInfo.QTSTime.Value, true);
          }


          Org.BouncyCastle.X509.X509Certificate tsCert =
              (Org.BouncyCastle.X509.X509Certificate)new ArrayList(pk.TimeStampToken.GetCertificates("Collection").GetMatches(pk.TimeStampToken.SignerID))[0];

          X509Certificate2 tsCert2 = new X509Certificate2(tsCert.GetEncoded());

          sigInfo.QTSCertState = CertValidator.Validate(tsCert2, sigInfo.QTSTime.Value, true);


          sigInfo.QTSIssuer = pk.TimeStampToken.SignerID.Issuer.ToString();

          if (pk.TimeStampToken.TimeStampInfo.Tsa != null)
          {
            sigInfo.QTSAuthority = pk.TimeStampToken.TimeStampInfo.Tsa.Name.ToString();
          }
          else if (tsCert.SubjectDN != null)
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
          sigInfo.CertState = CertValidator.Validate(cert2, sigInfo.SignTime.Value, true);
        }



        // Fill list ordered by Signed Area size
        int iListItem = 0;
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
