/*
 * Calls each service's protected OnStart and OnStop by reflection and checks the engine arguments
 * in the protected StartInfo, the protected Port, the ExitCode and the event log entries. xUnit
 * builds a new instance for every test, so each test gets its own log folder, and the conf file
 * beside the BoaService assembly is deleted before and after it, so a test that writes none runs
 * without one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Xunit;

namespace ValdeVo.Tests
{
    /// <summary>
    /// The rules the services rest on, through each service's own OnStart and OnStop as the
    /// service host calls them, with the stand-in engine beside BoaService.exe
    /// </summary>
    public class ServiceRulesTests : IDisposable
    {
        const BindingFlags Protected = BindingFlags.Instance | BindingFlags.NonPublic;
        readonly string conf = Path.Combine(Path.GetDirectoryName(typeof(BoaService).Assembly.Location), "pdfaPilotService.conf");
        /// <summary>
        /// Only the parent is created here; LogEntries gives no entries while the log folder does
        /// not exist.
        /// </summary>
        readonly string logDir = Path.Combine(Folders.New(), "log");

        public ServiceRulesTests()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + logDir);
            File.Delete(conf);
        }

        public void Dispose()
        {
            File.Delete(conf);
        }

        [Theory]
        [InlineData(typeof(BoaServiceServer), "--server --port=1412")]
        [InlineData(typeof(BoaServiceDispatcher), "--dispatcher --port=1410")]
        [InlineData(typeof(BoaServiceSatellite), "--satellite --port=1411 --endpoint=http://localhost:1410")]
        public void OnlyTheOptionLinesOfItsOwnSectionReachTheEngine(Type type, string engineArguments)
        {
            // Only lines starting with -- in the service's own section are expected to pass: the
            // comment, the indented --indented and port=1 are all dropped, so the satellite gets
            // --port=1411 and the endpoint.
            File.WriteAllText(conf, "[SERVER]\n--port=1412\n# comment\n[DISPATCHER]\n--port=1410\n --indented\n"
                + "[SATELLITE]\n--port=1411\nport=1\n--endpoint=http://localhost:1410\n");
            // Wrapping the array in an object array makes CreateInstance pass it as the one
            // string[] argument instead of spreading it.
            BoaService service = (BoaService)Activator.CreateInstance(type, new object[] { new string[0] });

            Start(service);
            Stop(service);

            Assert.Equal(engineArguments, EngineArguments(service));
            Assert.Contains(Folders.LogEntries(logDir), entry => entry.Contains("Service stopped"));
        }

        [Theory]
        [InlineData("--port=1421", "", "", "1421")]
        [InlineData("--port=1421", "--port=1422", "", "1422")]
        [InlineData("--port=1421", "--port=1422", "--port=1423", "1423")]
        public void ALaterPortWinsAndTheStopGoesToIt(string launchArgument, string startParameter, string sectionLine, string port)
        {
            File.WriteAllText(conf, "[SATELLITE]\n" + sectionLine + "\n");
            BoaService satellite = new BoaServiceSatellite(new[] { launchArgument });
            Start(satellite, startParameter == "" ? new string[0] : new[] { startParameter });
            Stop(satellite);

            Assert.Equal(port, Property("Port").GetValue(satellite));
            // Empty options are dropped before joining. Row two: launch --port=1421 and start
            // --port=1422 give Port 1422 and --satellite --port=1421 --port=1422; the engine also
            // keeps its last --port, so the stop reaches it.
            Assert.Equal(string.Join(" ", new[] { "--satellite", launchArgument, startParameter, sectionLine }.Where(option => option != "")),
                EngineArguments(satellite));
            Assert.Contains(Folders.LogEntries(logDir), entry => entry.Contains("Service stopped"));
        }

        [Fact]
        public void TheSatelliteGetsTheDefaultEndpointOnlyWithoutOptions()
        {
            BoaService satellite = new BoaServiceSatellite(new string[0]);
            Start(satellite);
            Stop(satellite);

            // With no conf file and no arguments the satellite is still pointed at 1300, the port
            // the engine takes by default in dispatcher mode.
            Assert.Equal("--satellite --endpoint=http://localhost:1300", EngineArguments(satellite));
        }

        [Fact]
        public void AnEngineThatQuitsAtOnceFailsTheStart()
        {
            // The engine rejects the unknown option and ends with code 2 before listening, so
            // OnStart must throw, set ExitCode and log the failure.
            File.WriteAllText(conf, "[SERVER]\n--no-such-option\n");
            BoaService server = new BoaServiceServer(new string[0]);

            Assert.ThrowsAny<Exception>(() => Start(server));

            Assert.Equal(13805, server.ExitCode);
            Assert.Contains(Folders.LogEntries(logDir), entry => entry.Contains("Service not started: "));
        }

        [Fact]
        public void StopReportsAFailedRequestAndSaysNothingOnceTheEngineEnded()
        {
            BoaService server = new BoaServiceServer(new[] { "--port=1441" });
            Start(server);

            // Nothing listens on 1442, so this stop's request fails while the engine keeps running
            // on 1441; the next stop ends it, and the third, after the engine ended, must add no
            // entry.
            Property("Port").SetValue(server, "1442");
            Stop(server);
            string[] afterFailedRequest = Folders.LogEntries(logDir);

            Property("Port").SetValue(server, "1441");
            Stop(server);
            int entries = Folders.LogEntries(logDir).Length;
            Stop(server);

            Assert.Contains(afterFailedRequest, entry => entry.Contains("Service shutdown failed"));
            Assert.Equal(entries, Folders.LogEntries(logDir).Length);
        }

        [Fact]
        public void TheInstallerInstallsTheThreeServicesUnderTheirOwnNames()
        {
            var installers = new BoaServiceInstaller().Installers;
            var services = installers.OfType<ServiceInstaller>().ToArray();

            Assert.Equal(ServiceAccount.LocalSystem, installers.OfType<ServiceProcessInstaller>().Single().Account);
            Assert.Equal(new[] { new BoaServiceServer(new string[0]).ServiceName, new BoaServiceDispatcher(new string[0]).ServiceName,
                new BoaServiceSatellite(new string[0]).ServiceName }, services.Select(service => service.ServiceName));
            Assert.All(services, service => Assert.Equal(ServiceStartMode.Manual, service.StartType));
        }

        static void Start(ServiceBase service, params string[] args)
        {
            Call(service, "OnStart", new object[] { args });
        }

        static void Stop(ServiceBase service)
        {
            Call(service, "OnStop");
        }

        static void Call(ServiceBase service, string method, params object[] args)
        {
            try
            {
                // Invoke wraps what the method throws in TargetInvocationException; rethrowing the
                // inner one lets ThrowsAny see the service's own exception.
                service.GetType().GetMethod(method, Protected).Invoke(service, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        static string EngineArguments(BoaService service)
        {
            return ((ProcessStartInfo)Property("StartInfo").GetValue(service)).Arguments;
        }

        static PropertyInfo Property(string name)
        {
            // Looked up on BoaService itself, so one property serves every derived service, for
            // reading and for setting Port.
            return typeof(BoaService).GetProperty(name, Protected);
        }
    }
}
