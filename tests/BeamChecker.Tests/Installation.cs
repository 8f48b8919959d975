using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

// The tests share one process environment (the data folder and the licensing setting), so they
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeamChecker.Tests
{
    /// <summary>
    /// Starts the licensing stand-in on a free local port and points the launcher at it, with a
    /// data folder of the tests' own so no real activation is touched. Programs started by the
    /// tests inherit both settings.
    /// </summary>
    public sealed class Installation : IDisposable
    {
        internal static readonly string BuildDirectory = typeof(Installation).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "BuildDirectory").Value;

        internal readonly string DataHome = Path.Combine(Path.GetTempPath(), "BeamCheckerTests_" + Guid.NewGuid().ToString("N"));
        internal readonly string ServerOrigin;
        private readonly Process server;

        public Installation()
        {
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            int port = FreePort();
            server = Process.Start(new ProcessStartInfo(Path.Combine(BuildDirectory, "stubs", "LicensingServer.exe"), port.ToString())
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The first line is written once the listener has started.
            server.StandardOutput.ReadLine();
            ServerOrigin = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("BEAMCHECKER_SERVER_ORIGIN", ServerOrigin);
        }

        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static int Run(string program, string arguments, string preload = null)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { UseShellExecute = false };
            if (preload != null) start.EnvironmentVariables["LD_PRELOAD"] = preload;
            using (Process process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000), program + " " + arguments + " did not end.");
                return process.ExitCode;
            }
        }

        internal static int RunLauncher(string arguments)
        {
            return Run(Path.Combine(BuildDirectory, "BeamChecker.exe"), arguments);
        }

        public void Dispose()
        {
            server.Kill();
            server.Dispose();
            try { Directory.Delete(DataHome, true); } catch { }
        }
    }

    [CollectionDefinition("Installation")]
    public sealed class InstallationCollection : ICollectionFixture<Installation>
    {
    }
}
