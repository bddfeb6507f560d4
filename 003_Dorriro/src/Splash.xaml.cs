using System;
using System.ComponentModel;
using System.Windows;

namespace Dorriro
{
    // Start-up window: App.InitAppForeground on the UI thread, then App.InitAppBackground on a
    // worker that reports its progress text; closes when both are done.
    public partial class Splash : Window
    {
        private App app = (App)Application.Current;
        private BackgroundWorker worker = new BackgroundWorker();

        public Splash()
        {
            InitializeComponent();
            txtStatus.Text = SeldaDex.Localize.Instance.Translate("Starting", app.Language);
            worker.WorkerReportsProgress = true;
            worker.DoWork += (sender, e) => app.InitAppBackground(worker, this);
            worker.ProgressChanged += (sender, e) =>
            {
                if (e.UserState is string)
                    txtStatus.Text = SeldaDex.Localize.Instance.Translate((string)e.UserState, app.Language);
            };
            // InitAppBackground catches and reports its own errors.
            worker.RunWorkerCompleted += (sender, e) => Close();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Engine, devices and their dialogs need the UI thread.
            app.InitAppForeground(this);
            if (app.ShutdownRequested)
            {
                Close();
                return;
            }
            worker.RunWorkerAsync();
        }
    }
}
