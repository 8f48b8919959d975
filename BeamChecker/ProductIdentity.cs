/*
 * Holds the fixed product name, version and service origin, and derives a stable per-machine ID
 * for binding activations. It also reads text resources embedded in the executing assembly. The
 * licensing client uses ServerOrigin as its base URL and AppVersion in request bodies and the user
 * agent.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace BeamCheckerCommercial
{
    internal static class ProductIdentity
    {
        internal const string ProductName = "BeamChecker Pro";
        internal const string AppVersion = "1.2.0 RC8";
        /// <summary>
        /// The setting BEAMCHECKER_SERVER_ORIGIN, when set, points the launcher at another licensing
        /// service, such as a local stand-in.
        /// </summary>
        internal static string ServerOrigin
        {
            // An unset variable falls back to the built-in HTTPS origin, but an empty value is
            // used as it stands.
            get { return Environment.GetEnvironmentVariable("BEAMCHECKER_SERVER_ORIGIN") ?? "https://licenses.vendor.example"; }
        }

        /// <summary>
        /// Hashes the Windows MachineGuid, with a fixed prefix, trimmed and uppercased so that
        /// letter case does not change the result. The first 20 hex characters of the SHA-256 are
        /// grouped as XXXXX-XXXXX-XXXXX-XXXXX.
        /// </summary>
        internal static string GetMachineId()
        {
            string raw = null;
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        object value = key.GetValue("MachineGuid");
                        if (value != null) raw = value.ToString();
                    }
                }
            }
            catch { }
            if (string.IsNullOrWhiteSpace(raw))
                raw = Environment.MachineName + "|" + Environment.OSVersion.VersionString;
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes("BeamChecker|" + raw.Trim().ToUpperInvariant()));
            string hex = BitConverter.ToString(hash).Replace("-", string.Empty).Substring(0, 20);
            return hex.Substring(0, 5) + "-" + hex.Substring(5, 5) + "-"
                + hex.Substring(10, 5) + "-" + hex.Substring(15, 5);
        }

        internal static string ReadEmbeddedText(string resourceName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                // A missing resource is reported by name instead of surfacing as a null stream.
                if (stream == null) throw new InvalidOperationException("Missing embedded resource: " + resourceName);
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
            }
        }
    }
}
