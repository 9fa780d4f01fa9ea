using System.Collections.Generic;

namespace Norvatec.Crypto
{
   /// <summary>
   /// Verifies the signatures of one file format; implemented by PdfVerify and SMimeSignature.
   /// </summary>
   public interface ISigVerify
   {
      /// <summary>
      /// File extensions (without the dot) of the formats this verifier reads.
      /// </summary>
      IReadOnlyList<string> SupportedExtensions { get; }

      VerifySignatureResponse Verify(byte[] data);
   }
}
