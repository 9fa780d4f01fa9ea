namespace Norvatec.Crypto
{
   /// <summary>
   /// Hash algorithm of a PDF signature and of its timestamp.
   /// </summary>
   public enum SigHashAlgorithm
   {
      SHA1,
      SHA256,
      SHA384,
      SHA512
   }
}
