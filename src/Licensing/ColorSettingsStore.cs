/*
 * Keeps a single text color for the current user in the registry and caches it in static fields.
 * The first LoadColor reads all values once through EnsureLoaded, using defaults for anything
 * missing or invalid. Later calls rebuild a Color from the cache without touching the registry.
 * SaveColor writes every value, not only those of the chosen mode, then refreshes the cache so the
 * next LoadColor returns what was saved. The color kind is stored as one of five mode strings.
 */
using System;
using Autodesk.AutoCAD.Colors;

namespace Licensing
{
    internal static class ColorSettingsStore
    {
        private const string RegistryKeyPath = "Software\\AlreNex\\NozzleTags";
        private const string ModeValueName = "TextColorMode";
        private const string IndexValueName = "TextColorIndex";
        private const string RedValueName = "TextColorR";
        private const string GreenValueName = "TextColorG";
        private const string BlueValueName = "TextColorB";
        private const string ColorNameValueName = "TextColorName";
        private const string BookNameValueName = "TextColorBook";

        private const string RgbMode = "Rgb";
        private const string AciMode = "Aci";
        private const string ByLayerMode = "ByLayer";
        private const string ByBlockMode = "ByBlock";
        private const string NamedMode = "Named";

        /// <summary>
        /// Set by EnsureLoaded or SaveColor; once true, the registry is not read again for the rest
        /// of the process.
        /// </summary>
        private static bool _isLoaded;
        /// <summary>
        /// Holds one of the five mode constants, because EnsureLoaded rejects any other saved
        /// string.
        /// </summary>
        private static string _mode;
        private static short _aciIndex;
        private static byte _red;
        private static byte _green;
        private static byte _blue;
        private static string _colorName;
        private static string _bookName;

        public static Color LoadColor()
        {
            EnsureLoaded();

            // ByLayer and ByBlock are rebuilt with index 256 and 0, both inside the range ReadAci
            // accepts.
            if (_mode == ByLayerMode)
            {
                return Color.FromColorIndex(ColorMethod.ByLayer, 256);
            }

            if (_mode == ByBlockMode)
            {
                return Color.FromColorIndex(ColorMethod.ByBlock, 0);
            }

            if (_mode == AciMode)
            {
                return Color.FromColorIndex(ColorMethod.ByAci, _aciIndex);
            }

            // Named mode with a blank color or book name falls through to RGB, using the
            // components SaveColor also stores for named colors.
            if (_mode == NamedMode && !string.IsNullOrWhiteSpace(_colorName) && !string.IsNullOrWhiteSpace(_bookName))
            {
                return Color.FromNames(_colorName, _bookName);
            }

            return Color.FromRgb(_red, _green, _blue);
        }

        public static void SaveColor(Color color)
        {
            // A null color is ignored, leaving both the registry and the cache unchanged.
            if (color == null)
            {
                return;
            }

            string mode;
            // Values unused by the chosen mode stay 0 or empty and are still written, so values
            // left from an earlier mode are replaced.
            short aciIndex = 0;
            byte red = 0;
            byte green = 0;
            byte blue = 0;
            string colorName = string.Empty;
            string bookName = string.Empty;

            if (color.IsByLayer)
            {
                mode = ByLayerMode;
            }
            else if (color.IsByBlock)
            {
                mode = ByBlockMode;
            }
            else if (color.IsByAci)
            {
                mode = AciMode;
                aciIndex = color.ColorIndex;
            }
            else if (color.HasBookName && color.HasColorName)
            {
                mode = NamedMode;
                colorName = color.ColorName ?? string.Empty;
                bookName = color.BookName ?? string.Empty;
                red = color.Red;
                green = color.Green;
                blue = color.Blue;
            }
            else
            {
                mode = RgbMode;
                red = color.Red;
                green = color.Green;
                blue = color.Blue;
            }

            // CreateSubKey opens the key, or creates it if it is absent.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
            {
                if (key != null)
                {
                    key.SetValue(ModeValueName, mode, Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue(IndexValueName, (int)aciIndex, Microsoft.Win32.RegistryValueKind.DWord);
                    key.SetValue(RedValueName, (int)red, Microsoft.Win32.RegistryValueKind.DWord);
                    key.SetValue(GreenValueName, (int)green, Microsoft.Win32.RegistryValueKind.DWord);
                    key.SetValue(BlueValueName, (int)blue, Microsoft.Win32.RegistryValueKind.DWord);
                    key.SetValue(ColorNameValueName, colorName, Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue(BookNameValueName, bookName, Microsoft.Win32.RegistryValueKind.String);
                }
            }

            // The cache is updated even when no key came back, so the saved color stays in effect
            // for this process.
            _mode = mode;
            _aciIndex = aciIndex;
            _red = red;
            _green = green;
            _blue = blue;
            _colorName = colorName;
            _bookName = bookName;
            _isLoaded = true;
        }

        private static void EnsureLoaded()
        {
            if (_isLoaded)
            {
                return;
            }

            // Defaults are set before the registry read: RGB mode, black, and index 7. Any value
            // that is missing or out of range keeps its default.
            _mode = RgbMode;
            _aciIndex = 7;
            _red = 0;
            _green = 0;
            _blue = 0;
            _colorName = string.Empty;
            _bookName = string.Empty;

            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    if (key != null)
                    {
                        string savedMode = key.GetValue(ModeValueName) as string;
                        // A missing or unknown mode string leaves Rgb in place.
                        if (savedMode == ByLayerMode || savedMode == AciMode || savedMode == RgbMode || savedMode == ByBlockMode || savedMode == NamedMode)
                        {
                            _mode = savedMode;
                        }

                        _aciIndex = ReadAci(key, IndexValueName, 7);
                        _red = ReadByte(key, RedValueName, 0);
                        _green = ReadByte(key, GreenValueName, 0);
                        _blue = ReadByte(key, BlueValueName, 0);
                        _colorName = key.GetValue(ColorNameValueName, string.Empty) as string ?? string.Empty;
                        _bookName = key.GetValue(BookNameValueName, string.Empty) as string ?? string.Empty;
                    }
                }
            }
            catch
            {
                // Color defaults are acceptable when the registry is unavailable.
            }

            // Marked loaded even after a failed read, so the registry is not tried again and the
            // defaults stay.
            _isLoaded = true;
        }

        private static byte ReadByte(Microsoft.Win32.RegistryKey key, string valueName, byte defaultValue)
        {
            object value = key.GetValue(valueName);
            int parsed;
            // The value goes through ToString, so both DWORD and string entries parse; anything
            // outside 0 to 255, such as 300, yields the default.
            if (value != null && int.TryParse(value.ToString(), out parsed) && parsed >= 0 && parsed <= 255)
            {
                return (byte)parsed;
            }

            return defaultValue;
        }

        private static short ReadAci(Microsoft.Win32.RegistryKey key, string valueName, short defaultValue)
        {
            object value = key.GetValue(valueName);
            short parsed;
            // Accepts 0 to 256; a stored -1 or 300 yields the default, which EnsureLoaded passes
            // as 7.
            if (value != null && short.TryParse(value.ToString(), out parsed) && parsed >= 0 && parsed <= 256)
            {
                return parsed;
            }

            return defaultValue;
        }
    }
}
