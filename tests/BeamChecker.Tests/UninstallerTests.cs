/*
 * Copies the built launcher and uninstaller into a temporary install folder, with two placeholder
 * record files in a data subfolder. It runs the uninstaller silently with that subfolder given by
 * /data-dir and the stub libkernel32.so preloaded through LD_PRELOAD. The test expects exit code
 * 0, the launcher gone and the whole data folder removed.
 */
using System;
using System.IO;
using Xunit;

namespace BeamChecker.Tests
{
    [Collection("Installation")]
    public sealed class UninstallerTests
    {
        [Fact]
        public void SilentUninstallRemovesProgramAndRecordsFromTheGivenDataFolder()
        {
            // Run from a copy, as an installed uninstaller deletes the program beside it.
            string install = Path.Combine(Path.GetTempPath(), "BeamCheckerInstall_" + Guid.NewGuid().ToString("N"));
            string data = Path.Combine(install, "data");
            Directory.CreateDirectory(data);
            foreach (string file in new[] { "BeamChecker.exe", "BeamCheckerUninstall.exe" })
                File.Copy(Path.Combine(Installation.BuildDirectory, file), Path.Combine(install, file));
            File.WriteAllText(Path.Combine(data, "online-license.dat"), "record");
            File.WriteAllText(Path.Combine(data, "trial.dat"), "record");
            try
            {
                // The quotes keep /data-dir and its path one argument even when the temp path
                // holds spaces.
                int exitCode = Installation.Run(Path.Combine(install, "BeamCheckerUninstall.exe"), "/silent \"/data-dir=" + data + "\"",
                    Path.Combine(Installation.BuildDirectory, "stubs", "libkernel32.so"));

                Assert.Equal(0, exitCode);
                Assert.False(File.Exists(Path.Combine(install, "BeamChecker.exe")));
                Assert.False(Directory.Exists(data));
            }
            finally
            {
                // This runs whether or not the assertions pass, removing the copy and anything the
                // uninstaller left.
                Directory.Delete(install, true);
            }
        }
    }
}
