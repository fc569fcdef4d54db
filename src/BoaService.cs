/*
 * Supplies the shared base for three Windows services that each wrap one external process started
 * from the assembly's own directory. The constructor prepares a hidden, non-shell ProcessStartInfo
 * and the config path. Subclasses then set EventSource and Port and call InitializeComponent. In
 * OnStart they build the command line from Arguments, start-request arguments and config lines.
 * ParseArgs and the config reader may overwrite Port, which sendSOAPShutdownRequest later uses to
 * ask the process to shut itself down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Xml;


namespace ValdeVo
{
	/// <summary>
	/// Base class of qualenor windows services
	/// </summary>
	public abstract class BoaService : ServiceBase
	{
		protected System.Diagnostics.EventLog BoaEventLog;

		/// <summary>
		/// Standard constructor
		/// </summary>
		public BoaService(string[] args)
			: base()
		{
			// Automatic service logging is off; start and stop results are written through
			// BoaEventLog under the subclass's own source instead.
			AutoLog = false;
			Arguments = args;
            
            // Each service instance gets its own start info, so the three services hosted in one
            // process do not share arguments.
            StartInfo = new ProcessStartInfo();
            StartInfo.CreateNoWindow = true;
            StartInfo.UseShellExecute = false;


            string programDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            StartInfo.FileName = programDir + @"\pdfaPilot.exe";
            Conf = programDir + @"\pdfaPilotService.conf";
            StartInfo.WorkingDirectory = programDir;
        }

        // Configuration Path
        protected string Conf { get; set; }

        // Port
        protected string Port { get; set; }

        // Process Arguments
        protected string[] Arguments { get; set; }

        // ProcessStartInfo
        protected ProcessStartInfo StartInfo { get; set; }
        
        // Eventlog source
        protected string EventSource { get; set; }

        // Verbose eventlogging
        protected bool Verbose { get; set; }

	    /// <summary>
		/// Parses arguments 
		/// </summary>
		protected void ParseArgs(string[] args)
		{
			for (int i = 0; i < args.Length; ++i)
			{
				string arg = args[i];
				// Substring(7) drops the seven characters of "--port=", so "--port=1305" sets Port
				// to "1305"; a later match overwrites an earlier one.
				if (arg.Contains("--port="))
					Port = arg.Substring(7);
			}
		}

        /// <summary>
        /// Sends a SOAP termination request to the service
        /// </summary>
        /// <returns>true on success, else false</returns>
        protected bool sendSOAPShutdownRequest()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.InnerXml = "<?xml version='1.0' encoding='UTF-8'?><SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/' xmlns:SOAP-ENC='http://schemas.xmlsoap.org/soap/encoding/' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:ns='http://valdevo.com/cws.xsd'> <SOAP-ENV:Body> <ns:srvShutDown> <sessionId>2147483646</sessionId> </ns:srvShutDown> </SOAP-ENV:Body></SOAP-ENV:Envelope>";
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create("http://localhost:" + Port);

                request.ContentType = "text/xml;charset=\"utf-8\"";
                request.Accept = "text/xml";
                request.Method = "POST";
                Stream requestStream = request.GetRequestStream();
                doc.Save(requestStream);
                requestStream.Close();

                WebResponse webResponse = request.GetResponse();
                Stream responseStream = webResponse.GetResponseStream();
                StreamReader reader = new StreamReader(responseStream);
                // The body is read and discarded; reaching this point without an exception is what
                // counts as success.
                reader.ReadToEnd();
                reader.Close();
                webResponse.Close();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

		/// <summary>
		/// Initializes the component
		/// </summary>
		protected void InitializeComponent()
		{
			BoaEventLog = new EventLog();
            BoaEventLog.Source = EventSource;

			BoaEventLog.BeginInit();
			BoaEventLog.EndInit();

			// Create the source, if it does not already exist.
			if(!EventLog.SourceExists(BoaEventLog.Source))
				EventLog.CreateEventSource(BoaEventLog.Source, "valdevo");
		}
	}
}
