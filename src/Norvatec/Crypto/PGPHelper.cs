/*
 * Decodes an OpenPGP message and returns its literal data bytes, optionally decrypting it with a
 * secret key ring and checking its signatures against a public key ring. The byte-array overload
 * wraps its inputs in memory streams and hands them to the stream overload. That overload walks
 * the packet sequence: it opens an encrypted-data list with the one matching secret key, unwraps
 * one compressed packet, then scans the remaining packets for at most one signature list, one
 * one-pass signature list and one literal data packet. Integrity and signatures are checked only
 * after the literal data has been fully read, since both need the whole plaintext.
 */
using Org.BouncyCastle.Bcpg.OpenPgp;
using System;
using System.Linq;
using System.IO;

namespace Norvatec.Crypto
{
  public class PGPHelper
  {

    /// <summary>
    /// Logger tied to the declaring type; it only reports keys that have expired or are close to
    /// expiry.
    /// </summary>
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Static and writable, so setting it affects every caller in the process; when true, an
    /// expired signature-verification key is logged as an error instead of throwing
    /// PgpKeyExpiredException.
    /// </summary>
    public static bool AllowExpiredPublicKey = false;

    /// <summary>
    /// Thrown when the packet sequence lacks a required packet, holds a duplicate, or fails an
    /// integrity or signature check.
    /// </summary>
    public class PgpObjectStructureException : Exception
    {
      public PgpObjectStructureException(string message) : base(message) { }
      public PgpObjectStructureException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class PgpKeyExpiredException : Exception
    {
      public PgpKeyExpiredException(string message) : base(message) { }
    }

    /// <summary>
    /// Null key rings stay null, so a null signatureKeyRing skips signature checks and a null
    /// decryptionKeyRing is accepted only for unencrypted data.
    /// </summary>
    public static byte[] UnpackData(byte[] data, byte[] signatureKeyRing, byte[] decryptionKeyRing, string decryptionKeyPwd)
    {
      return UnpackData(
        new MemoryStream(data),
        signatureKeyRing != null ? new MemoryStream(signatureKeyRing) : null,
        decryptionKeyRing != null ? new MemoryStream(decryptionKeyRing) : null,
        decryptionKeyPwd);
    }

    public static byte[] UnpackData(Stream data, Stream signatureKeyRing, Stream decryptionKeyRing, string decryptionKeyPwd)
    {
      // GetDecoderStream lets the input be either ASCII-armored or binary.
      PgpObjectFactory pgpf = new PgpObjectFactory(PgpUtilities.GetDecoderStream(data));

      // o holds the current packet; the decryption and decompression stages below each replace o
      // and pgpf with the object and factory of an inner layer.
      PgpObject o = pgpf.NextPgpObject();

      // Kept so the decrypted stream's integrity can be checked once the plaintext has been read;
      // stays null for unencrypted input.
      PgpPublicKeyEncryptedData encData = null;

      // the first object might be a PGP marker packet.
      if (o is PgpEncryptedDataList)
      {
        if (decryptionKeyRing == null)
        {
          throw new ArgumentNullException(
            "decryptionKeyRing",
            "Pgp data is encrypted, please specify decryption key");
        }

        PgpObjectFactory decKeyFact = new PgpObjectFactory(
                  PgpUtilities.GetDecoderStream(
                  decryptionKeyRing));

        // Only the first object in the key ring stream is used; if it is not a secret key ring,
        // the call fails here.
        PgpSecretKeyRing decKeyRing = decKeyFact.NextPgpObject() as PgpSecretKeyRing;
        if (decKeyRing == null)
        {
          throw new ArgumentException(
            "Key object doesn't contain PgpSecretKeyRing", "decryptionKeyRing");
        }

        // Enforces exactly one recipient: a second entry throws inside the loop, and with an empty
        // list the flag stays true and the check after the loop throws.
        bool firstEncData = true;
        foreach (PgpPublicKeyEncryptedData pked in ((PgpEncryptedDataList)o).GetEncryptedDataObjects())
        {

          if (!firstEncData)
          {
            throw new ArgumentException(
              "Multiple PgpPublicKeyEncryptedData not supported", "data");
          }
          firstEncData = false;

          // Looks the key up by the key ID recorded in the encrypted packet, so the ring must hold
          // that exact key.
          PgpSecretKey secretKey = decKeyRing.GetSecretKey(pked.KeyId);

          if (secretKey == null)
          {
            throw new ArgumentException(
              "Secret key not found on PgpSecretKeyRing - Key ID " + pked.KeyId,
              "decryptionKeyRing");
          }

          // Zero valid seconds means the key never expires. Example: a key with 31536000 valid
          // seconds expires 365 days after creation, and the warning starts 30 days before that.
          // An expired decryption key is still used; only an error is logged.
          if (secretKey.PublicKey.GetValidSeconds() != 0)
          {
            DateTime expiration = secretKey.PublicKey.CreationTime.AddSeconds(secretKey.PublicKey.GetValidSeconds());
            if (expiration < DateTime.UtcNow)
            {
              log.Error("Private key should not be used to decrypt the message. The key has expired at " + expiration);
            }
            else if (expiration.AddDays(-30) < DateTime.UtcNow)
            {
              log.Warn("Private key used to decrypt the message is about to expire at " + expiration);
            }
          }

          PgpPrivateKey privKey = secretKey.ExtractPrivateKey(
              decryptionKeyPwd != null ? decryptionKeyPwd.ToCharArray() : null);

          // Parsing continues inside the decrypted stream, so pgpf is swapped for this factory
          // below.
          PgpObjectFactory plainFact = new PgpObjectFactory(
              pked.GetDataStream(privKey));

          o = plainFact.NextPgpObject();

          encData = pked;
          pgpf = plainFact;
        }

        if (firstEncData)
        {
          throw new ArgumentException(
            "PgpPublicKeyEncryptedData not found", "data");
        }
      }

      PgpSignatureList sigList = null;
      PgpOnePassSignatureList ops = null;
      byte[] rawData = null;

      // Only one level of compression is unwrapped; the first packet inside it starts the scan.
      if (o is PgpCompressedData)
      {
        pgpf = new PgpObjectFactory(((PgpCompressedData)o).GetDataStream());
        o = pgpf.NextPgpObject();
      }

      PgpObject obj;

      // Scans every remaining packet at the current layer and ignores packet types other than the
      // three tracked ones. The loop is do-while because o already holds the first packet.
      do
      {
        if (o is PgpSignatureList)
        {
          if (sigList != null)
          {
            throw new PgpObjectStructureException("Multiple PgpSignatureList not supported");
          }
          else
          {
            sigList = (PgpSignatureList)o;
          }
        }
        else if (o is PgpOnePassSignatureList)
        {
          if (ops != null)
          {
            throw new PgpObjectStructureException("Multiple PgpOnePassSignatureList not supported");
          }
          else
          {
            ops = (PgpOnePassSignatureList)o;
          }
        }
        else if (o is PgpLiteralData)
        {
          if (rawData != null)
          {
            throw new PgpObjectStructureException("Multiple PgpLiteralData not supported");
          }
          else
          {
            // The literal data is read to its end before the next packet is requested, because the
            // signature list follows it in the same stream.
            rawData = _ReadRawData(((PgpLiteralData)o).GetInputStream());
          }
        }

        obj = pgpf.NextPgpObject();
        o = obj;
      }
      while (obj != null);


      if (rawData == null)
      {
        throw new PgpObjectStructureException("PgpLiteralData not found");
      }
      // Runs only after the literal stream has been drained, because the integrity check covers
      // the whole decrypted content.
      if (encData != null && !encData.Verify())
      {
        throw new PgpObjectStructureException("Invalid encrypted data - Key ID " + encData.KeyId);
      }

      // Signature checks are opt-in: without a public key ring, any signatures are ignored and
      // unsigned data is accepted.
      if (signatureKeyRing != null)
      {

        if (sigList == null)
        {
          throw new PgpObjectStructureException("SignatureList not found");
        }

        PgpObjectFactory pubKeyFact = new PgpObjectFactory(
                  PgpUtilities.GetDecoderStream(
                  signatureKeyRing));
        PgpPublicKeyRing sigKeyRing = pubKeyFact.NextPgpObject() as PgpPublicKeyRing;
        if (sigKeyRing == null)
        {
          throw new ArgumentException(
            "Key object doesn't contain PgpPublicKeyRing", "signatureKeyRing");
        }

        if (sigList.Count <= 0)
        {
          throw new PgpObjectStructureException("SignatureList is empty");
        }


        // Every signature must verify against a key from the ring; one missing key or failed
        // signature rejects the whole message.
        for (int i = 0; i < sigList.Count; ++i)
        {
          PgpSignature sig = sigList[i];


          PgpPublicKey publicKey = sigKeyRing.GetPublicKey(sig.KeyId);
          if (publicKey == null)
          {
            throw new ArgumentException(
              "Public key not found on PgpPublicKeyRing - Key ID " + sig.KeyId,
              "signatureKeyRing");
          }

          // Uses the same expiry arithmetic as the decryption key, but an expired key throws
          // unless AllowExpiredPublicKey is set.
          if (publicKey != null && publicKey.GetValidSeconds() != 0)
          {
            DateTime expiration = publicKey.CreationTime.AddSeconds(publicKey.GetValidSeconds());
            if (expiration < DateTime.UtcNow)
            {
              if (!PGPHelper.AllowExpiredPublicKey)
              {
                throw new PgpKeyExpiredException(
                  "Can't use the public key to verify the message signature. The key has expired at " + expiration);
              }
              else
              {
                log.Error("Public key should not be used to verify the message signature. The key has expired at " + expiration);
              }
            }
            else if (expiration.AddDays(-30) < DateTime.UtcNow)
            {
              log.Warn("Public key used to verify the message signature is about to expire at " + expiration);
            }
          }

          // The signature is computed over the complete literal data buffered during the scan.
          sig.InitVerify(publicKey);
          sig.Update(rawData);

          if (!sig.Verify())
          {
            throw new PgpObjectStructureException("Invalid signature - Key ID " + sig.KeyId);
          }
        }


        // One-pass entries are matched to signatures by position: entry i must carry the same key
        // ID as signature i and verify against it.
        if (ops != null)
        {
          if (ops.Count <= 0)
          {
            throw new PgpObjectStructureException("OnePassSignatureList is empty");
          }
          if (ops.Count != sigList.Count)
          {
            throw new PgpObjectStructureException("OnePassSignatureList and SignatureList length does not match");
          }

          for (int i = 0; i < ops.Count; ++i)
          {
            PgpOnePassSignature op = ops[i];

            PgpPublicKey publicKey = sigKeyRing.GetPublicKey(op.KeyId);


            if (publicKey == null)
            {
              throw new ArgumentException(
                "Public key not found on PgpPublicKeyRing - Key ID " + op.KeyId,
                "signatureKeyRing");
            }

            op.InitVerify(publicKey);
            op.Update(rawData);

            if (op.KeyId != sigList[i].KeyId)
            {
              throw new PgpObjectStructureException("OnePassSignature and Signature KeyId does not match");
            }

            if (!op.Verify(sigList[i]))
            {
              throw new PgpObjectStructureException("Invalid signature - Key ID " + op.KeyId);
            }
          }
        }

      }

      return rawData;
    }

    /// <summary>
    /// Copies the stream into memory in 4096-byte chunks until Read returns 0, so the whole
    /// plaintext is held in memory. ToArray still works after Close on a MemoryStream.
    /// </summary>
    private static byte[] _ReadRawData(Stream dataStream)
    {
      byte[] buf = new byte[4096];
      MemoryStream bOut = new MemoryStream();
      int len;
      while ((len = dataStream.Read(buf, 0, buf.Length)) > 0)
      {
        bOut.Write(buf, 0, len);
      }
      bOut.Close();
      return bOut.ToArray();
    }
  }
}
