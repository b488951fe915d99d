/*
 * Holds the licensing data: the activated license key, instance id and signed tokens, plus
 * round-trip UTC timestamp strings that the clock and the gate update.
 */
namespace Licensing
{
    internal sealed class LicenseState
    {
        public int FormatVersion { get; set; }
        public string AppId { get; set; }
        public string MachineId { get; set; }
        public string LicenseKey { get; set; }
        public string InstanceId { get; set; }
        public string LicenseToken { get; set; }
        public string TrialToken { get; set; }
        public string LastSeenUtc { get; set; }
        public string LastLicenseValidationUtc { get; set; }
    }
}
