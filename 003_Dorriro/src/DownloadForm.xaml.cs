/*
 * A WPF dialog that starts an asynchronous WebClient download when loaded, shows progress, and
 * closes itself on completion, on cancel, or when starting fails. IsDownloaded is true only when
 * the download finished without error or cancellation; otherwise the partial file is deleted.
 * Cancel only requests cancellation, and the completion handler does the cleanup and closing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;
using DorriRo_SDK;
using SeldaDex;

namespace Dorriro
{
    // Downloads url to localFile, creating its folder. A failed or cancelled download leaves no file.
    public partial class DownloadForm : Window
    {
        private App app = (App)Application.Current;
        private WebClient client = new WebClient();
        private string url;
        private string localFile;

        public bool IsDownloaded { get; private set; }

        public DownloadForm(string url, string localFile)
        {
            InitializeComponent();
            this.url = url;
            this.localFile = localFile;
            Title = Localize.Instance.Translate("Downloading", app.Language);
            txtTitle.Text = Title;
            txtFile.Text = Path.GetFileName(localFile);
            btnCancel.Content = Localize.Instance.Translate("Cancel", app.Language);
            // WebClient raises these on the thread that started the download, here the UI thread,
            // so the handlers can touch controls.
            client.DownloadProgressChanged += (sender, e) => progressBar.Value = e.ProgressPercentage;
            client.DownloadFileCompleted += client_DownloadFileCompleted;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                string folder = Path.GetDirectoryName(localFile);
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                Logger.Instance.Log("Download " + url + " -> " + localFile);
                // Returns at once; the result arrives in client_DownloadFileCompleted.
                client.DownloadFileAsync(new Uri(url), localFile);
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex.ToString());
                // A download that never started leaves IsDownloaded false.
                Close();
            }
        }

        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            IsDownloaded = !e.Cancelled && e.Error == null;
            if (!IsDownloaded)
            {
                if (e.Error != null)
                {
                    Logger.Instance.Log("Download failed: " + url + " " + e.Error.Message);
                }
                try
                {
                    // Delete errors are swallowed so the form still closes; File.Delete does
                    // nothing when no file exists.
                    File.Delete(localFile);
                }
                catch (Exception)
                {
                }
            }
            client.Dispose();
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Disabled so further clicks can't repeat the request while the completed event is
            // pending.
            btnCancel.IsEnabled = false;
            client.CancelAsync();
        }
    }
}
