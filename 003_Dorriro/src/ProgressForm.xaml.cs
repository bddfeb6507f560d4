using System;
using System.ComponentModel;
using System.Windows;
using SeldaDex;

namespace Dorriro
{
    // Runs Work (and any DoWork handler the caller adds to Worker) when it opens, and closes when
    // the worker completes. Cancel asks the work to stop.
    public partial class ProgressForm : Window
    {
        private App app = (App)Application.Current;
        private BackgroundWorker worker = new BackgroundWorker();

        public BackgroundWorker Worker
        {
            get { return worker; }
        }

        public event Action Work;

        public Exception Error { get; private set; }

        public ProgressForm(string title, string message)
        {
            InitializeComponent();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += worker_DoWork;
            worker.ProgressChanged += worker_ProgressChanged;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;

            Title = Localize.Instance.Translate(title, app.Language);
            txtTitle.Text = Title;
            txtMessage.Text = Localize.Instance.Translate(message, app.Language);
            btnCancel.Content = Localize.Instance.Translate("Cancel", app.Language);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Work starts only once the window is loaded, so the Close on completion never comes
            // before the window is shown.
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread: handlers must not touch the UI, and report through
        /// Worker.ReportProgress.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (Work != null)
                Work();
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Clamped to the bar's range: 130 shows as 100, -5 as 0.
            progressBar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            if (e.UserState is string)
                txtMessage.Text = Localize.Instance.Translate((string)e.UserState, app.Language);
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception from Work lands here instead of propagating; the caller checks Error
            // after the window closes.
            Error = e.Error;
            if (e.Error != null)
                DorriRo_SDK.Logger.Instance.Log(e.Error.ToString());
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Disabled so cancel is asked once; CancelAsync only sets CancellationPending, which
            // the work must poll.
            btnCancel.IsEnabled = false;
            worker.CancelAsync();
        }
    }
}
