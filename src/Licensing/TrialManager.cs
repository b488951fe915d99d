using System;
using System.Net.Http;
using System.Threading.Tasks;
using Localization;

namespace Licensing
{
    /// <summary>
    /// A result with every field at its default is neither active nor awaiting verification, which
    /// callers treat as an ended trial.
    /// </summary>
    internal sealed class TrialResult
    {
        public bool Active { get; set; }
        public int DaysRemaining { get; set; }
        public bool VerificationRequired { get; set; }
        public string Error { get; set; }
    }

    internal static class TrialManager
    {
        /// <summary>
        /// A stored trial token decides alone. With none stored the server is asked to start the
        /// trial: a refusal ends it, while no answer or a grant that does not validate requires
        /// verification.
        /// </summary>
        public static TrialResult Check(LicenseState state)
        {
            // The same trusted time is used both to validate the token and to count the days left.
            DateTime trustedNowUtc = TrustedClock.ReadTrustedUtcNow(state);
            SignedLicenseClaims claims;

            if (string.IsNullOrWhiteSpace(state.TrialToken))
            {
                ActivationResponse response;
                try
                {
                    response = LicenseClient.StartTrialOnServer();
                }
                catch (HttpRequestException ex)
                {
                    return new TrialResult { VerificationRequired = true, Error = Messages.NetworkErrorPrefix() + ex.Message };
                }
                catch (TaskCanceledException)
                {
                    return new TrialResult { VerificationRequired = true, Error = Messages.ServerTimeout() };
                }
                catch (Exception ex)
                {
                    return new TrialResult { VerificationRequired = true, Error = ex.Message };
                }

                if (!response.ok)
                {
                    // A refusal from the server ends the trial without an error message.
                    return new TrialResult();
                }

                if (!LicenseSignature.TryValidate(response.token, Messages.DefaultPublicKey(), null, trustedNowUtc, out claims))
                {
                    return new TrialResult { VerificationRequired = true, Error = Messages.InvalidSignedToken() };
                }

                // The token is stored only once it validates, so a grant that fails validation is
                // requested again on the next check.
                state.TrialToken = response.token;
                LicenseStateStore.Save(state);
            }
            else if (!LicenseSignature.TryValidate(state.TrialToken, Messages.DefaultPublicKey(), null, trustedNowUtc, out claims))
            {
                // A stored token that fails validation ends the trial without contacting the
                // server, as the tests show.
                return new TrialResult();
            }

            DateTime expiresUtc;
            TrustedClock.TryParseUtc(claims.expires_utc, out expiresUtc);
            return new TrialResult
            {
                Active = true,
                DaysRemaining = (int)Math.Ceiling((expiresUtc - trustedNowUtc).TotalDays),
            };
        }
    }
}
