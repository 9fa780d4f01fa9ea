/*
 * Validates an X.509 certificate and reduces the outcome to a single CertValidatorResponse. It
 * builds the certificate's chain, can check revocation online, and combines the chain status flags
 * with two fixed thumbprint lists. Chains come from a factory chosen once in the static
 * constructor from application settings; the default wraps the platform X509Chain. Validate sets
 * the chain policy and builds. Only when the chain is intact and ends in a listed authority does
 * it switch to online revocation and build again, and the trust flags are then read from that last
 * build. Chain elements are exposed through IX509ChainElement, whose base class converts lazily
 * between the platform certificate type and the BouncyCastle one.
 */
#region Using

using System;
using System.Linq;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using log4net;

#endregion

namespace Norvatec.Crypto
{
   ///<summary>Determines the state of a certificate validation.</summary>
   public static class CertValidator
   {
      #region Static

      private static readonly ILog log;

      /// <summary>
      /// Application setting whose value, when present, is the type name passed to Type.GetType to
      /// create the chain factory.
      /// </summary>
      private const string CFG_KEY_CHAIN_FACTORY = "Norvatec.Crypto.CertificateValidation.ChainFactory";

      /// <summary>
      /// Set once by the static constructor and shared by all calls. Validate asks it for a new
      /// chain on each call.
      /// </summary>
      private static IX509ChainFactory _ChainFactory;

      /// <summary>
      /// Any exception thrown here surfaces as a TypeInitializationException on first use of
      /// CertValidator. The class then stays unusable for the rest of the application domain, so a
      /// bad setting makes every validation fail.
      /// </summary>
      static CertValidator()
      {
         log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
         string factoryType = ConfigurationManager.AppSettings[CFG_KEY_CHAIN_FACTORY];
         if (string.IsNullOrEmpty(factoryType))
         {
            log.Debug("Instantiating default ChainFactory = CertificateStoreX509ChainFactory");
            _ChainFactory = new CertificateStoreX509ChainFactory();
         }
         else
         {
            log.Debug("Instantiating ChainFactory = " + factoryType);
            // Type.GetType returns null for a name it cannot resolve, so the setting must be
            // assembly-qualified unless the type lives in the calling assembly or mscorlib.
            Type type = Type.GetType(factoryType);
            if (type == null)
            {
               throw new ConfigurationErrorsException("ChainFactory type " + factoryType + " not found.");
            }
            // Activator.CreateInstance needs a public parameterless constructor on the configured
            // type.
            object instance = Activator.CreateInstance(type);
            if (instance == null)
            {
               throw new ConfigurationErrorsException("ChainFactory type " + factoryType + " could not be instantiated.");
            }
            // The as cast yields null instead of throwing when the type does not implement the
            // interface, and the check below turns that into a configuration error.
            _ChainFactory = instance as IX509ChainFactory;
            if (_ChainFactory == null)
            {
               throw new ConfigurationErrorsException("ChainFactory type " + factoryType + " does not implement interface IX509ChainFactory.");
            }
         }
      }

      /// <summary>
      /// Throws on a null certificate. RevocationUnknown is set in two cases: revocation was
      /// requested but skipped because the chain is broken or not in the lists, or a status flag
      /// reports revocation unknown. State starts at Ok and is raised by the chain status flags.
      /// </summary>
      public static CertValidatorResponse Validate(X509Certificate2 certificate, DateTime time, bool checkCrl)
      {
         if (certificate == null)
         {
            throw new ArgumentNullException("certificate");
         }
         CertValidatorResponse response = new CertValidatorResponse();
         response.RevocationChecked = false;
         IX509Chain chain = _ChainFactory.CreateChain();

         // The first build runs with revocation NoCheck, so deciding whether to check revocation
         // needs no network access. ExcludeRoot takes effect only once the mode is switched to
         // Online.
         chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
         chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
         chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
         // Validity periods are judged at the caller's time rather than now, so a certificate can
         // be checked as of an earlier moment.
         chain.ChainPolicy.VerificationTime = time;

         response.BuildOk = chain.Build(certificate);
         if (checkCrl)
         {
            // Online revocation is tried only for an intact chain that ends in a listed authority
            // or sits directly under a listed root. Anything else is marked RevocationUnknown
            // without a second build.
            if (!CertChainIsBroken(chain) &&
                (chain.CertIsIssuedByTrustedAuthority() || chain.CertIsIssuedByTrustedRoot()))
            {
               response.RevocationChecked = true;
               chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
               chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
               // TestRevocation rebuilds under the Online policy, so BuildOk, ChainStatus and the
               // element list below all reflect this second build, including any Revoked or
               // RevocationStatusUnknown flags.
               response.BuildOk = chain.TestRevocation(certificate);
            }
            else
            {
               response.RevocationUnknown = true;
            }
         }
         response.Chain = chain;
         // SelfIssued is assigned only for a one-element chain, where the issuer and subject names
         // are compared as plain strings.
         if (chain.ChainElements.Count() == 1)
         {
            // selfsigned cert
            response.SelfIssued = certificate.Issuer == certificate.Subject;
         }

         // The status flags are folded into one state. Cyclic and PartialChain overwrite it
         // unconditionally, while each other mapped flag only replaces a state with a lower enum
         // value. For statuses [UntrustedRoot, PartialChain], for example, the result is
         // PartialChain whatever the enum ranking, because the second flag overwrites the first.
         response.State = CertValidationState.Ok;
         for (int i = 0; i < chain.ChainStatus.Length; i++)
         {
            switch (chain.ChainStatus[i].Status)
            {
               case X509ChainStatusFlags.NoError:
                  break;

               case X509ChainStatusFlags.Cyclic:
               case X509ChainStatusFlags.PartialChain:
                  response.State = CertValidationState.PartialChain;
                  break;

               case X509ChainStatusFlags.UntrustedRoot:
                  if (response.State < CertValidationState.UntrustedRoot)
                  {
                     response.State = CertValidationState.UntrustedRoot;
                  }
                  break;

               case X509ChainStatusFlags.NotSignatureValid:
                  if (response.State < CertValidationState.NotSignatureValid)
                  {
                     response.State = CertValidationState.NotSignatureValid;
                  }
                  break;

               case X509ChainStatusFlags.NotTimeValid:
               case X509ChainStatusFlags.NotTimeNested:
                  if (response.State < CertValidationState.NotTimeValid)
                  {
                     response.State = CertValidationState.NotTimeValid;
                  }
                  break;

               case X509ChainStatusFlags.Revoked:
                  if (response.State < CertValidationState.Revoked)
                  {
                     response.State = CertValidationState.Revoked;
                  }
                  break;

               case X509ChainStatusFlags.NotValidForUsage:
                  if (response.State < CertValidationState.NotValidForUsage)
                  {
                     response.State = CertValidationState.NotValidForUsage;
                  }
                  break;

               // An unknown revocation status never changes State. It only sets RevocationUnknown,
               // and only when revocation was requested.
               case X509ChainStatusFlags.RevocationStatusUnknown:
                  if (checkCrl)
                  {
                     response.RevocationUnknown = true;
                  }
                  break;

               // Flags not listed above, such as OfflineRevocation or
               // HasNotSupportedCriticalExtension, leave the state unchanged.
               default:
                  break;
            }

         }
         // A broken chain never counts as issued by a listed authority or as a listed timestamp
         // authority. IsAccreditedAuthority mirrors IsIssuedByTrustedAuthority exactly.
         response.IsIssuedByTrustedAuthority = !CertChainIsBroken(chain) && chain.CertIsIssuedByTrustedAuthority();
         response.IsAccreditedAuthority = response.IsIssuedByTrustedAuthority;
         response.IsTrustedTimestampAuthority = !CertChainIsBroken(chain) && chain.CertIsTrustedTimestampAuthority();
         return response;
      }


      /// <summary>
      /// Broken means a bad signature, an untrusted root, a cycle, or a chain that did not reach a
      /// root. Time validity and revocation flags do not count, and an empty status array gives
      /// false.
      /// </summary>
      private static bool CertChainIsBroken(IX509Chain chain)
      {
         for (int i = 0; i < chain.ChainStatus.Length; i++)
         {
            switch (chain.ChainStatus[i].Status)
            {
               case X509ChainStatusFlags.NotSignatureValid:
               case X509ChainStatusFlags.UntrustedRoot:
               case X509ChainStatusFlags.Cyclic:
               case X509ChainStatusFlags.PartialChain:
                  return true;
            }
         }
         return false;
      }


      /// <summary>
      /// Holds one chain element as a platform certificate, a BouncyCastle certificate, or both.
      /// The missing form is produced on first request by re-parsing the DER encoding, and each
      /// getter caches what it converts.
      /// </summary>
      public abstract class X509ChainElementBase
      {
         private X509Certificate2 m_certificate;
         private X509Certificate m_bcCertificate;

         protected X509ChainElementBase(X509Certificate2 certificate, X509Certificate bcCertificate, X509ChainStatus[] chainStatus)
         {
            m_certificate = certificate;
            m_bcCertificate = bcCertificate;
            this.ChainElementStatus = chainStatus;
         }

         public X509Certificate2 Certificate
         {
            get
            {
               if (m_certificate != null)
               {
                  return m_certificate;
               }
               m_certificate = ConvertBcCertificate();
               return m_certificate;
            }
         }

         public X509ChainStatus[] ChainElementStatus
         {
            get;
            private set;
         }

         public X509Certificate BcCertificate
         {
            get
            {
               if (m_bcCertificate != null)
               {
                  return m_bcCertificate;
               }
               m_bcCertificate = ConvertMsCertificate();
               return m_bcCertificate;
            }
         }

         /// <summary>
         /// Returns null when no BouncyCastle form is held, so Certificate stays null and the
         /// conversion is retried on every access.
         /// </summary>
         private X509Certificate2 ConvertBcCertificate()
         {
            if (m_bcCertificate != null)
            {
               return new X509Certificate2(m_bcCertificate.GetEncoded());
            }
            return null;
         }

         private X509Certificate ConvertMsCertificate()
         {
            if (m_certificate != null)
            {
               X509CertificateParser parser = new X509CertificateParser();
               return parser.ReadCertificate(m_certificate.RawData);
            }
            return null;
         }

         /// <summary>
         /// Arrays cannot grow, so the status array is copied into a list, extended and replaced.
         /// ChainElementStatus must not be null at this point, because the List constructor rejects
         /// null.
         /// </summary>
         protected void AddChainStatus(X509ChainStatus chainStatus)
         {
            List<X509ChainStatus> existingChainStatuses = new List<X509ChainStatus>(this.ChainElementStatus);
            existingChainStatuses.Add(chainStatus);
            this.ChainElementStatus = existingChainStatuses.ToArray();
         }

         /// <summary>
         /// The platform subject is preferred. The BouncyCastle getter is reached only when no
         /// platform certificate is held, so it returns the stored BouncyCastle certificate or null
         /// without any conversion.
         /// </summary>
         public override string ToString()
         {
            string s = "X509ChainElement:";
            if (m_certificate != null)
            {
               s += " Cert: " + m_certificate.Subject;
            }
            else if (this.BcCertificate != null)
            {
               s += " BcCert: " + BcCertificate.SubjectDN.ToString();
            }
            else
            {
               s += " Cert: <null>";
            }
            s += " Status: count=" + ChainElementStatus.Length;
            foreach (X509ChainStatus status in ChainElementStatus)
            {
               s = s + "; " + status.Status.ToString();
            }
            return s;
         }
      }

      /// <summary>
      /// Element built from a platform chain element. It carries no revocation time or OCSP data,
      /// so both of those properties always return null.
      /// </summary>
      private class X509ChainElement : X509ChainElementBase, IX509ChainElement
      {
         public X509ChainElement(X509Certificate2 certificate, X509ChainStatus[] chainStatus)
            : base(certificate, null, chainStatus) { }

         public DateTime? RevocationCheckTime
         {
            get
            {
               return null;
            }
         }

         public byte[] OCSPResponse
         {
            get
            {
               return null;
            }
         }
      }
      #endregion

      /// <summary>
      /// Implemented by the type named in the application setting.
      /// </summary>
      public interface IX509ChainFactory
      {
         IX509Chain CreateChain();
      }

      private class CertificateStoreX509ChainFactory : IX509ChainFactory
      {
         public IX509Chain CreateChain()
         {
            return new CertificateStoreX509Chain();
         }
      }

      #region -- X509Chain --------------------

      /// <summary>
      /// Adapts the platform X509Chain to IX509Chain and adds thumbprint checks against two fixed
      /// lists, one for roots and one for issuing authorities. Build clears both cached values, so
      /// they always describe the most recent build.
      /// </summary>
      private class CertificateStoreX509Chain : IX509Chain
      {
         private X509Chain m_chain = new X509Chain();
         private List<IX509ChainElement> m_chainElementCollection;
         /// <summary>
         /// Null means the trust result has not yet been computed for the current build.
         /// </summary>
         public bool? m_isIssuedByTrustedAuthority;

         public X509ChainPolicy ChainPolicy
         {
            get { return m_chain.ChainPolicy; }
            set { m_chain.ChainPolicy = value; }
         }


         /// <summary>
         /// Wraps each platform element as an X509ChainElement in a snapshot list, created on the
         /// first access after a build.
         /// </summary>
         public IEnumerable<IX509ChainElement> ChainElements
         {
            get
            {
               if (m_chainElementCollection == null)
               {
                  m_chainElementCollection = new List<IX509ChainElement>();
                  X509ChainElementEnumerator enumerator = m_chain.ChainElements.GetEnumerator();
                  while (enumerator.MoveNext())
                  {
                     System.Security.Cryptography.X509Certificates.X509ChainElement e = enumerator.Current;
                     m_chainElementCollection.Add(new X509ChainElement(e.Certificate, e.ChainElementStatus));
                  }
               }
               return m_chainElementCollection;
            }
         }

         public X509ChainStatus[] ChainStatus
         {
            get { return m_chain.ChainStatus; }
         }

         public bool Build(X509Certificate2 cert)
         {
            m_chainElementCollection = null;
            m_isIssuedByTrustedAuthority = null;
            return m_chain.Build(cert);
         }

         /// <summary>
         /// Rebuilds under whatever policy is currently set, so the caller must switch
         /// RevocationMode beforehand, as Validate does.
         /// </summary>
         public bool TestRevocation(X509Certificate2 cert)
         {
            return Build(cert);
         }


         /// <summary>
         /// True only for a two-element chain, leaf plus root, whose root thumbprint is in the root
         /// list. Unlike CertIsIssuedByTrustedAuthority, it does not check the
         /// certificate-authority flag.
         /// </summary>
         public bool CertIsIssuedByTrustedRoot()
         {
            return
               m_chain.ChainElements.Count == 2 &&
               Array.IndexOf(_TrustedRootCAHash, m_chain.ChainElements[m_chain.ChainElements.Count - 1].Certificate.Thumbprint) > -1;
         }

         /// <summary>
         /// Every element after the leaf must pass IsCertificateAuthority, and then one of two
         /// shapes is accepted. One is three elements with the top in the root list and the middle
         /// in the CA list; the other is two elements with the top in the CA list. For example, a
         /// leaf, intermediate, root chain passes only when index 2 is a listed root and index 1 a
         /// listed CA, and a four-element chain never passes. The result is cached until the next
         /// Build.
         /// </summary>
         public bool CertIsIssuedByTrustedAuthority()
         {
            if (m_isIssuedByTrustedAuthority != null)
            {
               return m_isIssuedByTrustedAuthority.Value;
            }
            bool allCertsAreCAs = true;
            for (int i = 1; i < m_chain.ChainElements.Count; i++)
            {
               allCertsAreCAs = allCertsAreCAs && m_chain.ChainElements[i].Certificate.IsCertificateAuthority();
            }
            m_isIssuedByTrustedAuthority = allCertsAreCAs && (
               ( // Certifikatkæde med rod trusteret og med intermediate
                  m_chain.ChainElements.Count == 3 &&
                  Array.IndexOf(_TrustedRootCAHash, m_chain.ChainElements[m_chain.ChainElements.Count - 1].Certificate.Thumbprint) > -1 &&
                  Array.IndexOf(_TrustedCAHash, m_chain.ChainElements[m_chain.ChainElements.Count - 2].Certificate.Thumbprint) > -1)
               ||
               ( // Certifikatkæde direkte trusteret uden intermediate
                  m_chain.ChainElements.Count == 2 &&
                  Array.IndexOf(_TrustedCAHash, m_chain.ChainElements[m_chain.ChainElements.Count - 1].Certificate.Thumbprint) > -1));

            return m_isIssuedByTrustedAuthority.Value;
         }

         /// <summary>
         /// Passes only when either trust path holds and the leaf at index 0 also passes
         /// IsRfc3161TimestampAuthority.
         /// </summary>
         public bool CertIsTrustedTimestampAuthority()
         {
            return
               (this.CertIsIssuedByTrustedAuthority() || this.CertIsIssuedByTrustedRoot()) &&
               m_chain.ChainElements[0].Certificate.IsRfc3161TimestampAuthority();
         }

         /// <summary>
         /// Array.IndexOf compares strings by exact value, so a match depends on Thumbprint using
         /// the same upper-case hex form as these entries.
         /// </summary>
         private static string[] _TrustedRootCAHash =
                                                     new string[]
                                                     {
                                                        "9B0959898154081BF6A90E9B9E58A4690C9BA104",
                                                        "AF3B84BA343763BBBE036C765A44119E48B52D34",
                                                        "A0F8DB3F0BF417693B282EB74A6AD86DF9D448A3",
                                                        "AA40D2579BA82424CD27719B1D6B1F3571738099",
                                                        "62A69CFB4E9318297E83F94BFFEBDD1AE5F31E3A",
                                                        "8CAD7F7032D3479A2001161BED21E8829197323A",
                                                        "0274F43609149D098BE01046316465FBAB50C4FF",
                                                        "21030178528572D53A2E4A4BE4F2846325E99B2B"
                                                     };


         private static string[] _TrustedCAHash =
            new string[]
               {
                  "6E32893F22A5E1CD9CD632E410E276FF14B766BE",
                  "986658B94448A2A085F97B060F8510ACD4AAD4B5",
                  "64902AD7277AF3E32CD8CC1DC79DE1FD7F8069EA",
                  "D2441AA8C203AECAA96E501F124D52B68FE4C375",

                  "EDA1DCD6030968DD5F41D606567241CB80DD3AB1",
                  "71F0659E2B5AF31073055FFA62BC6392E881EC8C",

                  "979FEA1D3B2205CBA1F3857CC11AD399E67D79BF",
                  "1BDB87C48102977CA27765E9CCA414246C6D88A2",

                  "1004E08A7E0DDFA6FD1C2CF29C490C485390BF3D",
                  "F5386DB9F3E2E9FE9613B66EFE40B5FD1FE833A1",

                  "D36E335F670EC8A0C01AC3C811F319C8B426A4A7",
                  "40A8EFB468168EFD20A486344AC899F031FB6197",
                  "028510C5EEA2DF8A9595E12161F91C09EEC2D6B8",
                  "CBC58D4187F24206955E6A8B28AA2E80D4D8E3FD",

                  "15C3D9FC1C8A9E8ED4B3F767F37246C5929F9829",
                  "9CD492AE6B5D5184E206FA27817C5AECC3297794",
                  "94DB0546EC6834559C8E3A7084AC952AEB410053",

                  "86F3919E831CCA99DC0C6A890A7AE52DF865C3B4"
               };
      }
      #endregion

      #region -- Interfaces ------------------

      /// <summary>
      /// Lets a configured factory supply another chain implementation. Validate uses only these
      /// members.
      /// </summary>
      public interface IX509Chain
      {
         X509ChainPolicy ChainPolicy { get; set; }
         IEnumerable<IX509ChainElement> ChainElements { get; }
         X509ChainStatus[] ChainStatus { get; }
         bool Build(X509Certificate2 cert);
         bool TestRevocation(X509Certificate2 cert);

         bool CertIsIssuedByTrustedRoot();
         bool CertIsIssuedByTrustedAuthority();
         bool CertIsTrustedTimestampAuthority();
      }

      /// <summary>
      /// RevocationCheckTime and OCSPResponse may be null, as they always are for the default
      /// element.
      /// </summary>
      public interface IX509ChainElement
      {
         X509Certificate2 Certificate { get; }

         X509ChainStatus[] ChainElementStatus { get; }
         X509Certificate BcCertificate { get; }
         DateTime? RevocationCheckTime { get; }
         byte[] OCSPResponse { get; }
      }

      #endregion
   }
}
