/*
 * Sign-in window that authenticates through the shared DorriRo_SDK.Account.Instance. Window_Loaded
 * fills in the user name and, when a password is kept, enough text to enable OK. btnOK_Click
 * hashes a newly typed password with the salt, calls Authenticate and acts on Status. The
 * passwordChanged flag links the two: it decides whether the stored password is replaced.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.IO;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Dorriro
{
    public partial class AccountForm : Window
    {
        public PageStories PageStories { get; set; }

        App app = (App)Application.Current;
        /// <summary>
        /// Set by every change to the password box; while false, btnOK_Click keeps the password the
        /// account already holds instead of hashing the box's text.
        /// </summary>
        private bool passwordChanged = false;

        public AccountForm()
        {
            this.InitializeComponent();
            // AllowsTransparency can only change before the window is shown, so it is set in the
            // constructor, with a 1-pixel shadow margin for the opaque window.
            if (!app.UseTransparentWin)
            {
                AllowsTransparency = false;
                Shdw.Margin = new Thickness(1);
            }
            LocalizeUI();
        }

        private void LocalizeUI()
        {
            FormUtils.LocalizeElement(txtTitle, "Sign in");
            FormUtils.LocalizeElement(lblUsername, "Username");
            FormUtils.LocalizeElement(lblPassword, "Password");
            FormUtils.LocalizeElement(chkSavePassword, "Save password");
            FormUtils.LocalizeElement(txtForgot, "Forgot password?");
            FormUtils.LocalizeElement(txtRegister, "Create account");
            FormUtils.LocalizeElement(btnOK, "OK");
        }

        // Provide for window drag in absence of window chrome.
        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// The 16 MD5 bytes of the UTF-8 input format as "AB-CD-…" (47 characters); removing the
        /// hyphens leaves 32 uppercase hex digits, which the caller lowercases.
        /// </summary>
        private string GetHash(string input)
        {
            MD5 md5Hash = MD5.Create();
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
            return BitConverter.ToString(data).Replace("-", "");
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The name is stored before the salt is requested; the salt is then appended to the
            // typed password before hashing.
            DorriRo_SDK.Account.Instance.UserName = txtName.Text;
            string salt = DorriRo_SDK.Account.Instance.GetSalt();
            Trace.WriteLine("Salt = " + salt);
            if (passwordChanged)
            {
                DorriRo_SDK.Account.Instance.Password  = GetHash(passwordBox1.Password + salt).ToLower();
            }
            DorriRo_SDK.Account.Instance.Authenticate();
            Trace.WriteLine("Account Status = " + DorriRo_SDK.Account.Instance.Status);
            // Status 1 or more closes the dialog as signed in, -1 and 0 show their messages, and
            // any other value leaves the form open silently.
            if (DorriRo_SDK.Account.Instance.Status >= 1)
            {
                DialogResult = true;
            }
            else if (DorriRo_SDK.Account.Instance.Status == -1)
            {
                MyDialog.ShowDialog("Sign in", "Unable to connect to DorriRo.com server. Please check your firewall settings or contact your administrator.", MessageBoxButton.OK, this);
            }
            else if (DorriRo_SDK.Account.Instance.Status == 0)
            {
                MyDialog.ShowDialog("Sign in", "Wrong user name or password, please try again. If you forget your password you can visit DorriRo.com website to retrieve it.", MessageBoxButton.OK, this);
            }
            // The save-password choice is stored whatever the outcome, failed attempts included.
            app.SavePassword = chkSavePassword.IsChecked == true;
            app.SaveSettings();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            chkSavePassword.IsChecked = app.SavePassword;
            if (app.IsSchoolVersion)
            {
                chkSavePassword.IsChecked = false;
                rowAccount.Visibility = Visibility.Hidden;
                try
                {
                    System.Security.Principal.IIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                    string name = identity.Name;
                    string[] tokens = name.Split(new char[] { '\\', '/' });
                    if (tokens.Length > 0)
                        txtName.Text = tokens[tokens.Length - 1];
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                    Trace.WriteLine(ex.ToString());
                }
            }
            else
            {
                txtName.Text = DorriRo_SDK.Account.Instance.UserName;
            }
            // With saving off, the stored password is cleared so the branch below shows an empty,
            // focused box.
            if (!app.SavePassword)
            {
                DorriRo_SDK.Account.Instance.Password = "";
            }
            if (txtName.Text == "")
            {
                txtName.Focus();
            }
            else
            {
                if (DorriRo_SDK.Account.Instance.Password == "")
                {
                    passwordBox1.Password = "";
                    passwordBox1.Focus();
                }
                else
                {
                    // Focus stays on the name box because focusing the password box would clear it
                    // through passwordBox1_GotFocus. Setting Password raises PasswordChanged, so
                    // the flag is reset afterwards to keep the stored password.
                    txtName.Focus();
                    passwordBox1.Password = "123456789";
                    passwordChanged = false;
                }
            }
            btnOK.IsEnabled = txtName.Text.Length > 0 && passwordBox1.Password.Length > 0;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Closes without setting DialogResult after flagging app.ShutdownRequested, the
                // same as btnQuit_Click.
                app.ShutdownRequested = true;
                this.Close();
            }
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(app.RegisterPageURL);
        }

        private void txtName_TextChanged(object sender, TextChangedEventArgs e)
        {
            btnOK.IsEnabled = txtName.Text.Length > 0 && passwordBox1.Password.Length > 0;
            if (btnOK.IsEnabled)
            {
                // Makes Enter trigger OK once both fields are filled; IsDefault is not cleared
                // when they empty again.
                btnOK.IsDefault = true;
            }
        }

        private void passwordBox1_PasswordChanged(object sender, RoutedEventArgs e)
        {
            passwordChanged = true;
            btnOK.IsEnabled = txtName.Text.Length > 0 && passwordBox1.Password.Length > 0;
        }

        private void txtRegister_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string registerUrl = app.RegisterPageURL;
            // Only zh-CN gets the lang query appended; btnRegister_Click opens the bare URL.
            if (app.Language == "zh-CN") registerUrl += "?lang=zh-CN";
            System.Diagnostics.Process.Start(registerUrl);
        }

        private void btnQuit_Click(object sender, RoutedEventArgs e)
        {
            app.ShutdownRequested = true;
            this.Close();
        }

        private void txtForgot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string forgotUrl = app.PasswordResetURL;
            if (app.Language == "zh-CN") forgotUrl += "?lang=zh-CN";
            System.Diagnostics.Process.Start(forgotUrl);
        }

        private void passwordBox1_GotFocus(object sender, RoutedEventArgs e)
        {
            // Entering the box discards any text in it, including what Window_Loaded filled in;
            // the resulting PasswordChanged marks the password as changed, so OK hashes whatever
            // is typed next.
            passwordBox1.Password = "";
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }
    }
}
