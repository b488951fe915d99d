using System;
using System.Security.Cryptography;
using System.Text;

namespace Licensing
{
    internal static class MachineIdentity
    {
        /// <summary>
        /// A stable code for this PC: the first LicenseConfig.StoredCodeLength hex digits of the
        /// SHA-256 hash of its name.
        /// </summary>
        public static string GetMachineId()
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(GetInstanceName()));
            return Convert.ToHexString(hash).Substring(0, LicenseConfig.StoredCodeLength);
        }

        public static string GetInstanceName()
        {
            return Environment.MachineName;
        }
    }
}
