/*
 * Locates the service's machine certificate. ReadThumbprintFromRegistry returns the thumbprint
 * stored in the registry, and LoadCertificateFromStore looks up the certificate with that
 * thumbprint in the local-machine personal store, ignoring case.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace SerenityCompanionService;

public static partial class Utils
{
    internal const string ThumbprintRegPath = "SOFTWARE\\Torsarex\\Torsarex Companion Cert";
    public const string ThumbprintRegName = "CertThumbprint";

    public static X509Certificate2 LoadCertificateFromStore(string thumbprint)
    {
        using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
        {
            // OpenExistingOnly makes the open fail instead of creating the store when it does not
            // exist.
            store.Open(OpenFlags.OpenExistingOnly);
            // Retrieve the certificate with the specified thumbprint
            X509Certificate2? cert = store.Certificates.OfType<X509Certificate2>().FirstOrDefault(c =>
                string.Equals(c.Thumbprint, thumbprint,
                    StringComparison.OrdinalIgnoreCase));
            // Stays null when no certificate matches, so callers receive null.
            X509Certificate2 retVal = null;
            // Make a copy, because the cert is only valid as long as the store is open
            if (cert != null)
            {
                retVal = new X509Certificate2(cert.Handle);
            }

            return retVal;
        }
    }

    public static string ReadThumbprintFromRegistry()
    {
        using var subKey = Registry.LocalMachine.OpenSubKey(ThumbprintRegPath);
        // Null when the key is missing or the value is not a string.
        return subKey?.GetValue(ThumbprintRegName) as string;
    }
}
