using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml.Serialization;

namespace Norvatec.Crypto
{
    /// <summary>
    /// Subclasses supply the format parsing; this base adds certificate validation on top.
    /// </summary>
    public abstract class AbstractSignatureVerify : ISigVerify {

        /// <summary>
        /// Rozsireni, ktere podporuje
        /// </summary>
        public abstract IReadOnlyList<string> SupportedExtensions { get; }

        /// <summary>
        /// Overi kvalifikovane podpisy v souboru
        /// </summary>
        /// <param name="data">Obsah souboru</param>
        /// <returns>Seznam podepisujicich osob</returns>
        protected abstract List<T> VerifySignature<T>(byte[] data)
            where T : SignatureInfo, new();

        /// <summary>
        /// Overi kvalifikovane podpisy v souboru
        /// </summary>
        /// <param name="data">Obsah souboru</param>
        /// <returns>Seznam podepisujicich osob</returns>
        public List<SignatureInfo> VerifySignature(byte[] data)
        {
            return VerifySignature<SignatureInfo>(data);
        }

        /// <summary>
        /// Overi kvalifikovane podpisy v souboru a overi platnost certifikatu
        /// </summary>
        /// <param name="data">Obsah souboru</param>
        /// <returns>Seznam podepisujicich osob</returns>
        public VerifySignatureResponse VerifySignatureAndCertificates(byte[] data)
        {
            List<SignatureInfoExt> sigResults;

            try
            {
                // Asks the format implementation for the extended type so certificate states can
                // be attached to the same objects that are returned.
                sigResults = VerifySignature<SignatureInfoExt>(data);
            }
            catch (InvalidFileFormatException)
            {
                // An unreadable format is reported as unsigned instead of raising an error to the
                // caller.
                return new VerifySignatureResponse { IsSigned = false, IsValidFormat = false };
            }

            var result = new VerifySignatureResponse();
            result.IsSigned = sigResults.Count > 0;
            result.SignatureInfos = sigResults;

            // Runs after the result holds the list, which works because it changes the same
            // SignatureInfoExt objects in place.
            VerifyCertificateState(sigResults);

            return result;
        }
        /// <summary>
        /// Validates each signer's certificate at the time the signature is dated, and fills
        /// CertState and, when a timestamp state is known, TSCertState.
        /// </summary>
        internal static void VerifyCertificateState(List<SignatureInfoExt> sigResults)
        {
            foreach (var signatureInfo in sigResults)
            {
                X509Certificate2 signingCertificate = signatureInfo.GetSigningCertificate();

                // Validace certu casoveho razitka
                if (signatureInfo.TSState != SignatureResult.Unknown)
                {
                    // U casoveho razitka bez XAdES validuji i certifikat podpisu
                    // (tam byl ale podpis proveden casovym razitkem)
                    if (!signatureInfo.IsTimestampOnly)
                    {
                        // The signing certificate is checked at the timestamp time rather than the
                        // claimed signing time; with no timestamp time the current time is used.
                        signatureInfo.CertState = CertValidator.Validate(
                                signingCertificate,
                                signatureInfo.TSTime ?? DateTime.Now,
                                true);
                    }


                    X509Certificate2 signingTsCertificate = signatureInfo.GetTSCertificate();
                    signatureInfo.TSCertState = CertValidator.Validate(
                        signingTsCertificate,
                        signatureInfo.TSTime ?? DateTime.Now,
                        true);
                    
                    // Skips the fallback below, so a timestamped signature never has its
                    // certificate checked against SignTime.
                    continue;
                }

                // Validace certu bez casoveho razitka
                signatureInfo.CertState = CertValidator.Validate(
                    signingCertificate,
                    signatureInfo.SignTime ?? DateTime.Now,
                    true);
            }

        }
    }
}
