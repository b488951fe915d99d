using System;
using Licensing;

namespace Localization
{
    /// <summary>
    /// The plug-in's strings. Members named by their purpose give their text; members named only
    /// by letters stand for strings the product keeps hidden, and give string.Empty here.
    /// </summary>
    internal static class Messages
    {
        public static string AppId() => LicenseConfig.ProductId;
        public static string DefaultPublicKey() => LicenseConfig.PublicKeyXml;
        public static string ProductUrl() => LicenseConfig.PurchaseUrl;

        /// <summary>
        /// The setting NOZZLETAGS_LICENSE_URL, when set, points the plug-in at another licence
        /// server; the endpoints below are paths under it.
        /// </summary>
        public static string ServerBaseUrl()
        {
            string configured = Environment.GetEnvironmentVariable("NOZZLETAGS_LICENSE_URL");
            // A value that is empty or only whitespace counts as unset.
            return string.IsNullOrWhiteSpace(configured) ? LicenseConfig.LicenseApiUrl : configured;
        }

        /// <summary>
        /// These four are relative paths joined to ServerBaseUrl, not full addresses.
        /// </summary>
        public static string ActivateEndpoint() => "activate";
        public static string ValidateEndpoint() => "validate";
        public static string DeactivateEndpoint() => "deactivate";
        public static string TrialEndpoint() => "trial";
        /// <summary>
        /// The "o" format is .NET's round-trip pattern, which keeps the UTC marker and fractional
        /// seconds so the text parses back to the same instant.
        /// </summary>
        public static string RoundtripUtcFormat() => "o";
        public static string JsonMediaType() => "application/json";
        public static string UserAgent() => "NozzleTags";
        public static string UnknownVersion() => "unknown";

        public static string LicenseKeyRequired() => "Enter a license key first.";
        public static string LicenseDetailsMissing() => "No license key or activation is stored on this PC.";
        public static string EmptyServerResponse() => "The license server sent an empty response.";
        public static string InvalidServerResponse() => "The license server sent an invalid response.";
        public static string IncompleteActivationResponse() => "The license server sent an incomplete activation response.";
        public static string InvalidSignedToken() => "The license server sent a license token that is not valid.";
        public static string MissingToken() => "The license server sent no license token.";
        public static string ActivationFailed() => "License activation failed.";
        public static string ValidationFailed() => "License validation failed.";
        public static string DeactivationFailed() => "License deactivation failed.";
        public static string NetworkErrorPrefix() => "Unable to reach the license server: ";
        public static string ServerTimeout() => "The license server did not answer in time.";
        /// <summary>
        /// The status code goes between this prefix and ServerStatusSuffix.
        /// </summary>
        public static string ServerStatusPrefix() => "The license server answered with HTTP status ";
        public static string ServerStatusSuffix() => ".";

        /// <summary>
        /// This prefix starts with a newline so it begins a fresh line on the command line.
        /// TrialMessagePrefix has none.
        /// </summary>
        public static string TrialDayPrefix() => "\nNozzle Tags free trial: ";
        public static string TrialMessagePrefix() => "Free trial: ";
        public static string CommandDayTrialSuffix() => " day(s) remaining.";
        /// <summary>
        /// The number of days in this text is fixed wording and is not computed anywhere in this
        /// class.
        /// </summary>
        public static string TrialExpiredMessage() => "Your 14-day free trial has ended. Enter the lifetime license key from your purchase email to continue.";
        public static string LicensedPluginMessage() => "Nozzle Tags is activated on this PC.";
        public static string VerificationOnStartupMessage() => "The license on this PC could not be verified. Connect to the internet and open the license window again.";
        public static string SecureClockErrorMessage() => "The free trial could not be verified. Connect to the internet and open the license window again.";

        public static string @as() => string.Empty;
        public static string BA() => string.Empty;
        public static string BB() => string.Empty;
        public static string BC() => string.Empty;
        public static string BD() => string.Empty;
        public static string BE() => string.Empty;
        public static string BF() => string.Empty;
        public static string BG() => string.Empty;
        public static string BH() => string.Empty;
        public static string BI() => string.Empty;
        public static string BJ() => string.Empty;
        public static string BK() => string.Empty;
        public static string BL() => string.Empty;
        public static string BM() => string.Empty;
        public static string BN() => string.Empty;
        public static string BO() => string.Empty;
        public static string BP() => string.Empty;
        public static string BQ() => string.Empty;
        public static string BR() => string.Empty;
        public static string BS() => string.Empty;
        public static string BT() => string.Empty;
        public static string BU() => string.Empty;
        public static string Ba() => string.Empty;
        public static string Bb() => string.Empty;
        public static string Bc() => string.Empty;
        public static string Bd() => string.Empty;
        public static string Be() => string.Empty;
        public static string Bf() => string.Empty;
        public static string Bg() => string.Empty;
        public static string Bh() => string.Empty;
        public static string Bi() => string.Empty;
        public static string Bj() => string.Empty;
        public static string Bk() => string.Empty;
        public static string Bl() => string.Empty;
        public static string Bm() => string.Empty;
        public static string Bn() => string.Empty;
        public static string Bo() => string.Empty;
        public static string Bp() => string.Empty;
        public static string Bq() => string.Empty;
        public static string Br() => string.Empty;
        public static string Bs() => string.Empty;
        public static string Bt() => string.Empty;
        public static string Bu() => string.Empty;
        public static string P() => string.Empty;
        public static string V() => string.Empty;
        public static string aD() => string.Empty;
        public static string aE() => string.Empty;
        public static string aF() => string.Empty;
        public static string aG() => string.Empty;
        public static string aH() => string.Empty;
        public static string aI() => string.Empty;
        public static string aJ() => string.Empty;
        public static string aK() => string.Empty;
        public static string aL() => string.Empty;
        public static string aM() => string.Empty;
        public static string aN() => string.Empty;
        public static string aO() => string.Empty;
        public static string aP() => string.Empty;
        public static string aQ() => string.Empty;
        public static string aR() => string.Empty;
        public static string aS() => string.Empty;
        public static string aT() => string.Empty;
        public static string aU() => string.Empty;
        public static string aV() => string.Empty;
        public static string aW() => string.Empty;
        public static string aX() => string.Empty;
        public static string aY() => string.Empty;
        public static string aZ() => string.Empty;
        public static string ac() => string.Empty;
        public static string ad() => string.Empty;
        public static string ae() => string.Empty;
        public static string af() => string.Empty;
        public static string ag() => string.Empty;
        public static string ah() => string.Empty;
        public static string ai() => string.Empty;
        public static string aj() => string.Empty;
        public static string ak() => string.Empty;
        public static string al() => string.Empty;
        public static string am() => string.Empty;
        public static string an() => string.Empty;
        public static string ao() => string.Empty;
        public static string ap() => string.Empty;
        public static string aq() => string.Empty;
        public static string ar() => string.Empty;
        public static string at() => string.Empty;
        public static string au() => string.Empty;
        public static string av() => string.Empty;
        public static string aw() => string.Empty;
        public static string ax() => string.Empty;
        public static string ay() => string.Empty;
        public static string az() => string.Empty;
        /// <summary>
        /// The tag writer, FindTags and the tests use b as the xdata application name. Changing it
        /// means tags written earlier are no longer found, updated or removed.
        /// </summary>
        public static string b() => string.Empty;
        public static string o() => string.Empty;
        public static string v() => string.Empty;
    }
}
