/*
 * Dialog for the single setting app.UseVMR9, shown as a checkbox. Window_Loaded copies the current
 * value into the checkbox. OK writes it back, saves the settings and closes with DialogResult
 * true. Cancel and Escape set DialogResult false, which closes the window without saving.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Net.Sockets;

namespace Dorriro
{
    /// <summary>
    /// Advanced Settings for advanced users.
    /// </summary>
    public partial class AdvancedSettingsForm : Window
    {
        App app = (App)Application.Current;

        public AdvancedSettingsForm()
        {
            this.InitializeComponent();
            LocalizeUI();
            if (!app.UseTransparentWin)
            {
                AllowsTransparency = false;
                Shdw.Margin = new Thickness(1);
            }
        }

        // Load up localized strings 
        private void LocalizeUI()
        {
            btnOK.Content = SeldaDex.Localize.Instance.Translate("OK", app.Language);
            btnCancel.Content = SeldaDex.Localize.Instance.Translate("Cancel", app.Language);
            // One FontFamily built from app.DefaultFontName is shared by the label, the checkbox
            // and both buttons.
            FontFamily fm = new FontFamily(app.DefaultFontName);
            lblSettings.FontFamily = fm;
            chkVMR.FontFamily = fm;
            btnOK.FontFamily = fm;
            btnCancel.FontFamily = fm;

        }

        // Provide for window drag in absence of window chrome.
        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            chkVMR.IsChecked = app.UseVMR9;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            app.UseVMR9 = chkVMR.IsChecked == true;
            app.SaveSettings();
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.DialogResult = false;
            }
        }
    }
}
