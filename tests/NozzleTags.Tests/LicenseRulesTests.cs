/*
 * Tests the licensing rules: checking signed tokens, when online validation falls due, the trial
 * check, and saving and clearing the licence state. Tokens are built by hand from three parts: a
 * base64url JSON payload of claims, a dot, and a base64url RSA signature (SHA-256, PKCS#1) over
 * the payload's ASCII text. The constructor resets the state file before each test, so state saved
 * by one test does not reach the next. The named collection keeps these tests from running in
 * parallel with each other.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Licensing;
using Localization;
using Xunit;

namespace NozzleTags.Tests
{
    [Collection("Licence state")]
    public class LicenseRulesTests
    {
        public LicenseRulesTests()
        {
            LicenseStateFile.Reset();
        }

        /// <summary>
        /// Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
        /// dropped. For example, 4 bytes give 8 base64 characters ending in "==", and 6 characters
        /// here.
        /// </summary>
        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static string Sign(RSA key, object claims)
        {
            string payload = Base64Url(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(claims)));
            // The signature covers the encoded payload text rather than the raw JSON. A changed
            // payload therefore no longer matches the old signature.
            return payload + "." + Base64Url(key.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        /// <summary>
        /// The times use the round-trip "o" format, so they keep UTC and full precision.
        /// </summary>
        private static object Claims(string appId, string instanceId, DateTime issuedUtc, DateTime expiresUtc) => new
        {
            app_id = appId,
            instance_id = instanceId,
            issued_utc = issuedUtc.ToString("o"),
            expires_utc = expiresUtc.ToString("o"),
        };

        [Fact]
        public void SignatureAcceptsOnlyAnIntactUnexpiredTokenOfThisProductAndInstance()
        {
            using RSA key = RSA.Create(2048);
            string publicKey = key.ToXmlString(false);
            DateTime now = DateTime.UtcNow;
            // Issued one hour ago, expiring in three days, for this product's id and instance
            // "inst-1". This token should pass every check.
            string good = Sign(key, Claims(Messages.AppId(), "inst-1", now.AddHours(-1), now.AddDays(3)));

            Assert.True(LicenseSignature.TryValidate(good, publicKey, "inst-1", now, out SignedLicenseClaims claims));
            Assert.Equal("inst-1", claims.instance_id);

            // Keeps the original signature but swaps in a payload for "inst-2", and asks for
            // "inst-2". Only the signature check can reject this token.
            string tamperedPayload = Base64Url(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Claims(Messages.AppId(), "inst-2", now, now.AddDays(3)))));
            string tampered = tamperedPayload + good.Substring(good.IndexOf('.'));
            Assert.False(LicenseSignature.TryValidate(tampered, publicKey, "inst-2", now, out _));
            // The default public key did not sign this token, so the same token must fail.
            Assert.False(LicenseSignature.TryValidate(good, Messages.DefaultPublicKey(), "inst-1", now, out _));
            // Asking for a different instance, or for none at all, is refused even though the
            // signature is good.
            Assert.False(LicenseSignature.TryValidate(good, publicKey, "inst-2", now, out _));
            Assert.False(LicenseSignature.TryValidate(good, publicKey, null, now, out _));
            // At exactly the expiry time the token is refused, so the expiry time is itself
            // already expired.
            Assert.False(LicenseSignature.TryValidate(good, publicKey, "inst-1", now.AddDays(3), out _));
            // A token signed correctly but for another product id is refused.
            Assert.False(LicenseSignature.TryValidate(Sign(key, Claims("another-product", "inst-1", now, now.AddDays(3))), publicKey, "inst-1", now, out _));
            // Text without a dot, and a blank string, must return false rather than throw.
            Assert.False(LicenseSignature.TryValidate("not-a-token", publicKey, "inst-1", now, out _));
            Assert.False(LicenseSignature.TryValidate(" ", publicKey, "inst-1", now, out _));
        }

        [Fact]
        public void OnlineValidationIsDueOnceTheRefreshIntervalHasPassed()
        {
            DateTime issued = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            SignedLicenseClaims claims = new SignedLicenseClaims { issued_utc = issued.ToString("o") };

            // One second before issue time plus RefreshIntervalHours, no online check is due. At
            // that exact time a check is due.
            Assert.False(LicenseSignature.NeedsOnlineValidation(claims, issued.AddHours(LicenseConfig.RefreshIntervalHours).AddSeconds(-1)));
            Assert.True(LicenseSignature.NeedsOnlineValidation(claims, issued.AddHours(LicenseConfig.RefreshIntervalHours)));
        }

        [Fact]
        public void TrialWhoseStoredTokenDoesNotValidateHasEnded()
        {
            LicenseState state = LicenseStateStore.Load();
            // A stored trial token that does not validate ends the trial and does not ask for
            // verification.
            state.TrialToken = "expired.trial";

            TrialResult result = TrialManager.Check(state);

            Assert.False(result.Active);
            Assert.False(result.VerificationRequired);
        }

        [Fact]
        public void SavedStateSurvivesANewLoadAndClearingKeepsTheTrial()
        {
            LicenseState fresh = LicenseStateStore.Load();
            // A first load fills in format version 1, this product's id, and a machine id of
            // StoredCodeLength characters equal to MachineIdentity.GetMachineId().
            Assert.Equal(1, fresh.FormatVersion);
            Assert.Equal(Messages.AppId(), fresh.AppId);
            Assert.Equal(LicenseConfig.StoredCodeLength, fresh.MachineId.Length);
            Assert.Equal(MachineIdentity.GetMachineId(), fresh.MachineId);

            fresh.LicenseKey = "KEY-1";
            fresh.InstanceId = "inst-1";
            fresh.LicenseToken = "token";
            fresh.TrialToken = "trial";
            LicenseStateStore.Save(fresh);

            LicenseState loaded = LicenseStateStore.Load();
            Assert.Equal("KEY-1", loaded.LicenseKey);
            Assert.Equal("inst-1", loaded.InstanceId);

            // ClearLicense removes the key, instance and licence token but keeps the trial token.
            // The state file stays on disk.
            LicenseStateStore.ClearLicense(loaded);
            LicenseState cleared = LicenseStateStore.Load();
            Assert.Null(cleared.LicenseKey);
            Assert.Null(cleared.InstanceId);
            Assert.Null(cleared.LicenseToken);
            Assert.Equal("trial", cleared.TrialToken);
            Assert.True(File.Exists(LicenseStateFile.PathName));
        }
    }
}
