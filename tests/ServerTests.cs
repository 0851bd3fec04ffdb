using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace UacConsoleServer.Tests
{
    // Each test starts the server as a user does: mono UacConsoleServer.exe ARGS, with its own registry store.
    public class ServerTests : IDisposable
    {
        static string Setting(string key) =>
            typeof(ServerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;

        readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly string pid = Process.GetCurrentProcess().Id.ToString();

        public void Dispose() => Directory.Delete(temp, true);

        Process Start(string args, bool stubsOnPath = true)
        {
            var info = new ProcessStartInfo("mono", Path.Combine(Setting("ServerDir"), "UacConsoleServer.exe") + " " + args) { UseShellExecute = false };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = temp;
            info.EnvironmentVariables["TERM"] = "xterm";
            if (stubsOnPath)
                info.EnvironmentVariables["PATH"] = Setting("Stubs") + ":" + info.EnvironmentVariables["PATH"];
            return Process.Start(info);
        }

        void Run(string args, bool stubsOnPath = true)
        {
            using (var server = Start(args, stubsOnPath))
                Assert.True(server.WaitForExit(20000));
        }

        static Process Source(string file, string args) =>
            Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });

        // Mono's socket for net.pipe://localhost/UacStarter_<pid>, there while the service serves.
        static string Socket(string pid) => Path.Combine(Path.GetTempPath(), "CoreFxPipe_UacStarter_" + pid);

        // True once the endpoint's socket is there while the server runs, false if the server ends without it.
        static bool OpensEndpoint(Process server, string pid)
        {
            while (!File.Exists(Socket(pid)))
                if (server.WaitForExit(50))
                    return false;
            return true;
        }

        [Fact]
        public void IdleTimeoutSettingDecidesWhetherAndHowLongTheServiceRuns()
        {
            Run(pid + " /idletimeout 2");
            var watch = Stopwatch.StartNew();
            using (var server = Start(pid))
            {
                Assert.True(OpensEndpoint(server, pid));
                Assert.True(server.WaitForExit(15000));
                Assert.True(watch.ElapsedMilliseconds >= 2000);
                Assert.Equal(0, server.ExitCode);
            }

            Run(pid + " /idletimeout 0");
            using (var server = Start(pid))
                Assert.False(OpensEndpoint(server, pid));

            Run(pid + " /idletimeout -2");
            Run(pid + " /idletimeout abc");
            using (var server = Start(pid))
                Assert.False(OpensEndpoint(server, pid));

            Run(pid + " /idletimeout -1");
            using (var server = Start(pid))
            {
                Assert.True(OpensEndpoint(server, pid));
                server.Kill();
                server.WaitForExit();
                File.Delete(Socket(pid));
            }
        }

        [Fact]
        public void PidThatIsZeroOrNotANumberDoesNothing()
        {
            foreach (var arg in new[] { "0", "abc" })
                using (var server = Start(arg))
                    Assert.False(OpensEndpoint(server, "0"));
        }

        [Fact]
        public void CommandRunsInTheSourceConsole()
        {
            string dir = Directory.CreateDirectory(Path.Combine(temp, "a b")).FullName;
            using (var source = Source("sleep", "60"))
            {
                Run(source.Id + " \"" + dir + "\" echo out; pwd; echo err >&2");
                source.Kill();
                Assert.Equal("out\n" + dir + "\n", source.StandardOutput.ReadToEnd());
                Assert.Equal("err\n", source.StandardError.ReadToEnd());
            }
        }

        [Fact]
        public void CommandNeedsTheSourceAndReportsStartFailureInItsTerminal()
        {
            Run(int.MaxValue + " \"" + temp + "\" touch made");
            Assert.False(File.Exists(Path.Combine(temp, "made")));

            using (var terminal = Source("script", "-qfc \"stty cols 40; echo $$; exec sleep 60\" /dev/null"))
            {
                string shell = terminal.StandardOutput.ReadLine().Trim();
                Run(shell + " / echo never", stubsOnPath: false);
                Process.GetProcessById(int.Parse(shell)).Kill();
                Assert.Contains("UacConsole error: Cannot start\r\nrequested process.", terminal.StandardOutput.ReadToEnd());
            }
        }
    }
}
