// Stand-in for AutoCAD's colours and its Select Color dialog. Not the host's code; it lets the
// plug-in run outside AutoCAD.
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer = 192,
        ByBlock = 193,
        ByColor = 194,
        ByAci = 195,
    }

    /// <summary>
    /// Index colours keep no RGB of their own here, and a named colour keeps the RGB it was
    /// given or none: no palette or colour book is looked up.
    /// </summary>
    public sealed class Color : ICloneable
    {
        public ColorMethod ColorMethod { get; private set; }
        public short ColorIndex { get; private set; }
        public byte Red { get; private set; }
        public byte Green { get; private set; }
        public byte Blue { get; private set; }
        public string ColorName { get; private set; }
        public string BookName { get; private set; }

        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool HasColorName => !string.IsNullOrEmpty(ColorName);
        public bool HasBookName => !string.IsNullOrEmpty(BookName);

        public static Color FromRgb(byte red, byte green, byte blue) =>
            new Color { ColorMethod = ColorMethod.ByColor, Red = red, Green = green, Blue = blue };

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) =>
            new Color { ColorMethod = colorMethod, ColorIndex = colorIndex };

        public static Color FromNames(string colorName, string bookName) =>
            new Color { ColorMethod = ColorMethod.ByColor, ColorName = colorName, BookName = bookName };

        public object Clone() => MemberwiseClone();
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>Shows the Windows Forms colour picker and gives back its choice as a true colour.</summary>
    public class ColorDialog
    {
        public bool IncludeByBlockByLayer { get; set; }
        public Colors.Color Color { get; set; }

        public System.Windows.Forms.DialogResult ShowDialog()
        {
            using System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog();
            if (Color != null)
            {
                dialog.Color = System.Drawing.Color.FromArgb(Color.Red, Color.Green, Color.Blue);
            }

            System.Windows.Forms.DialogResult result = dialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                Color = Colors.Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
            }

            return result;
        }
    }
}
