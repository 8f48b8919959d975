using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using BeamCheckerCommercial;
using Xunit;

namespace BeamChecker.Tests
{
    /// <summary>
    /// The launcher's switches, run as its users run them: the built BeamChecker.exe.
    /// </summary>
    [Collection("Installation")]
    public sealed class LauncherTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own GUID
        /// and its own report file.
        /// </summary>
        private readonly string output = Path.Combine(Path.GetTempPath(), "BeamCheckerReport_" + Guid.NewGuid().ToString("N") + ".txt");

        public void Dispose()
        {
            // File.Delete raises no error for a missing file, which covers
            // SilentDeactivationRemovesTheSavedRecord, since it never writes a report.
            File.Delete(output);
            OnlineActivationStore.Delete();
        }

        [Fact]
        public void MachineIdFileHoldsFourGroupsOfFiveHexDigits()
        {
            Assert.Equal(0, Installation.RunLauncher("--machine-id-file \"" + output + "\""));
            // The pattern allows exactly four hyphen-joined groups of five upper-case hex digits.
            // In .NET, $ also matches before one final newline, so a single trailing line break
            // still passes, but lower-case digits or any extra text do not.
            Assert.Matches(new Regex("^[0-9A-F]{5}(-[0-9A-F]{5}){3}$"), File.ReadAllText(output));
        }

        [Fact]
        public void EngineCheckFindsEveryRequiredFile()
        {
            Assert.Equal(0, Installation.RunLauncher("--engine-check \"" + output + "\""));
            // Assert.Equal compares the whole file, so even a trailing newline after the sentence
            // would fail this test.
            Assert.Equal("SUCCESS: encrypted engine contains all required files.", File.ReadAllText(output));
        }

        [Fact]
        public void DiagnosticsListTheEngineAndAskForAutoCad()
        {
            string nodeVersion;
            using (Process node = Process.Start(new ProcessStartInfo("node", "--version") { UseShellExecute = false, RedirectStandardOutput = true }))
                nodeVersion = node.StandardOutput.ReadToEnd().Trim();

            Assert.Equal(8, Installation.RunLauncher("--diagnostics-file \"" + output + "\""));
            string report = File.ReadAllText(output);
            Assert.Contains("Licence cache: NOT ACTIVATED", report);
            Assert.Contains("AutoCAD Core: NOT FOUND", report);
            // Each of these seven engine files must be reported OK on its own line.
            foreach (string file in new[] { "BeamChecker.ps1", "arrange_fit_only.js", "beam_arrange_model.lsp", "dwg_inventory.lsp", "BeamChecker.ico", "node.exe", "NODE_LICENSE.txt" })
                Assert.Contains("Engine file " + file + ": OK", report);
            Assert.Contains("Bundled planner runtime: " + nodeVersion + " (exit 0)", report);
            Assert.Contains("Diagnostics result: ACTION REQUIRED", report);
        }

        [Fact]
        public void OnlineSelfTestFailsTheRefusingServiceAndPassesTheStore()
        {
            Assert.Equal(10, Installation.RunLauncher("--online-self-test-file \"" + output + "\""));
            string[] lines = File.ReadAllLines(output);
            Assert.StartsWith("FAILED: ", lines[0]);
            Assert.Equal("PASS: Windows-encrypted activation storage.", lines[1]);
        }

        [Fact]
        public void SilentDeactivationRemovesTheSavedRecord()
        {
            OnlineActivationStore.Save(new OnlineActivationRecord { DeviceToken = "TOKEN", Lease = "payload.signature" });

            Assert.Equal(0, Installation.RunLauncher("--deactivate-silent"));
            Assert.False(File.Exists(OnlineActivationStore.DefaultPath));
        }
    }
}
