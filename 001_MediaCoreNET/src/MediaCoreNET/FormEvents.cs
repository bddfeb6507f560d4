/*
 * A hidden window: borderless, fully transparent, absent from the taskbar and 20 by 20 pixels. It
 * receives a custom graph-notification message and forwards it to the TimelineBuilderNET set as
 * Parent. Every message, including that one, still reaches the base window procedure. Disposing
 * with true also disposes the designer component container.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace MediaCoreNET
{
    public class FormEvents : Form
    {
        /// <summary>
        /// The value lies in the application-defined range that starts at WM_APP (0x8000), so it
        /// cannot clash with system messages.
        /// </summary>
        private const int WM_GRAPHNOTIFY = 0x800A;

        private TimelineBuilderNET parent;
        // Required designer variable.
        private Container components;

        public TimelineBuilderNET Parent
        {
            get
            {
                return parent;
            }
            set
            {
                parent = value;
            }
        }

        public FormEvents()
        {
            bool success = false;
            try
            {
                parent = null;
                InitializeComponent();
                success = true;
            }
            finally
            {
                // If InitializeComponent throws, the base form releases whatever it had already
                // set up.
                if (success == false)
                {
                    base.Dispose(true);
                }
            }
        }
        
        private void dtor()
        {
            if (components != null)
            {
                components.Dispose();
            }
        }
        
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_GRAPHNOTIFY)
            {
                // Parent must be set before this message arrives; with a null parent this line
                // throws.
                parent.ReceiveGraphEvent();
            }
            base.WndProc(ref m);
        }
        
        // Windows Form Designer generated code
        private void InitializeComponent()
        {
            SuspendLayout();
            base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(20, 20);
            base.FormBorderStyle = FormBorderStyle.None;
            base.Name = "FormEvents";
            base.ShowInTaskbar = false;
            base.Text = "FormEvents";
            base.Opacity = 0.0;
            ResumeLayout(false);
        }
        
        // Clean up any resources being used.
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    dtor();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
