using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace RemoteBio
{
    /// <summary>
    /// The CA that issues localhost.pfx. Its public certificate is embedded in the executable and
    /// installed in the machine's trusted root store, so browsers trust the WSS server.
    /// </summary>
    internal static class CertificateCABrileDex
    {
        private static X509Certificate2 LoadCA()
        {
            using (Stream stream = typeof(CertificateCABrileDex).Assembly.GetManifestResourceStream("RemoteBio.CABrileDex.cer"))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return new X509Certificate2(memory.ToArray());
            }
        }

        private static X509Store OpenRootStore(OpenFlags flags)
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(flags);
            return store;
        }

        /// <summary>
        /// Tells whether the CA certificate stands in the machine's trusted root store.
        /// </summary>
        public static bool CheckInstalledCA()
        {
            using (X509Store store = OpenRootStore(OpenFlags.ReadOnly))
            {
                return store.Certificates.Find(X509FindType.FindByThumbprint, LoadCA().Thumbprint, false).Count > 0;
            }
        }

        /// <summary>
        /// Adds the CA's public certificate to the machine's trusted root store.
        /// </summary>
        public static void InstallCAPublic()
        {
            using (X509Store store = OpenRootStore(OpenFlags.ReadWrite))
            {
                store.Add(LoadCA());
            }
        }

        /// <summary>
        /// Checks again after installing, and logs the outcome.
        /// </summary>
        public static void CheckInstalled()
        {
            if (CheckInstalledCA())
            {
                LogFile.Info("CA certificate is installed");
            }
            else
            {
                LogFile.Warn("CA certificate is not installed");
            }
        }
    }
}
