/*
 * Shows the license state reported by LicenseGate and lets the user activate a key, deactivate
 * this PC or open the purchase page. ApplyDecision turns a LicenseStatus into the title text,
 * title color, message and which controls are usable. It is rerun with a fresh
 * LicenseGate.GetStatus() after every successful activation or deactivation. AccessGranted is
 * exposed for the code that opens the window, and ApplyDecision resets it from each status it
 * shows.
 */
using System;
using System.Windows;
using System.Windows.Media;


using Licensing;

namespace AlreNex.NozzleTags.Windows
{
    public partial class LicenseWindow : Window
    {
        /// <summary>
        /// Follows the Allowed flag of the most recently applied status, so after an action it
        /// reflects the status fetched afterwards rather than the action's own outcome.
        /// </summary>
        public bool AccessGranted { get; private set; }

        /// <summary>
        /// A null decision makes the window fetch the current status itself, so callers may pass a
        /// status they already hold or none.
        /// </summary>
        internal LicenseWindow(LicenseStatus decision)
        {
            InitializeComponent();
            ApplyDecision(decision ?? LicenseGate.GetStatus());
        }

        private void ApplyDecision(LicenseStatus decision)
        {
            AccessGranted = decision.Allowed;
            ActionMessage.Text = string.Empty;

            // For the Inactive kind the key box and Activate button are disabled and Deactivate is
            // shown; the early return skips the re-enabling below, which every other kind goes
            // through.
            if (decision.Kind == LicenseStatus2.Inactive)
            {
                StatusTitle.Text = "Lifetime license active";
                StatusTitle.Foreground = new SolidColorBrush(Color.FromRgb(102, 220, 158));
                StatusMessage.Text = "Northwind Nozzle Tags is activated on this PC.";
                LicenseKeyBox.IsEnabled = false;
                ActivateButton.IsEnabled = false;
                DeactivateButton.Visibility = Visibility.Visible;
                return;
            }

            LicenseKeyBox.IsEnabled = true;
            ActivateButton.IsEnabled = true;
            DeactivateButton.Visibility = Visibility.Collapsed;

            // Active shows the trial text built from TrialDaysRemaining, so a value of 9 reads "9
            // day(s) remaining..."; Expired asks for a key; any other kind shows the status's own
            // Message under an orange title.
            switch (decision.Kind)
            {
                case LicenseStatus2.Active:
                    StatusTitle.Text = "14-day free trial";
                    StatusTitle.Foreground = new SolidColorBrush(Color.FromRgb(242, 242, 242));
                    StatusMessage.Text = decision.TrialDaysRemaining + " day(s) remaining. You can continue using all Nozzle Tags features.";
                    break;
                case LicenseStatus2.Expired:
                    StatusTitle.Text = "Trial ended";
                    StatusTitle.Foreground = new SolidColorBrush(Color.FromRgb(239, 91, 96));
                    StatusMessage.Text = "Your 14-day free trial has ended. Enter the lifetime license key from your purchase email to continue.";
                    break;
                default:
                    StatusTitle.Text = "License verification required";
                    StatusTitle.Foreground = new SolidColorBrush(Color.FromRgb(239, 170, 91));
                    StatusMessage.Text = decision.Message;
                    break;
            }
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            // A null Text becomes empty and surrounding whitespace is trimmed, so a key pasted
            // with spaces is sent bare and an all-blank entry stops here without calling
            // LicenseGate.
            string key = (LicenseKeyBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                SetAction("Enter a license key first.", true);
                return;
            }

            // The Activate button stays disabled only while LicenseGate.Activate runs and is
            // re-enabled before the result is checked, so a failed attempt can be retried at once.
            ActivateButton.IsEnabled = false;
            SetAction("Checking license...", false);

            ActivationResult result = LicenseGate.Activate(key);
            ActivateButton.IsEnabled = true;

            if (!result.Success)
            {
                // A failure that carries no Error text of its own gets a generic message.
                SetAction(result.Error ?? "License activation failed.", true);
                return;
            }

            // Set before ApplyDecision, which then replaces it with the Allowed flag of the
            // freshly fetched status.
            AccessGranted = true;
            SetAction("License activated successfully.", false);
            ApplyDecision(LicenseGate.GetStatus());
        }

        private void Deactivate_Click(object sender, RoutedEventArgs e)
        {
            // Deactivation needs an explicit Yes; No or closing the box returns without touching
            // the license.
            MessageBoxResult answer = MessageBox.Show(
                this,
                "Deactivate this license on the current PC? You can then activate it on another PC.",
                "Deactivate License",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            DeactivateButton.IsEnabled = false;
            DeactivationResult result = LicenseGate.Deactivate();
            DeactivateButton.IsEnabled = true;

            if (!result.Success)
            {
                SetAction(result.Error ?? "License deactivation failed.", true);
                return;
            }

            // Cleared here, then ApplyDecision reassigns it from the status read after
            // deactivation.
            AccessGranted = false;
            SetAction("License deactivated on this PC.", false);
            ApplyDecision(LicenseGate.GetStatus());
        }

        private void Buy_Click(object sender, RoutedEventArgs e)
        {
            LicenseGate.OpenPurchasePage();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Red marks errors and grey marks progress or success, both on the single ActionMessage
        /// line shared by every action.
        /// </summary>
        private void SetAction(string text, bool isError)
        {
            ActionMessage.Text = text;
            ActionMessage.Foreground = new SolidColorBrush(isError
                ? Color.FromRgb(239, 105, 110)
                : Color.FromRgb(183, 187, 195));
        }
    }
}
