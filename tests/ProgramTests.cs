/*
 * Runs BoaService.exe from the test output folder under mono with each control command aimed at a
 * service name that does not exist, and checks the exit code it ends with.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ValdeVo.Tests
{
    /// <summary>
    /// Main's control commands, whose Windows APIs Mono does not implement
    /// </summary>
    public class ProgramTests
    {
        [Theory]
        [InlineData("--status NoSuchSvc", 9)]
        [InlineData("--stop NoSuchSvc", 103)]
        [InlineData("--change NoSuchSvc Manual", 103)]
        public void ControlCommandsExitWithTheirCodes(string command, int exitCode)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BoaService.exe") + " " + command);
            start.UseShellExecute = false;
            using (Process program = Process.Start(start))
            {
                // Asserting the exit first keeps ExitCode from being read on a process that is
                // still running, which would throw.
                Assert.True(program.WaitForExit(30000));
                Assert.Equal(exitCode, program.ExitCode);
            }
        }
    }
}
