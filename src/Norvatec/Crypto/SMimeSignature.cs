/*
 * Works out how an email carries an S/MIME signature and passes the signed bytes to PKCSHelper. A
 * multipart/signed message is split into one content part and one part named smime.p7s, then
 * checked as a detached signature. A pkcs7-mime single part declared as signed data is checked as
 * encapsulated signed data. Anything else is reported as not signed.
 */
using LumiSoft.Net.MIME;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Norvatec.Crypto
{
  public class SMimeSignature : ISigVerify
  {
    private static readonly string[] _SupportedExtensions = new string[] { "eml", "p7m" };

    public IReadOnlyList<string> SupportedExtensions { get => _SupportedExtensions; }

    public VerifySignatureResponse Verify(byte[] data)
    {
      return VerifySMIMESignature(data);
    }


    public static VerifySignatureResponse VerifySMIMESignature(string data)
    {
      // Encoding as ASCII replaces any non-ASCII character with '?'.
      return VerifySMIMESignature(Encoding.ASCII.GetBytes(data));
    }

    public static VerifySignatureResponse VerifySMIMESignature(byte[] mailData)
    {
      MemoryStream stream = new MemoryStream(mailData);

      MIME_Message mail = MIME_Message.ParseFromStream(stream);

      #region clear text or detached signature

      if (mail.Body is MIME_b_MultipartSigned)
      {
        MIME_Entity contentEntity = null;
        MIME_b_SinglepartBase signature = null;

        foreach (MIME_Entity bodyPart in ((MIME_b_MultipartSigned)mail.Body).BodyParts)
        {
          // The signature part is recognised only by its name parameter; every other part counts
          // as content, and a second content part makes the message invalid.
          if (bodyPart.Body is MIME_b_SinglepartBase && bodyPart.ContentType.Param_Name == "smime.p7s")
          {
            signature = (MIME_b_SinglepartBase)bodyPart.Body;
          }
          else if (contentEntity == null)
          {
            contentEntity = bodyPart;
          }
          else
          {
            // more than 1 content entity?!
            return new VerifySignatureResponse { IsSigned = false, IsValidFormat = false };
          }
        }

        if (contentEntity == null || signature == null)
        {
          return new VerifySignatureResponse { IsSigned = false, IsValidFormat = false };
        }

        // The content entity is serialised again with its headers and converted one byte per
        // character with code page 28591 before being checked against the signature.
        return PKCSHelper.VerifyDetachedSignature(Encoding.GetEncoding(28591).GetBytes(contentEntity.ToString()), signature.Data);
      }

      #endregion

      #region enveloped signature

      else if (mail.Body.Entity.ContentType.TypeWithSubtype.ToLower() == "application/pkcs7-mime" ||
          mail.Body.Entity.ContentType.TypeWithSubtype.ToLower() == "application/x-pkcs7-mime")
      {
        // signed data
        if (
            mail.Body.Entity.ContentType.Param_Name == "smime.p7m" &&
            mail.Body.Entity.ContentType.Parameters["smime-type"] == "signed-data" &&
            mail.Body is MIME_b_SinglepartBase
          )
        {
          MIME_b_SinglepartBase body = (MIME_b_SinglepartBase)mail.Body;
          return PKCSHelper.VerifySignedData(body.Data);
        }
      }

      #endregion

      // Also reached by a pkcs7-mime body that is not signed data; IsValidFormat keeps its
      // default.
      return new VerifySignatureResponse { IsSigned = false };
    }
  }
}
