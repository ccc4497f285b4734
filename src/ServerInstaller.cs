/*
 * Registers and controls the Windows service. InstallUtil finds ServerInstaller through
 * RunInstaller(true) and installs the service that InitializeComponent describes, under the
 * LocalSystem account. Install and Uninstall launch InstallUtil on this assembly and write its
 * output to the event log. Start and Stop drive the installed service through a ServiceController,
 * whose service name must match the one set in InitializeComponent.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;

namespace RemoteBio
{
    [RunInstaller(true)]
    public class ServerInstaller : Installer
    {
        private IContainer components = null;
        public ServiceInstaller serviceAdmin;

        /// <summary>
        /// InitializeComponent must run first because it creates serviceAdmin; adding the field
        /// before that call would add null.
        /// </summary>
        public ServerInstaller()
        {
            InitializeComponent();
            ServiceProcessInstaller spi = new ServiceProcessInstaller();
            spi.Account = ServiceAccount.LocalSystem;
            Installers.Add(spi);
            Installers.Add(serviceAdmin);
        }


        public static void Install() { InstallUninstall(true); }
        public static void Uninstall() { InstallUninstall(false); }

        /// <summary>
        /// Builds the InstallUtil path from the SystemRoot variable, appending 64 to the framework
        /// folder on a 64-bit OS, and adds /u for removal. Errors, including a missing tool, are
        /// written to the event log instead of being thrown.
        /// </summary>
        private static void InstallUninstall(bool lInstall)
        {
            try
            {
                //Paths
                var path = Environment.GetEnvironmentVariable("SystemRoot") + "\\Microsoft.NET\\Framework";
                if (Environment.Is64BitOperatingSystem) path += "64";
                path += "\\v4.0.30319\\InstallUtil.exe";

                //Execução
                using (Process process = new Process())
                {
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.FileName = path;
                    if (lInstall) process.StartInfo.Arguments = "\"" + Assembly.GetExecutingAssembly().Location + "\"";
                    else process.StartInfo.Arguments = "/u \"" + Assembly.GetExecutingAssembly().Location + "\"";
                    process.Start();

                    //Saída da Execução
                    var output = process.StandardOutput.ReadToEnd();
                    // Output is read to the end before waiting, so a full redirected pipe cannot
                    // block the child process. If the process is still running after 10 seconds,
                    // reading ExitCode throws and the catch logs it.
                    process.WaitForExit(10000);

                    // Log
                    if (lInstall)
                    {
                        if (process.ExitCode == 0)
                            Logger.AddLog("Serviço Instalado\r\n" + output, EventLogEntryType.SuccessAudit, false);
                        else
                            Logger.AddLog("Erro ao Instalar Serviço\r\n" + output, EventLogEntryType.FailureAudit, false);
                    }
                    else
                    {
                        if (process.ExitCode == 0)
                            Logger.AddLog("Serviço Removido\r\n" + output, EventLogEntryType.SuccessAudit, false);
                        else
                            Logger.AddLog("Erro ao Remover o Serviço\r\n" + output, EventLogEntryType.FailureAudit, false);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.AddLog(e, EventLogEntryType.FailureAudit, false);
            }
        }

        public static void Start()
        {
            LogFile.Info("Starting service (START)");
            // Starts the service only if it is not running, then waits up to 30 seconds. On a
            // timeout WaitForStatus throws, and StartStop logs the exception.
            StartStop((ServiceController service) => {
                if (service.Status != ServiceControllerStatus.Running)
                    service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

                if (service.Status == ServiceControllerStatus.Running)
                {
                    LogFile.Info("Service started");
                }
            });
        }

        public static void Stop()
        {
            LogFile.Info("Stopping service (STOP)");
            StartStop((ServiceController service) => {
                if (service.Status == ServiceControllerStatus.Running)
                    service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));

                if (service.Status != ServiceControllerStatus.Running)
                {
                    LogFile.Info("Service stopped");
                }
            });
        }

        /// <summary>
        /// Opens a controller for the BioUSB service, hands it to the action and disposes it
        /// afterwards. Any exception, such as the service not being installed, is logged and
        /// swallowed.
        /// </summary>
        private static void StartStop(Action<ServiceController> action)
        {
            LogFile.Info("StartStop");
            try
            {
                using (ServiceController ctrl = new ServiceController("BioUSB"))
                {
                    action.Invoke(ctrl);
                }
            }
            catch (Exception e)
            {
                LogFile.Error(e, "StartStop exception");
            }
        }

        #region Designer Code

        private void serviceAdmin_AfterInstall(object sender, InstallEventArgs e)
        {
            
        }

        private void InitializeComponent()
        {
            this.serviceAdmin = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceAdmin
            // 
            this.serviceAdmin.Description = "Serviço de cadastro local de biometria";
            this.serviceAdmin.DisplayName = "BrileDex - BioUSB";
            this.serviceAdmin.ServiceName = "BioUSB";
            this.serviceAdmin.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceAdmin.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceAdmin_AfterInstall);
        }

        #endregion
    }
}
