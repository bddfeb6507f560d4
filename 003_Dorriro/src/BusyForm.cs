/*
 * Shows a "Loading, please wait" window while the Work action runs on a BackgroundWorker, and
 * closes itself when the action ends. The caller sets Work before showing the window.
 * Window_Loaded translates the label and starts the worker. DoWork runs Work, and
 * RunWorkerCompleted closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace Dorriro
{
    /// <summary>
    /// Interaction logic for BusyForm.xaml
    /// </summary>
    public partial class BusyForm : Window
    {
        private App app = (App)Application.Current;
        /// <summary>
        /// Exposed so that callers can attach their own handlers, such as progress or completion.
        /// </summary>
        private BackgroundWorker worker = new BackgroundWorker();

        public BackgroundWorker Worker
        {
            get
            {
                return worker;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it must not touch WPF controls directly. If it is null,
        /// the window closes as soon as the worker completes.
        /// </summary>
        public Action Work { get; set; }

        public BusyForm()
        {
            InitializeComponent();
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
        }

        /// <summary>
        /// This runs even when Work throws, because BackgroundWorker stores the exception in
        /// e.Error; the window still closes and the error is not shown.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Close();
        }
      
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LocalizeUI();
            // Starting here, and not in the constructor, makes sure the window is shown before the
            // work begins.
            worker.RunWorkerAsync();
        }

        private void LocalizeUI()
        {
            this.txtTask.Text = SeldaDex.Localize.Instance.Translate("Loading, please wait", app.Language);
        }
  
        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // package long task inside Action and pass it to the RunWorker
            if (Work != null)
                Work();
        }
    }
}
