using System;
using System.IO;
using Licensing;

namespace NozzleTags.Tests
{
    /// <summary>
    /// Points the licence state at a folder of the test run's own (local application data follows
    /// XDG_DATA_HOME off Windows) and empties it.
    /// </summary>
    internal static class LicenseStateFile
    {
        private static readonly string DataHome = Path.Combine(Path.GetTempPath(), "nozzletags-tests-" + Environment.ProcessId);

        public static string PathName => Path.Combine(DataHome, LicenseConfig.DataFolderPath, LicenseConfig.LicenseFileName);

        public static void Reset()
        {
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            if (File.Exists(PathName))
            {
                File.Delete(PathName);
            }
        }
    }
}
