// Stand-in for the PDF engine pdfaPilot.exe, which can't be had here. It does only what the
// services in src/ ask of it: it takes the mode and options they start it with, listens on its
// port and ends when the SOAP srvShutDown request arrives. It converts no PDF.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ValdeVo.Stubs
{
    static class Program
    {
        static int Main(string[] args)
        {
            Console.WriteLine("pdfaPilot " + string.Join(" ", args));
            Console.Out.Flush();

            string port;
            if (args.Length > 0 && args[0] == "--server")
                port = "1302";
            else if (args.Length > 0 && args[0] == "--dispatcher")
                port = "1300";
            else if (args.Length > 0 && args[0] == "--satellite")
                port = "1301";
            else
            {
                Console.Error.WriteLine("pdfaPilot: the first argument must be --server, --dispatcher or --satellite");
                return 2;
            }

            string endpoint = null;
            for (int i = 1; i < args.Length; ++i)
            {
                int number;
                if (args[i].StartsWith("--port=") && int.TryParse(args[i].Substring(7), out number))
                    port = args[i].Substring(7);
                else if (args[i].StartsWith("--endpoint="))
                    endpoint = args[i].Substring(11);
                else
                {
                    Console.Error.WriteLine("pdfaPilot: unknown option " + args[i]);
                    return 2;
                }
            }

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("pdfaPilot " + args[0].Substring(2) + " listening on port " + port
                + (endpoint == null ? "" : ", endpoint " + endpoint));
            Console.Out.Flush();

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                bool shutDown = context.Request.HttpMethod == "POST" && body.Contains("srvShutDown");

                HttpListenerResponse response = context.Response;
                response.StatusCode = shutDown ? 200 : 400;
                response.ContentType = "text/xml; charset=utf-8";
                byte[] answer = Encoding.UTF8.GetBytes(shutDown
                    ? "<?xml version='1.0' encoding='UTF-8'?><SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/' xmlns:ns='http://valdevo.com/cws.xsd'><SOAP-ENV:Body><ns:srvShutDownResponse/></SOAP-ENV:Body></SOAP-ENV:Envelope>"
                    : "");
                response.ContentLength64 = answer.Length;
                response.OutputStream.Write(answer, 0, answer.Length);
                response.Close();

                if (shutDown)
                {
                    Console.WriteLine("pdfaPilot shut down");
                    listener.Stop();
                    return 0;
                }
            }
        }
    }
}
