/*
 * Lets the user pick the tag text color with the AutoCAD color dialog and previews it live. The
 * window starts from ColorSettingsStore.LoadColor and works on a private copy. On Save it exposes
 * another copy through SelectedColor and sets SettingsSaved; Cancel leaves SettingsSaved false.
 * The window itself never writes the color back to the store.
 */
using System;
using System.Windows;
using System.Windows.Media;


using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Windows;

using Licensing;

namespace AlreNex.NozzleTags.Windows
{
    public partial class SettingsWindow : System.Windows.Window
    {
        /// <summary>
        /// Working color changed by the dialog; callers see it only through SelectedColor after
        /// Save.
        /// </summary>
        private Autodesk.AutoCAD.Colors.Color _selectedColor;
        public bool SettingsSaved { get; private set; }
        public Autodesk.AutoCAD.Colors.Color SelectedColor { get; private set; }

        public SettingsWindow()
        {
            InitializeComponent();
            _selectedColor = ColorSettingsStore.LoadColor();
            UpdatePreview();
        }

        private void SelectColor_Click(object sender, RoutedEventArgs e)
        {
            ColorDialog dialog = new ColorDialog();
            // Allows ByBlock and ByLayer choices, which UpdatePreview and GetColorDescription
            // handle apart from RGB colors.
            dialog.IncludeByBlockByLayer = true;
            // Clones are passed in and taken back out, so the dialog and this window never share
            // one Color instance.
            dialog.Color = CloneColor(_selectedColor);

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            _selectedColor = CloneColor(dialog.Color);
            UpdatePreview();
            // Window.Activate brings this window back to the front after the modal dialog closes.
            Activate();
        }

        private void UpdatePreview()
        {
            // Returns early when no color is set or the preview element is not yet available.
            if (_selectedColor == null || TagPreviewText == null)
            {
                return;
            }

            byte r;
            byte g;
            byte b;

            // ByLayer and ByBlock carry no fixed RGB here, so the preview uses a light grey of
            // 235, 235, 235 instead.
            if (_selectedColor.IsByLayer || _selectedColor.IsByBlock)
            {
                r = 235;
                g = 235;
                b = 235;
            }
            else
            {
                r = _selectedColor.Red;
                g = _selectedColor.Green;
                b = _selectedColor.Blue;
            }

            SolidColorBrush brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            // Frozen so the single brush can be shared by the preview text and the swatch.
            brush.Freeze();
            TagPreviewText.Foreground = brush;
            SelectedColorSwatch.Background = brush;
            SelectedColorText.Text = GetColorDescription(_selectedColor);
        }

        private static string GetColorDescription(Autodesk.AutoCAD.Colors.Color color)
        {
            // Checks run in the order ByLayer, ByBlock, color index, named book color, then true
            // color. For example, index 1 reads "AutoCAD Color Index: 1", and RGB 255, 0, 0
            // without names reads "True Color: RGB(255, 0, 0)".
            if (color.IsByLayer)
            {
                return "ByLayer";
            }

            if (color.IsByBlock)
            {
                return "ByBlock";
            }

            if (color.IsByAci)
            {
                return "AutoCAD Color Index: " + color.ColorIndex;
            }

            if (color.HasBookName && color.HasColorName)
            {
                return color.ColorName + " (" + color.BookName + ")";
            }

            return string.Format("True Color: RGB({0}, {1}, {2})", color.Red, color.Green, color.Blue);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            SelectedColor = CloneColor(_selectedColor);
            SettingsSaved = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            SettingsSaved = false;
            Close();
        }

        private static Autodesk.AutoCAD.Colors.Color CloneColor(Autodesk.AutoCAD.Colors.Color color)
        {
            if (color == null)
            {
                // A null color becomes black true color rather than null, so Save never exposes
                // null.
                return Autodesk.AutoCAD.Colors.Color.FromRgb(0, 0, 0);
            }

            return (Autodesk.AutoCAD.Colors.Color)color.Clone();
        }
    }
}
