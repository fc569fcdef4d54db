/*
 * Runs the external process in dispatcher mode as a Windows service and stops it again over SOAP.
 * OnStart builds the command line from "--dispatcher", the constructor arguments, the
 * start-request arguments and the [DISPATCHER] lines of the config file. It tracks any --port=
 * value so that OnStop posts its shutdown request to the port the process listens on.
 */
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
	public class BoaServiceDispatcher : BoaService
	{	
		Process myProcess = new Process();

		public BoaServiceDispatcher(string[] args)
			: base(args)
		{
            ServiceName = "pdfaPilotDispatcherSvc";
            EventSource = "pdfaPilotDispatcher";
            Port = "1300";
			InitializeComponent();
		}

		/// <summary>
		/// On Start
		/// </summary>
		protected override void OnStart(string[] args)
		{
			myProcess.StartInfo = StartInfo;
			// Assigning rather than appending resets the command line, so a restart does not
			// repeat arguments from the previous start.
			myProcess.StartInfo.Arguments = "--dispatcher";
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
					// Headers must match the whole line exactly; only [SATELLITE] or [SERVER] ends
					// the section, so other headers leave it open.
					if (line == "[DISPATCHER]")
						inSection = true;
					if (line == "[SATELLITE]" ||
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

			try
			{
				myProcess.Start();

				// Check after one second whether the process has already exited
				System.Threading.Thread.Sleep (1000);

                if (myProcess.HasExited)
                    throw new Exception("Has exited");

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
				if (!myProcess.HasExited)
				{
					if (sendSOAPShutdownRequest())
					{
						// Waits with no time limit, so a process that accepts the request but
						// never exits keeps the stop pending.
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
