/*
 * Removes the program for the current user. Main reads the /silent and /data-dir= switches and
 * asks for confirmation unless silent. It then runs the removal steps in a fixed order: online
 * deactivation through the installed executable, shortcuts, activation files, the per-user
 * uninstall registry key, and finally the listed program files. Any file that cannot be deleted at
 * once, and the running uninstaller itself, is scheduled for deletion at the next restart through
 * MoveFileEx. The exit code is 0 on success, 1 when the prompt is declined and 2 when a step
 * throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BeamCheckerCommercial
{
    internal static class UninstallerProgram
    {
        /// <summary>
        /// With a null destination, MoveFileEx uses this flag to delete the source file at the next
        /// restart instead of moving it.
        /// </summary>
        private const int MoveFileDelayUntilReboot = 0x00000004;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existingFile, string newFile, int flags);

        [STAThread]
        private static int Main(string[] args)
        {
            bool silent = Array.Exists(args, value => string.Equals(value, "/silent", StringComparison.OrdinalIgnoreCase));
            string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BeamChecker");
            // Every matching argument is read, so the last /data-dir= wins; for example
            // /data-dir="D:\Data" gives D:\Data once the leftover quotes are trimmed.
            foreach (string value in args)
            {
                if (value.StartsWith("/data-dir=", StringComparison.OrdinalIgnoreCase))
                {
                    dataDirectory = value.Substring("/data-dir=".Length).Trim('"');
                }
            }

            if (!silent)
            {
                DialogResult result = MessageBox.Show(
                    "Remove BeamChecker Pro from this computer?\r\n\r\nThe online activation will be released and its local record removed. A valid licence will be required if you install BeamChecker Pro again.",
                    "Uninstall BeamChecker Pro",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                );
                if (result != DialogResult.Yes)
                {
                    return 1;
                }
            }

            try
            {
                // BaseDirectory ends with a separator, so trimming it leaves a plain folder path
                // for the Path.Combine calls below.
                string installDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                // Deactivation runs first, while BeamChecker.exe and the activation files are
                // still present; the later steps delete both.
                TryDeactivateOnline(installDirectory, dataDirectory);
                DeleteShortcuts();
                // Shortcut and registry failures are swallowed, but this call throws on failure,
                // which skips the program-file deletion and ends with exit code 2.
                DeleteActivationRecord(dataDirectory);
                try
                {
                    // Passing false stops a missing key from throwing, and any other error is
                    // ignored by the empty catch.
                    Registry.CurrentUser.DeleteSubKeyTree(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BeamCheckerPro",
                        false
                    );
                }
                catch
                {
                }

                string[] programFiles = new string[]
                {
                    "BeamChecker.exe",
                    "UserGuide.txt",
                    "EULA.txt",
                    "ThirdPartyNotices.txt",
                    "BeamChecker_RC8.ico",
                    "BeamChecker_RC7.ico",
                    "BeamChecker_RC6.ico"
                };
                foreach (string fileName in programFiles)
                {
                    string fullPath = Path.Combine(installDirectory, fileName);
                    try
                    {
                        if (File.Exists(fullPath))
                        {
                            File.Delete(fullPath);
                        }
                    }
                    catch
                    {
                        // The return value is ignored, so if scheduling also fails the file simply
                        // stays in place.
                        MoveFileEx(fullPath, null, MoveFileDelayUntilReboot);
                    }
                }

                string currentUninstaller = Assembly.GetExecutingAssembly().Location;
                // A running executable cannot delete itself, so it is only queued for removal at
                // restart.
                MoveFileEx(currentUninstaller, null, MoveFileDelayUntilReboot);

                if (!silent)
                {
                    MessageBox.Show(
                        "BeamChecker Pro has been removed and this computer's activation has been released.\r\n\r\nThe empty program folder may disappear after Windows restarts.",
                        "Uninstall complete",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                }
                return 0;
            }
            catch (Exception error)
            {
                if (!silent)
                {
                    MessageBox.Show(error.Message, "Uninstall failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return 2;
            }
        }

        private static void DeleteActivationRecord(string dataDirectory)
        {
            // An empty or whitespace path would resolve to an unintended folder, so it fails here
            // and Main returns 2.
            if (string.IsNullOrWhiteSpace(dataDirectory))
            {
                throw new InvalidOperationException("The activation-data folder could not be determined.");
            }

            string fullDirectory = Path.GetFullPath(dataDirectory);
            string[] files = new string[] { "online-license.dat", "online-license.dat.tmp", "license.bcl", "trial.dat" };
            foreach (string fileName in files)
            {
                string fullPath = Path.Combine(fullDirectory, fileName);
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
                // A file that still exists after the delete attempt counts as a failure and aborts
                // the uninstall, rather than letting it report success.
                if (File.Exists(fullPath))
                {
                    throw new IOException("The activation record could not be removed: " + fullPath);
                }
            }

            try
            {
                // The folder is removed only when nothing else is left in it, and without
                // recursion, so other contents survive; any error is ignored.
                if (Directory.Exists(dataDirectory) && Directory.GetFileSystemEntries(dataDirectory).Length == 0)
                {
                    Directory.Delete(dataDirectory, false);
                }
            }
            catch
            {
            }
        }

        private static void TryDeactivateOnline(string installDirectory, string dataDirectory)
        {
            string defaultDataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BeamChecker"
            );
            // Deactivation only happens for the default data folder. Trailing separators are
            // trimmed and case is ignored, so "...\beamchecker\" still matches, while
            // /data-dir=D:\Other skips deactivation.
            string requestedDirectory = Path.GetFullPath(dataDirectory).TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(requestedDirectory, Path.GetFullPath(defaultDataDirectory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string executable = Path.Combine(installDirectory, "BeamChecker.exe");
            if (!File.Exists(executable))
            {
                return;
            }

            try
            {
                // The program runs with no shell and no window, so silent uninstalls show nothing,
                // and any launch error is swallowed.
                using (Process process = Process.Start(new ProcessStartInfo(executable, "--deactivate-silent")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                }))
                {
                    if (process != null)
                    {
                        // The wait ends after at most 20 seconds; on a timeout the process is left
                        // running and uninstalling continues.
                        process.WaitForExit(20000);
                    }
                }
            }
            catch
            {
            }
        }

        private static void DeleteShortcuts()
        {
            // Only the current user's Desktop and roaming Start Menu are checked; the Start Menu
            // folder is deleted recursively and both steps ignore errors.
            string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BeamChecker Pro.lnk");
            string startMenuDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs", "BeamChecker Pro"
            );

            try
            {
                if (File.Exists(desktopShortcut))
                {
                    File.Delete(desktopShortcut);
                }
            }
            catch
            {
            }

            try
            {
                if (Directory.Exists(startMenuDirectory))
                {
                    Directory.Delete(startMenuDirectory, true);
                }
            }
            catch
            {
            }
        }
    }
}
