/*
 * Calls OnlineLicenseValidation.ValidateIfDueAsync for a new licence under several endpoint
 * settings, each written as JSON to the settings file, and checks that each case is refused with
 * its own English or Portuguese message: not found, not configured, or expired monthly validation.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using CALVEVIA_MACROPAD;
using CalveVia.Licensing;
using LicenseServer;
using Xunit;

namespace CALVEVIA_MACROPAD.Tests
{
    /// <summary>
    /// Runs the validation against the licence server stand-in, which always refuses, and against
    /// settings that are missing or wrong. Each test sets the settings file in this base folder and
    /// the file is put back afterwards.
    /// </summary>
    public sealed class OnlineLicenseValidationTests : IDisposable
    {
        private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "online-license-server.json");
        /// <summary>
        /// Read when each test's instance is built, so Dispose can restore the file that existed
        /// before that test or delete the one it wrote.
        /// </summary>
        private readonly string? originalSettings = File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : null;

        public void Dispose()
        {
            if (originalSettings is null)
                File.Delete(SettingsPath);
            else
                File.WriteAllText(SettingsPath, originalSettings);
        }

        private static void SetEndpoint(string? endpoint)
        {
            // A null endpoint removes the settings file, giving the missing-settings case.
            if (endpoint is null)
                File.Delete(SettingsPath);
            else
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new OnlineLicenseServerSettings(endpoint)));
        }

        /// <summary>
        /// Each call uses a random LicenseId and a computer code built from a random GUID.
        /// </summary>
        private static Task<OnlineLicenseValidationResult> ValidateNewLicenseAsync() =>
            OnlineLicenseValidation.ValidateIfDueAsync(new LicenseInfo
            {
                LicenseId = Guid.NewGuid(),
                ComputerCode = ComputerCode.FromMachineGuid(Guid.NewGuid().ToString())
            });

        [Fact]
        public async Task StandInRefusalGivesNotFound()
        {
            using var server = LicenseServerStandIn.Start(0);
            // The server's certificate is added to the current user's Root store so the HTTPS
            // connection can validate it; finally removes it again even if an assertion fails.
            using var trusted = X509CertificateLoader.LoadCertificate(server.Certificate.RawData);
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(trusted);
            try
            {
                SetEndpoint(server.Endpoint);
                var result = await ValidateNewLicenseAsync();
                Assert.False(result.Allowed);
                Assert.Contains("not found on the CALVEVIA server", result.MessageEn);
                Assert.Contains("não foi encontrada no servidor CALVEVIA", result.MessagePt);
            }
            finally
            {
                store.Remove(trusted);
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("PASTE_LICENSE_SERVER_URL")]
        [InlineData("http://127.0.0.1:8443/license")]
        public async Task MissingOrUnusableSettingsGiveNotConfigured(string? endpoint)
        {
            SetEndpoint(endpoint);
            var result = await ValidateNewLicenseAsync();
            Assert.False(result.Allowed);
            Assert.Contains("server is not configured", result.MessageEn);
        }

        [Fact]
        public async Task NothingListeningGivesMonthlyValidationMessage()
        {
            // A port that was just free, so the connection is refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // A refused connection to an https endpoint gives the expired-monthly-validation
            // message, not a connection error.
            SetEndpoint($"https://127.0.0.1:{port}/license");
            var result = await ValidateNewLicenseAsync();
            Assert.False(result.Allowed);
            Assert.Contains("monthly validation period has expired", result.MessageEn);
        }
    }
}
