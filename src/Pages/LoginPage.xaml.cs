/*
 * Runs the login screen and its password-reset panel. On construction it restores the saved
 * username and decrypted password, and when both are present it starts a login straight away. A
 * successful login stores the user globally and saves the username, the encrypted password and the
 * server URL to settings. It then navigates to the details page. The forgot-password button
 * requests a reset code and swaps to the reset panel. The change-password button submits the code
 * with the new password, and the back button clears the reset fields and swaps back.
 */
using TellaLor.Models;
using TellaLor.Operations;
using TellaLor.Properties;
using NLog;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;


namespace TellaLor.Pages
{
    public partial class LoginPage : Page
    {
        public LoginPage()
        {
            try
            {
                InitializeComponent();

                tbxUsername.Text = Settings.Default.username;
                pbxPassword.Password = UnprotectPassword(Settings.Default.password);

                if (!string.IsNullOrEmpty(tbxUsername.Text) && !string.IsNullOrEmpty(pbxPassword.Password))
                {
                    // This starts the auto-login without awaiting it, and the handler doesn't read
                    // its null arguments. Exceptions inside the handler are caught there, not by
                    // this try block.
                    btnLogin_Click(null, null);
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, String.Empty);
            }
        }

        private async void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            string username = tbxUsername.Text;
            string password = pbxPassword.Password;

            try
            {

                // A device ID is generated only once and reused afterwards. It reaches disk only
                // through the Save call below, which runs after a successful login.
                if (string.IsNullOrEmpty(Settings.Default.DeviceID))
                {
                    string deviceId = Guid.NewGuid().ToString();

                    Settings.Default.DeviceID = deviceId;
                }

                var api = new ApiOperations();

                User user = await api.AuthenticateUser(username, password, Settings.Default.DeviceID);

                // A null user means the credentials were rejected, and nothing is saved in that
                // case.
                if (user == null)
                {
                    MessageBox.Show("Invalid username or password");
                    return;
                }

                user.volume = Settings.Default.volume;
                user.deviceID = Settings.Default.DeviceID;

                Globals.LoggedInUser = user;

                Settings.Default.username = tbxUsername.Text;
                // Stored through ProtectPassword, so the settings hold Base64 ciphertext instead
                // of the typed text.
                Settings.Default.password = ProtectPassword(pbxPassword.Password);
                Settings.Default.ServerURL = user.serverUrl;

                Settings.Default.Save();

                NavigationService.Navigate(new DetailsPage());
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, $"username:{username}");
            }
        }

        /// <summary>
        /// Encrypts with Windows DPAPI under the current user and Base64-encodes the result so it
        /// fits a string setting. A null password is encrypted as an empty string. Only the same
        /// Windows account can decrypt the result.
        /// </summary>
        private static string ProtectPassword(string password)
        {
            byte[] data = Encoding.UTF8.GetBytes(password ?? string.Empty);
            return Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Reverses ProtectPassword. Null or empty input is returned unchanged. A value that isn't
        /// valid Base64, or that DPAPI can't decrypt (for example plain text, or data from another
        /// account), is also returned as is, and so ends up in the password box.
        /// </summary>
        private static string UnprotectPassword(string stored)
        {
            if (string.IsNullOrEmpty(stored))
            {
                return stored;
            }

            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                return stored;
            }
            catch (CryptographicException)
            {
                return stored;
            }
        }

        private async void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The reset code is requested for the name in the login box, and that name is
                // copied to the reset panel.
                if (!string.IsNullOrEmpty(tbxUsername.Text))
                {
                    var api = new ApiOperations();

                    await api.SendResetCode(tbxUsername.Text);

                    tbxChangeUsername.Text = tbxUsername.Text;
                    pnlLogin.Visibility = Visibility.Hidden;
                    pnlPasswordreset.Visibility = Visibility.Visible;
                }
                else
                {
                    MessageBox.Show("Please enter your username to reset password");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("There was a problem resetting your password. Please contact support.");
                Globals.LogError(ex, $"Error request password code username:{tbxUsername.Text}");
            }

        }

        private void BackToLogin_Click(object sender, RoutedEventArgs e)
        {
            // Clears the code and both new-password boxes so that the next reset starts blank.
            tbxCode.Text = string.Empty;
            pbxChangePassword.Password = string.Empty;
            pbxConfirmPassword.Password = string.Empty;
            pnlLogin.Visibility = Visibility.Visible;
            pnlPasswordreset.Visibility = Visibility.Hidden;
        }

        private async void btnChangePassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is sent unless both entries match.
                if (pbxChangePassword.Password != pbxConfirmPassword.Password)
                {
                    MessageBox.Show("Passwords do no match.");
                    return;
                }

                var api = new ApiOperations();

                // The username comes from the login box, not from the copy in the reset panel.
                var result = await api.UpdatePassword(tbxUsername.Text, pbxChangePassword.Password, tbxCode.Text);

                // Any status other than OK or Unauthorized shows nothing and leaves the reset
                // panel open.
                if (result == HttpStatusCode.OK)
                {
                    MessageBox.Show("Your password has been updated.");

                    pnlLogin.Visibility = Visibility.Visible;
                    pnlPasswordreset.Visibility = Visibility.Hidden;
                }
                else if (result == HttpStatusCode.Unauthorized)
                {
                    MessageBox.Show("You have entered an invalid code or code has been expired.");
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("There was a problem resetting your password. Please contact support.");
                Globals.LogError(ex, $"Error updating password code username:{tbxUsername.Text}");
            }
        }
    }
}
