/*
 * Data shapes for the licensing exchange: the JSON request and response bodies, plus the result
 * objects the client returns and the status the gate reports. The bodies' snake_case property
 * names are written as-is under System.Text.Json's default naming. JsonHelper serializes and
 * deserializes them with the library defaults.
 */
using System.Text.Json;

namespace Licensing
{
    internal static class JsonHelper
    {
        public static string Serialize<T>(T value)
        {
            return JsonSerializer.Serialize(value);
        }

        public static T Deserialize<T>(string json)
        {
            // Blank input returns default, which is null for these classes, instead of letting the
            // serializer throw; the client turns that null into an invalid-response error.
            if (string.IsNullOrWhiteSpace(json))
            {
                return default;
            }
            return JsonSerializer.Deserialize<T>(json);
        }
    }

    internal sealed class ActivationRequest
    {
        public string app_id { get; set; }
        public string machine_id { get; set; }
        public string instance_name { get; set; }
        public string license_key { get; set; }
        public string instance_id { get; set; }
        public string client_version { get; set; }
    }

    internal sealed class ActivationResponse
    {
        public bool ok { get; set; }
        public string error { get; set; }
        public string instance_id { get; set; }
        public string token { get; set; }
        public string server_utc { get; set; }
    }

    internal sealed class ActivationResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Set only for transport failures and timeouts, which separates an unreachable server from
        /// a definite rejection.
        /// </summary>
        public bool NetworkUnavailable { get; set; }
        public string Error { get; set; }
        public string InstanceId { get; set; }
        public string SignedToken { get; set; }
    }

    internal sealed class ValidationResult
    {
        public bool Success { get; set; }
        public bool NetworkUnavailable { get; set; }
        public string Error { get; set; }
        public string SignedToken { get; set; }
    }

    internal sealed class DeactivationResult
    {
        public bool Success { get; set; }
        public bool NetworkUnavailable { get; set; }
        public string Error { get; set; }
    }

    internal sealed class LicenseStatus
    {
        public LicenseStatus2 Kind { get; set; }
        public bool Allowed { get; set; }
        /// <summary>
        /// Filled only for trial status; other kinds leave it at zero.
        /// </summary>
        public int TrialDaysRemaining { get; set; }
        public string Message { get; set; }
    }
}
