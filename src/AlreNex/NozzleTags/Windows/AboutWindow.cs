/*
 * Small informational dialog: one button closes it, and another asks the shell to open the privacy
 * policy page in the default browser, showing a message box with the address instead if that
 * launch throws.
 */
using System.Diagnostics;
using System.Windows;

namespace AlreNex.NozzleTags.Windows
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void PrivacyPolicy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute set to true lets the shell hand a web address to the default
                // browser; without it Process.Start would treat the name as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://vendor.example/privacy.html",
                    UseShellExecute = true
                });
            }
            catch
            {
                MessageBox.Show(
                    "Unable to open the Privacy Policy in the default browser.\n\nhttps://vendor.example/privacy.html",
                    "Northwind Nozzle Tags",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
    }
}
