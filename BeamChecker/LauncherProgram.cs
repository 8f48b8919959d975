/*
 * Starts a licensed desktop product: Main either answers a maintenance command-line switch or
 * checks the stored activation and then runs an encrypted script engine. The launch path first
 * tries an online licence check, then a signed cached lease, then an interactive activation
 * dialog, and each success ends in LaunchEngine. LaunchEngine decrypts the embedded engine archive
 * into a throwaway folder, runs its PowerShell script with licence details in environment
 * variables, waits for it, and removes the folder. ServerOperationForm runs a network operation on
 * a pool thread behind a modal progress dialog, so the calling code can read Result once
 * ShowDialog returns. Every outcome maps to a distinct process exit code, and a daily log file
 * records each step.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BeamCheckerCommercial {
    /// <summary>
    /// Holds the entry point and its helpers; DataDirectory is shared by the log, the runtime
    /// folders and the activation store's parent folder creation.
    /// </summary>
    internal static class LauncherProgram {
        internal readonly static string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BeamChecker");
        /// <summary>
        /// Kept in a static field so the single-instance mutex stays referenced, and held, until
        /// the process exits.
        /// </summary>
        private static Mutex instanceMutex;

        [STAThread]
        private static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The machine id is computed before any switch is parsed because it names the instance
            // mutex and is passed to every licence call.
            string machineId = ProductIdentity.GetMachineId();

            // The machine-id and engine-check switches are handled before the data folder and
            // public key are touched, so they still work when that setup step would fail.
            if (args.Length == 2 && EqualsArg(args[0], "--machine-id-file")) {
                File.WriteAllText(args[1], machineId, Encoding.UTF8);
                return 0;
            }

            if (args.Length == 2 && EqualsArg(args[0], "--engine-check")) {
                return WriteEngineCheck(args[1]);
            }

            string publicKey;
            try {
                // A missing embedded public key or an uncreatable data folder ends with exit code
                // 2 before any licence work starts.
                Directory.CreateDirectory(DataDirectory);
                publicKey = ProductIdentity.ReadEmbeddedText("BeamChecker.OnlinePublicKey");
            } catch (Exception ex) {
                MessageBox.Show("BeamChecker installation is incomplete.\r\n\r\n" + ex.Message, ProductIdentity.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }
            // Self-test, diagnostics and deactivation need the public key but skip the
            // single-instance check, so they can run while the product is open.
            if (args.Length == 2 && EqualsArg(args[0], "--online-self-test-file")) {
                return WriteOnlineSelfTest(args[1], publicKey);
            }
            if (args.Length == 2 && EqualsArg(args[0], "--diagnostics-file")) {
                return WriteDiagnostics(args[1], machineId, publicKey);
            }
            if (args.Length == 1 && (EqualsArg(args[0], "--deactivate") || EqualsArg(args[0], "--deactivate-silent"))) {
                return DeactivateComputer(machineId, EqualsArg(args[0], "--deactivate-silent"));
            }

            bool created;
            // The mutex name uses the machine id without dashes and the per-session Local
            // namespace, so only a second copy in the same session is refused, with exit code 7.
            instanceMutex = new Mutex(true, "Local\\BeamCheckerPro_" + machineId.Replace("-", string.Empty), out created);
            if (!created) {
                MessageBox.Show("BeamChecker Pro is already running on this computer.", ProductIdentity.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 7;
            }
            WriteLauncherLog("INFO", "Launcher " + ProductIdentity.AppVersion + " started for machine " + machineId + ".");
            string message = null;
            OnlineActivationRecord saved;
            string storeError;
            if (OnlineActivationStore.TryLoad(out saved, out storeError)) {
                OnlineOperationResult result;
                // ShowDialog blocks until the form's pool-thread work posts its result back, so
                // Result is filled in once this using block ends.
                using (var form = new ServerOperationForm("Checking licence", "Securely checking your BeamChecker licence...",
                    () => OnlineLicenseClient.Check(saved, machineId, publicKey))) {
                    form.ShowDialog();
                    result = form.Result;
                }
                // On success the refreshed record from the server replaces the stored one before
                // the engine starts.
                if (result != null && result.Success) {
                    OnlineActivationStore.Save(result.Record);
                    WriteLauncherLog("INFO", "Online licence verified for " + result.License.Customer + ".");
                    return LaunchEngine(result.License);
                }
                OnlineLicenseInfo cached;
                string cachedReason;
                // The cached lease is checked even when the online check failed, because its
                // reason text is the fallback message shown below.
                bool cachedAccepted = OnlineLicenseClient.TryValidateCachedLease(saved, machineId, publicKey, out cached, out cachedReason);
                // The offline lease is used only when the server gave an answer that was not a
                // definitive rejection; a null result or a rejection always falls through to the
                // activation dialog.
                if (result != null && !result.DefinitiveFailure && cachedAccepted) {
                    cached.CheckedOnline = false;
                    OnlineActivationStore.Touch(saved);
                    WriteLauncherLog("WARN", "Licensing server unavailable; signed offline lease accepted until " + cached.OfflineUntilUtc.ToString("o") + ".");
                    return LaunchEngine(cached);
                }
                // The server's message takes priority; the cached-lease reason is used only when
                // the server gave none.
                message = result != null && !string.IsNullOrWhiteSpace(result.Message) ? result.Message : cachedReason;
                if (result != null && result.DefinitiveFailure) {
                    WriteLauncherLog("WARN", "Server rejected activation: " + result.ErrorCode + ".");
                }
            } else if (!string.IsNullOrWhiteSpace(storeError)) {
                message = storeError;
                WriteLauncherLog("WARN", storeError);
            }

            using (var activation = new ActivationForm(machineId, publicKey, message)) {
                if (activation.ShowDialog() == DialogResult.OK) {
                    return LaunchEngine(activation.License);
                }
            }
            // Exit code 1 means the user closed the activation dialog without activating.
            return 1;
        }

        private static bool EqualsArg(string value, string expected) {
            return string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Releases this computer's licence slot; silent mode shows no dialogs and calls the server
        /// on the current thread, and returns 0 on every path it reaches.
        /// </summary>
        private static int DeactivateComputer(string machineId, bool silent) {
            string error;
            OnlineActivationRecord record;
            if (!OnlineActivationStore.TryLoad(out record, out error)) {
                // Delete is still called when loading fails, so any unreadable leftover store is
                // cleared too.
                OnlineActivationStore.Delete();
                if (!silent) {
                    MessageBox.Show("No activation is stored on this computer.", "BeamChecker Licence", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return 0;
            }
            OnlineOperationResult result;
            if (silent) {
                result = OnlineLicenseClient.Deactivate(record, machineId);
            } else {
                var answer = MessageBox.Show("Deactivate BeamChecker Pro on this computer?\r\n\r\nThis will release one computer slot for the licence.", "Deactivate computer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (answer != DialogResult.Yes) {
                    return 1;
                }
                using (var form = new ServerOperationForm("Deactivating", "Releasing this computer from the licence...",
                    () => OnlineLicenseClient.Deactivate(record, machineId))) {
                    form.ShowDialog();
                    result = form.Result;
                }
            }
            // DEVICE_NOT_AUTHORIZED counts as success, since the server already holds no slot for
            // this device, so the local record can go.
            if (result != null && (result.Success || result.ErrorCode == "DEVICE_NOT_AUTHORIZED")) {
                OnlineActivationStore.Delete();
                WriteLauncherLog("INFO", "Activation removed from this computer.");
                if (!silent) {
                    MessageBox.Show("This computer has been deactivated successfully.", "BeamChecker Licence", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return 0;
            }
            // In silent mode a failed server call still removes the local record and returns 0;
            // the slot remains on the server.
            if (silent) {
                OnlineActivationStore.Delete();
                WriteLauncherLog("WARN", "Local activation removed during uninstall; server deactivation was unavailable.");
                return 0;
            }
            // Interactive failures keep the local record and return 5, so the user can retry.
            MessageBox.Show(result == null ? "The deactivation did not complete." : result.Message, "Deactivation failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 5;
        }

        /// <summary>
        /// Returns the engine's own exit code, or 3 when extraction or process start fails.
        /// </summary>
        private static int LaunchEngine(OnlineLicenseInfo licence) {
            string runtimeRoot = Path.Combine(DataDirectory, "Runtime");
            // A new GUID-named folder per launch keeps concurrent or leftover runs from sharing
            // files.
            string runtimeDirectory = Path.Combine(runtimeRoot, Guid.NewGuid().ToString("N"));
            try {
                // Cleaning happens before this run's folder is created, so the one-day age test
                // can never remove it.
                CleanOldRuntimeFolders(runtimeRoot);
                Directory.CreateDirectory(runtimeDirectory);
                ExtractEngine(runtimeDirectory);

                string script = Path.Combine(runtimeDirectory, "BeamChecker.ps1");
                if (!File.Exists(script)) {
                    throw new FileNotFoundException("BeamChecker engine is missing.", script);
                }

                string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
                if (!File.Exists(powershell)) {
                    // Falls back to the bare name when the system-folder copy is absent, leaving
                    // the process start to resolve it.
                    powershell = "powershell.exe";
                }

                var start = new ProcessStartInfo();
                start.FileName = powershell;
                start.Arguments = "-NoLogo -NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"";
                start.WorkingDirectory = runtimeDirectory;
                // UseShellExecute must be false for EnvironmentVariables to be applied to the
                // child process.
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.EnvironmentVariables["BEAMCHECKER_LICENSE_CUSTOMER"] = licence.Customer ?? string.Empty;
                start.EnvironmentVariables["BEAMCHECKER_LICENSE_EDITION"] = licence.Edition ?? string.Empty;
                start.EnvironmentVariables["BEAMCHECKER_LICENSE_ID"] = licence.LicenseId ?? string.Empty;
                start.EnvironmentVariables["BEAMCHECKER_LICENSE_CONNECTION"] = licence.CheckedOnline ? "ONLINE" : "OFFLINE";
                // The offline-allowance time is converted to local time here, while the expiry
                // below is formatted from its stored value without conversion.
                start.EnvironmentVariables["BEAMCHECKER_LICENSE_OFFLINE_UNTIL"] = licence.OfflineUntilUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                if (licence.ExpiryDate.HasValue) {
                    start.EnvironmentVariables["BEAMCHECKER_LICENSE_EXPIRY"] = licence.ExpiryDate.Value.ToString("yyyy-MM-dd");
                    start.EnvironmentVariables["BEAMCHECKER_LICENSE_DAYS_REMAINING"] = licence.DaysRemaining.ToString();
                } else {
                    start.EnvironmentVariables["BEAMCHECKER_LICENSE_EXPIRY"] = "NEVER";
                    start.EnvironmentVariables["BEAMCHECKER_LICENSE_DAYS_REMAINING"] = string.Empty;
                }

                using (var process = Process.Start(start)) {
                    if (process == null) {
                        throw new InvalidOperationException("BeamChecker could not be started.");
                    }
                    WriteLauncherLog("INFO", "Arrangement engine process started (" + (licence.CheckedOnline ? "online" : "offline lease") + ").");
                    // The launcher blocks until the engine exits, which keeps the single-instance
                    // mutex held for the whole session.
                    process.WaitForExit();
                    WriteLauncherLog(process.ExitCode == 0 ? "INFO" : "ERROR", "Arrangement engine exited with code " + process.ExitCode + ".");
                    return process.ExitCode;
                }
            } catch (Exception ex) {
                WriteLauncherLog("ERROR", "Engine launch failed: " + ex);
                MessageBox.Show("BeamChecker could not start.\r\n\r\n" + ex.Message, ProductIdentity.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 3;
            } finally {
                // Removal errors are ignored; a folder left behind is removed by a later launch
                // once it is more than a day old.
                try {
                    if (Directory.Exists(runtimeDirectory)) {
                        Directory.Delete(runtimeDirectory, true);
                    }
                } catch {
                }
            }
        }

        /// <summary>
        /// Extracts the engine to a temp folder and confirms each required file exists, writing
        /// SUCCESS or FAILED text to outputPath; exit 0 or 4.
        /// </summary>
        private static int WriteEngineCheck(string outputPath) {
            string runtimeDirectory = Path.Combine(Path.GetTempPath(), "BeamCheckerEngineCheck_" + Guid.NewGuid().ToString("N"));
            try {
                Directory.CreateDirectory(runtimeDirectory);
                ExtractEngine(runtimeDirectory);
                string[] required = {
                    "BeamChecker.ps1",
                    "arrange_fit_only.js",
                    "beam_arrange_model.lsp",
                    "dwg_inventory.lsp",
                    "BeamChecker.ico",
                    "node.exe",
                    "NODE_LICENSE.txt"
                };
                foreach (string file in required) {
                    if (!File.Exists(Path.Combine(runtimeDirectory, file))) {
                        // Stops at the first missing file, so the report names only that one.
                        throw new FileNotFoundException(file);
                    }
                }
                File.WriteAllText(outputPath, "SUCCESS: encrypted engine contains all required files.", Encoding.UTF8);
                return 0;
            } catch (Exception ex) {
                File.WriteAllText(outputPath, "FAILED: " + ex.Message, Encoding.UTF8);
                return 4;
            } finally {
                try {
                    if (Directory.Exists(runtimeDirectory)) {
                        Directory.Delete(runtimeDirectory, true);
                    }
                } catch {
                }
            }
        }

        /// <summary>
        /// Both checks always run and both messages are written; exit code 10 if either fails,
        /// otherwise 0.
        /// </summary>
        private static int WriteOnlineSelfTest(string outputPath, string publicKey) {
            StringBuilder report = new StringBuilder();
            string message;
            bool publicKeyOk = OnlineLicenseClient.TestServerPublicKey(publicKey, out message);
            report.AppendLine(message);
            // The store self-test file is placed in the same folder as the report.
            string storePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputPath)), "online_activation_store_selftest.dat");
            bool storeOk = OnlineActivationStore.SelfTest(storePath, out message);
            report.AppendLine(message);
            File.WriteAllText(outputPath, report.ToString(), Encoding.UTF8);
            return publicKeyOk && storeOk ? 0 : 10;
        }

        /// <summary>
        /// Writes a plain-text report; exit 0 when a core console executable is found, 8 when none
        /// is, and 9 on any exception, in which case the partial report is still written.
        /// </summary>
        private static int WriteDiagnostics(string outputPath, string machineId, string publicKey) {
            StringBuilder report = new StringBuilder();
            string runtimeDirectory = Path.Combine(Path.GetTempPath(), "BeamCheckerDiagnostics_" + Guid.NewGuid().ToString("N"));
            try {
                report.AppendLine("BeamChecker Pro Diagnostics");
                report.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
                report.AppendLine("Launcher: " + ProductIdentity.AppVersion);
                report.AppendLine("Licensing service: https://licenses.vendor.example");
                report.AppendLine("Machine ID: " + machineId);
                report.AppendLine("Windows: " + Environment.OSVersion.VersionString);
                report.AppendLine("64-bit OS: " + Environment.Is64BitOperatingSystem);

                OnlineActivationRecord saved;
                string storeError;
                if (OnlineActivationStore.TryLoad(out saved, out storeError)) {
                    OnlineLicenseInfo cached;
                    string cachedError;
                    bool cachedOk = OnlineLicenseClient.TryValidateCachedLease(saved, machineId, publicKey, out cached, out cachedError);
                    report.AppendLine("Licence cache: " + (cachedOk ? "VALID SIGNED LEASE" : "NOT VALID - " + cachedError));
                    if (cachedOk) {
                        report.AppendLine("Licensed customer: " + cached.Customer);
                        report.AppendLine("Licence edition: " + cached.Edition);
                        report.AppendLine("Licence expiry: " + (cached.ExpiryDate.HasValue ? cached.ExpiryDate.Value.ToString("yyyy-MM-dd") : "NEVER"));
                        report.AppendLine("Offline allowance: " + cached.OfflineUntilUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz"));
                    }
                } else {
                    report.AppendLine("Licence cache: " + (storeError ?? "NOT ACTIVATED"));
                }

                string[] acads = {
                    @"C:\Program Files\Autodesk\AutoCAD 2026\accoreconsole.exe",
                    @"C:\Program Files\Autodesk\AutoCAD 2025\accoreconsole.exe",
                    @"C:\Program Files\Autodesk\AutoCAD 2024\accoreconsole.exe",
                    @"C:\Program Files\Autodesk\AutoCAD 2023\accoreconsole.exe"
                };
                // Paths are tried in array order and the first existing one wins; null means none
                // exist.
                string foundAcad = Array.Find(acads, File.Exists);
                report.AppendLine("AutoCAD Core: " + (foundAcad == null ? "NOT FOUND" : foundAcad));

                Directory.CreateDirectory(runtimeDirectory);
                ExtractEngine(runtimeDirectory);
                string[] required = {
                    "BeamChecker.ps1",
                    "arrange_fit_only.js",
                    "beam_arrange_model.lsp",
                    "dwg_inventory.lsp",
                    "BeamChecker.ico",
                    "node.exe",
                    "NODE_LICENSE.txt"
                };
                foreach (string file in required) {
                    // Unlike WriteEngineCheck, a missing file is reported as MISSING and the loop
                    // carries on.
                    report.AppendLine("Engine file " + file + ": " + (File.Exists(Path.Combine(runtimeDirectory, file)) ? "OK" : "MISSING"));
                }

                using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(runtimeDirectory, "node.exe"), "--version") {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                })) {
                    // Standard output is read to the end before waiting, so a full output buffer
                    // cannot stall the child process.
                    string nodeVersion = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit(10000);
                    report.AppendLine("Bundled planner runtime: " + nodeVersion + " (exit " + process.ExitCode + ")");
                }

                report.AppendLine("Diagnostics result: " + (foundAcad == null ? "ACTION REQUIRED" : "PASS"));
                File.WriteAllText(outputPath, report.ToString(), Encoding.UTF8);
                return foundAcad == null ? 8 : 0;
            } catch (Exception ex) {
                report.AppendLine("Diagnostics result: FAILED - " + ex.Message);
                File.WriteAllText(outputPath, report.ToString(), Encoding.UTF8);
                WriteLauncherLog("ERROR", "Diagnostics failed: " + ex);
                return 9;
            } finally {
                try {
                    if (Directory.Exists(runtimeDirectory)) {
                        Directory.Delete(runtimeDirectory, true);
                    }
                } catch {
                }
            }
        }

        /// <summary>
        /// Appends one tab-separated line to a per-day log file; carriage returns and line feeds in
        /// the message become spaces so an exception's stack trace stays on one line.
        /// </summary>
        private static void WriteLauncherLog(string level, string message) {
            try {
                string folder = Path.Combine(DataDirectory, "Logs");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "Launcher_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + level + "\t" + message.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine, Encoding.UTF8);
            } catch {
            }
        }

        private static void ExtractEngine(string destination) {
            byte[] encrypted;
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("BeamChecker.Engine")) {
                if (resource == null) {
                    throw new InvalidOperationException("Encrypted engine resource is missing.");
                }
                using (var memory = new MemoryStream()) {
                    resource.CopyTo(memory);
                    encrypted = memory.ToArray();
                }
            }

            // The layout is a 16-byte IV followed by AES ciphertext, so 32 bytes is the smallest
            // input holding an IV and one cipher block.
            if (encrypted.Length < 32) {
                throw new InvalidDataException("Encrypted engine resource is damaged.");
            }

            var iv = new byte[16];
            Buffer.BlockCopy(encrypted, 0, iv, 0, iv.Length);
            byte[] key;
            using (var sha = SHA256.Create()) {
                // The 256-bit key is the SHA-256 hash of a fixed text, so the resource can only be
                // read by code using that same text.
                key = sha.ComputeHash(Encoding.UTF8.GetBytes("BeamChecker|CommercialEngine|2026|v1"));
            }

            using (var aes = new AesManaged()) {
                aes.KeySize = 256;
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // The ciphertext view starts after the IV; for a 48-byte resource that is offset
                // 16 and length 32.
                using (var input = new MemoryStream(encrypted, iv.Length, encrypted.Length - iv.Length))
                using (var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var decrypted = new MemoryStream()) {
                    crypto.CopyTo(decrypted);
                    decrypted.Position = 0;
                    using (var zip = new ZipArchive(decrypted, ZipArchiveMode.Read)) {
                        foreach (ZipArchiveEntry entry in zip.Entries) {
                            // Entries are flattened to their file names, so the whole archive
                            // lands in one folder; folder entries have empty names and are
                            // skipped.
                            string name = Path.GetFileName(entry.FullName);
                            if (string.IsNullOrEmpty(name)) {
                                continue;
                            }
                            string target = Path.Combine(destination, name);
                            using (Stream source = entry.Open())
                            using (var file = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None)) {
                                source.CopyTo(file);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes runtime folders created more than 24 hours ago; a folder that cannot be removed
        /// is skipped and retried at the next launch.
        /// </summary>
        private static void CleanOldRuntimeFolders(string root) {
            if (!Directory.Exists(root)) {
                return;
            }
            foreach (string directory in Directory.GetDirectories(root)) {
                try {
                    if (Directory.GetCreationTimeUtc(directory) < DateTime.UtcNow.AddDays(-1)) {
                        Directory.Delete(directory, true);
                    }
                } catch {
                    // A busy old runtime folder is safe to leave behind.
                }
            }
        }
    }

    /// <summary>
    /// Modal progress dialog that runs one server operation on a pool thread and closes itself when
    /// the operation returns, leaving its outcome in Result.
    /// </summary>
    internal sealed class ServerOperationForm : Form {
        private readonly Func<OnlineOperationResult> operation;
        internal OnlineOperationResult Result { get; private set; }

        internal ServerOperationForm(string title, string message, Func<OnlineOperationResult> work) {
            operation = work;
            Text = title;
            ClientSize = new Size(430, 138);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // With no control box the user cannot close the dialog; it closes only when the work
            // reports back.
            ControlBox = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);
            Controls.Add(new Label {
                Text = message,
                Left = 22,
                Top = 22,
                Width = 385,
                Height = 42,
                Font = new Font("Segoe UI Semibold", 10F),
                ForeColor = Color.FromArgb(20, 45, 76)
            });
            Controls.Add(new ProgressBar {
                Left = 22,
                Top = 78,
                Width = 385,
                Height = 18,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 28
            });
            Controls.Add(new Label {
                Text = "This normally takes only a few seconds.",
                Left = 22,
                Top = 105,
                Width = 385,
                Height = 20,
                ForeColor = Color.FromArgb(95, 108, 122)
            });
            // Work starts on Shown rather than in the constructor, so the dialog is visible before
            // the operation runs.
            Shown += StartWork;
        }

        private void StartWork(object sender, EventArgs e) {
            ThreadPool.QueueUserWorkItem(delegate {
                OnlineOperationResult value;
                try {
                    value = operation();
                } catch (Exception ex) {
                    // An exception becomes a result carrying only its message, so callers always
                    // get an object to inspect after the work runs.
                    value = new OnlineOperationResult { Message = ex.Message };
                }
                try {
                    // BeginInvoke moves the result back to the UI thread; Result is set before
                    // Close so it is ready when ShowDialog returns.
                    BeginInvoke((Action)(delegate {
                        Result = value;
                        DialogResult = DialogResult.OK;
                        Close();
                    }));
                } catch {
                }
            });
        }
    }
}
