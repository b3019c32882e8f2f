/*
 * Each test gets a fresh app name and an empty temporary reservations file, runs the tool through
 * Run, and then checks the log lines that run added along with what it left on disk. Run notes the
 * log's length before starting the process and reads only from that offset, so entries from
 * earlier runs are skipped. Dispose deletes the reservations file and any /usr/share folder the
 * run created for the app name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SetUpdateEnvironment.Tests
{
    // Runs the built SetUpdateEnvironment.exe under Mono as a user would, with stubs/ on PATH,
    // and reads the lines that each run appended to the shared log. The tests of one class run
    // one at a time, so no two runs write the log at once.
    public class ProgramTests : IDisposable
    {
        private const string LogFile = "/usr/share/SetUpdateEnvironment/SetUpdateEnvironment.log";
        private static readonly DirectoryInfo OutputDirectory = new DirectoryInfo(AppContext.BaseDirectory);
        /// <summary>
        /// Four parents up from the test output folder, for example tests/bin/Debug/net48/, gives
        /// the folder that holds both src and stubs.
        /// </summary>
        private static readonly string RepositoryRoot = OutputDirectory.Parent.Parent.Parent.Parent.FullName;

        /// <summary>
        /// The GUID suffix keeps each test's log lines and /usr/share folder apart from those of
        /// other tests.
        /// </summary>
        private readonly string appName = "SetUpdateEnvironmentTest" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// GetTempFileName creates the file empty, and the failure test relies on it still being
        /// empty after the run.
        /// </summary>
        private readonly string reservationsFile = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(reservationsFile);
            if (Directory.Exists("/usr/share/" + appName))
            {
                Directory.Delete("/usr/share/" + appName, true);
            }
        }

        private string[] Run(params string[] options)
        {
            // The configuration folder name of the test output is reused, so the tests run the
            // tool built in the same configuration.
            string exe = Path.Combine(RepositoryRoot, "src", "bin", OutputDirectory.Parent.Name, "net48", "SetUpdateEnvironment.exe");
            // A missing log counts as length 0, so reading starts at the beginning of the file the
            // run creates.
            long logLength = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

            ProcessStartInfo startInfo = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true };
            startInfo.ArgumentList.Add(exe);
            startInfo.ArgumentList.Add("-AppName");
            startInfo.ArgumentList.Add(appName);
            foreach (string option in options)
            {
                startInfo.ArgumentList.Add(option);
            }
            // Mono's IOMAP setting makes paths match regardless of case and of backslash
            // separators.
            startInfo.Environment["MONO_IOMAP"] = "all";
            startInfo.Environment["PATH"] = Path.Combine(RepositoryRoot, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            // The run gets this test's own reservations file, which the assertions read back
            // afterwards.
            startInfo.Environment["NETSH_URLACL_FILE"] = reservationsFile;
            using (Process process = Process.Start(startInfo))
            {
                // Stdout is drained before waiting, because a full pipe buffer would block the
                // child and WaitForExit would never return.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }

            using (FileStream log = File.OpenRead(LogFile))
            {
                log.Seek(logLength, SeekOrigin.Begin);
                // Trimming '\r' lets CRLF and LF logs compare equal. A trailing newline leaves one
                // empty last element, which no assertion matches.
                return new StreamReader(log).ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
            }
        }

        /// <summary>
        /// The expected log maps SCTP to TCP, while UDP and TCP pass through unchanged.
        /// </summary>
        [Theory]
        [InlineData("UDP", "UDP")]
        [InlineData("TCP", "TCP")]
        [InlineData("SCTP", "TCP")]
        public void PortBranchOpensThePortOnTheProtocolThenUpdatesTheFiles(string protocol, string logged)
        {
            string[] log = Run("-Port", "18033", "-Protocol", protocol);

            Assert.Contains("Opening Firewall In/Out Port <18033> for <" + appName + "> on protocol <" + logged + ">", log);
            Assert.Contains("Reserving url for port <18033>", log);
            // The double space before '<' is part of the expected text.
            Assert.Contains(log, line => line.StartsWith("Updating Files Authorizations in  <"));
            Assert.True(Directory.Exists("/usr/share/" + appName));
        }

        [Fact]
        public void PathBranchOpensTheProgramAndLeavesTheFiles()
        {
            string[] log = Run("-Path", "/opt/server/server.exe", "-Port", "18034");

            Assert.Contains("Opening Firewall for </opt/server/server.exe> named <" + appName + ">", log);
            Assert.Contains("Reserving url for port <18034>", log);
            Assert.DoesNotContain(log, line => line.StartsWith("Opening Firewall In/Out Port"));
            Assert.DoesNotContain(log, line => line.StartsWith("Updating Files Authorizations"));
        }

        [Fact]
        public void ReserveUrlLeavesOneReservationForEveryoneWhenRunTwice()
        {
            Assert.Contains("--> Success ReserveURL", Run("-Port", "18035"));
            Assert.Contains("--> Success ReserveURL", Run("-Port", "18035"));

            // Two runs on port 18035 must leave exactly one reservation line.
            Assert.Equal(new[] { "http://*:18035/ Everyone" }, File.ReadAllLines(reservationsFile));
        }

        [Fact]
        public void ReserveUrlLogsAnErrorWhenTheReservationFails()
        {
            // 70000 is above the highest TCP port, 65535, so the reservation has to fail.
            string[] log = Run("-Port", "70000");

            Assert.Contains(log, line => line.StartsWith("--> Error ReserveURL: Something went wrong"));
            Assert.Empty(File.ReadAllLines(reservationsFile));
        }
    }
}
