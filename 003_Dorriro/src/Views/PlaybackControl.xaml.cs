/*
 * User control that gives play, pause, stop and a seek bar over a timeline and effects engine
 * supplied by SetTimelineBuilder. SetTimelineBuilder must be called before any handler runs,
 * because the handlers dereference the timeline. Two WinForms timers switch in opposite
 * directions. posTimer moves the seek bar and time text while the graph runs. refreshTimer asks
 * the engine to refresh while the graph is not running, so the paused preview keeps updating. Play
 * starts posTimer and stops refreshTimer, and pause, stop or the end of the graph do the reverse.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.Diagnostics;           // for Debug

using MediaCoreNET;
using FXCoreNET;

namespace Dorriro.Views
{
    /// <summary>
    /// Interaction logic for PlaybackControl.xaml
    /// </summary>
    public partial class PlaybackControl : UserControl
    {
        private TimelineBuilderNET timelineBuilder = null;
        private FXEngine engine = null;

        /// <summary>
        /// No Interval is set, so the WinForms default of 100 ms applies.
        /// </summary>
        private System.Windows.Forms.Timer posTimer = new System.Windows.Forms.Timer();
        private System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer();

        public PlaybackControl()
        {
            InitializeComponent();
            btnPause.Visibility = System.Windows.Visibility.Collapsed;
            posTimer.Tick += posTimer_Tick;
            refreshTimer.Interval = 100;
            refreshTimer.Tick += refreshTimer_Tick;
        }

        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            // The refresh is requested only while the control is visible and enabled and an engine
            // has been set.
            if (this.IsVisible && engine != null && this.IsEnabled)
            {
                engine.SetPropValue("refresh", 0);
            }
        }

        public void SetTimelineBuilder(TimelineBuilderNET timelineBuilder, FXEngine engine)
        {
            this.timelineBuilder = timelineBuilder;
            this.engine = engine;
            // The refresh timer starts here, so the preview refreshes before play is first
            // pressed.
            refreshTimer.Start();
        }

        private void UpdateUI()
        {
            btnPause.Visibility = (timelineBuilder.IsRunning) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            btnPlay.Visibility = (timelineBuilder.IsRunning) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        public void ResetUI()
        {
            btnPause.Visibility = System.Windows.Visibility.Collapsed;
            btnPlay.Visibility = System.Windows.Visibility.Visible;
            seekbar.Value = 0;
        }

        public void ResetTimelinePos()
        {
            posTimer.Stop();
            refreshTimer.Start();
            seekbar.Value = 0;

            // Stop, seek and pause in that order leave the graph paused on the first frame, not
            // stopped with no picture.
            timelineBuilder.StopGraph();
            timelineBuilder.SeekToBegin();
            timelineBuilder.PauseGraphAndWait();
            UpdateUI();
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            timelineBuilder.PauseGraphAndWait();
            posTimer.Stop();
            refreshTimer.Start();
            UpdateUI();
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                timelineBuilder.RunGraph();
                posTimer.Start();
                refreshTimer.Stop();
                UpdateUI();
            }
            catch (Exception exp)
            {
                Trace.WriteLine(exp.ToString());
            }
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ResetTimelinePos();
            }
            catch (Exception exp)
            {
                Trace.WriteLine(exp.ToString());
            }
        }

        private void seekbar_GotMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Disabling posTimer during a drag keeps ticks from overwriting the thumb. It also
            // lets seekbar_ValueChanged show the time under the thumb.
            posTimer.Enabled = false;
        }

        private void seekbar_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            posTimer.Enabled = true;

            // The bar value is scaled to seconds. For example, with a 60 s duration, Value 25 and
            // Maximum 100, the position is 15 s.
            double pos = timelineBuilder.GetDuration() * seekbar.Value / seekbar.Maximum;
            bool playing = timelineBuilder.IsRunning;

            // The graph is stopped for the seek and then returned to its earlier state: running if
            // it was playing, paused otherwise.
            timelineBuilder.StopGraph();
            timelineBuilder.Seek(pos);

            if (playing)
                timelineBuilder.RunGraph();
            else
                timelineBuilder.PauseGraphAndWait();
        }

        private void DisplayTime(double pos)
        {
            // For example, 125.7 s is truncated to 125 s, giving 2 minutes and 5 seconds, shown as
            // "02:05".
            int sec = (int)pos;
            int min = sec / 60;
            sec -= min * 60;
            txtTime.Text = string.Format("{0:00}:{1:00}", min, sec);
        }

        private void seekbar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While posTimer is enabled, ticks set the bar and display the time themselves, so
            // this handler only updates during a drag.
            if (!posTimer.Enabled)
            {
                double pos = timelineBuilder.GetDuration() * seekbar.Value / seekbar.Maximum;
                DisplayTime(pos);
            }
        }

        private void posTimer_Tick(object sender, EventArgs e)
        {
            // Once the graph stops running, for example at its end, the timers swap so the paused
            // preview keeps refreshing.
            if (!timelineBuilder.IsRunning)
            {
                posTimer.Stop();
                refreshTimer.Start();
                return;
            }

            try
            {
                double dur = timelineBuilder.GetDuration();
                double pos = timelineBuilder.GetCurrentPosition();

                // Skipping the update when the duration is not positive avoids dividing by zero
                // before the clip length is known.
                if (dur > 0)
                {
                    seekbar.Value = pos * seekbar.Maximum / dur;
                }
                DisplayTime(pos);
            }
            catch (Exception exp)
            {
                Trace.WriteLine(exp.ToString());
            }

        }
    }
}
