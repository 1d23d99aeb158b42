using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace FirmwareManagementToolLib
{
    public class EcdsaHelpers
    {
        /// <summary>
        /// Names (CN) of the Dalteria certificates in the current user's personal store, in store order.
        /// </summary>
        public static List<string> GetAvailableCertificateNames()
        {
            return GetDalteriaCertificates().Select(c => c.GetNameInfo(X509NameType.SimpleName, false)).ToList();
        }

        internal static List<X509Certificate2> GetDalteriaCertificates()
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Cast<X509Certificate2>().Where(c => c.Issuer.Contains("Dalteria")).ToList();
            }
        }
    }
}
