using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace FirmwareManagementToolLib
{
    public class SigningCertificates
    {
        /// <summary>
        /// True when a Dalteria certificate of that name holds an ECDSA private key and is valid now.
        /// </summary>
        public static bool CheckIfCertificateNameIsValid(string name)
        {
            return GetSigningCertificate(name) != null;
        }

        internal static X509Certificate2 GetSigningCertificate(string name)
        {
            DateTime now = DateTime.Now;
            return EcdsaHelpers.GetDalteriaCertificates().FirstOrDefault(c =>
                c.GetNameInfo(X509NameType.SimpleName, false) == name && now >= c.NotBefore && now <= c.NotAfter &&
                c.GetECDsaPrivateKey() != null);
        }
    }
}
