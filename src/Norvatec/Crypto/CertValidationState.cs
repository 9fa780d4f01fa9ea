namespace Norvatec.Crypto
{
   /// <summary>
   /// State of a certificate validation, ordered by severity: CertValidator.Validate only moves
   /// the state upward, so the most severe chain status wins.
   /// </summary>
   public enum CertValidationState
   {
      Ok = 0,
      PartialChain,
      UntrustedRoot,
      NotSignatureValid,
      NotTimeValid,
      Revoked,
      NotValidForUsage
   }
}
