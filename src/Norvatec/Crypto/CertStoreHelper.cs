/*
 * Looks up X.509 certificates in Windows certificate stores and filters the current user's
 * personal certificates down to those that pass validation. Each lookup follows the same steps:
 * open the given store read-only, walk its Certificates collection, then close it. Any failure
 * during those steps is rethrown as an Exception whose inner exception holds the cause. The
 * filtering method passes every personal certificate through CertValidator.Validate at the current
 * local time and keeps only those it accepts.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;

#endregion

namespace Norvatec.Crypto
{
   #region -- class CertStoreHelper ------------

   public class CertStoreHelper
   {
      public static X509Certificate2 GetCertFromMachineStore(string certSN)
      {
         return GetCertFromStore(certSN, new X509Store(StoreName.My, StoreLocation.LocalMachine));
      }


      public static X509Certificate2 GetCertFromUserStore(string certSN)
      {
         return GetCertFromStore(certSN, new X509Store(StoreName.My, StoreLocation.CurrentUser));
      }


      /// <summary>
      /// Returns the first certificate whose SerialNumber equals certSN, or null when none matches.
      /// A null certSN throws before the store is touched.
      /// </summary>
      public static X509Certificate2 GetCertFromStore(string certSN, X509Store store)
      {
         if (certSN == null)
         {
            throw new ArgumentNullException("certSN");
         }
         // SerialNumber is compared as an exact string, so the input is upper-cased first. For
         // example, "0a1f" becomes "0A1F" and then matches a certificate reporting that serial.
         certSN = certSN.ToUpper(CultureInfo.InvariantCulture);

         X509Certificate2 cert = null;
         try
         {
            store.Open(OpenFlags.ReadOnly);

            foreach (X509Certificate2 c in store.Certificates)
            {
               if (c.SerialNumber == certSN)
               {
                  cert = c;
                  break;
               }
            }
            store.Close();
         }
         catch (Exception ex)
         {
            throw new Exception("Couldn't open store", ex);
         }
         return cert;
      }


      public static List<X509Certificate2> GetRootCACertsFromMachineStore()
      {
         return GetCertsFromStore(new X509Store(StoreName.Root, StoreLocation.LocalMachine));
      }


      /// <summary>
      /// Copies every certificate of the store into a new list, so callers can enumerate the result
      /// after the store has been closed.
      /// </summary>
      public static List<X509Certificate2> GetCertsFromStore(X509Store store)
      {
         List<X509Certificate2> certs = new List<X509Certificate2>();

         try
         {
            store.Open(OpenFlags.ReadOnly);

            foreach (X509Certificate2 c in store.Certificates)
            {
               certs.Add(c);
            }
            store.Close();
         }
         catch (Exception ex)
         {
            throw new Exception("Couldn't open store", ex);
         }
         return certs;
      }


      /// <summary>
      /// A certificate is kept only when validation gives state Ok and its chain ends in one of
      /// CertValidator's listed authorities. With checkCrl set, each candidate may trigger a
      /// second, online revocation build with a 30 second retrieval timeout.
      /// </summary>
      public static X509Certificate2Collection GetFullyQualifiedCertsFromUserStore(bool checkCrl)
      {
         var allCertificates = GetCertsFromStore(new X509Store(StoreName.My, StoreLocation.CurrentUser));

         var fullyQualifiedCertificates = new X509Certificate2Collection();
         foreach (var cert in allCertificates)
         {
            var response = CertValidator.Validate(cert, DateTime.Now, checkCrl);
            if (response.State == CertValidationState.Ok && response.IsIssuedByTrustedAuthority)
            {
               fullyQualifiedCertificates.Add(cert);
            }
         }
         return fullyQualifiedCertificates;
      }
   }
   #endregion
}
