/*
 * Asks where to publish and exposes the answer as two flags, ToLocal and ToPortfolio, to be read
 * after the dialog closes. btnPublish_Click turns the checked radio button into the flags and
 * closes with DialogResult true. Cancel and Escape close without setting either flag, leaving both
 * false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace Dorriro
{
    /// <summary>
    /// Lets the user choose the publishing destination: local drive, Portfolio, or both.
    /// </summary>
    public partial class PublishTargetDialog : Window
    {
        /// <summary>
        /// Both start false and are set only to true, and only by btnPublish_Click.
        /// </summary>
        private bool local, portfolio;

        public bool ToLocal
        {
            get
            {
                return local;
            }
        }

        public bool ToPortfolio
        {
            get
            {
                return portfolio;
            }
        }

        public PublishTargetDialog()
        {
            this.InitializeComponent();

            LocalizeUI();
        }

        private void LocalizeUI()
        {
            App app = (App)Application.Current;
            txtTitle.Text = SeldaDex.Localize.Instance.Translate("Choose Your Publishing Destination", app.Language);
            rbLocal.Content = SeldaDex.Localize.Instance.Translate("Save to local drive", app.Language);
            rbBoth.Content = SeldaDex.Localize.Instance.Translate("Save to both local drive and Portfolio", app.Language);
            btnPublish.Content = SeldaDex.Localize.Instance.Translate("OK", app.Language);
            btnCancel.Content = SeldaDex.Localize.Instance.Translate("Cancel", app.Language);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        // Provide for window drag in absence of window chrome.
        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Closing without a DialogResult makes ShowDialog return false, the same as
                // Cancel.
                this.Close();
            }
        }

        private void btnPublish_Click(object sender, RoutedEventArgs e)
        {
            // The local and Portfolio buttons each set one flag; any other state, the both-option
            // or no button checked, sets both.
            if (rbLocal.IsChecked == true) local = true;
            else if (rbPortfolio.IsChecked == true) portfolio = true;
            else local = portfolio = true;
            this.DialogResult = true;
        }
    }
}
