/*
 * Shows a password prompt when the stored PRIVATE setting is "true". If no password hash is stored
 * yet, a second box appears and the control acts as setup: both entries must match and be longer
 * than six characters, then a salt and a hash are generated and stored. Otherwise the entry is
 * hashed with the stored salt and compared with the stored hash, and the control hides on a match.
 * ShowPrompt must run first, because it sets the mode flags the handlers read.
 */
using JalneLor.Crypto;
using JalneLor.Model;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalneLor.Components
{
    /// <summary>
    /// Interaction logic for PasswordInput.xaml
    /// </summary>
    public partial class PasswordInput : UserControl
    {
        bool pwdSet;
        /// <summary>
        /// True when a PWD key exists. The click and change handlers use it to choose login over
        /// setup.
        /// </summary>
        bool hasPwdHash;
        MainWindow mw;
        public PasswordInput()
        {
            InitializeComponent();
        }
        /// <summary>
        /// True when the current application is not this app's App type, for example inside the
        /// designer; in that case ShowPrompt skips the settings reads.
        /// </summary>
        public static bool InDesignMode() => !(Application.Current is App app);
        public void ShowPrompt(MainWindow mainWindow)
        {
            mw = mainWindow;
            try
            {
                if (!InDesignMode())
                {
                    pwdSet = DBSettings.GetKey("PRIVATE") == "true";
                    if (pwdSet)
                    {
                        Visibility = Visibility.Visible;
                        password1.Focus();
                    }
                    // Read even when the prompt stays hidden, so the mode is set either way.
                    hasPwdHash = DBSettings.GetKey("PWD") != null;
                    if (!hasPwdHash)
                    {
                        password2.Visibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception ex)
            {
                Errors.Log(null, ex);
            }
        }

        private void btnPassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (hasPwdHash)
                {
                    var salt = DBSettings.GetKey("SALT");
                    var hashStored = DBSettings.GetKey("PWD");
                    // Rehashes the entry with the stored salt. Only an exact match with the stored
                    // string unlocks; a mismatch leaves the prompt open with no message.
                    var hash = SecureData.VerifyPassword(password1.Password, salt);
                    if (hash == hashStored)
                    {
                        Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    // Setup stores the new hash and salt and unlocks at once. In this mode the
                    // button is enabled only after ValidatePwds accepts the pair.
                    var (salt, hash) = SecureData.GenerateKeys(password2.Password);
                    DBSettings.SetKey("PWD", hash);
                    DBSettings.SetKey("SALT", salt);
                    Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                Errors.Log(null, ex);
            }
        }

        private void password1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && btnPassword.IsEnabled)
            {
                // Enter acts like the button only while the button is enabled, so the same checks
                // apply. The null arguments are harmless because the click handler never reads
                // them.
                btnPassword_Click(this, null);
            }
        }

        private void password2_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && btnPassword.IsEnabled)
            {
                btnPassword_Click(this, null);
            }
        }

        private void ValidatePwds()
        {
            // Six characters or fewer count as short; a seven-character password passes.
            if (password2.Password.Length <= 6)
            {
                txtPwdError.Text = "Heslo je krátké";
            }
            else
            {
                txtPwdError.Text = "";
            }
            // Runs after the length check, so a mismatch message replaces the short-password
            // message.
            if (password1.Password != password2.Password)
            {
                txtPwdError.Text = "Hesla si neodpovídají";
            }

            if (password1.Password == password2.Password && password2.Password.Length > 6)
            {
                btnPassword.IsEnabled = true;
            }
            else
            {
                btnPassword.IsEnabled = false;
            }
        }

        private void password1_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (!hasPwdHash)
            {
                ValidatePwds();
            }
            else
            {
                // In login mode any change enables the button, and the hash comparison does the
                // actual check.
                btnPassword.IsEnabled = true;
                return;
            }
        }

        private void password2_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ValidatePwds();
        }
    }
}
