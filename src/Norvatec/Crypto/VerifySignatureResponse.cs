/*
 * Data holders for the outcome of verifying signatures. A response records whether the input is
 * signed and well formed, and holds one SignatureInfo per signature with its signer certificate
 * result and qualified timestamp details.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Tsp;

namespace Norvatec.Crypto
{
   public class VerifySignatureResponse 
   {
      public bool IsSigned;
      /// <summary>
      /// Starts true, so a response counts as well formed unless it is explicitly set otherwise.
      /// </summary>
      public bool IsValidFormat = true;
      public List<SignatureInfo> SignatureInfos = new List<SignatureInfo>();
   }

   #region -- helper classes for container VerifySignatureResponse -------------

   public class SignatureInfo
   {
      public bool SignatureOK;
      public bool IsTimestampOnly;
      public bool IsAdES;

      public CertValidatorResponse CertState;
      public string Signer;
      public string Issuer;
      public string CertNumber;
      public DateTime? SignTime;

      public QTimestampState QTSState;
      public DateTime? QTSTime;
      public string QTSAuthority;
      public string QTSIssuer;
      public CertValidatorResponse QTSCertState;
      public TimeStampToken TimeStampToken;

      internal uint _SignedAreaSize;

      /// <summary>
      /// The summary leaves out IsAdES, TimeStampToken and _SignedAreaSize; null nullable fields
      /// appear as empty text.
      /// </summary>
      public override string ToString()
      {
         return string.Format("SignatureOK={0}; IsTimestampOnly={1}; Signer: {2}; Issuer: {3}; CertNumber={4}; SignTime={5}; CertState: {6}; QTSState={7}; QTSTime={8}; QTSAuthority: {9}; QTSIssuer: {10}; QTSCertState: {11}", 
                              SignatureOK, IsTimestampOnly, Signer, Issuer, CertNumber, SignTime, CertState, QTSState, QTSTime, QTSAuthority, QTSIssuer, QTSCertState);
      }
   }
}
#endregion
