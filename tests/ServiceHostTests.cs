/*
 * Runs the satellite service end to end under mono-service in the foreground, from a temporary
 * folder holding copies of BoaService.exe and the engine, a conf file and the event log. It checks
 * the engine's first output line and waits for the Service started entry and for SIGTERM to be
 * caught. It then sends SIGTERM to the process id in the lock file and waits for the output to
 * end, the host to exit and the Service stopped entry, killing the host in the finally block if a
 * step failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ValdeVo.Tests
{
    /// <summary>
    /// One service run and stopped by Mono's service host, as the README runs it
    /// </summary>
    public class ServiceHostTests
    {
        [Fact]
        public async Task ServiceStartsTheEngineWithItsOptionsAndStopsIt()
        {
            string dir = Folders.New();
            string output = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in new[] { "BoaService.exe", "pdfaPilot.exe" })
                File.Copy(Path.Combine(output, file), Path.Combine(dir, file));
            File.WriteAllText(Path.Combine(dir, "pdfaPilotService.conf"),
                "[SATELLITE]\n--port=1431\n--endpoint=http://localhost:1430\n");
            string lockFile = Path.Combine(dir, "satellite.lock");
            string logDir = Path.Combine(dir, "log");

            ProcessStartInfo start = new ProcessStartInfo("mono-service",
                "--no-daemon -l:" + lockFile + " -n:pdfaPilotSatelliteSvc BoaService.exe");
            // The host is given BoaService.exe by name only, so the working directory must be the
            // copy folder.
            start.WorkingDirectory = dir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + logDir;

            using (Process host = Process.Start(start))
            {
                try
                {
                    Assert.Equal("pdfaPilot --satellite --port=1431 --endpoint=http://localhost:1430",
                        await Within(host.StandardOutput.ReadLineAsync()));
                    Assert.True(Folders.WaitForEntry(logDir, "Service started"));
                    // mono-service catches SIGTERM only once OnStart has returned
                    Assert.True(Folders.WaitFor(() => CatchesSigterm(host.Id)));

                    Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();

                    // The rest of the output ends only when the engine, which shares it, has ended too
                    await Within(host.StandardOutput.ReadToEndAsync());
                    Assert.True(host.WaitForExit(10000), "mono-service did not end");
                    Assert.True(Folders.WaitForEntry(logDir, "Service stopped"));
                }
                finally
                {
                    if (!host.HasExited)
                        host.Kill();
                }
            }
        }

        static bool CatchesSigterm(int pid)
        {
            string caught = File.ReadAllLines("/proc/" + pid + "/status").Single(line => line.StartsWith("SigCgt:"));
            // SigCgt is a hex mask with bit n-1 set for each caught signal n; SIGTERM is 15, so
            // bit 14 is tested, which a mask such as 0x4000 has set.
            return (Convert.ToUInt64(caught.Substring(7).Trim(), 16) & (1UL << 14)) != 0;
        }

        static async Task<string> Within(Task<string> read)
        {
            // Fails if the ten-second delay finishes first; the read itself is not cancelled.
            Assert.Same(read, await Task.WhenAny(read, Task.Delay(10000)));
            return await read;
        }
    }
}
