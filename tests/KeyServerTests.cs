/*
 * Runs the key server as a mono process on a free loopback port and checks the public-key REST
 * client against it. The fixture is shared by every class in the "key server" collection, which
 * xUnit runs one test at a time, so server state such as published keys persists across those
 * tests. The environment variable it sets in this process is also inherited by the app processes
 * AppTests starts. Tests publish keys, look them up, activate and deactivate them, and restart the
 * server with another validation key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Core.Utils;
using Core.Utils.RestApi;
using Xunit;

namespace Tests
{
    /// <summary>Starts the key server stand-in on 127.0.0.1 and points the client at it.</summary>
    public sealed class KeyServerFixture : IDisposable
    {
        /// <summary>
        /// Passed to the server on its command line; deactivation is refused when the server runs
        /// with a different key.
        /// </summary>
        public const string ValidationKey = "YOUR_VALIDATION_KEY";
        public readonly string Address;
        private Process _server;

        public KeyServerFixture()
        {
            // Port 0 lets the system pick a free port; the listener is stopped so the server can
            // bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/api/";
            probe.Stop();
            // A process-wide setting, so child processes started later inherit it.
            Environment.SetEnvironmentVariable("SDOC_KEYSERVER", Address);
            Start(ValidationKey);
        }

        public void Start(string validationKey)
        {
            // Stops any running server first, so Start also restarts.
            Dispose();
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KeyServer.exe");
            _server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Address} {validationKey}") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line.
            _server.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Does nothing before the first start or after the server has exited.
            if (_server != null && !_server.HasExited)
            {
                _server.Kill();
                _server.WaitForExit();
            }
        }
    }

    /// <summary>
    /// Ties the fixture to every class marked [Collection("key server")].
    /// </summary>
    [CollectionDefinition("key server")]
    public class KeyServerCollection : ICollectionFixture<KeyServerFixture>
    {
    }

    [Collection("key server")]
    public class KeyServerTests
    {
        private readonly KeyServerFixture _server;

        public KeyServerTests(KeyServerFixture server)
        {
            _server = server;
        }

        private static DocKey NewKey(string mail)
        {
            var key = new DocKey();
            key.createKeyHenry(mail, "1234");
            return key;
        }

        /// <summary>
        /// Activation is a plain GET on activate/{uid} with a new WebClient each time.
        /// </summary>
        private Task Activate(string uid) => new WebClient().DownloadStringTaskAsync(_server.Address + "activate/" + uid);

        [Fact]
        public async Task PublishedKeyIsFoundActivatedAndChecked()
        {
            // Published with a mixed-case mail.
            var key = NewKey("Published@Mail.example");
            await sDocRestApi.SetPublicKey(key);

            // Lookups match the mail regardless of case.
            var found = await sDocRestApi.GetPublicKey("published@mail.example");
            Assert.Equal(key.PublicKey, found.Key);
            Assert.Equal(key.UID, found.UID);
            Assert.True(await sDocRestApi.HasPublicKey("PUBLISHED@mail.example"));
            Assert.False(await sDocRestApi.HasPublicKey("nobody@mail.example"));

            // Until activation the key waits, and CheckPublicKey reports NotFound for its mail.
            Assert.Equal(PublicKeyStatus.WaitingForActivation, (await sDocRestApi.GetPublicKeyStatus(key.UID)).Status);
            Assert.Equal(CheckKeyStatus.NotFound, (await sDocRestApi.CheckPublicKey("published@mail.example")).Status);
            await Activate(key.UID);
            Assert.Equal(PublicKeyStatus.Activated, (await sDocRestApi.GetPublicKeyStatus(key.UID)).Status);
            Assert.Equal(CheckKeyStatus.ExistsAndActive, (await sDocRestApi.CheckPublicKey("published@mail.example")).Status);
            // An unknown UID has status NotFound.
            Assert.Equal(PublicKeyStatus.NotFound, (await sDocRestApi.GetPublicKeyStatus("no-such-uid")).Status);
        }

        [Fact]
        public async Task DeactivationNeedsTheServersValidationKey()
        {
            var key = NewKey("leaving@mail.example");
            await sDocRestApi.SetPublicKey(key);
            Assert.Equal(DeactivateStatus.NotFound, (await sDocRestApi.DeactivatePublicKey("stranger@mail.example")).Status);
            // A string without mail form gives BadEmailFormat before any lookup result.
            Assert.Equal(DeactivateStatus.BadEmailFormat, (await sDocRestApi.DeactivatePublicKey("not-a-mail")).Status);
            Assert.Equal(DeactivateStatus.Sucess, (await sDocRestApi.DeactivatePublicKey("leaving@mail.example")).Status);
            // Deactivation is seen in the key's status.
            Assert.Equal(PublicKeyStatus.Deactivated, (await sDocRestApi.GetPublicKeyStatus(key.UID)).Status);

            // Restarts the server with a different validation key.
            _server.Start("another-validation-key");
            try
            {
                Assert.Equal(DeactivateStatus.BadValidation, (await sDocRestApi.DeactivatePublicKey("leaving@mail.example")).Status);
            }
            finally
            {
                // Restores the shared key so later tests in the collection get the server as the
                // fixture set it up.
                _server.Start(KeyServerFixture.ValidationKey);
            }
        }
    }
}
