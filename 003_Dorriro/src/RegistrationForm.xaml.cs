/*
 * Account-creation window that validates the form, then calls
 * DorriRo_SDK.Account.Instance.Register on a separate thread and reports back on the UI thread.
 * UpdateUIStates runs from every field's change handler and enables the register button only while
 * all five fields are non-empty. btnRegister_Click checks the email, the password match and the
 * length, then hands the values to the worker. The outcome is shown in MyDialog, and the window
 * closes only on success.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Dorriro
{
    public partial class RegistrationForm : Window
    {
        App app = (App)Application.Current;

        public RegistrationForm()
        {
            this.InitializeComponent();            
            LocalizeUI();
        }

        private void LocalizeUI()
        {
            FormUtils.LocalizeElement(txtTitle, "Create new account");
        }

        // Provide for window drag in absence of window chrome.
        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // UpdateUIStates has not run yet, so the button stays off until a field changes.
            btnRegister.IsEnabled = false;
        }          

        private bool IsValidEmail(string email)
        {
            System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(@"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})$");
            System.Text.RegularExpressions.Match match = rx.Match(email);
            return match.Success;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            if (!IsValidEmail(txtEmail.Text))
            {
                MyDialog.ShowDialog("Create new account", "Please enter a valid email address.", MessageBoxButton.OK, this);
                return;
            }
            if (txtPassword.Password != txtPassword2.Password)
            {
                MyDialog.ShowDialog("Create new account", "Passwords do not match, please try again.", MessageBoxButton.OK, this);
                return;
            }
            // Checks run as email, match, then length; the first failure shows its message and
            // stops. "12345" is rejected, "123456" accepted.
            if (txtPassword.Password.Length < 6)
            {
                MyDialog.ShowDialog("Create new account", "Password must be at least 6 characters long.", MessageBoxButton.OK, this);
                return;
            }
            // Do registration in back thread
            txtStatus.Visibility = Visibility.Visible;
            btnRegister.IsEnabled = false;

            ParameterizedThreadStart threadStart = new ParameterizedThreadStart((object aParams) =>
            {
                bool success = false;
                string errMsg = "";
                try
                {
                    // The array holds first name, last name, email and password in that order,
                    // passed to Register positionally. Any exception's message becomes the text
                    // shown to the user.
                    string[] strs = (string[])aParams;
                    DorriRo_SDK.Account.Instance.Register(strs[0], strs[1], strs[2], strs[3]);
                    errMsg = "Account created successfully, please login now.";
                    success = true;
                }
                catch (Exception ex)
                {
                    errMsg = ex.Message;
                    System.Diagnostics.Trace.WriteLine(ex.ToString());
                }
                // Controls may only be touched on the UI thread, so the result is posted through
                // the dispatcher. The button is re-enabled in both cases, which lets a failed
                // attempt be retried.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MyDialog.ShowDialog("Create new account", errMsg, MessageBoxButton.OK, this);
                    txtStatus.Visibility = Visibility.Collapsed;
                    btnRegister.IsEnabled = true;
                    if (success)
                    {
                        this.Close();
                    }
                }));
            });
            Thread t = new Thread(threadStart);
            // Field values are read here on the UI thread, since the worker cannot read WPF
            // controls itself. A new Thread is foreground by default, so the process stays alive
            // until Register returns.
            t.Start(new string[] { txtFirstName.Text, txtLastName.Text, txtEmail.Text, txtPassword.Password });
        }

        private void RegisterAsync()
        {

        }

        private void passwordBox1_PasswordChanged(object sender, RoutedEventArgs e)
        {
        }

        private void btnQuit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void txtForgot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void UpdateUIStates()
        {
            btnRegister.IsEnabled = txtFirstName.Text != "" && txtLastName.Text != "" && txtEmail.Text != ""
                && txtPassword.Password != "" && txtPassword2.Password != "";
        }

        private void txtFirstName_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateUIStates();
        }

        private void txtLastName_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateUIStates();
        }

        private void txtEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateUIStates();
        }

        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            UpdateUIStates();
        }

        private void txtPassword2_PasswordChanged(object sender, RoutedEventArgs e)
        {
            UpdateUIStates();
        }
    }
}
