using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Dynamic;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Security.Authentication;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using WebSocketSharp.Server;

namespace RemoteBio
{
    /// <summary>
    /// Main class of the RemoteBio Windows service. Represents a Windows service that serves
    /// a websocket, both with or without SSL (WSS or WS).
    /// </summary>
    public class RemoteBio : ServiceBase
    {
        /////////////
        // Members
        /////////////

        /// <summary>
        /// Websocket server.
        /// </summary>
        WebSocketServer wssv;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /////////////
        // Methods
        /////////////

        /// <summary>
        /// Public constructor for RemoteBio. Intializes the Windows service component.
        /// </summary>
        public RemoteBio()
        {
            InitializeComponent();
        }
        

        /// <summary>
        /// When a service is started, the Service Control Manager calls this method,
        /// and passes the service arguments in args.
        /// The service makes sure the certificate is installed, creates its working
        /// directories and starts the websocket server.
        /// </summary>
        /// <param name="args">The arguments received by the service from the Service Control Manager.</param>
        protected override void OnStart(string[] args)
        {
            LogFile.Info("OnStart");

            LogFile.Info("Checking Certificate");

            // Installs only when the check fails, so later starts leave an installed CA alone.
            if (!CertificateCABrileDex.CheckInstalledCA())
            {
                LogFile.Info("Installing Certificate");

                CertificateCABrileDex.InstallCAPublic();

                CertificateCABrileDex.CheckInstalled();

                LogFile.Info("Certificate Installed");
            }
            

            LogFile.Info("Starting websocket");

            // Create the BioImages directory
            LogFile.Info("CreateDirectory Images");

            // Does nothing if the folder already exists, and creates any missing parent folders.
            Directory.CreateDirectory("C:\\ProgramData\\Control iD\\BioUSB\\Images\\");

            // Create the BioLogs directory
            LogFile.Info("CreateDirectory Logs");

            Directory.CreateDirectory("C:\\ProgramData\\Control iD\\BioUSB\\Logs\\");
            

            // Attempt to start a WebSocket service.
            bool isSecure = false;

            // Get the settings
            NameValueCollection appSettings = ConfigurationManager.AppSettings;
            // Only the exact string "1" turns on WSS. A missing key or any other value gives a
            // plain WS server.
            if (appSettings["useWSS"] != null)
            {
                if (appSettings["useWSS"] == "1")
                {
                    isSecure = true;
                    LogFile.Info("websocket with SSL");
                }
                else
                {
                    LogFile.Info("websocket without SSL");
                    isSecure = false;
                }
            }
            else
            {
                isSecure = false;
                LogFile.Info("websocket without SSL");
            }
            wssv = new WebSocketServer(8181, isSecure);
            LogFile.Info("websocket created");
            // Lets the port be bound again right after a restart, while the old socket may still
            // be closing.
            wssv.ReuseAddress = true;

            // Get the base location of the executable
            string executableLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The certificate file must sit next to the executable when useWSS is "1", because it
            // is loaded only then. A missing file or wrong password throws here, outside the try
            // block, so the service never starts listening.
            if (isSecure)
            {
                wssv.SslConfiguration.ServerCertificate = new X509Certificate2(executableLocation + "\\localhost.pfx", "<PFX_PASSWORD>");
                // When secure, clients that cannot negotiate TLS 1.2 are refused.
                wssv.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            }
            // Browsers connect to port 8181 at path /plugin, and each connection gets its own
            // RemoteBioWebSocket session.
            wssv.AddWebSocketService<RemoteBioWebSocket>("/plugin");



            try
            {
                wssv.Start();
                LogFile.Info("Service started");
                LogFile.Info("Waiting communication");
            }
            catch (Exception ex)
            {
                LogFile.Error(ex, "");
                // This text is the localized socket-permission error seen when port 8181 is
                // already bound. Any other wording only gets the generic log entry above.
                if (ex.Message.Contains("Foi feita uma tentativa de acesso a um soquete de uma maneira que é proibida pelas permissões de acesso")) {
                    LogFile.Error(ex, "The port 8181 is already in use by another application.");
                }
                
                // Stop() asks the Service Control Manager to stop the service, which in turn runs
                // OnStop.
                Stop();
            }
        }

        /// <summary>
        /// When a service is stopped, the Service Control Manager calls this method to
        /// stop the websocket service.
        /// </summary>
        protected override void OnStop()
        {
            LogFile.Info("Stopping websocket");

            // Stops the Websocket
            wssv.Stop();

            LogFile.Info("Websocket stopped");
        }

        /// <summary>
        /// Clean up any resources being used at the end of the service's lifespan.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Method required to initialize a Windows service.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "BioUSB";
        }   
    }
}
