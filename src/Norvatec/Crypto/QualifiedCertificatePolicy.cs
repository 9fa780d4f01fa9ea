namespace Norvatec.Crypto
{
   /// <summary>
   /// Qualified certificate policies recognised by CertificateExtensions.GetQualifiedCertificatePolicies.
   /// </summary>
   public enum QualifiedCertificatePolicy
   {
      ETSI_Natural,
      ETSI_Legal,
      ETSI_Natural_QSCD,
      ETSI_Legal_QSCD,
      ETSI_Website,
      Czech_FO,
      Czech_PO
   }
}
