using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dorriro.Controllers;
using DorriRo_SDK;
using MediaCoreNET;
using SeldaDex;

namespace Dorriro
{
    // The last page: previews the movie built from the current project and publishes it.
    public partial class PagePublish : Page, IPageNavigator
    {
        #region Fields
        private App app = (App)Application.Current;
        private MainForm mainForm;
        private TimelineBuilderNET timelineBuilder;
        private TimelineManager timelineManager;
        private PublishManager publishManager;
        private bool publishing = false;
        #endregion

        // Raised when the page shows the movie built by Enter.
        public event EventHandler PageReady;

        /// <summary>
        /// ProjectFolder is joined without a separator, so it must end with one: "C:\P\" and "Trip"
        /// give "C:\P\Trip.wmv".
        /// </summary>
        private string OutputFile
        {
            get { return app.CurrentProject.ProjectFolder + app.CurrentProject.Name + ".wmv"; }
        }

        #region Constructor
        public PagePublish(MainForm mainForm)
        {
            this.mainForm = mainForm;

            InitializeComponent();

            timelineBuilder = new TimelineBuilderNET();
            timelineBuilder.CreateTimeline(app.PlaybackWidth, app.PlaybackHeight, 15, 15);
            timelineBuilder.EnableVideoRenderer(false);
            timelineBuilder.EffectEngine = app.Engine;
            // The publish graph completes on the same builder; PublishManager handles that one.
            timelineBuilder.OnGraphCompleted += delegate
            {
                // While publishing, the preview position is left alone.
                if (!publishing)
                    playbackControl.ResetTimelinePos();
            };
            playbackControl.SetTimelineBuilder(timelineBuilder, app.Engine);

            timelineManager = new TimelineManager(timelineBuilder, app.Engine);
            timelineManager.FirstCastingScript = "app/jump_out.scriptlet";
            timelineManager.DefaultCastingScript = "app/jump_out.scriptlet";
            timelineManager.LastCastingScript = "app/jump_out.scriptlet";

            // Shares the one builder with the preview, which is why Publish stops and rebuilds the
            // preview graph around it.
            publishManager = new PublishManager(timelineBuilder, mainForm);
        }
        #endregion

        #region IPageNavigator Members
        public void LocalizeUI()
        {
            FormUtils.LocalizeElement(btnReflection, "Record Reflection");
            FormUtils.LocalizeElement(chkDedication, "Dedication page");
            FormUtils.LocalizeElement(lblDedication, "Dedication text");
        }

        public bool Enter()
        {
            Logger.Instance.Log("PagePublish Enter");
            try
            {
                // The engine is set to the playback size the timeline was created with, before any
                // clip goes in.
                app.Engine.SetSourceSize(app.PlaybackWidth, app.PlaybackHeight);
                BuildTimeline();
                return true;
            }
            catch (Exception ex)
            {
                // Automated mode reports the error through MainForm's own handler.
                if (app.AutomatedMode)
                    throw;
                // A handled failure returns false, which keeps the user off this page.
                app.HandleException(ex, "DorriRo Publish", mainForm);
                return false;
            }
        }

        public bool Leave()
        {
            Logger.Instance.Log("PagePublish Leave");

            // Always returns true; leaving is never blocked, even if releasing the graph failed.
            ReleaseTimeline();
            // Without D3DImage the engine drew into picPreview, so it is detached from that
            // window.
            if (!app.UseD3DImage)
            {
                app.Engine.SetRenderWindow(null, false);
            }
            return true;
        }

        public void Shutdown()
        {
            Logger.Instance.Log("PagePublish Shutdown");

            timelineBuilder.DestroyTimeline();
        }
        #endregion

        #region Methods
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // NaN is WPF's Auto, so the page sizes to its host instead of its design size.
                this.Width = double.NaN;
                this.Height = double.NaN;

                // The preview goes either through the engine's D3DImage or into the WinForms
                // picture box's handle; the host is only shown for the latter.
                if (app.UseD3DImage)
                {
                    imgPreview.Source = app.Engine.D3DProcessedImg;
                }
                else
                {
                    windowsFormsHost1.Visibility = Visibility.Visible;
                    app.Engine.SetRenderWindow(picPreview.Handle, false);
                }

                btnReflection.Visibility = app.ReflectionEnabled ? Visibility.Visible : Visibility.Collapsed;
                LocalizeUI();

                if (PageReady != null)
                    PageReady(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                app.HandleException(ex, "DorriRo Publish", mainForm);
            }
        }

        /// <summary>
        /// Order matters: scenes are chosen and publish scenes prepared before the manager adds
        /// clips and effects, and the list is bound last.
        /// </summary>
        private void BuildTimeline()
        {
            Project project = app.CurrentProject;
            project.SelectCastingScenes(timelineManager.CastingEffectTime);
            project.PreparePublishScenes(chkDedication.IsChecked == true, app.ReflectionEnabled);

            timelineManager.HasReflection = app.ReflectionEnabled;
            // With no recording on disk the info is reset, so a clip from an earlier build is not
            // reused.
            if (File.Exists(project.ReflectionClip))
                timelineManager.ReflectionClipInfo.GetInfo(project.ReflectionClip, false, 0);
            else
                timelineManager.ReflectionClipInfo.Reset();

            timelineManager.AddClipsToTimeline();
            timelineManager.AddEffectsToTimeline();
            PreparePreview();

            listScenes.ItemsSource = project.PublishScenes;
        }

        /// <summary>
        /// Leaves the graph paused at the start, ready for the playback control.
        /// </summary>
        private void PreparePreview()
        {
            timelineBuilder.RebuildGraph();
            timelineBuilder.SeekToBegin();
            timelineBuilder.PauseGraphAndWait();
            playbackControl.ResetUI();
        }

        /// <summary>
        /// Teardown errors are only logged, so the UI reset and storyboard release still run.
        /// </summary>
        private void ReleaseTimeline()
        {
            try
            {
                timelineBuilder.StopGraph();
                timelineBuilder.DestroyGraph();
                timelineBuilder.RemoveAllTracks();
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex.ToString());
            }
            playbackControl.ResetUI();

            if (app.Engine.StoryBoard != null)
            {
                app.Engine.StoryBoard.ReleaseSegments();
                // Cleared after release so a second call skips the storyboard.
                app.Engine.StoryBoard = null;
            }
        }

        // The publish graph replaces the preview graph, which is rebuilt afterwards.
        private bool Publish(string outputFile)
        {
            // The preview graph is stopped before the publish graph takes the builder.
            timelineBuilder.StopGraph();
            publishing = true;
            try
            {
                return publishManager.Publish(outputFile, app.CurrentProject.PublishScenes, mainForm);
            }
            finally
            {
                // Runs whether Publish returned true, false or threw, so the preview always comes
                // back.
                publishing = false;
                PreparePreview();
            }
        }

        public void DoPublish()
        {
            try
            {
                bool toPortfolio = false;
                if (app.PortfolioEnabled)
                {
                    PublishTargetDialog targetDialog = new PublishTargetDialog();
                    targetDialog.Owner = mainForm;
                    // Closing or cancelling the target dialog ends here without publishing.
                    if (targetDialog.ShowDialog() != true)
                        return;
                    toPortfolio = targetDialog.ToPortfolio;
                }

                string outputFile = OutputFile;
                // A false result ends here with no completed dialog and no upload.
                if (!Publish(outputFile))
                    return;

                // The upload happens only after a successful publish and before the completed
                // dialog.
                if (toPortfolio)
                {
                    publishManager.UploadWithTranscode(outputFile, app.CurrentProject.GetFirstSceneThumbFile());
                }

                PublishCompletedDialog completedDialog = new PublishCompletedDialog(outputFile);
                completedDialog.Owner = mainForm;
                completedDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                app.HandleException(ex, "Publish Error", mainForm);
            }
        }

        // Automated mode: publishes (or takes the --upload file as the movie), uploads it and
        // returns the server's video id. Failures throw, for MainForm to report.
        public int AutoPublish()
        {
            string outputFile = app.AutoUploadFile;
            if (outputFile == "")
            {
                outputFile = OutputFile;
                if (!Publish(outputFile))
                    throw new Exception("Failed to publish video");
            }

            int videoID = publishManager.UploadWithTranscode(outputFile, app.CurrentProject.GetFirstSceneThumbFile());
            // An id of 0 counts as a failed upload.
            if (videoID == 0)
                throw new Exception("Failed to upload video");
            return videoID;
        }

        /// <summary>
        /// The dedication page adds or removes a publish scene, so the whole timeline is released
        /// and rebuilt.
        /// </summary>
        private void chkDedication_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ReleaseTimeline();
                BuildTimeline();
            }
            catch (Exception ex)
            {
                app.HandleException(ex, "DorriRo Publish", mainForm);
            }
        }

        // The text shows at once in the dedication layer and is kept for later rebuilds.
        private void txtDedication_TextChanged(object sender, TextChangedEventArgs e)
        {
            timelineManager.DedicationText = txtDedication.Text;
        }

        private void btnReflection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog drives the engine with the webcam, so the movie is released first.
                ReleaseTimeline();
                // The dialog runs at the webcam size; the playback size is restored after it
                // closes.
                app.Engine.SetSourceSize(app.WebcamWidth, app.WebcamHeight);

                RecordDialog dialog = new RecordDialog();
                dialog.Owner = mainForm;
                dialog.ShowDialog();

                if (!app.UseD3DImage)
                {
                    app.Engine.SetRenderWindow(null, true);
                }
                app.Engine.SetSourceSize(app.PlaybackWidth, app.PlaybackHeight);
                // The rebuild picks up a newly recorded reflection clip.
                BuildTimeline();
            }
            catch (Exception ex)
            {
                app.HandleException(ex, "Reflection Error", mainForm);
            }
        }
        #endregion
    }
}
