/*
 * Settings dialog that loads the running App's options into its controls when the window loads,
 * and writes them back only when OK is pressed. The OK handler checks the projects location, the
 * stories folder and the proxy port, and returns early, leaving the dialog open, on the first
 * check that fails. After the checks it saves the changed values and reports success through
 * DialogResult. Cancel and Escape close the dialog with a false result. Browse buttons and
 * checkbox handlers only edit the controls, so nothing is applied until OK.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Forms;

using Microsoft.Win32;

namespace Dorriro
{
    /// <summary>
    /// Interaction logic for SettingsForm.xaml
    /// </summary>
    public partial class SettingsForm : Window
    {
        /// <summary>
        /// The running application object, which supplies the starting values and receives the
        /// edited settings.
        /// </summary>
        App app = (App)(System.Windows.Application.Current);

        public SettingsForm()
        {
            InitializeComponent();

            LocalizeUI();

            // WPF only lets AllowsTransparency change before the window is shown, so it is set
            // here in the constructor. The one-unit margin on Shdw replaces the drop-shadow
            // spacing when the window is opaque.
            if (!app.UseTransparentWin)
            {
                AllowsTransparency = false;
                Shdw.Margin = new Thickness(1);
            }
        }

        /// <summary>
        /// Translates every caption into the current app language and applies the app's default
        /// font. The two Browse buttons share one translated string.
        /// </summary>
        void LocalizeUI()
        {
            chkAutoUpdate.Content = SeldaDex.Localize.Instance.Translate("Auto Check For Update", app.Language);
            chkWinXP.Content = SeldaDex.Localize.Instance.Translate("Windows XP Compatible Mode", app.Language);
            chkAutoProxy.Content = SeldaDex.Localize.Instance.Translate("Automatically Detect Proxy Settings", app.Language);
            lblLocation.Text = SeldaDex.Localize.Instance.Translate("Projects Location", app.Language) + ":";

            lblSettings.Text = SeldaDex.Localize.Instance.Translate("Settings", app.Language);
            btnBrowse.Content = SeldaDex.Localize.Instance.Translate("Browse...", app.Language);
            btnBrowse2.Content = SeldaDex.Localize.Instance.Translate("Browse...", app.Language);

            lblLang.Text = SeldaDex.Localize.Instance.Translate("Language", app.Language);
            chkDefaultFolder.Content = SeldaDex.Localize.Instance.Translate("Use Default Stories Folder", app.Language);

            btnOK.Content = SeldaDex.Localize.Instance.Translate("OK", app.Language);
            btnCancel.Content = SeldaDex.Localize.Instance.Translate("Cancel", app.Language);

            FontFamily ff = new FontFamily(app.DefaultFontName);
            chkAutoUpdate.FontFamily = ff;
            chkWinXP.FontFamily = ff;
            chkAutoProxy.FontFamily = ff;
            lblLocation.FontFamily = ff;

            lblSettings.FontFamily = ff;
            btnBrowse.FontFamily = btnBrowse2.FontFamily = ff;

            btnOK.FontFamily = ff;
            btnCancel.FontFamily = ff;
            lblLang.FontFamily = ff;
            chkDefaultFolder.FontFamily = ff;
        }

        /// <summary>
        /// Lets the user drag the borderless window by this rectangle. DragMove needs the left
        /// button held down, which this handler guarantees.
        /// </summary>
        private void Rectangle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            chkAutoUpdate.IsChecked = app.IsAutoUpdate;
            chkAutoProxy.IsChecked = app.IsAutoProxy;
            txtAddress.Text = app.ProxyAddress;
            txtPort.Text = app.ProxyPort.ToString();
            chkManualProxy.IsChecked = app.IsManualProxy;

            panelProxy.IsEnabled = app.IsManualProxy;

            // The checkbox is the inverse of UseD3DImage: it is ticked when D3DImage is turned
            // off.
            chkWinXP.IsChecked = !app.UseD3DImage;

            txtLocation.Text = Dorriro.Properties.Settings.Default.SavePath;

            // The checkbox is ticked for the default folder. The custom folder panel is shown and
            // filled only when a custom folder is set.
            this.chkDefaultFolder.IsChecked = !DorriRo_SDK.Globals.Instance.IsCustomStoriesFolder;
            if (DorriRo_SDK.Globals.Instance.IsCustomStoriesFolder)
            {
                this.panelStoriesFolder.Visibility = Visibility.Visible;
                this.txtStoriesFolder.Text = DorriRo_SDK.Globals.Instance.StoriesFolder;
            }
            else
            {
                this.panelStoriesFolder.Visibility = Visibility.Collapsed;
            }

            // The order of these items must match the indices in the switch below and the names in
            // LanguageToCode.
            this.listLanguage.Items.Add("English");
            this.listLanguage.Items.Add("Chinese (Simplified)");
            this.listLanguage.Items.Add("Chinese (Traditional)");
            this.listLanguage.Items.Add("Dutch");
            this.listLanguage.Items.Add("French");
            this.listLanguage.Items.Add("Indonesian");
            this.listLanguage.Items.Add("Spanish");
            this.listLanguage.Items.Add("Malay");


            // Any code not listed here, including "en-US", selects English at index 0.
            switch (app.Language)
            {
                case "zh-CN":
                    this.listLanguage.SelectedIndex = 1;
                    break;
                case "zh-TW":
                    this.listLanguage.SelectedIndex = 2;
                    break;
                case "nl-NL":
                    this.listLanguage.SelectedIndex = 3;
                    break;
                case "fr-FR":
                    this.listLanguage.SelectedIndex = 4;
                    break;
                case "id-ID":
                    this.listLanguage.SelectedIndex = 5;
                    break;
                case "es-ES":
                    this.listLanguage.SelectedIndex = 6;
                    break;
                case "ms-MY":
                    this.listLanguage.SelectedIndex = 7;
                    break;
                default:
                    this.listLanguage.SelectedIndex = 0;
                    break;
            }
        }

        /// <summary>
        /// Maps a list item back to its culture code. Names must match the list items exactly, and
        /// any other name gives "en-US".
        /// </summary>
        string LanguageToCode(string lang)
        {
            if (lang == "Chinese (Simplified)")
                return "zh-CN";
            else if (lang == "Chinese (Traditional)")
                return "zh-TW";
            else if (lang == "Dutch")
                return "nl-NL";
            else if (lang == "French")
                return "fr-FR";
            else if (lang == "Indonesian")
            {
                return "id-ID";
            }
            else if(lang=="Spanish")
            {
                return "es-ES";
            }
            else if (lang == "Malay")
            {
                return "ms-MY";
            }
            else
                return "en-US";
        }


        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The backslash is added first so the existence check tests the same text that is
            // later saved. For example, "C:\Projects" becomes "C:\Projects\". The change stays in
            // the text box even if the check then fails.
            if (!txtLocation.Text.EndsWith("\\"))
            {
                txtLocation.Text += "\\";
            }

            if (!System.IO.Directory.Exists(txtLocation.Text))
            {
                MyDialog.ShowDialog("Invalid Location", "Invalid folder for projects location. Please choose another folder.", MessageBoxButton.OK, this);
                return;
            }

            // A custom folder must be non-empty and is created if it does not exist. If creating
            // it fails, the error goes to the app handler and the dialog stays open.
            string storiesFolder = this.txtStoriesFolder.Text;
            if (this.chkDefaultFolder.IsChecked==false)
            {
                if (storiesFolder == "")
                {
                    MyDialog.ShowDialog("Invalid Stories Folder", "Please enter Stories Folder or check \"Use Default Stories Folder\" option.", MessageBoxButton.OK, this);
                    return;
                }

                if (!System.IO.Directory.Exists(storiesFolder))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(storiesFolder);
                    }
                    catch (Exception ex)
                    {
                        app.HandleException(ex, "Invalid Stories Folder", this);
                        return;
                    }
                }

            }
            else
            {
                // An empty string records that the default stories folder is in use.
                storiesFolder = "";
            }

            // The value is written only when it differs from the current one.
            if (storiesFolder != DorriRo_SDK.Globals.Instance.StoriesFolder)
            {
                DorriRo_SDK.Globals.Instance.StoriesFolder = storiesFolder;
            }

            //check disk space
            try
            {
                // Reads StoriesFolder back after the assignment above, so the drive check uses the
                // folder just chosen. Errors here are only logged.
                System.IO.DriveInfo drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(DorriRo_SDK.Globals.Instance.StoriesFolder));
                DorriRo_SDK.Logger.Instance.Log("Drive free space: " + drive.AvailableFreeSpace);
                // The threshold is 1,000,000,000 bytes. The warning does not stop the save.
                if (drive.AvailableFreeSpace < 1000000000)
                {
                    MyDialog.ShowDialog("Low disk space",
                            "The selected drive for stories folder has less than 1GB free space left. You should choose another drive for stories folder.",
                            MessageBoxButton.OK, this);
                }
            }
            catch (Exception ex)
            {
                DorriRo_SDK.Logger.Instance.Log(ex.Message);
            }

            if (chkManualProxy.IsChecked == true)
            {
                // An empty port is filled in as "80" before parsing. Non-numeric text shows a
                // translated error and keeps the dialog open.
                if (txtPort.Text == "")
                    txtPort.Text = "80";
                int nPort = 0;
                if (!int.TryParse(txtPort.Text, out nPort))
                {
                    (new MyDialog(SeldaDex.Localize.Instance.Translate("Invalid port number for proxy server. Please try again.", app.Language),
                            SeldaDex.Localize.Instance.Translate("Invalid Proxy Settings", app.Language),
                            MessageBoxButton.OK) { Owner = this }).ShowDialog();
                    return;
                }
            }

            // Changes to the projects path are saved to user settings, and projects are reloaded
            // only when the path actually changed.
            if (Dorriro.Properties.Settings.Default.SavePath != txtLocation.Text)
            {
                Dorriro.Properties.Settings.Default.SavePath = txtLocation.Text;
                Dorriro.Properties.Settings.Default.Save();
                app.LoadProjects();
            }

            app.IsAutoUpdate = (chkAutoUpdate.IsChecked == true);
            app.IsAutoProxy = (chkAutoProxy.IsChecked == true);
            app.IsManualProxy = (chkManualProxy.IsChecked == true);
            app.ProxyAddress = txtAddress.Text;
            // The text is parsed straight into app.ProxyPort. If parsing fails, for example when
            // manual proxy is off and the box holds text, the port becomes 0.
            int.TryParse(txtPort.Text, out app.ProxyPort);
            if (app.IsManualProxy)
            {
                // The process-wide default proxy is replaced only when manual proxy is on.
                System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy(app.ProxyAddress, app.ProxyPort);
            }

            app.UseD3DImage = chkWinXP.IsChecked != true;

            // SelectedValue is the chosen language name string, which is mapped to its culture
            // code.
            string lang = LanguageToCode(listLanguage.SelectedValue.ToString());

            if (lang != app.Language)
            {
                app.Language = lang;
            }

            // Setting DialogResult closes the dialog and reports success to the code that opened
            // it.
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Escape acts like Cancel.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    this.DialogResult = false;
                    break;
            }
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            System.Windows.Forms.DialogResult ret = dlg.ShowDialog();
            if (ret == System.Windows.Forms.DialogResult.OK)
                this.txtLocation.Text = dlg.SelectedPath;
        }

        private void btnBrowse2_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            System.Windows.Forms.DialogResult ret = dlg.ShowDialog();
            if (ret == System.Windows.Forms.DialogResult.OK)
            {
                // Adds DorriRo\Stories under the picked folder. For example, D:\Data becomes
                // D:\Data\DorriRo\Stories.
                string fullPath = System.IO.Path.Combine(dlg.SelectedPath, "DorriRo", "Stories");
                this.txtStoriesFolder.Text = fullPath;
            }
        }

        private void chkManualProxy_Unchecked(object sender, RoutedEventArgs e)
        {
            this.panelProxy.IsEnabled = false;
        }

        private void chkManualProxy_Checked(object sender, RoutedEventArgs e)
        {
            this.panelProxy.IsEnabled = true;
        }

        private void chkStoriesFolder_Checked(object sender, RoutedEventArgs e)
        {
            this.panelStoriesFolder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Unticking the default option fills the box with the current stories folder as a starting
        /// value.
        /// </summary>
        private void chkStoriesFolder_Unchecked(object sender, RoutedEventArgs e)
        {
            this.txtStoriesFolder.Text = DorriRo_SDK.Globals.Instance.StoriesFolder;
            this.panelStoriesFolder.Visibility = Visibility.Visible;
        }
    }
}
