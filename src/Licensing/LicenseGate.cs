/*
 * Decides whether a plugin command may run by combining a stored activated license, online
 * revalidation and the trial. GetStatus loads the saved state, reads a clock that never runs
 * backwards, and then tries these in order: a signed license token that needs no refresh, a server
 * revalidation, an offline grace when the server cannot be reached but the stored token still
 * verifies, and finally the trial. EnsureLicensed wraps this for commands and shows the license
 * window when access is denied. Activate and Deactivate update the stored state after the matching
 * server call. Several of these paths save state and may block on the network.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using AlreNex.NozzleTags.Windows;
using Localization;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Licensing
{
    internal static class LicenseGate
    {
        public static bool EnsureLicensed(Editor editor)
        {
            LicenseStatus gate = GetStatus();
            if (gate.Allowed)
            {
                // Only the trial status uses the Active kind, so licensed users get no message;
                // during the trial the day count is printed on each allowed command.
                if (gate.Kind == LicenseStatus2.Active && editor is not null)
                {
                    editor.WriteMessage(Messages.TrialDayPrefix() + gate.TrialDaysRemaining.ToString() + Messages.CommandDayTrialSuffix());
                }
                return true;
            }

            LicenseWindow window = new(gate);
            Application.ShowModalWindow(window);
            // The window's result is not enough on its own: the status is computed again, which
            // reloads state and may contact the server.
            return window.AccessGranted && GetStatus().Allowed;
        }

        public static LicenseStatus GetStatus()
        {
            LicenseState state = LicenseStateStore.Load();
            // This call also saves the advanced clock value, so every status check writes the
            // state.
            DateTime trustedNowUtc = TrustedClock.ReadTrustedUtcNow(state);
            var claims = default(SignedLicenseClaims);

            if (!string.IsNullOrWhiteSpace(state.LicenseKey) && !string.IsNullOrWhiteSpace(state.InstanceId))
            {
                var validToken = LicenseSignature.TryValidate(
                    state.LicenseToken,
                    Messages.DefaultPublicKey(),
                    state.InstanceId,
                    trustedNowUtc,
                    out claims);

                // A verified token that does not yet need an online check grants access without
                // any network call.
                if (validToken && !LicenseSignature.NeedsOnlineValidation(claims, trustedNowUtc))
                {
                    return LicensedAccess();
                }

                ValidationResult validation = LicenseClient.ValidateOnServer(state.LicenseKey, state.InstanceId);
                if (validation.Success)
                {
                    state.LicenseToken = validation.SignedToken;
                    state.LastLicenseValidationUtc = trustedNowUtc.ToString(Messages.RoundtripUtcFormat());
                    LicenseStateStore.Save(state);
                    return LicensedAccess();
                }

                // Offline grace: when the server cannot be reached but the stored token still
                // verifies, access continues.
                if (validation.NetworkUnavailable && validToken)
                {
                    return LicensedAccess();
                }

                // A definite server refusal clears the stored license and drops through to the
                // trial check. An unreachable server with no valid token blocks with a
                // verification message instead, and the trial is never checked.
                if (!validation.NetworkUnavailable)
                {
                    LicenseStateStore.ClearLicense(state);
                }
                else
                {
                    return VerificationRequired(Messages.VerificationOnStartupMessage());
                }
            }

            // Reached when no license is stored or after the stored one was cleared.
            TrialResult trial = TrialManager.Check(state);
            if (trial.VerificationRequired)
            {
                return VerificationRequired(trial.Error ?? Messages.SecureClockErrorMessage());
            }

            if (trial.Active)
            {
                return new LicenseStatus
                {
                    Kind = LicenseStatus2.Active,
                    Allowed = true,
                    TrialDaysRemaining = trial.DaysRemaining,
                    Message = Messages.TrialMessagePrefix() + trial.DaysRemaining.ToString() + Messages.CommandDayTrialSuffix(),
                };
            }

            return new LicenseStatus
            {
                Kind = LicenseStatus2.Expired,
                Allowed = false,
                TrialDaysRemaining = 0,
                Message = Messages.TrialExpiredMessage(),
            };
        }

        public static ActivationResult Activate(string licenseKey)
        {
            ActivationResult result = LicenseClient.ActivateOnServer(licenseKey);
            if (!result.Success)
            {
                return result;
            }

            LicenseState state = LicenseStateStore.Load();
            // The clock read saves state itself; the Save below then writes the license fields on
            // top of it.
            DateTime trustedNowUtc = TrustedClock.ReadTrustedUtcNow(state);
            // The key is stored trimmed, matching what was sent to the server.
            state.LicenseKey = licenseKey.Trim();
            state.InstanceId = result.InstanceId;
            state.LicenseToken = result.SignedToken;
            state.LastLicenseValidationUtc = trustedNowUtc.ToString(Messages.RoundtripUtcFormat());
            LicenseStateStore.Save(state);
            return result;
        }

        public static DeactivationResult Deactivate()
        {
            LicenseState state = LicenseStateStore.Load();
            if (string.IsNullOrWhiteSpace(state.LicenseKey) || string.IsNullOrWhiteSpace(state.InstanceId))
            {
                // With nothing stored there is nothing to release, so success is reported without
                // contacting the server.
                return new DeactivationResult { Success = true };
            }

            DeactivationResult result = LicenseClient.DeactivateOnServer(state.LicenseKey, state.InstanceId);
            if (result.Success)
            {
                // On failure, including an unreachable server, the stored license is kept so the
                // user can try again.
                LicenseStateStore.ClearLicense(state);
            }

            return result;
        }

        internal static bool HasValidLicense()
        {
            LicenseState state = LicenseStateStore.Load();
            DateTime trustedNowUtc = TrustedClock.ReadTrustedUtcNow(state);

            // Offline check only: a license token verified against the stored instance id, or else
            // a trial token verified with no instance id; no server call is made and no key is
            // required.
            if (!string.IsNullOrWhiteSpace(state.InstanceId)
                && LicenseSignature.TryValidate(
                    state.LicenseToken,
                    Messages.DefaultPublicKey(),
                    state.InstanceId,
                    trustedNowUtc,
                    out _))
            {
                return true;
            }

            return LicenseSignature.TryValidate(state.TrialToken, Messages.DefaultPublicKey(), null, trustedNowUtc, out _);
        }

        public static void OpenPurchasePage()
        {
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Messages.ProductUrl(),
                    UseShellExecute = true,
                });
            }
            catch
            {
                // Opening the browser is a convenience action and should not block the plugin.
            }
        }

        private static LicenseStatus LicensedAccess()
        {
            // Licensed access uses the Inactive kind and leaves TrialDaysRemaining at zero.
            return new LicenseStatus
            {
                Kind = LicenseStatus2.Inactive,
                Allowed = true,
                Message = Messages.LicensedPluginMessage(),
            };
        }

        private static LicenseStatus VerificationRequired(string message)
        {
            return new LicenseStatus
            {
                Kind = LicenseStatus2.Revoked,
                Allowed = false,
                Message = message,
            };
        }
    }
}
