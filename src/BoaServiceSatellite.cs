using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.IO;

namespace ValdeVo
{
	/// <summary>
	/// The service application
	/// </summary>
	public class BoaServiceSatellite : BoaService
	{	
		Process myProcess = new Process();

		public BoaServiceSatellite(string[] args)
			: base(args)
		{ 
            ServiceName = "pdfaPilotSatelliteSvc";
            EventSource = "pdfaPilotSatellite";
            Port = "1301";
			InitializeComponent();
		}

		/// <summary>
		/// On Start
		/// </summary>
		protected override void OnStart(string[] args)
		{
			myProcess.StartInfo = StartInfo;
			myProcess.StartInfo.Arguments = "--satellite";
			if (Arguments.Length > 0)
			{
				myProcess.StartInfo.Arguments += " " + string.Join(" ", Arguments);
				ParseArgs(Arguments);
			}
			if (args.Length > 0)
			{
				myProcess.StartInfo.Arguments += " " + string.Join(" ", args);
				ParseArgs(args);
			}

			// read options from config
			if (File.Exists(Conf))
			{
				string[] confLines = File.ReadAllLines(Conf);
				bool inSection = false;
				foreach (string line in confLines)
				{
					if (line == "[SATELLITE]")
						inSection = true;
					if (line == "[DISPATCHER]" ||
						line == "[SERVER]")
						inSection = false;
					if (inSection && line.StartsWith("-"))
					{
						if (line.Contains("--port="))
							Port = line.Substring(7);
						myProcess.StartInfo.Arguments += " " + line;
					}
				}
			}

            // Equality with the bare mode flag means neither argument list nor the config section
            // added anything; any option, even an unrelated one, suppresses the default endpoint.
            if (myProcess.StartInfo.Arguments == "--satellite")
            {
                // add default endpoint
                myProcess.StartInfo.Arguments += " --endpoint=http://localhost:1300";
            }

			try
			{
				myProcess.Start();
			
				// Check after one second whether the process has already exited
				System.Threading.Thread.Sleep (1000);

                // A process that exits within the first second counts as a failed start; the catch
                // logs it, sets the exit code, stops the service and rethrows so the start is
                // reported as failed.
                if (myProcess.HasExited)
                    throw new Exception("Process has exited!");
				
				BoaEventLog.WriteEntry("Service started", EventLogEntryType.Information);
			}
			catch (Exception e)
			{
				BoaEventLog.WriteEntry("Service not started: " + e.Message, EventLogEntryType.Error);
				ExitCode = 13805;
				Stop();
				// rethrow exception
				throw;
			}
		}

		/// <summary>
		/// On Stop
		/// </summary>
		protected override void OnStop()
		{
			try
			{
				// If Start was never called, HasExited throws InvalidOperationException, which the
				// catch below logs as a failed stop.
				if (!myProcess.HasExited)
				{
					if (sendSOAPShutdownRequest())
					{
						myProcess.WaitForExit();
						BoaEventLog.WriteEntry("Service stopped", EventLogEntryType.Information);
					}
					else
						BoaEventLog.WriteEntry("Service shutdown failed", EventLogEntryType.Error);
				}
			}
			catch (Exception e)
			{
				BoaEventLog.WriteEntry("Service not stopped: " + e.Message, EventLogEntryType.Error);
			}
		}
	}
}
