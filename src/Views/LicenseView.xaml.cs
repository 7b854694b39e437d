using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ModbusTool.License;

namespace ModbusTool.Views
{
    /// <summary>
    /// Interaction logic for LicenseView.xaml
    /// </summary>
    public partial class LicenseView : Window
    {
        public LicenseView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Activation button click.
        /// </summary>
        private void BtnActivation_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute must be true on .NET 6 for a URL to open in the default browser,
            // because its default there is false.
            string link = "https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=YOUR_BUTTON_ID";

            // use shell execute to start default application for a given type 
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });

            // close window
            Close();
        }

        private void txtKey_KeyUp(object sender, KeyEventArgs e)
        {
            License.License license = new License.License();

            // Checked on every key release, so the window closes as soon as the typed or pasted
            // text forms a valid key. A new License is created for each check.
            if(license.ApplyLicenseKey(txtKey.Text))
            {
                MessageBox.Show("Valid license. Thanks you for your donation.", "License");
                Close();
            }
        }
    }
}
