using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlreNex.NozzleTags.Ribbon
{
    public static partial class RibbonCreator
    {
        /// <summary>
        /// Loads a PNG that the build embeds as a WPF resource under Resources.
        /// </summary>
        private static ImageSource LoadImage(string imageName)
        {
            return new BitmapImage(new Uri("pack://application:,,,/NozzleTags;component/AlreNex/NozzleTags/Resources/" + imageName, UriKind.Absolute));
        }
    }
}
