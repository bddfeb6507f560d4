/*
 * Window for recording a reflection clip. It builds its own timeline sized to the webcam, loads
 * the existing reflection clip when the file exists, and hands the timeline and the shared effects
 * engine to the playback control. Pressing record runs a three-second countdown storyboard, and
 * its completion handler starts recording. A stop plays the saving animation. On load, the preview
 * goes either to a D3D image or to a window handle, and the webcam graph runs when a webcam is
 * available. Closing always stops the webcam.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;           // for DockPanel
using System.Windows.Forms;
using System.Windows.Media.Animation;
using System.IO;

using System.Diagnostics;           // for Debug

using MediaCoreNET;
using Dorriro.Controllers;

namespace Dorriro
{
    /// <summary>
    /// Interaction logic for RecordDialog.xaml
    /// </summary>
    public partial class RecordDialog : Window
    {

        /// <summary>
        /// This is null when the running application is not an App. Every use dereferences it
        /// directly.
        /// </summary>
        private App MyApp { get { return System.Windows.Application.Current as App; } }

        TimelineBuilderNET timelineBuilder;

        public RecordDialog()
        {
            InitializeComponent();

            timelineBuilder = new TimelineBuilderNET();
            timelineBuilder.CreateTimeline(MyApp.WebcamWidth, MyApp.WebcamHeight, 25, 25);
            timelineBuilder.EnableVideoRenderer(false);
            timelineBuilder.AddVideoTrack();
            timelineBuilder.AddAudioTrack();
            timelineBuilder.EffectEngine = MyApp.Engine;

            // When the graph reaches its end, playback is stopped so the control's state follows
            // the timeline.
            timelineBuilder.OnGraphCompleted += () =>
            {
                playbackControl.StopPlayback();
            };

            // The clip is loaded only when the file exists. A load or rebuild failure is only
            // traced, and the dialog continues with empty tracks.
            if (File.Exists(MyApp.CurrentProject.ReflectionClip))
            {
                try
                {
                    timelineBuilder.AddClip(MyApp.CurrentProject.ReflectionClip);
                    timelineBuilder.RebuildGraph();
                }
                catch (Exception exp)
                {
                    Trace.WriteLine(exp.Message);
                    Trace.WriteLine(exp.ToString());
                }
            }

            playbackControl.SetTimelineBuilder(timelineBuilder, MyApp.Engine);
            // The recording target is the same path the clip was loaded from, so a new recording
            // is written where playback reads.
            playbackControl.OutputFile = MyApp.CurrentProject.ReflectionClip;

            // The prompt is translated into the application's current language before it is shown.
            txtTitle.Text = SeldaDex.Localize.Instance.Translate("Tell us what you have learnt from the story within 30 seconds.", MyApp.Language);

            playbackControl.RecordClicked += (obj, arg) =>
            {
                StartCountdown();
            };

            playbackControl.RecordStopped += () =>
            {
                Storyboard sb = this.FindResource("SbSaving") as Storyboard;
                // The returned resource is cast with as, so a missing storyboard or a resource of
                // another type gives null and Begin throws.
                sb.Begin(this);
            };
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (MyApp.UseD3DImage)
            {
                imgPreview.Source = MyApp.Engine.D3DSrcImg;
                imgPreview.Visibility = Visibility.Visible;
            }
            else
            {
                // Without D3D image output, the engine renders into the WinForms preview control's
                // native handle.
                MyApp.Engine.SetRenderWindow(picPreview.Handle, true);
            }

            if (MyApp.IsWebcamAvailable)
            {
                // The webcam scriptlet is applied to the engine before the webcam graph is
                // started.
                MyApp.Engine.ApplyScriptlet("app/webcam.scriptlet");
                DorriRo_SDK.Logger.Instance.Log("Run Webcam Graph");
                MyApp.GraphBuilder.RunGraph();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs on every close, including the one from the quit button.
            MyApp.StopWebcam();
        }

        private void Rectangle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void btnQuit_Click(object sender, RoutedEventArgs e)
        {
            // Stopping before Close ends any playback or recording while the window still exists.
            playbackControl.DoStop();
            this.Close();
        }

        /// <summary>
        /// Call when we start countdown before recording
        /// </summary>
        private void StartCountdown()
        {
            Storyboard sb = this.FindResource("SbCountdown") as Storyboard;
            // Duration is set on every start, so the Completed event fires 3 seconds after Begin.
            sb.Duration = new TimeSpan(0, 0, 0, 3);
            sb.Begin(this);
        }

        /// <summary>
        /// Call when the count down is completed. It will start recording
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SbCountdown_Completed(object sender, EventArgs e)
        {
            Trace.WriteLine("SbCountdown_Completed");
            // Recording starts only here, after the countdown finishes, not when record is
            // clicked.
            playbackControl.StartRecord();
        }
    }
}
