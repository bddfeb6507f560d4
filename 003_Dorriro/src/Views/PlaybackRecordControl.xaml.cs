/*
 * Runs preview, playback and recording of short webcam clips through one state field with the
 * values Preview, Play and Record, and UpdateUI turns that state into button visibility.
 * SetTimelineBuilder has to be called first, because the handlers use timelineBuilder without
 * checking it. A record click builds the capture graph to OutputFile, then either raises
 * RecordClicked or calls StartRecord. StartRecord runs the graph and starts a 100 ms timer that
 * ends recording after 30 seconds. StopRecord loads the recorded file into the timeline for
 * playback, and posTimer keeps the seekbar and time text in step while it plays.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dorriro.Views
{
    /// <summary>
    /// Interaction logic for PlaybackRecordControl.xaml
    /// </summary>
    public partial class PlaybackRecordControl : UserControl
    {
        MediaCoreNET.TimelineBuilderNET timelineBuilder;
        FXCoreNET.FXEngine engine;

        UIState state;
        private string outputFile = "reflection.wmv";
        /// <summary>
        /// When a handler is attached, it replaces the direct StartRecord call, so recording begins
        /// only if that handler calls StartRecord.
        /// </summary>
        public EventHandler RecordClicked;

        public Action RecordStopped;

        public string OutputFile
        {

            get
            {
                return outputFile;
            }
            set
            {
                outputFile = value;
            }

        }

        protected App MyApp
        {
            get
            {
                return Application.Current as App;
            }
        }

        /// <summary>
        /// Windows Forms timers raise Tick on the UI thread, so their handlers can touch the WPF
        /// controls directly. posTimer keeps the default 100 ms interval.
        /// </summary>
        System.Windows.Forms.Timer posTimer = new System.Windows.Forms.Timer();
        System.Windows.Forms.Timer recordTimer = new System.Windows.Forms.Timer();


        public PlaybackRecordControl()
        {
            InitializeComponent();
            posTimer.Tick += new EventHandler(posTimer_Tick);
            recordTimer.Interval = 100;
            recordTimer.Tick += new EventHandler(recordTimer_Tick);
        }

        DateTime recordStartTime;
        private void recordTimer_Tick(object sender, EventArgs e)
        {
            // The first tick past 30 seconds stops recording. For example, at 30.05 s the text
            // reads "00:30" and StopRecord runs.
            TimeSpan ts = DateTime.Now - recordStartTime;
            txtTime.Text = string.Format("{0:00}:{1:00}", ts.Minutes, ts.Seconds);
            if (ts.TotalSeconds > 30)
            {
                StopRecord();
                UpdateUI();
            }
        }

        public void SetTimelineBuilder(MediaCoreNET.TimelineBuilderNET timelineBuilder, FXCoreNET.FXEngine engine)
        {
            this.timelineBuilder = timelineBuilder;
            this.engine = engine;
        }

        /// <summary>
        /// All three buttons are hidden first and then shown for the current state. Any other state
        /// leaves them all hidden with the seekbar enabled.
        /// </summary>
        private void UpdateUI()
        {

            btnStop.Visibility = Visibility.Collapsed;
            btnPlay.Visibility = Visibility.Collapsed;
            btnRecord.Visibility = Visibility.Collapsed;
            seekbar.IsEnabled = true;



            if (state == UIState.Record)
            {
                btnStop.Visibility = Visibility.Visible;
                seekbar.IsEnabled = false;
            }
            else if (state == UIState.Play)
            {
                btnStop.Visibility = Visibility.Visible;

            }
            else if (state == UIState.Preview)
            {
                // Play is offered only when the timeline has content, so before the first
                // recording only Record shows.
                btnPlay.Visibility = timelineBuilder.GetDuration() > 0 ? Visibility.Visible : Visibility.Collapsed;
                btnRecord.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The timeline is rewound to its start and MyApp.GraphBuilder is run again, so the Preview
        /// state has that graph running.
        /// </summary>
        public void StopPlayback()
        {

            posTimer.Stop();
            seekbar.Value = 0;
            timelineBuilder.StopGraph();
            timelineBuilder.SeekToBegin();
            state = UIState.Preview;
            MyApp.GraphBuilder.RunGraph();

            UpdateUI();

        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                // The webcam is stopped only when playback starts from Preview.
                if (state == UIState.Preview)
                {
                    MyApp.StopWebcam();
                }
                timelineBuilder.RunGraph();
                posTimer.Start();
                state = UIState.Play;
                UpdateUI();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {


            DoStop();


        }

        public void DoStop()
        {
            try
            {
                // Stop ends recording in Record state and ends playback in every other state.
                // UpdateUI still runs if stopping throws.
                if (state == UIState.Record)
                {
                    StopRecord();
                }
                else
                {
                    StopPlayback();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }

            UpdateUI();
        }

        private void StopRecord()
        {
            try
            {
                // Stopped first, so a rebuild that throws is not retried on every tick.
                recordTimer.Stop();
                MyApp.GraphBuilder.StopCaptureGraph();
                state = UIState.Preview;



                // The timeline is rebuilt as one video track, one audio track and the new
                // recording as its clip. Because state is already Preview, a failure here still
                // leaves the control in Preview.
                timelineBuilder.RemoveAllTracks();
                timelineBuilder.AddVideoTrack();
                timelineBuilder.AddAudioTrack();
                timelineBuilder.AddClip(OutputFile);

                timelineBuilder.RebuildGraph();



                if (RecordStopped != null)
                {
                    RecordStopped();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }


        private void seekbar_GotMouseCapture(object sender, MouseEventArgs e)
        {
            // Disabling posTimer keeps it from overwriting the seekbar during a drag.
            // seekbar_ValueChanged reads Enabled == false as the sign of a drag and shows the time
            // under the thumb.
            posTimer.Enabled = false;

        }

        private void seekbar_LostMouseCapture(object sender, MouseEventArgs e)
        {
            posTimer.Enabled = true;
            // The seekbar value maps linearly onto the duration. For example, a duration of 60, a
            // Value of 25 and a Maximum of 100 give 15.
            double pos = timelineBuilder.GetDuration() * seekbar.Value / seekbar.Maximum;
            // The running flag is read before StopGraph so it can be restored afterwards.
            // Otherwise the graph is left paused at the new position.
            bool isRun = timelineBuilder.IsRunning;
            timelineBuilder.StopGraph();
            timelineBuilder.Seek(pos);
            if (isRun)
            {
                timelineBuilder.RunGraph();
            }
            else
            {
                timelineBuilder.PauseGraphAndWait();

            }

        }

        private void DisplayTime(double pos)
        {
            // The fraction is dropped. For example, 125.7 becomes 125, which is 2 minutes and 5
            // seconds, shown as "02:05".
            int posInt = (int)pos;
            int minutes = posInt / 60;
            posInt -= minutes * 60;
            txtTime.Text = string.Format("{0:00}:{1:00}", minutes, posInt);
        }

        private void seekbar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (posTimer.Enabled == false)
            {
                double pos = timelineBuilder.GetDuration() * seekbar.Value / seekbar.Maximum;
                DisplayTime(pos);
            }
        }
        private void posTimer_Tick(object sender, EventArgs e)
        {
            if (!timelineBuilder.IsRunning)
            {
                return;

            }
            try
            {
                double duration = timelineBuilder.GetDuration();
                double pos = timelineBuilder.GetCurrentPosition();

                // When the duration is 0 the seekbar is left alone, which avoids dividing by zero,
                // but the time text still updates.
                if (duration > 0)
                {

                    seekbar.Value = pos * seekbar.Maximum / duration;
                }
                DisplayTime(pos);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }

        private void btnRecord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                App app = Application.Current as App;

                // The graph is built before state changes, so if building throws, the state and UI
                // stay as they were.
                app.GraphBuilder.BuildCaptureGraphVirtualCam(app.WebcamWidth, app.WebcamHeight, outputFile);



                state = UIState.Record;

                UpdateUI();
                // Stop stays disabled until StartRecord enables it, so stopping is not possible
                // between building and running the capture graph.
                btnStop.IsEnabled = false;
                recordTimer.Stop();
                if (RecordClicked != null)
                {
                    RecordClicked(sender, e);
                }
                else
                {
                    StartRecord();
                }


            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }


        }

        public void StartRecord()
        {
            try
            {
                App app = Application.Current as App;


                app.Engine.SetPropValue("manualClock", 1);
                app.GraphBuilder.RunCaptureGraph();



                state = UIState.Record;

                UpdateUI();

                btnStop.IsEnabled = true;

                // The start time is taken right after the capture graph runs, so the 30-second
                // limit counts from the actual start of recording.
                recordStartTime = System.DateTime.Now;
                recordTimer.Start();

            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }
    }
}
