/*
 * Serves both as the service host and as a command-line control tool for the three services. With
 * no arguments, Main hands all three services to the service control manager in one process. With
 * arguments, it installs or uninstalls through BoaServiceInstaller, or reads a service name into
 * ServiceName and then starts, stops, queries or reconfigures that service. Failures generally end
 * the process with exit code 103; Status reports through its own exit codes.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Management;
using System.Threading;
using System.Reflection;
using System.Collections;

namespace ValdeVo
{
	/// <summary>
	/// Entry point and service control commands
	/// </summary>
    static class Program
    {
        static string ServiceName;

		/// <summary>
		/// The entry point
		/// </summary>
       static void Main(string[] argv)
        {

            try
            {
                // Without arguments the else branch passes the empty argv to each service, so
                // their Arguments are empty and only arguments sent with a start request reach
                // OnStart; commands not matched below end normally with exit code 0.
                if (argv.Length >= 1)
                {
                    // ggf. installieren / deinstallieren
                    if (argv[0] == "--install")
                    {
                        // InstallHelper runs the installers marked with RunInstaller in this
                        // assembly, here BoaServiceInstaller, which registers all three services.
                        ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                        Environment.Exit(0);
                        return;
                    }
                    else if (argv[0] == "--uninstall")
                    {
                        ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                        Environment.Exit(0);
                        return;
                    }

                    if (argv.Length >= 2)
                    {
                        // ServiceName must be set here before Start, Stop, Status or
                        // ChangeStartType read it; --change also reads argv[2], so with only two
                        // arguments it throws and the catch exits 103.
                        ServiceName = argv[1];

                        if (argv[0] == "--start")
                        {
                            ArrayList startArgs = new ArrayList();
                            for (int i = 2; i < argv.Length; i++)
                                startArgs.Add(argv[i]);
                            // The arguments from the third on are sent with the start request and
                            // arrive as the args of OnStart.
                            Start(startArgs.ToArray(typeof(string)) as string[]);
                        }
                        else if (argv[0] == "--stop")
                            Stop();
                        else if (argv[0] == "--status")
                            Status();
                        else if (argv[0] == "--change" && (argv[2] == "Automatic" || argv[2] == "Manual" || argv[2] == "Disabled"))
                            ChangeStartType(argv[2]);
                    }
                }
                else
                {
                    // Init Server + Dispatcher + Satellite -> "run all"
                    ServiceBase.Run(new ServiceBase[] { new BoaServiceServer(argv), new BoaServiceDispatcher(argv), new BoaServiceSatellite(argv) });
                }
            }
            catch (Exception)
            {
                Environment.Exit(103);
            }
        }

        public static bool Start(string[] args)
        {
            ServiceController sc = new ServiceController(ServiceName);
            // A service in any state other than Stopped is left alone and still reported as
            // success.
            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                sc.Start(args);
                // Waits only until the service leaves Stopped, so returning does not mean it
                // reached Running; one that is still Stopped after 30 seconds failed to start,
                // and Main exits 103.
                int seconds = 0;
                while (sc.Status == ServiceControllerStatus.Stopped)
                {
                    if (++seconds > 30)
                        throw new System.ServiceProcess.TimeoutException("Service did not start");
                    Thread.Sleep(1000);
                    sc.Refresh();
                }
            }
            return true;
        }

        public static bool Stop()
        {
            ServiceController sc = new ServiceController(ServiceName);
            // Only sends the stop request and returns at once without waiting for the service to
            // reach Stopped.
            if (sc.CanStop)
                sc.Stop();
            return true;
        }

        public static void Status()
        {
            try
            {
                // Status exit codes are the ServiceControllerStatus values, for example 1 for
                // Stopped and 4 for Running; reading Status for an unknown service throws and
                // gives exit code 9.
                ServiceController sc = new ServiceController(ServiceName);
                // Exit with the service status as exit code
                Environment.Exit((int)sc.Status);
            }
            catch (Exception)
            {
                Environment.Exit(9);
            }
        }

        public static void ChangeStartType(string type)
        {
            try
            {
                // The WMI object path selects the Win32_Service instance by name, with the name
                // inside single quotes.
                ManagementPath servicePath = new ManagementPath("Win32_Service.Name='" + ServiceName + "'");
                ManagementObject service = new ManagementObject(servicePath);
                // ChangeStartMode takes "Automatic", "Manual" or "Disabled", the values Main
                // checks for, and returns 0 on success.
                if (Convert.ToUInt32(service.InvokeMethod("ChangeStartMode", new object[] { type })) != 0)
                    Environment.Exit(103);
            }
            catch (Exception)
            {
                Environment.Exit(103);
            }
        }
    }

	[System.ComponentModel.RunInstaller(true)]
	public class BoaServiceInstaller : Installer
	{
		/// <summary>
		/// Sets the following parameters:
		/// - System account
		/// - Display Names 
		/// - Start Types
		/// - Service names
		/// </summary>
		public BoaServiceInstaller()
		{
	        // One process installer covers all three services, matching the single executable that
	        // Main runs them in.
	        ServiceProcessInstaller serviceProcessInstaller = new ServiceProcessInstaller();
			ServiceInstaller serviceInstallerServer = new ServiceInstaller();
			ServiceInstaller serviceInstallerDispatcher = new ServiceInstaller();
            ServiceInstaller serviceInstallerSatellite = new ServiceInstaller();

            // use local system account
            serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            // With the LocalSystem account no user name or password is needed.
            serviceProcessInstaller.Username = null;
            serviceProcessInstaller.Password = null;
            
			serviceInstallerServer.DisplayName = "qualenor pdfaPilot Server";
            serviceInstallerDispatcher.DisplayName = "qualenor pdfaPilot Dispatcher";
            serviceInstallerSatellite.DisplayName = "qualenor pdfaPilot Satellite";

            serviceInstallerServer.StartType = ServiceStartMode.Manual; 
            serviceInstallerDispatcher.StartType = ServiceStartMode.Manual;
            serviceInstallerSatellite.StartType = ServiceStartMode.Manual;
 
			// These names must equal the ServiceName each service class sets in its constructor,
			// since the control manager starts services by these names.
			serviceInstallerServer.ServiceName = "pdfaPilotServerSvc";
			serviceInstallerDispatcher.ServiceName = "pdfaPilotDispatcherSvc";
            serviceInstallerSatellite.ServiceName = "pdfaPilotSatelliteSvc";

            Installers.Add(serviceProcessInstaller);
            Installers.AddRange(new Installer[] { serviceInstallerServer, serviceInstallerDispatcher, serviceInstallerSatellite });

        }
    }
}
