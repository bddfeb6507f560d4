/*
 * Window that asks for an email address and requests a password reset on a background thread. The
 * field is prefilled with the account user name when it matches the same email pattern that is
 * checked before sending. While the request runs, the status text is shown and Reset is disabled.
 * A UI-thread callback then shows the result, re-enables the button and closes the window on
 * success. Quit marks the application for shutdown before closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Diagnostics;
using System.Threading;

using System.Text.RegularExpressions;

using DorriRo_SDK;

namespace Dorriro
{
    /// <summary>
    /// Interaction logic for ResetPasswordForm.xaml
    /// </summary>
    public partial class ResetPasswordForm : Window
    {
        /// <summary>
        /// The direct cast throws if the current application is not an App.
        /// </summary>
        App app = (App)App.Current;

        public ResetPasswordForm()
        {
            InitializeComponent();

            // The user name is shown only when it looks like an email address, because the reset
            // request takes an email.
            if (IsValidEmail(Account.Instance.UserName))
            {
                txtEmail.Text = Account.Instance.UserName;
            }

            LocalizeUI();
        }

        private void LocalizeUI()
        {
            FormUtils.LocalizeElement(txtTitle, "Reset password");
            FormUtils.LocalizeElement(btnReset, "Reset");
        }

        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(Globals.Instance.RegisterURL);
        }

        private void txtEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Reset is enabled only for non-empty text. Making it the default button lets Enter
            // trigger it, and nothing sets IsDefault back to false.
            btnReset.IsEnabled = txtEmail.Text.Length > 0;
            if (btnReset.IsEnabled)
            {
                btnReset.IsDefault = true;
            }
        }

        private void passwordBox1_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Only the email length is checked here. The password content plays no part.
            btnReset.IsEnabled = txtEmail.Text.Length > 0;
        }

        private void txtRegister_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            
        }

        private void btnQuit_Click(object sender, RoutedEventArgs e)
        {
            app.ShutdownRequested = true;
            this.Close();
        }

        private void txtForgot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private bool IsValidEmail(string email)
        {
            Regex regex = new Regex(@"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})$"); 
            return regex.Match(email).Success;
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {

            // An invalid address returns before the button is disabled, so the form stays
            // editable.
            if (!IsValidEmail(txtEmail.Text))
            {
                MyDialog.ShowDialog("Reset password", "Please enter a valid email address.", MessageBoxButton.OK, this);
                return;
            }

            txtStatus.Visibility = System.Windows.Visibility.Visible;
            btnReset.IsEnabled = false;

            // The request runs off the UI thread so the window stays responsive. Controls must not
            // be touched here, so the result is handed back through the Dispatcher.
            Thread connectionThread = new Thread(new ParameterizedThreadStart((email) =>
            {
                String msg = "";
                bool success = false;
                
                try
                {
                    // Any exception becomes the message shown to the user, and success stays
                    // false.
                    Account.Instance.ResetPassword((String)email);
                    msg = "The new password has been sent to your email address, please check.";
                    success = true;
                }
                catch (Exception exp)
                {
                    Trace.WriteLine(exp.ToString());
                    msg = exp.Message;
                }

                // BeginInvoke queues the dialog, the status reset and the optional close onto the
                // UI thread.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MyDialog.ShowDialog("Reset password", msg, MessageBoxButton.OK, this);
                    txtStatus.Visibility = System.Windows.Visibility.Hidden;
                    btnReset.IsEnabled = true;
                    if (success)
                    {
                        this.Close();
                    }
                }));
            }));
                
            // The text is read on the UI thread and passed in as the thread parameter.
            connectionThread.Start(txtEmail.Text);
        }
    }
}
