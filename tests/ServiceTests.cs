/*
 * Checks the service's life cycle as a process: certificate install, folders and version answer on
 * start, a TLS websocket when useWSS is 1, a logged stop when port 8181 is taken, a port released
 * after stop, and the install and uninstall commands. Certificate checks go through the machine
 * Root store, matched by thumbprint against the CA certificate embedded in the service assembly.
 * Installer runs point SystemRoot at a stubs folder or at the temp folder and read the event log
 * that Mono writes as local files.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using Xunit;

namespace RemoteBio.Tests
{
    /// <summary>
    /// The service's start and stop, and its installer.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Loaded once from the service assembly's embedded certificate resource; its thumbprint is
        /// the key for every store lookup here.
        /// </summary>
        private static readonly X509Certificate2 CA = LoadCA();

        private static X509Certificate2 LoadCA()
        {
            using (Stream stream = typeof(RemoteBio).Assembly.GetManifestResourceStream("RemoteBio.CABrileDex.cer"))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return new X509Certificate2(memory.ToArray());
            }
        }

        /// <summary>
        /// Opens the machine Root store for writing, applies an optional change such as removing
        /// the CA, and returns the certificates matching the CA's thumbprint, so an empty result
        /// means the CA is not installed.
        /// </summary>
        private static X509Certificate2Collection RootCertificates(Action<X509Store> change = null)
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            if (change != null)
                change(store);
            X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, CA.Thumbprint, false);
            store.Close();
            return found;
        }

        [Theory]
        [InlineData("0")]
        [InlineData(null)]
        public void StartWithoutWss_InstallsCaMakesFoldersAndAnswersInfo(string useWSS)
        {
            // Removing the CA first makes the single match after start prove that the service
            // installed it.
            RootCertificates(store => store.Remove(CA));

            using (Service service = new Service(useWSS))
            using (Client client = new Client())
            {
                // The answer must carry the exact assembly version of the built service.
                Assert.Equal("RemoteBioV2: " + typeof(RemoteBio).Assembly.GetName().Version, client.Ask("info"));
                Assert.Single(RootCertificates());
                // Both folders are looked up under WorkDir, the service's working folder.
                Assert.True(Directory.Exists(Path.Combine(service.WorkDir, "C:\\ProgramData\\Control iD\\BioUSB\\Images\\")));
                Assert.True(Directory.Exists(Path.Combine(service.WorkDir, "C:\\ProgramData\\Control iD\\BioUSB\\Logs\\")));
            }
        }

        [Fact]
        public void StartWithWss_ServesTls12WithLocalhostCertificateChainedToCa()
        {
            X509Certificate2 served = null;
            X509Chain chain = new X509Chain();
            // The CA goes in ExtraStore and unknown authorities are allowed, so the chain builds
            // without the CA in the Root store; revocation is not checked.
            chain.ChainPolicy.ExtraStore.Add(CA);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            BlockingCollection<string> answers = new BlockingCollection<string>();

            using (new Service("1"))
            using (WebSocket socket = new WebSocket("wss://localhost:8181/plugin"))
            {
                // Only TLS 1.2 is offered, so a successful connection means the service accepts
                // it.
                socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                socket.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, unused, errors) =>
                {
                    // Kept for the subject and chain checks after the connection is closed.
                    served = new X509Certificate2(certificate);
                    return chain.Build(served);
                };
                socket.OnMessage += (sender, e) => answers.Add(e.Data);
                socket.Connect();
                socket.Send("info");
                string answer;
                Assert.True(answers.TryTake(out answer, 15000));
                Assert.StartsWith("RemoteBioV2: ", answer);
            }
            Assert.Equal("CN=localhost", served.Subject);
            // The chain's last element is its root, so its thumbprint must be the CA's.
            Assert.Equal(CA.Thumbprint, chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Thumbprint);
        }

        [Fact]
        public void StartWhilePortIsTaken_LogsTheErrorAndStops()
        {
            // Holds port 8181 on all addresses before start; the Service constructor still returns
            // because it also waits for the stopped line.
            TcpListener taken = new TcpListener(System.Net.IPAddress.Any, 8181);
            taken.Start();
            try
            {
                using (Service service = new Service())
                {
                    Assert.Contains("ERROR", service.Log);
                    Assert.Contains("Websocket stopped", service.Log);
                    Assert.DoesNotContain("Service started", service.Log);
                }
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void Stop_StopsListening()
        {
            using (new Service())
            using (new Client())
            {
            }
            // Once the service has stopped, nothing listens on 8181 and the connection is refused.
            Assert.Throws<SocketException>(() => new TcpClient("localhost", 8181));
        }

        private static string RunInstaller(string command, string systemRoot)
        {
            // A fresh folder per run for the event log files.
            string eventLog = Path.Combine(Path.GetTempPath(), "biousb-events-" + Guid.NewGuid());
            // MONO_EVENTLOG_TYPE=local with a folder makes Mono write event log entries as files
            // there; SystemRoot is the one input the two installer tests vary.
            Process.Start(Service.StartInfo("mono", "\"" + Path.Combine(Service.AppDir, "RemoteBio.exe") + "\" " + command, Service.AppDir,
                "SystemRoot=" + systemRoot, "MONO_EVENTLOG_TYPE=local:" + eventLog)).WaitForExit();
            // Every .log file under that folder, at any depth, joined with newlines.
            return string.Join("\n", Directory.GetFiles(eventLog, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        private static string Stubs()
        {
            string dir = Service.AppDir;
            // Walks up from AppDir to the first folder that holds a stubs folder.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, "stubs");
        }

        [Fact]
        public void InstallAndUninstall_WithInstallUtil_RunTheInstallersAndLogSuccess()
        {
            string installed = RunInstaller("install", Stubs());
            Assert.Contains("Serviço Instalado", installed);
            Assert.Contains("OnAfterInstall", installed);
            // The entry type is matched by its number, 8 for SuccessAudit.
            Assert.Contains("EntryType: " + (int)EventLogEntryType.SuccessAudit, installed);

            string removed = RunInstaller("uninstall", Stubs());
            Assert.Contains("Serviço Removido", removed);
            Assert.Contains("OnAfterUninstall", removed);
        }

        [Fact]
        public void Install_WithoutInstallUtil_LogsFailure()
        {
            // The temp folder as SystemRoot; the run must log a failure audit, number 16, that
            // names InstallUtil.exe.
            string log = RunInstaller("install", Path.GetTempPath());
            Assert.Contains("EntryType: " + (int)EventLogEntryType.FailureAudit, log);
            Assert.Contains("InstallUtil.exe", log);
        }
    }
}
