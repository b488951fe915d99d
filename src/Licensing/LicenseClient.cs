/*
 * Talks to the licensing server for activation, validation, deactivation and trial start, each
 * sending the same JSON request shape with the app id, this machine's id and the client version.
 * Every call goes through Post, which blocks the calling thread on the HTTP request and turns 429
 * and 5xx statuses into HttpRequestException. The public methods return result objects instead of
 * throwing. Transport failures and timeouts set NetworkUnavailable, while server rejections, bad
 * tokens and other exceptions only set Error. LicenseGate uses that split to decide whether to
 * keep or clear a stored license. Tokens from activation and validation are checked against the
 * built-in public key before success is reported.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Localization;

namespace Licensing
{
    internal static class LicenseClient
    {
        public static ActivationResult ActivateOnServer(string licenseKey)
        {
            // Blank keys are rejected here without any network call.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return new ActivationResult { Error = Messages.LicenseKeyRequired() };
            }

            try
            {
                // instance_id is left unset because the server assigns it; the key is trimmed, so
                // " ABC-123 " is sent as "ABC-123".
                ActivationResponse response = Post(Messages.ActivateEndpoint(), new ActivationRequest
                {
                    app_id = Messages.AppId(),
                    machine_id = MachineIdentity.GetMachineId(),
                    instance_name = MachineIdentity.GetInstanceName(),
                    license_key = licenseKey.Trim(),
                    client_version = GetClientVersion(),
                });

                if (response is null)
                {
                    return new ActivationResult { Error = Messages.EmptyServerResponse() };
                }

                if (!response.ok)
                {
                    // The server's own message is preferred; the localized fallback is used only
                    // when the response carries none.
                    return new ActivationResult { Error = response.error ?? Messages.ActivationFailed() };
                }

                if (string.IsNullOrWhiteSpace(response.instance_id) || string.IsNullOrWhiteSpace(response.token))
                {
                    return new ActivationResult { Error = Messages.IncompleteActivationResponse() };
                }

                // The token is checked together with the instance id the server just returned and
                // the current UTC time; if the check fails, nothing is reported as activated.
                if (!LicenseSignature.TryValidate(response.token, Messages.DefaultPublicKey(), response.instance_id, DateTime.UtcNow, out _))
                {
                    return new ActivationResult { Error = Messages.InvalidSignedToken() };
                }

                return new ActivationResult
                {
                    Success = true,
                    InstanceId = response.instance_id,
                    SignedToken = response.token,
                };
            }
            catch (HttpRequestException ex)
            {
                // Also catches the 429 and 5xx statuses that Post raises as HttpRequestException,
                // so a busy or failing server is treated like an unreachable one.
                return new ActivationResult { NetworkUnavailable = true, Error = Messages.NetworkErrorPrefix() + ex.Message };
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its 10-second timeout as TaskCanceledException.
                return new ActivationResult { NetworkUnavailable = true, Error = Messages.ServerTimeout() };
            }
            catch (Exception ex)
            {
                // Anything else, such as a body that is not valid JSON, is a definite failure, so
                // NetworkUnavailable stays false.
                return new ActivationResult { Error = ex.Message };
            }
        }

        public static ValidationResult ValidateOnServer(string licenseKey, string instanceId)
        {
            if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(instanceId))
            {
                return new ValidationResult { Error = Messages.LicenseDetailsMissing() };
            }

            try
            {
                // Unlike activation, this sends the stored instance_id and no instance_name.
                ActivationResponse response = Post(Messages.ValidateEndpoint(), new ActivationRequest
                {
                    app_id = Messages.AppId(),
                    machine_id = MachineIdentity.GetMachineId(),
                    instance_id = instanceId.Trim(),
                    license_key = licenseKey.Trim(),
                    client_version = GetClientVersion(),
                });

                if (response is null)
                {
                    return new ValidationResult { Error = Messages.EmptyServerResponse() };
                }

                if (!response.ok)
                {
                    return new ValidationResult { Error = response.error ?? Messages.ValidationFailed() };
                }

                if (string.IsNullOrWhiteSpace(response.token))
                {
                    return new ValidationResult { Error = Messages.MissingToken() };
                }

                // Checked against the caller's instance id, trimmed the same way as in the
                // request.
                if (!LicenseSignature.TryValidate(response.token, Messages.DefaultPublicKey(), instanceId.Trim(), DateTime.UtcNow, out _))
                {
                    return new ValidationResult { Error = Messages.InvalidSignedToken() };
                }

                return new ValidationResult
                {
                    Success = true,
                    SignedToken = response.token,
                };
            }
            catch (HttpRequestException ex)
            {
                return new ValidationResult { NetworkUnavailable = true, Error = Messages.NetworkErrorPrefix() + ex.Message };
            }
            catch (TaskCanceledException)
            {
                return new ValidationResult { NetworkUnavailable = true, Error = Messages.ServerTimeout() };
            }
            catch (Exception ex)
            {
                return new ValidationResult { Error = ex.Message };
            }
        }

        public static DeactivationResult DeactivateOnServer(string licenseKey, string instanceId)
        {
            if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(instanceId))
            {
                return new DeactivationResult { Error = Messages.LicenseDetailsMissing() };
            }

            try
            {
                ActivationResponse response = Post(Messages.DeactivateEndpoint(), new ActivationRequest
                {
                    app_id = Messages.AppId(),
                    machine_id = MachineIdentity.GetMachineId(),
                    instance_id = instanceId.Trim(),
                    license_key = licenseKey.Trim(),
                    client_version = GetClientVersion(),
                });

                if (response is null)
                {
                    return new DeactivationResult { Error = Messages.EmptyServerResponse() };
                }

                // Deactivation receives no token, so success rests only on the server's ok flag.
                return new DeactivationResult
                {
                    Success = response.ok,
                    Error = response.ok ? null : response.error ?? Messages.DeactivationFailed(),
                };
            }
            catch (HttpRequestException ex)
            {
                return new DeactivationResult { NetworkUnavailable = true, Error = Messages.NetworkErrorPrefix() + ex.Message };
            }
            catch (TaskCanceledException)
            {
                return new DeactivationResult { NetworkUnavailable = true, Error = Messages.ServerTimeout() };
            }
            catch (Exception ex)
            {
                return new DeactivationResult { Error = ex.Message };
            }
        }

        internal static ActivationResponse StartTrialOnServer()
        {
            // Unlike the other calls this has no catch, so network, timeout and parse exceptions
            // reach the caller unchanged.
            return Post(Messages.TrialEndpoint(), new ActivationRequest
            {
                app_id = Messages.AppId(),
                machine_id = MachineIdentity.GetMachineId(),
                instance_name = MachineIdentity.GetInstanceName(),
                client_version = GetClientVersion(),
            });
        }

        private static ActivationResponse Post(string endpoint, ActivationRequest request)
        {
            string body = JsonHelper.Serialize(request);

            using HttpClient client = new HttpClient();
            // A new client is created and disposed for each request, with a 10-second limit.
            client.Timeout = TimeSpan.FromSeconds(10);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(Messages.JsonMediaType()));
            client.DefaultRequestHeaders.UserAgent.ParseAdd(Messages.UserAgent());

            using StringContent content = new StringContent(body, Encoding.UTF8, Messages.JsonMediaType());
            using HttpResponseMessage httpResponse = client.PostAsync(Messages.ServerBaseUrl() + endpoint, content).GetAwaiter().GetResult();

            // The body is read before the status is examined, and only 429 and 5xx are turned into
            // exceptions. Other error statuses such as 400 or 403 are still parsed, so the
            // server's JSON ok and error fields describe the rejection.
            string responseText = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            int statusCode = (int)httpResponse.StatusCode;
            if (statusCode == 429 || statusCode >= 500)
            {
                throw new HttpRequestException(Messages.ServerStatusPrefix() + statusCode.ToString() + Messages.ServerStatusSuffix());
            }

            // An empty or whitespace body gives null from JsonHelper and is reported as an invalid
            // response instead of being returned.
            ActivationResponse response = JsonHelper.Deserialize<ActivationResponse>(responseText);
            if (response is null)
            {
                throw new InvalidOperationException(Messages.InvalidServerResponse());
            }

            return response;
        }

        private static string GetClientVersion()
        {
            try
            {
                // Any exception here, including one from a null Version, falls back to the
                // unknown-version text.
                return typeof(LicenseClient).Assembly.GetName().Version.ToString();
            }
            catch
            {
                return Messages.UnknownVersion();
            }
        }
    }
}
