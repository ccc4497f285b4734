using System.ServiceProcess;

namespace RemoteBio
{
    /// <summary>
    /// Entry point: runs the service, or installs, uninstalls, starts or stops it.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// With no argument the service runs; "install", "uninstall", "start" and "stop"
        /// hand on to ServerInstaller.
        /// </summary>
        /// <param name="args">The command line arguments.</param>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                ServiceBase.Run(new RemoteBio());
                return;
            }

            switch (args[0])
            {
                case "install":
                    ServerInstaller.Install();
                    break;
                case "uninstall":
                    ServerInstaller.Uninstall();
                    break;
                case "start":
                    ServerInstaller.Start();
                    break;
                case "stop":
                    ServerInstaller.Stop();
                    break;
            }
        }
    }
}
