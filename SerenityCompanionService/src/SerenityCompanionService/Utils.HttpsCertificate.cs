/*
 * Looks up an HTTPS certificate by exact subject name in the local machine's AuthRoot store,
 * returning the first match, or null when none is found.
 */
using System.Security.Cryptography.X509Certificates;

namespace SerenityCompanionService

{
    public static partial class Utils
    {
        public static X509Certificate2 GetHttpsCertificateFromStore()
        {
            X509Certificate2 cert = null;
            using X509Store store = new X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certCollection = store.Certificates;

            // validOnly is false, so expired or untrusted certificates are still returned.
            X509Certificate2Collection fcollection = certCollection.Find(X509FindType.FindBySubjectDistinguishedName, "CN=SerenityCompanion", false);

            if (fcollection.Count > 0)
            {
                cert = fcollection[0];

            }

            return cert;
        }

    }
}
