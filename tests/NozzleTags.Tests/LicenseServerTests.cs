/*
 * Exercises licence checks, activation and deactivation through LicenseGate and LicenseClient
 * against local HTTP servers. Each server is one of three kinds: the refusing server, a
 * hand-driven HttpListener with scripted answers, or a port nobody listens on. The server address
 * reaches the code under test through the NOZZLETAGS_LICENSE_URL environment variable. The stored
 * state lives in the file LicenseStateFile resets, which the tests read back from disk to see what
 * was saved. Each test starts from an empty state file and ends with its listeners closed and the
 * variable cleared, so tests in the shared collection do not see each other's servers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Licensing;
using Localization;
using LicenseServer;
using Xunit;

namespace NozzleTags.Tests
{
    /// <summary>
    /// The licence window's jobs through LicenseGate, against the refusing licence server on a
    /// free loopback port, or a closed port for an unreachable server.
    /// </summary>
    [Collection("Licence state")]
    public class LicenseServerTests : IDisposable
    {
        /// <summary>
        /// Every listener a test starts is kept here so Dispose can close it and free its port,
        /// even when an assertion fails.
        /// </summary>
        private readonly List<HttpListener> _listeners = new List<HttpListener>();

        public LicenseServerTests()
        {
            // xUnit builds a new instance for each test, so this removes any state file left by
            // the previous test; the Licence state collection keeps such tests from running at the
            // same time.
            LicenseStateFile.Reset();
        }

        public void Dispose()
        {
            _listeners.ForEach(listener => listener.Close());
            // Clearing the variable leaves each later test to set its own server address.
            Environment.SetEnvironmentVariable("NOZZLETAGS_LICENSE_URL", null);
        }

        /// <summary>
        /// Binding port 0 makes the OS pick a free loopback port, which is then released; after
        /// Stop nothing listens there, and UseUnreachableServer relies on that to get refused
        /// connections.
        /// </summary>
        private static string FreePrefix()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end in a slash.
            return "http://127.0.0.1:" + port + "/api/license/";
        }

        private void UseRefusingServer()
        {
            string prefix = FreePrefix();
            _listeners.Add(RefusingLicenseServer.Start(prefix));
            // The address is set only after the server has started, so the first request finds it
            // listening.
            Environment.SetEnvironmentVariable("NOZZLETAGS_LICENSE_URL", prefix);
        }

        private static void UseUnreachableServer()
        {
            Environment.SetEnvironmentVariable("NOZZLETAGS_LICENSE_URL", FreePrefix());
        }

        /// <summary>
        /// Loads the current state so only the licence fields change, then saves it where
        /// LicenseGate will read it.
        /// </summary>
        private static void StoreLicense()
        {
            LicenseState state = LicenseStateStore.Load();
            state.LicenseKey = "KEY-1";
            state.InstanceId = "inst-1";
            state.LicenseToken = "not.valid";
            LicenseStateStore.Save(state);
        }

        /// <summary>
        /// Reads the file directly rather than through LicenseStateStore, so assertions check what
        /// was actually written to disk.
        /// </summary>
        private static LicenseState SavedState() =>
            JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(LicenseStateFile.PathName));

        [Fact]
        public void RefusedTrialWithNothingStoredHasExpired()
        {
            UseRefusingServer();

            LicenseStatus status = LicenseGate.GetStatus();

            Assert.Equal(LicenseStatus2.Expired, status.Kind);
            Assert.False(status.Allowed);
            Assert.Equal(Messages.TrialExpiredMessage(), status.Message);
            // Even a refused check records the time last seen.
            Assert.False(string.IsNullOrEmpty(SavedState().LastSeenUtc));
        }

        [Fact]
        public void UnreachableServerRequiresVerification()
        {
            UseUnreachableServer();

            LicenseStatus status = LicenseGate.GetStatus();

            // With nothing stored and no answer, the status is Revoked rather than a trial, and
            // use is not allowed.
            Assert.Equal(LicenseStatus2.Revoked, status.Kind);
            Assert.False(status.Allowed);
        }

        [Fact]
        public void RefusedValidationClearsTheLicenseAndLeavesTheTrialToDecide()
        {
            UseRefusingServer();
            StoreLicense();

            LicenseStatus status = LicenseGate.GetStatus();

            Assert.Equal(LicenseStatus2.Expired, status.Kind);
            // The refused licence is forgotten and the trial check decides; the refusing server
            // turns that down too, hence Expired.
            Assert.Null(SavedState().LicenseKey);
            Assert.Null(SavedState().InstanceId);
        }

        [Fact]
        public void UnreachableValidationKeepsTheLicenseAndRequiresVerification()
        {
            UseUnreachableServer();
            StoreLicense();

            LicenseStatus status = LicenseGate.GetStatus();

            Assert.Equal(LicenseStatus2.Revoked, status.Kind);
            Assert.False(status.Allowed);
            Assert.Equal(Messages.VerificationOnStartupMessage(), status.Message);
            // Unlike a refusal, an unreachable server leaves the stored key in place.
            Assert.Equal("KEY-1", SavedState().LicenseKey);
        }

        [Fact]
        public void ActivationRefusedOrWithoutKeyStoresNothing()
        {
            UseRefusingServer();

            ActivationResult refused = LicenseGate.Activate("KEY-1");
            Assert.False(refused.Success);
            // A refusal is an answer, not a network failure, and its error text comes from the
            // server.
            Assert.False(refused.NetworkUnavailable);
            Assert.Equal("This license key is not valid.", refused.Error);
            Assert.Null(LicenseStateStore.Load().LicenseKey);

            UseUnreachableServer();
            // A whitespace-only key gets the key-required message rather than a network failure,
            // even though the server is unreachable.
            ActivationResult blank = LicenseGate.Activate("  ");
            Assert.False(blank.Success);
            Assert.Equal(Messages.LicenseKeyRequired(), blank.Error);
        }

        [Fact]
        public void DeactivationNeedsNothingStoredOrTheServersConsent()
        {
            UseUnreachableServer();
            // With nothing stored there is nothing to release, so this succeeds without any
            // server.
            Assert.True(LicenseGate.Deactivate().Success);

            UseRefusingServer();
            StoreLicense();
            DeactivationResult refused = LicenseGate.Deactivate();
            Assert.False(refused.Success);
            Assert.Equal("This license is not active on this PC.", refused.Error);
            // A refused deactivation keeps the licence stored.
            Assert.Equal("KEY-1", SavedState().LicenseKey);
        }

        [Fact]
        public void BusyOrFailingServerCountsAsUnreachableWhileOtherAnswersAreRead()
        {
            string prefix = FreePrefix();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            _listeners.Add(listener);
            Environment.SetEnvironmentVariable("NOZZLETAGS_LICENSE_URL", prefix);
            // Answers are served in order, one per request: 429 and 503 are expected to count as
            // network unavailable, while the JSON error in the 400 body is read.
            Queue<(int Status, string Body)> answers = new Queue<(int, string)>(new[]
            {
                (429, string.Empty),
                (503, string.Empty),
                (400, "{\"ok\":false,\"error\":\"Malformed request.\"}"),
            });
            Thread server = new Thread(() =>
            {
                while (answers.Count > 0)
                {
                    (int status, string body) = answers.Dequeue();
                    // GetContext blocks until the next request arrives, so each ActivateOnServer
                    // call below takes the next answer in the queue.
                    HttpListenerContext context = listener.GetContext();
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    // Closing the response sends it to the client.
                    context.Response.Close();
                }
            });
            server.Start();

            Assert.True(LicenseClient.ActivateOnServer("KEY-1").NetworkUnavailable);
            Assert.True(LicenseClient.ActivateOnServer("KEY-1").NetworkUnavailable);
            ActivationResult parsed = LicenseClient.ActivateOnServer("KEY-1");
            Assert.False(parsed.NetworkUnavailable);
            Assert.Equal("Malformed request.", parsed.Error);
            // Waits for the thread to serve all three answers before Dispose closes the listener.
            server.Join();
        }

        [Fact]
        public void ClockNeverRunsBehindTheLastTimeSeen()
        {
            // The stored last-seen time lies 30 days ahead of the system clock.
            DateTime later = DateTime.UtcNow.AddDays(30);
            LicenseState state = LicenseStateStore.Load();
            // The round-trip format keeps every tick, so the parsed value can equal later exactly.
            state.LastSeenUtc = later.ToString("o");

            // The trusted time is the later of the two, and the test also expects that time to be
            // saved to the file.
            Assert.Equal(later, TrustedClock.ReadTrustedUtcNow(state));
            TrustedClock.TryParseUtc(SavedState().LastSeenUtc, out DateTime saved);
            Assert.Equal(later, saved);
        }
    }
}
