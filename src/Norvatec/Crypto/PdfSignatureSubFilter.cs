namespace Norvatec.Crypto
{
   /// <summary>
   /// SubFilter of a PDF signature: adbe.pkcs7.detached, ETSI.CAdES.detached or ETSI.RFC3161
   /// (document timestamp).
   /// </summary>
   public enum PdfSignatureSubFilter
   {
      ADBE_PKCS7_DETACHED,
      ETSI_CADES_DETACHED,
      ETSI_RFC3161
   }
}
