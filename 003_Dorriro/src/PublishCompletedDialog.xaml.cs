/*
 * Dialog shown with a published file's path that lets the user reveal the file in Explorer, open
 * it, or dismiss the dialog. Every button closes the window, as does Escape, and the Result
 * property only ever receives 0.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Diagnostics;

namespace Dorriro
{
    public partial class PublishCompletedDialog : Window
    {
        private int result;
        public int Result
        {
            get { return result; }
        }

        private string fileName;

        public PublishCompletedDialog(string fileName)
        {
            this.fileName = fileName;
            InitializeComponent();

            App app = (App)Application.Current;
            // Without transparent windows, transparency is turned off and Shdw gets a 1-unit
            // margin.
            if (!app.UseTransparentWin)
            {
                this.AllowsTransparency = false;
                Shdw.Margin = new Thickness(1);
            }
            LocalizeUI();
        }

        private void LocalizeUI()
        {
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            result = 0;
            this.Close();
        }

        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                result = 0;
                this.Close();
            }
        }

        private void btnLocate_Click(object sender, RoutedEventArgs e)
        {
            LocateFile(fileName);
            this.Close();
        }

        private void LocateFile(string filePath)
        {
            // A missing file opens nothing, but btnLocate_Click still closes the dialog.
            if (!File.Exists(filePath))
            {
                return;
            }

            // Explorer's /select switch opens the containing folder with the file highlighted; the
            // path is quoted so that spaces in it survive.
            Process.Start("explorer.exe", "/select, \"" + filePath + "\"");
        }

        private void btnWatch_Click(object sender, RoutedEventArgs e)
        {
            // Opens the file with the program Windows associates with it.
            Process.Start(fileName);
            this.Close();
        }
    }
}
