using System;
using System.IO;
using BeamCheckerCommercial;
using Xunit;

namespace BeamChecker.Tests
{
    /// <summary>
    /// The licensing client and the activation store, against the refusing stand-in. No lease is
    /// signed here: the embedded key's private half exists nowhere.
    /// </summary>
    [Collection("Installation")]
    public sealed class OnlineLicensingTests : IDisposable
    {
        private readonly Installation installation;
        private readonly string machineId = ProductIdentity.GetMachineId();
        private readonly string publicKey = ProductIdentity.ReadEmbeddedText("BeamChecker.OnlinePublicKey");
        private readonly OnlineActivationRecord saved = new OnlineActivationRecord { DeviceToken = "TOKEN", Lease = "payload.signature" };

        public OnlineLicensingTests(Installation installation)
        {
            this.installation = installation;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BEAMCHECKER_SERVER_ORIGIN", installation.ServerOrigin);
            OnlineActivationStore.Delete();
        }

        [Fact]
        public void ActivationIsRefusedWithTheServersMessage()
        {
            OnlineOperationResult result = OnlineLicenseClient.Activate(" key-123 ", machineId, publicKey);

            Assert.False(result.Success);
            // An answered refusal is expected to be definitive, unlike the unanswered request in
            // NoServiceListeningIsATemporaryNetworkFailure.
            Assert.True(result.DefinitiveFailure);
            Assert.Equal("LICENSE_NOT_FOUND", result.ErrorCode);
            Assert.Contains("key-123.", result.Message);
        }

        [Fact]
        public void CheckOfASavedRecordIsRefusedAsNotAuthorised()
        {
            OnlineOperationResult result = OnlineLicenseClient.Check(saved, machineId, publicKey);

            Assert.False(result.Success);
            Assert.True(result.DefinitiveFailure);
            Assert.Equal("DEVICE_NOT_AUTHORIZED", result.ErrorCode);
        }

        [Fact]
        public void NoServiceListeningIsATemporaryNetworkFailure()
        {
            // FreePort releases its listener before returning, so nothing should be listening on
            // that port and the connection fails.
            Environment.SetEnvironmentVariable("BEAMCHECKER_SERVER_ORIGIN", "http://127.0.0.1:" + Installation.FreePort());
            OnlineOperationResult result = OnlineLicenseClient.Check(saved, machineId, publicKey);

            Assert.False(result.Success);
            // When no answer arrives, the result must not be definitive; the failure is expected
            // to count as temporary.
            Assert.False(result.DefinitiveFailure);
            Assert.Equal("NETWORK_UNAVAILABLE", result.ErrorCode);
        }

        /// <summary>
        /// The first value lacks the dotted two-part shape of the second, and the expected reasons
        /// differ to match: one fails as an unrecognised format, the other as not authentic.
        /// </summary>
        [Theory]
        [InlineData("no-signature", "The signed lease format is not recognised.")]
        [InlineData("eyJ2ZXJzaW9uIjoxfQ.c2lnbmF0dXJl", "The signed lease is not authentic.")]
        public void ALeaseThatIsMalformedOrNotAuthenticIsRefused(string lease, string reason)
        {
            OnlineLicenseInfo info;
            string error;

            bool accepted = OnlineLicenseClient.TryValidateCachedLease(new OnlineActivationRecord { DeviceToken = "TOKEN", Lease = lease }, machineId, publicKey, out info, out error);

            Assert.False(accepted);
            Assert.Null(info);
            Assert.Equal(reason, error);
        }

        [Fact]
        public void AMissingStoreLoadsQuietlyAndADamagedOneWithAnError()
        {
            OnlineActivationRecord record;
            string error;
            // The fixture's data folder starts empty and Dispose deletes the store after each
            // test, so the file is missing here, and a missing file must give no error text.
            Assert.False(OnlineActivationStore.TryLoad(out record, out error));
            Assert.Null(error);

            // File.WriteAllText throws when the folder does not exist, and a fresh data folder may
            // not yet hold the store's folder.
            Directory.CreateDirectory(Path.GetDirectoryName(OnlineActivationStore.DefaultPath));
            File.WriteAllText(OnlineActivationStore.DefaultPath, "not an encrypted record");
            Assert.False(OnlineActivationStore.TryLoad(out record, out error));
            // Only the prefix is fixed; the rest is the text of whatever error the read raised.
            Assert.StartsWith("The saved activation could not be read: ", error);
        }
    }
}
