/*
 * Activates, rechecks and deactivates a device against a remote licensing service over HTTPS JSON.
 * It keeps the result as a record on local disk, encrypted for the current Windows user. Activate
 * and Check post to the service through Send, which turns any HTTP or network outcome into an
 * ApiResponse instead of throwing. A successful reply carries a lease that TryValidateCachedLease
 * must accept before the result is reported as success. The same validator also runs on a saved
 * record without network access, checking the RSA signature, machine binding, offline window,
 * clock rollback and expiry date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BeamCheckerCommercial
{
    /// <summary>
    /// Persisted state for one activation: the device token identifies this device on Check and
    /// Deactivate, and Lease holds the signed text in the form payload.signature.
    /// </summary>
    internal sealed class OnlineActivationRecord
    {
        public string DeviceToken;
        public string Lease;
        /// <summary>
        /// Server time from the last successful reply; validation fails if the local clock reads
        /// more than 10 minutes earlier than this.
        /// </summary>
        public string LastServerUtc;
        /// <summary>
        /// Round-trip UTC text set on each successful online call and by Touch; validation fails if
        /// the clock has gone more than 10 minutes behind it.
        /// </summary>
        public string LastRunUtc;
    }

    /// <summary>
    /// Fields read from a verified lease payload; CheckedOnline is set to true only by Activate and
    /// Check after a fresh server reply.
    /// </summary>
    internal sealed class OnlineLicenseInfo
    {
        public string LicenseId;
        public string Customer;
        public string Edition;
        public string MachineId;
        public DateTime IssuedAtUtc;
        public DateTime CheckAfterUtc;
        public DateTime OfflineUntilUtc;
        /// <summary>
        /// Null when the payload has no expires_at, which means there is no end date.
        /// </summary>
        public DateTime? ExpiryDate;
        public bool CheckedOnline;

        public int DaysRemaining
        {
            // Counts whole local calendar days to ExpiryDate, floored at 0, or gives int.MaxValue
            // with no expiry; an expiry on the 10th seen on the 7th gives 3, and on the 10th
            // itself gives 0.
            get { return ExpiryDate.HasValue ? Math.Max(0, (ExpiryDate.Value.Date - DateTime.Today).Days) : int.MaxValue; }
        }
    }

    /// <summary>
    /// When Success is false, DefinitiveFailure is true for HTTP 401 or 403, certain server error
    /// codes or a lease that failed validation, and false for network and other failures.
    /// </summary>
    internal sealed class OnlineOperationResult
    {
        public bool Success;
        public bool DefinitiveFailure;
        public string ErrorCode;
        public string Message;
        public OnlineActivationRecord Record;
        public OnlineLicenseInfo License;
    }

    internal static class OnlineActivationStore
    {
        /// <summary>
        /// Passed to both Protect and Unprotect, so a record saved with one value cannot be read
        /// with another.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BeamChecker|OnlineActivation|v1");

        internal static string DefaultPath
        {
            get
            {
                // Per-user location under local application data; SaveTo creates the folder when
                // it is absent.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BeamChecker", "online-license.dat");
            }
        }

        internal static bool TryLoad(out OnlineActivationRecord record, out string error)
        {
            return TryLoadFrom(DefaultPath, out record, out error);
        }

        internal static void Save(OnlineActivationRecord record)
        {
            SaveTo(DefaultPath, record);
        }

        internal static void Delete()
        {
            // Failures are swallowed so a locked or absent file does not stop the caller; the next
            // line also removes a license.bcl file from the same folder.
            try { if (File.Exists(DefaultPath)) File.Delete(DefaultPath); } catch { }
            try { string legacy = Path.Combine(Path.GetDirectoryName(DefaultPath), "license.bcl"); if (File.Exists(legacy)) File.Delete(legacy); } catch { }
        }

        /// <summary>
        /// Stamps the current UTC time as LastRunUtc and saves it, giving the backwards-clock check
        /// in TryValidateCachedLease a fresh reference point.
        /// </summary>
        internal static void Touch(OnlineActivationRecord record)
        {
            record.LastRunUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            Save(record);
        }

        /// <summary>
        /// Round-trips a dummy record through SaveTo and TryLoadFrom at the given path, then
        /// deletes the file and any leftover .tmp file whatever the outcome.
        /// </summary>
        internal static bool SelfTest(string temporaryPath, out string message)
        {
            try
            {
                OnlineActivationRecord record = new OnlineActivationRecord
                {
                    DeviceToken = "SELF-TEST-TOKEN",
                    Lease = "SELF-TEST-LEASE",
                    LastServerUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    LastRunUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                };
                SaveTo(temporaryPath, record);
                OnlineActivationRecord loaded;
                string error;
                // A failed load surfaces its reason as an exception, so the catch turns it into a
                // FAILED message.
                if (!TryLoadFrom(temporaryPath, out loaded, out error)) throw new InvalidDataException(error);
                if (loaded.DeviceToken != record.DeviceToken || loaded.Lease != record.Lease)
                    throw new InvalidDataException("Encrypted activation record did not round-trip correctly.");
                message = "PASS: Windows-encrypted activation storage.";
                return true;
            }
            catch (Exception ex)
            {
                message = "FAILED: " + ex.Message;
                return false;
            }
            finally
            {
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
                try { if (File.Exists(temporaryPath + ".tmp")) File.Delete(temporaryPath + ".tmp"); } catch { }
            }
        }

        /// <summary>
        /// Serializes the record to UTF-8 JSON, encrypts it for the current Windows user, writes it
        /// to path.tmp and then copies that over the target. A record with no device token or no
        /// lease is refused before anything is written.
        /// </summary>
        private static void SaveTo(string path, OnlineActivationRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.DeviceToken) || string.IsNullOrWhiteSpace(record.Lease))
                throw new InvalidDataException("The activation record is incomplete.");
            // GetFullPath comes first so that a bare file name still yields a directory to create.
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string json = serializer.Serialize(record);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            // With CurrentUser scope, only the same Windows user account can decrypt the file.
            byte[] protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            string tempPath = path + ".tmp";
            File.WriteAllBytes(tempPath, protectedBytes);
            File.Copy(tempPath, path, true);
            File.Delete(tempPath);
        }

        /// <summary>
        /// Returns false with a null error when the file does not exist, so callers can tell no
        /// activation apart from an unreadable one, where error holds the reason. Decryption, parse
        /// and completeness failures are all caught and reported through error.
        /// </summary>
        private static bool TryLoadFrom(string path, out OnlineActivationRecord record, out string error)
        {
            record = null;
            error = null;
            if (!File.Exists(path)) return false;
            try
            {
                byte[] protectedBytes = File.ReadAllBytes(path);
                // Throws if the bytes were protected for another user or with different entropy;
                // the catch reports it.
                byte[] bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                record = serializer.Deserialize<OnlineActivationRecord>(Encoding.UTF8.GetString(bytes));
                if (record == null || string.IsNullOrWhiteSpace(record.DeviceToken) || string.IsNullOrWhiteSpace(record.Lease))
                    throw new InvalidDataException("The activation record is incomplete.");
                return true;
            }
            catch (Exception ex)
            {
                error = "The saved activation could not be read: " + ex.Message;
                return false;
            }
        }
    }

    internal static class OnlineLicenseClient
    {
        /// <summary>
        /// 12 seconds, applied to both the request timeout and the read/write timeout.
        /// </summary>
        private const int RequestTimeoutMilliseconds = 12000;
        /// <summary>
        /// Uppercase hex SHA-256 of the service's PEM public key in canonical form;
        /// TestServerPublicKey compares the live key's hash to it, ignoring case.
        /// </summary>
        private const string ExpectedPublicKeySha256 = "6DB596DAB3388E34EC64578404BEDC68B4541D0E65F43C7B1614379EC8273037";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Normalized result of one HTTP exchange; Success requires a 2xx status and a body that
        /// parses as a JSON object.
        /// </summary>
        private sealed class ApiResponse
        {
            public bool Success;
            public int HttpStatus;
            public Dictionary<string, object> Data;
            public string ErrorCode;
            public string Message;
        }

        /// <summary>
        /// Trades a licence key for a device token and a signed lease. The lease is validated
        /// against this machine's ID before returning. A reply with a bad signature, the wrong
        /// machine or a past offline window therefore becomes a definitive INVALID_SERVER_LEASE
        /// failure rather than a success.
        /// </summary>
        internal static OnlineOperationResult Activate(string licenseKey, string machineId, string publicKeyXml)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            // A null key is sent as empty text, with surrounding whitespace trimmed.
            body["license_key"] = (licenseKey ?? string.Empty).Trim();
            body["machine_id"] = machineId;
            body["device_name"] = Environment.MachineName;
            body["app_version"] = ProductIdentity.AppVersion;

            ApiResponse response = SendJson("/api/v1/activate", body);
            // The activation flag selects the activation fallback text when the server sends no
            // message.
            if (!response.Success) return FailureFrom(response, true);

            // Missing reply fields become empty strings through Field; an empty lease then fails
            // validation below.
            OnlineActivationRecord record = new OnlineActivationRecord
            {
                DeviceToken = Field(response.Data, "device_token"),
                Lease = Field(response.Data, "lease"),
                LastServerUtc = Field(response.Data, "server_time"),
                LastRunUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };

            OnlineLicenseInfo info;
            string error;
            if (!TryValidateCachedLease(record, machineId, publicKeyXml, out info, out error))
                return new OnlineOperationResult
                {
                    DefinitiveFailure = true,
                    ErrorCode = "INVALID_SERVER_LEASE",
                    Message = "The server returned an invalid signed licence: " + error
                };

            // Validation itself leaves this false, so it is set only here, after a live reply
            // passed.
            info.CheckedOnline = true;
            return new OnlineOperationResult { Success = true, Record = record, License = info, Message = "Activation complete." };
        }

        /// <summary>
        /// Renews the lease for an existing device token. Record is a new object holding the old
        /// token together with the reply's lease and server time; the existing record is not
        /// changed.
        /// </summary>
        internal static OnlineOperationResult Check(OnlineActivationRecord existing, string machineId, string publicKeyXml)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["device_token"] = existing.DeviceToken;
            body["machine_id"] = machineId;
            body["app_version"] = ProductIdentity.AppVersion;

            ApiResponse response = SendJson("/api/v1/check", body);
            if (!response.Success) return FailureFrom(response, false);

            OnlineActivationRecord record = new OnlineActivationRecord
            {
                DeviceToken = existing.DeviceToken,
                Lease = Field(response.Data, "lease"),
                LastServerUtc = Field(response.Data, "server_time"),
                LastRunUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };

            OnlineLicenseInfo info;
            string error;
            if (!TryValidateCachedLease(record, machineId, publicKeyXml, out info, out error))
                return new OnlineOperationResult
                {
                    DefinitiveFailure = true,
                    ErrorCode = "INVALID_SERVER_LEASE",
                    Message = "The server returned an invalid signed licence: " + error
                };

            info.CheckedOnline = true;
            return new OnlineOperationResult { Success = true, Record = record, License = info, Message = "Licence verified online." };
        }

        /// <summary>
        /// Asks the service to release this device; the local record file is not touched here.
        /// </summary>
        internal static OnlineOperationResult Deactivate(OnlineActivationRecord existing, string machineId)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["device_token"] = existing.DeviceToken;
            body["machine_id"] = machineId;
            ApiResponse response = SendJson("/api/v1/deactivate", body);
            if (!response.Success) return FailureFrom(response, false);
            return new OnlineOperationResult { Success = true, Message = "Activation removed." };
        }

        /// <summary>
        /// Checks a lease entirely offline and returns its fields on success. The lease is
        /// base64url(payload) + "." + base64url(signature), an RSA PKCS#1 v1.5 SHA-256 signature
        /// over the encoded payload text. The signature is checked before the payload is decoded or
        /// read. Every failed check throws, and the catch turns the message into error with a false
        /// return.
        /// </summary>
        internal static bool TryValidateCachedLease(OnlineActivationRecord record, string expectedMachine, string publicKeyXml,
            out OnlineLicenseInfo info, out string error)
        {
            info = null;
            error = null;
            try
            {
                if (record == null || string.IsNullOrWhiteSpace(record.Lease)) throw new InvalidDataException("No signed offline lease is available.");
                string[] parts = record.Lease.Split('.');
                // Exactly one dot is accepted; any lease with more or fewer segments is rejected.
                if (parts.Length != 2) throw new InvalidDataException("The signed lease format is not recognised.");
                byte[] signature = Base64UrlDecode(parts[1]);

                bool verified;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    // Verification runs over the still-encoded ASCII payload, so the bytes must be
                    // exactly those the server signed.
                    verified = rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), CryptoConfig.MapNameToOID("SHA256"), signature);
                }
                if (!verified) throw new CryptographicException("The signed lease is not authentic.");

                string payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[0]));
                Dictionary<string, object> values = Json.Deserialize<Dictionary<string, object>>(payloadJson);
                // A missing or non-numeric version reads as -1 and is rejected like any other
                // version.
                if (NumberField(values, "version") != 1) throw new InvalidDataException("Unsupported lease version.");
                if (!string.Equals(Field(values, "issuer"), "licenses.vendor.example", StringComparison.Ordinal))
                    throw new InvalidDataException("The lease issuer is not trusted.");
                // Compared case-insensitively, so hex letter case in the machine ID does not
                // matter.
                if (!string.Equals(Field(values, "machine_id"), expectedMachine, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("This activation belongs to another computer.");

                DateTime issuedAt = ParseUtc(Field(values, "issued_at"), "issue time");
                DateTime checkAfter = ParseUtc(Field(values, "check_after"), "check time");
                DateTime offlineUntil = ParseUtc(Field(values, "offline_until"), "offline expiry");
                DateTime now = DateTime.UtcNow;
                // offline_until limits how long the lease works without a fresh Check; check_after
                // is parsed and reported but not enforced here.
                if (now > offlineUntil)
                    throw new InvalidDataException("The offline allowance ended on " + offlineUntil.ToLocalTime().ToString("dd MMM yyyy HH:mm") +
                        ". Connect to the internet and try again.");

                DateTime serverTime;
                // Allows up to 10 minutes of skew: with a last server time of 12:00 UTC, a clock
                // reading 11:51 passes and 11:49 fails. An empty or unparseable stored time skips
                // this check.
                if (TryParseUtc(record.LastServerUtc, out serverTime) && now < serverTime.AddMinutes(-10))
                    throw new InvalidDataException("The computer clock is earlier than the licensing server time.");

                DateTime localRun;
                // Same 10-minute allowance against the last local run, which Touch and successful
                // online calls keep current.
                if (TryParseUtc(record.LastRunUtc, out localRun) && now < localRun.AddMinutes(-10))
                    throw new InvalidDataException("The computer clock appears to have been moved backwards.");

                DateTime? expiry = null;
                string expiryText = Field(values, "expires_at");
                if (!string.IsNullOrWhiteSpace(expiryText))
                {
                    DateTime parsed;
                    // Only a plain yyyy-MM-dd date is accepted; an expiry that is present but in
                    // another format fails rather than being ignored.
                    if (!DateTime.TryParseExact(expiryText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                        throw new InvalidDataException("The licence expiry date is invalid.");
                    expiry = parsed.Date;
                    // Compared with the local date, so the licence still works on its expiry day
                    // and fails from the next day.
                    if (DateTime.Today > expiry.Value) throw new InvalidDataException("The licence expired on " + expiry.Value.ToString("dd MMM yyyy") + ".");
                }

                info = new OnlineLicenseInfo
                {
                    LicenseId = Field(values, "license_id"),
                    Customer = Field(values, "customer"),
                    Edition = Field(values, "edition"),
                    MachineId = Field(values, "machine_id"),
                    IssuedAtUtc = issuedAt,
                    CheckAfterUtc = checkAfter,
                    OfflineUntilUtc = offlineUntil,
                    ExpiryDate = expiry,
                    CheckedOnline = false
                };
                // Checked after building info, so both values come from the verified payload.
                if (string.IsNullOrWhiteSpace(info.Customer) || string.IsNullOrWhiteSpace(info.Edition))
                    throw new InvalidDataException("The lease identity is incomplete.");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Diagnostic check that the service answers health with status ok. It also checks that the
        /// PEM key the service publishes hashes to the expected fingerprint, and that the embedded
        /// XML key is at least 3072 bits.
        /// </summary>
        internal static bool TestServerPublicKey(string publicKeyXml, out string message)
        {
            try
            {
                ApiResponse health = SendGet("/api/v1/health");
                if (!health.Success || !string.Equals(Field(health.Data, "status"), "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(health.Message ?? "Health endpoint did not return OK.");

                ApiResponse key = SendGet("/api/v1/public-key");
                if (!key.Success) throw new InvalidOperationException(key.Message ?? "Public key endpoint failed.");
                // Trimming and converting line endings to LF makes a key served with CRLF hash the
                // same as one served with LF.
                string pem = CanonicalPem(Field(key.Data, "public_key"));
                string fingerprint;
                using (SHA256 sha = SHA256.Create())
                    fingerprint = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(pem))).Replace("-", string.Empty);
                if (!string.Equals(fingerprint, ExpectedPublicKeySha256, StringComparison.OrdinalIgnoreCase))
                    throw new CryptographicException("The live licensing key does not match this BeamChecker build.");

                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    // KeySize follows the modulus in the XML, so any key under 3072 bits fails
                    // here.
                    if (rsa.KeySize < 3072) throw new CryptographicException("The embedded licensing key is too small.");
                }
                message = "PASS: HTTPS licensing service and RSA-3072 public key match.";
                return true;
            }
            catch (Exception ex)
            {
                message = "FAILED: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Marks the failure definitive for HTTP 401 or 403, or for the errors
        /// DEVICE_NOT_AUTHORIZED, LICENSE_EXPIRED and LICENSE_SUSPENDED. NETWORK_UNAVAILABLE, other
        /// statuses and unreadable bodies are not definitive. The server's message is used in
        /// preference to the fallback text.
        /// </summary>
        private static OnlineOperationResult FailureFrom(ApiResponse response, bool activation)
        {
            bool definitive = response.HttpStatus == 401 || response.HttpStatus == 403 ||
                response.ErrorCode == "DEVICE_NOT_AUTHORIZED" || response.ErrorCode == "LICENSE_EXPIRED" ||
                response.ErrorCode == "LICENSE_SUSPENDED";
            string fallback = activation ? "Activation could not be completed." : "The licence could not be checked.";
            return new OnlineOperationResult
            {
                Success = false,
                DefinitiveFailure = definitive,
                ErrorCode = response.ErrorCode,
                Message = string.IsNullOrWhiteSpace(response.Message) ? fallback : response.Message
            };
        }

        private static ApiResponse SendGet(string path)
        {
            return Send("GET", path, null);
        }

        private static ApiResponse SendJson(string path, Dictionary<string, object> body)
        {
            return Send("POST", path, Json.Serialize(body));
        }

        /// <summary>
        /// Makes one request against ServerOrigin without throwing: an error-status response is
        /// still read, and transport failures become NETWORK_UNAVAILABLE with a readable message.
        /// </summary>
        private static ApiResponse Send(string method, string path, string jsonBody)
        {
            try
            {
                // This setting is process-wide and limits every later request in the process to
                // TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ProductIdentity.ServerOrigin + path);
                request.Method = method;
                request.Accept = "application/json";
                request.UserAgent = "BeamChecker-Pro/" + ProductIdentity.AppVersion.Replace(" ", "-");
                request.Timeout = RequestTimeoutMilliseconds;
                request.ReadWriteTimeout = RequestTimeoutMilliseconds;
                // Disables connection reuse, so each call opens a fresh connection.
                request.KeepAlive = false;
                if (jsonBody != null)
                {
                    byte[] payload = Encoding.UTF8.GetBytes(jsonBody);
                    request.ContentType = "application/json; charset=utf-8";
                    // Byte count of the UTF-8 body, which can exceed its character count.
                    request.ContentLength = payload.Length;
                    using (Stream stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return ReadResponse(response);
            }
            catch (WebException ex)
            {
                // HttpWebRequest throws on 4xx and 5xx replies; reading the attached response
                // keeps the server's error code and message.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    using (response) return ReadResponse(response);
                }
                return new ApiResponse
                {
                    Success = false,
                    ErrorCode = "NETWORK_UNAVAILABLE",
                    Message = FriendlyNetworkError(ex)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse
                {
                    Success = false,
                    ErrorCode = "NETWORK_UNAVAILABLE",
                    Message = "The licensing service could not be reached: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Reads the whole body as UTF-8 and parses it as a JSON object. A body that fails to parse
        /// leaves values null, which fails the call even with a 2xx status and gives a fixed
        /// unreadable-response message.
        /// </summary>
        private static ApiResponse ReadResponse(HttpWebResponse response)
        {
            string raw;
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                raw = reader.ReadToEnd();
            Dictionary<string, object> values = null;
            try { values = Json.Deserialize<Dictionary<string, object>>(raw); }
            catch { }
            bool success = ((int)response.StatusCode >= 200 && (int)response.StatusCode < 300) && values != null;
            return new ApiResponse
            {
                Success = success,
                HttpStatus = (int)response.StatusCode,
                Data = values,
                ErrorCode = values == null ? null : Field(values, "error"),
                Message = values == null ? "The licensing service returned an unreadable response." : Field(values, "message")
            };
        }

        /// <summary>
        /// Maps timeout, DNS and TLS failures to specific advice; any other status gets the generic
        /// unreachable text.
        /// </summary>
        private static string FriendlyNetworkError(WebException ex)
        {
            if (ex.Status == WebExceptionStatus.Timeout) return "The licensing check timed out. Check the internet connection and try again.";
            if (ex.Status == WebExceptionStatus.NameResolutionFailure) return "The licensing website could not be found. Check the internet or DNS connection.";
            if (ex.Status == WebExceptionStatus.TrustFailure || ex.Status == WebExceptionStatus.SecureChannelFailure)
                return "A secure HTTPS connection to the licensing service could not be established.";
            return "The licensing service is temporarily unreachable. Check the internet connection and try again.";
        }

        /// <summary>
        /// Returns empty text for a null dictionary, an absent key or a null value, so callers
        /// compare against empty rather than null; other values are formatted with the invariant
        /// culture.
        /// </summary>
        private static string Field(Dictionary<string, object> values, string name)
        {
            object value;
            if (values == null || !values.TryGetValue(name, out value) || value == null) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns -1 when the field is absent or not an integer; a JSON 1 arrives as a number and
        /// formats back to "1".
        /// </summary>
        private static int NumberField(Dictionary<string, object> values, string name)
        {
            int result;
            if (!int.TryParse(Field(values, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out result)) return -1;
            return result;
        }

        private static DateTime ParseUtc(string value, string fieldName)
        {
            DateTime parsed;
            if (!TryParseUtc(value, out parsed)) throw new InvalidDataException("The lease " + fieldName + " is invalid.");
            return parsed;
        }

        /// <summary>
        /// AssumeUniversal reads a time without an offset as UTC, and AdjustToUniversal converts
        /// one with an offset, so 12:00+02:00 becomes 10:00 UTC; null or empty text returns false.
        /// </summary>
        private static bool TryParseUtc(string value, out DateTime parsed)
        {
            return DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed);
        }

        private static string CanonicalPem(string value)
        {
            return (value ?? string.Empty).Trim().Replace("\r\n", "\n").Replace("\r", "\n");
        }

        /// <summary>
        /// Restores standard base64 from the URL-safe alphabet and re-adds padding: length 10
        /// leaves remainder 2 and gains "==", length 11 gains "=". A remainder of 1 makes
        /// FromBase64String throw, and the caller's catch reports that.
        /// </summary>
        private static byte[] Base64UrlDecode(string value)
        {
            string padded = value.Replace('-', '+').Replace('_', '/');
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
            }
            return Convert.FromBase64String(padded);
        }
    }
}
