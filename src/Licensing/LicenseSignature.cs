using System;
using System.Security.Cryptography;
using System.Text;
using Localization;

namespace Licensing
{
    /// <summary>
    /// The claims carried by a signed token; the snake_case names are the JSON keys.
    /// </summary>
    internal sealed class SignedLicenseClaims
    {
        public string app_id { get; set; }
        public string instance_id { get; set; }
        public string issued_utc { get; set; }
        public string expires_utc { get; set; }
    }

    /// <summary>
    /// A token is base64url(JSON claims) + "." + base64url(RSA PKCS#1 v1.5 SHA-256 signature of
    /// the first part).
    /// </summary>
    internal static class LicenseSignature
    {
        /// <summary>
        /// False for a blank or malformed token, a bad signature or key, another product, an
        /// instance other than the one asked for (null asks for a token bound to none), or an
        /// expiry at or before now.
        /// </summary>
        public static bool TryValidate(string token, string publicKeyXml, string instanceId, DateTime nowUtc, out SignedLicenseClaims claims)
        {
            claims = null;
            try
            {
                string[] parts = (token ?? string.Empty).Trim().Split('.');
                if (parts.Length != 2)
                {
                    return false;
                }

                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(publicKeyXml);
                    if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), FromBase64Url(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        return false;
                    }
                }

                SignedLicenseClaims parsed = JsonHelper.Deserialize<SignedLicenseClaims>(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
                DateTime expiresUtc;
                if (parsed is null
                    || !string.Equals(parsed.app_id, Messages.AppId(), StringComparison.Ordinal)
                    || !string.Equals(parsed.instance_id ?? string.Empty, instanceId ?? string.Empty, StringComparison.Ordinal)
                    || !TrustedClock.TryParseUtc(parsed.expires_utc, out expiresUtc)
                    || expiresUtc <= nowUtc)
                {
                    return false;
                }

                claims = parsed;
                return true;
            }
            catch
            {
                // Bad base64, JSON or key text all mean the token cannot be trusted.
                return false;
            }
        }

        /// <summary>
        /// True once LicenseConfig.RefreshIntervalHours have passed since the token was issued.
        /// </summary>
        public static bool NeedsOnlineValidation(SignedLicenseClaims claims, DateTime nowUtc)
        {
            DateTime issuedUtc;
            return claims is null
                || !TrustedClock.TryParseUtc(claims.issued_utc, out issuedUtc)
                || nowUtc >= issuedUtc.AddHours(LicenseConfig.RefreshIntervalHours);
        }

        private static byte[] FromBase64Url(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
