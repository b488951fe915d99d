using System;
using System.IO;
using Localization;

namespace Licensing
{
    /// <summary>
    /// Keeps the licence state as JSON in a file under the user's local application data, with a
    /// copy in HKCU. The registry copy is optional: its failures are ignored.
    /// </summary>
    internal static class LicenseStateStore
    {
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            LicenseConfig.DataFolderPath,
            LicenseConfig.LicenseFileName);

        /// <summary>
        /// The file first, then the registry copy; a new state for this PC when neither can be read.
        /// </summary>
        public static LicenseState Load()
        {
            LicenseState state = null;
            try
            {
                if (File.Exists(FilePath))
                {
                    state = JsonHelper.Deserialize<LicenseState>(File.ReadAllText(FilePath));
                }
            }
            catch
            {
                // An unreadable file falls back to the registry copy.
            }

            if (state is null)
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(LicenseConfig.LicenseRegistryKey))
                    {
                        state = JsonHelper.Deserialize<LicenseState>(key?.GetValue(LicenseConfig.StateName) as string);
                    }
                }
                catch
                {
                    // The registry is unavailable or holds no valid copy.
                }
            }

            return state ?? new LicenseState
            {
                FormatVersion = 1,
                AppId = Messages.AppId(),
                MachineId = MachineIdentity.GetMachineId(),
            };
        }

        public static void Save(LicenseState state)
        {
            string json = JsonHelper.Serialize(state);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, json);

            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(LicenseConfig.LicenseRegistryKey))
                {
                    key?.SetValue(LicenseConfig.StateName, json, Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch
            {
                // The file alone is enough when the registry is unavailable.
            }
        }

        /// <summary>
        /// Forgets the activation; the trial and the clock's high-water mark stay.
        /// </summary>
        public static void ClearLicense(LicenseState state)
        {
            state.LicenseKey = null;
            state.InstanceId = null;
            state.LicenseToken = null;
            state.LastLicenseValidationUtc = null;
            Save(state);
        }
    }
}
