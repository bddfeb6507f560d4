/*
 * Drives the per-scene recording page: the user picks a scene in listScenes, then either previews
 * the webcam through recordManager and records a clip, or plays an already recorded clip through
 * playbackManager and timelineBuilder. A recording runs as a chain. StartRecord starts the capture
 * graph and a three-second countdown storyboard, and SbCountdown_Completed hands the engine clock
 * back and asks for one raw frame. Engine_OnFrameProcessed fills the scene's face path while the
 * state is Record, and btnStopRecord_Click runs FinalizeRecording on a pool thread, which queues
 * FinalizeRecordingDone back to the UI thread. The State property is the shared switch: setting it
 * reruns UpdateUIStates, while writes to the state field leave the controls as they are. Two
 * background workers run alongside: one reads every scene aloud in order, and one syncs clip files
 * with a file server on a one-second timer when the project has collaboration enabled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Drawing;
using Dorriro.Controllers;
using SeldaDex;
using MediaCoreNET;
using FXCoreNET;

using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

using DorriRo_SDK;
using Forms = System.Windows.Forms;
using Windows = System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using System.Windows.Media;
using FontFamily = System.Windows.Media.FontFamily;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;
using FormsTimer = System.Windows.Forms.Timer;
using Newtonsoft.Json;

namespace Dorriro
{
    public partial class PageRecord : Page, IPageNavigator
    {
        #region Constants
        #endregion

        #region Fields
        /// <summary>
        /// Shared application object that supplies the effect engine, graph builder, current
        /// project and settings used throughout the page.
        /// </summary>
        private App app = (App)Application.Current;
        /// <summary>
        /// Current page mode, starting at Stop. The frame handler reads it to collect face samples
        /// only in Record, and the sync timer reads it to hold off during Record.
        /// </summary>
        private UIState state = UIState.Stop;
        /// <summary>
        /// Scene selected in listScenes, assigned in listScenes_SelectionChanged and used by
        /// recording, playback and face saving. It is null until the first selection, which
        /// Page_Loaded makes by choosing index 0.
        /// </summary>
        private ProjectScene currentScene;
        private TimelineBuilderNET timelineBuilder;
        private PlaybackManager playbackManager;
        private RecordManager recordManager;
        private FaceAnimController faceAnimController;
        private MainForm mainForm;
        private List<TextBlock> textBlocks = new List<TextBlock>();
        /// <summary>
        /// Taken when the capture graph starts. FinalizeRecording subtracts it from the stop time
        /// only to log the expected clip length.
        /// </summary>
        private DateTime recordStartTime;
        /// <summary>
        /// Taken when the countdown storyboard begins, so SbCountdown_Completed can log how long
        /// the countdown really took.
        /// </summary>
        private DateTime countdownStartTime;
        /// <summary>
        /// syncWorker runs one file-server sync at a time and readAllWorker steps through all
        /// scenes for Read All. Both accept cancellation, and only syncWorker reports progress.
        /// </summary>
        private BackgroundWorker syncWorker = new BackgroundWorker();
        private BackgroundWorker readAllWorker = new BackgroundWorker();
        /// <summary>
        /// Face path the current scene had before StartRecord replaced it with an empty one, kept
        /// so StartRecordFailed can put it back if capture cannot start.
        /// </summary>
        private FXCoreNET.FacePath savedFacePath;
        /// <summary>
        /// Created in Page_Loaded only for collaborative projects. While it is null, SyncProject
        /// returns at once and FinalizeRecording skips caching the clip.
        /// </summary>
        private FileServerSDK.SyncClient syncClient;
        private DispatcherTimer syncTimer = new DispatcherTimer();
        /// <summary>
        /// Time the last background sync finished. DateTime.MinValue makes the first timer tick
        /// start a sync at once, because any current time is more than ten seconds after it.
        /// </summary>
        private DateTime lastSyncTime = DateTime.MinValue;
        /// <summary>
        /// Set on the UI thread when Read All starts speaking a scene, and cleared by the speaker's
        /// PlaybackCompleted event. readAllWorker polls it to know when to move to the next scene.
        /// </summary>
        private bool speaking = false;
        /// <summary>
        /// First raw frame delivered after a recording's countdown. FinalizeRecording flips it and
        /// stores it as the clip's frame.
        /// </summary>
        private Bitmap savedFrame;
        /// <summary>
        /// Set after a recording is saved, so the sync timer syncs after two seconds instead of
        /// ten. Cleared when a sync completes.
        /// </summary>
        private bool hasNewContent = false;
        #endregion

        #region Properties
        /// <summary>
        /// Use this property rather than the field whenever the controls must follow the mode,
        /// because the setter calls UpdateUIStates. FinalizeRecording writes the field from a pool
        /// thread, where controls cannot be touched. PostShowSetupForm writes the field and then
        /// calls UpdateUIStates itself.
        /// </summary>
        private UIState State
        {
            get { return state; }
            set
            {
                this.state = value;
                UpdateUIStates();
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Creates the playback timeline and the playback, record and face-animation helpers, and
        /// wires the sync timer, both workers and the speaker event. Nothing starts running here:
        /// Page_Loaded creates the timeline again and starts the timer.
        /// </summary>
        public PageRecord(MainForm mainForm)
        {
            this.mainForm = mainForm;

            InitializeComponent();

            timelineBuilder = new TimelineBuilderNET();
            timelineBuilder.CreateTimeline(app.PlaybackWidth, app.PlaybackHeight, 15, 15);
            timelineBuilder.EnableVideoRenderer(false);
            timelineBuilder.EffectEngine = app.Engine;
            // Each time the timeline graph reports completion, the playback control's position is
            // reset.
            timelineBuilder.OnGraphCompleted += delegate
            {
                playbackControl.ResetTimelinePos();
            };

            playbackManager = new PlaybackManager(timelineBuilder, app.Engine);
            recordManager = new RecordManager(app.GraphBuilder, app.Engine);
            faceAnimController = new FaceAnimController(preview, picPreview, app.Engine);
            // The face-animation helper requests cursor changes through an event, and the page
            // applies them to itself.
            faceAnimController.CursorChangeRequest += (object obj, CursorRequestEventArgs args) => { this.Cursor = args.Cursor; };

            syncTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000); // 1 second
            syncTimer.Tick += new EventHandler(syncTimer_Tick);

            syncWorker.DoWork += new DoWorkEventHandler(syncWorker_DoWork);
            syncWorker.WorkerReportsProgress = true;
            syncWorker.WorkerSupportsCancellation = true;
            // Runs after every sync, whether it succeeded or not. It hides the sync indicator,
            // stamps lastSyncTime and clears hasNewContent, so the next timed sync waits the full
            // ten seconds. Errors that escape DoWork arrive in e.Error and are only logged.
            syncWorker.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
            {
                mainForm.ShowSync(false);

                lastSyncTime = DateTime.Now;

                Logger.Instance.Log("lastSyncTime: " + lastSyncTime);
                hasNewContent = false;

                if (e.Error != null)
                {
                    Logger.Instance.Log(e.Error.Message);
                    Logger.Instance.Log(e.Error.ToString());
                }
            };

            // The read-all worker reports no progress; readAllWorker_RunWorkerCompleted handles
            // its end.
            readAllWorker.DoWork += new DoWorkEventHandler(readAllWorker_DoWork);
            readAllWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(readAllWorker_RunWorkerCompleted);
            readAllWorker.WorkerSupportsCancellation = true;

            speakerControl.PlaybackCompleted += new EventHandler(speakerControler_PlaybackCompleted);
        }
        #endregion

        #region .NET Events
        /// <summary>
        /// The page returns to Preview whether Read All went through every scene or was cancelled.
        /// </summary>
        void readAllWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.State = UIState.Preview;
            }));
        }

        /// <summary>
        /// Runs on a worker thread and reads the scenes one after another. For each index it
        /// selects the scene and starts speaking on the UI thread, then polls every millisecond
        /// until the speaker clears speaking or cancellation is requested.
        /// </summary>
        void readAllWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger.Instance.Log("readAllWorker_DoWork");

            try
            {
                Action start = null;
                // loop from top to the bottom of scene list
                for (int i = 0; i < app.CurrentProject.Story.Scenes.Count; i++)
                {
                    // Invoke, not BeginInvoke, runs this lambda before the loop advances. The
                    // lambda captures the shared loop variable i, so a queued call could see a
                    // later value. Selecting the scene raises listScenes_SelectionChanged, which
                    // loads the scene's text into the speaker before StartSpeaking runs.
                    start = new Action(() =>
                    {
                        Logger.Instance.Log("Selecting: " + i);
                        listScenes.SelectedIndex = i;
                        speaking = true;
                        Logger.Instance.Log("StartSpeaking");
                        speakerControl.StartSpeaking();
                    });

                    this.Dispatcher.Invoke(start);

                    // The wait ends either when the speaker's completion event clears speaking or
                    // when Leave, btnReadAll_Click or btnStopReadAll_Click requests cancellation.
                    while (speaking && readAllWorker.CancellationPending == false)
                        Thread.Sleep(1);
                    
                    // If speaking is still true here, the wait ended by cancellation, so the
                    // current scene's speech is stopped before the loop exits.
                    if (speaking == true)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            speakerControl.StopSpeaking();
                        }));
                    }


                    if (readAllWorker.CancellationPending)
                        break;                    
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole run. It is logged, and RunWorkerCompleted still
                // returns the page to Preview.
                Logger.Instance.Log(ex.Message);
                Logger.Instance.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Always clears speaking, which releases readAllWorker's wait. The error dialog appears
        /// only when the event object is exactly an ExceptionEventArgs holding an exception and
        /// Read All is not running. During Read All a failing scene just moves on to the next one.
        /// </summary>
        void speakerControler_PlaybackCompleted(object sender, EventArgs e)
        {
            speaking = false;

            if (e != null && e.GetType() == typeof(ExceptionEventArgs) && this.state != UIState.ReadAll)
            {
                ExceptionEventArgs arg = e as ExceptionEventArgs;
                if (arg.ErrorException != null)
                {
                    MyDialog.ShowDialog("Speaker model error", 
                        "Cannot load speaker model's audio file! Please install Windows Media Player 10 or later.",
                        Windows.MessageBoxButton.OK,
                        mainForm);
                }
            }
        }

        /// <summary>
        /// Decides once a second whether to start a background sync, and never while a sync is
        /// running or a recording is in progress. Example: if the last sync finished at time t, any
        /// tick after t+10 s starts one; after a new recording has been saved, any tick after t+2 s
        /// does.
        /// </summary>
        void syncTimer_Tick(object sender, EventArgs e)
        {
            if (syncWorker.IsBusy)
                return;
            if (state == UIState.Record)
                return;
            if (DateTime.Now > lastSyncTime.AddSeconds(10) ||
                (hasNewContent && DateTime.Now > lastSyncTime.AddSeconds(2)))
            {
                Logger.Instance.Log("Start sync");
                syncWorker.RunWorkerAsync();
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Translates the fixed texts into app.Language and applies the default font, then lets the
        /// speaker control do the same for its own texts. Page_Loaded calls it on every load.
        /// </summary>
        public void LocalizeUI()
        {
            txtNoWebcam.Text = Localize.Instance.Translate("Cannot connect to webcam", app.Language);
            txtSaving.Text = Localize.Instance.Translate("Saving file...", app.Language);
            txtInstruction.Text = Localize.Instance.Translate("Recording in", app.Language);
            btnCamera.ToolTip = Localize.Instance.Translate("Camera Mode", app.Language);
            btnPlayback.ToolTip = Localize.Instance.Translate("Playback Mode", app.Language);
            lblReadAll.Text = Localize.Instance.Translate("Read All", app.Language);

            string font = app.DefaultFontName;
            txtNoWebcam.FontFamily = new FontFamily(font);
            txtSaving.FontFamily = new FontFamily(font);
            txtInstruction.FontFamily = new FontFamily(font);
            lblReadAll.FontFamily = new FontFamily(font);

            speakerControl.LocalizeUI();

        }
        #endregion

        #region IPageNavigator Members
        /// <summary>
        /// Only turns on this page's menu items: webcam settings when a webcam is present, and the
        /// phonetic guide for Chinese stories. Leave turns them off again.
        /// </summary>
        public bool Enter()
        {
            if (app.IsWebcamAvailable)
            {
                mainForm.menuWebcamSettings.IsEnabled = true;
            }

            if (app.CurrentProject.Story.IsChinese)
            {
                mainForm.menuPhoneticGuide.IsEnabled = true;
                mainForm.menuPhoneticGuide.Visibility = Visibility.Visible;
            }


            return true;
        }

        /// <summary>
        /// Runs each time the page is shown. It rebuilds the timeline and binds the scene list,
        /// then subscribes to the engine's frame events, which Leave unsubscribes. It restores
        /// camera or playback mode, connects the preview surfaces and, for collaborative projects,
        /// creates the sync client.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Instance.Log("PageRecord Loaded");
                // NaN width and height make the WPF page size itself to its container instead of
                // keeping a fixed size.
                this.Width = double.NaN;
                this.Height = double.NaN;

                timelineBuilder.CreateTimeline(app.PlaybackWidth, app.PlaybackHeight, 15, 15);

                // playback control
                playbackControl.SetTimelineBuilder(timelineBuilder, app.Engine);

                // set phonetic
                app.CurrentProject.Story.ShowPhonetic = mainForm.menuPhoneticGuide.IsChecked;

                // scene list
                listScenes.ItemsSource = app.CurrentProject.Scenes;

                if (app.Engine != null)
                {
                    app.Engine.OnFrameReceived += new FrameEventHandler(Engine_OnFrameReceived);
                    app.Engine.OnFrameProcessed += new FrameEventHandler(Engine_OnFrameProcessed);
                }

                // On the first load nothing is selected, so index 0 is chosen and
                // listScenes_SelectionChanged sets up the mode. On later loads the selection is
                // kept and its mode is restored below, because no selection change will fire.
                if (listScenes.SelectedIndex < 0)
                {
                    // default select first scene in the list                                                         
                    listScenes.SelectedIndex = 0;
                }
                else
                {
                    // Playback mode with a recorded clip: the webcam is released before the clip
                    // is loaded.
                    if (currentScene.IsRecorded && btnPlayback.IsChecked == true)
                    {
                        app.StopWebcam();
                        playbackManager.PreparePlayback(currentScene);

                    }
                    else if (btnPlayback.IsChecked == true)
                    {
                        // disable playback when there is no file
                        btnPlayback.IsChecked = false;
                        btnPlayback.IsEnabled = false;

                    }
                    else
                    {
                        // ensure turn on preview
                        if (app.IsWebcamAvailable)
                        {
                            recordManager.StartPreview(currentScene.Scene);
                        }
                        else
                        {
                            ShowNoWebcam();
                        }
                    }
                }

                // There are two render paths. With D3DImage, the engine's images are bound to WPF
                // Image controls. Otherwise the WinForms hosts are shown and the engine draws into
                // the picture boxes' window handles. PreShowSetupForm, PostShowSetupForm and Leave
                // switch the same two paths.
                if (app.UseD3DImage)
                {
                    imgPreview.Source = app.Engine.D3DProcessedImg;
                    imgSrcPreview.Source = app.Engine.D3DSrcImg;
                }
                else
                {
                    windowsFormsHost1.Visibility = Visibility.Visible;
                    windowsFormsHost2.Visibility = Visibility.Visible;


                    app.Engine.SetRenderWindow(picPreview.Handle, false);
                    app.Engine.SetRenderWindow(picSrcPreview.Handle, true);
                }

                listScenes.Focus();

                LocalizeUI();
                UpdateUIStates();

                // sync & project
                if (app.CurrentProject.IsCollabEnabled == true)
                {
                    // The sync client pairs the project's Clips folder with the remote folder on
                    // the project's file server and signs in with the current account.
                    syncClient = new FileServerSDK.SyncClient(
                        app.CurrentProject.ProjectFolder + "Clips",
                        app.CurrentProject.RemoteProject.FileServer,
                        app.CurrentProject.RemoteFolder,
                        Account.Instance.UserName,
                        Account.Instance.Password);

                    // Automated mode does not sync when start app.
                    if (app.AutomatedMode == false)
                        syncTimer.Start();
                }
            }
            catch (Exception ex)
            {
                app.HandleException(ex, "DorriRo Record", mainForm);
            }
        }

        /// <summary>
        /// Runs on the worker thread. It syncs files, then queues a project reload to the UI
        /// thread, because the reloaded scenes feed the bound scene list. Exceptions from Sync are
        /// caught here, so RunWorkerCompleted normally sees no error.
        /// </summary>
        void syncWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            mainForm.ShowSync(true);

            try
            {
                syncClient.Sync(syncWorker);

                // please pay attention about the difference between Invoke and BeginInvoke
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Reload fills newScenes. Each scene in it gets the default trimming and
                        // an IsRecorded notification so its list item refreshes.
                        var newScenes = new List<ProjectScene>();
                        app.CurrentProject.Reload(newScenes);

                        foreach (ProjectScene scene in newScenes)
                        {
                            scene.TrimStart = app.CountdownTime;
                            scene.TrimEnd = app.EndTrimming;
                            scene.OnPropertyChanged("IsRecorded");
                        }
                    }
                    catch(Exception ex)
                    {
                        Logger.Instance.Log("ReloadScenes failed");
                        Logger.Instance.Log(ex.Message);
                    }

                }));
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex.Message);
                Logger.Instance.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Must be paired with PostShowSetupForm around the setup dialog. It stops any playback and
        /// sets the engine back to webcam source size, detaches the engine from both preview
        /// surfaces, and disables the playback control.
        /// </summary>
        public void PreShowSetupForm()
        {
            try
            {
                if (btnPlayback.IsChecked == true)
                {
                    // stop playback before opening setup dialog                    
                    timelineBuilder.StopGraph();

                    app.Engine.SetSourceSize(app.WebcamWidth, app.WebcamHeight);
                }

                if (!app.UseD3DImage)
                {
                    app.Engine.SetRenderWindow(null, true);
                    app.Engine.SetRenderWindow(null, false);

                    picSrcPreview.Visible = false;
                    picPreview.Visible = false;
                }
                else
                {
                    imgPreview.Source = null;
                    imgSrcPreview.Source = null;
                }

                playbackControl.IsEnabled = false;
            }
            catch (Exception ex)
            {
                app.HandleException(ex, "Setup Form Error", mainForm);
            }
        }

        /// <summary>
        /// Reattaches the preview surfaces, then resumes the mode that was active before the
        /// dialog. Playback returns paused at playback source size, and camera mode reruns the
        /// webcam graph when a webcam exists.
        /// </summary>
        public void PostShowSetupForm()
        {
            try
            {
                if (!app.UseD3DImage)
                {
                    app.Engine.SetRenderWindow(picPreview.Handle, false);
                    app.Engine.SetRenderWindow(picSrcPreview.Handle, true);
                    picPreview.Visible = true;
                    picSrcPreview.Visible = true;
                }
                else
                {
                    imgPreview.Source = app.Engine.D3DProcessedImg;
                    imgSrcPreview.Source = app.Engine.D3DSrcImg;
                }

                if (btnPlayback.IsChecked == true)
                {
                    // resume playback after setup dialog is closed
                    app.Engine.SetSourceSize(app.PlaybackWidth, app.PlaybackHeight);
                    // The state field is written directly because UpdateUIStates runs once below
                    // for both branches.
                    timelineBuilder.PauseGraphAndWait();
                    state = UIState.Pause;
                }
                else
                {
                    if (app.IsWebcamAvailable)
                    {
                        app.GraphBuilder.RunGraph();
                    }
                }

                UpdateUIStates();

                playbackControl.IsEnabled = true;
            }
            catch (Exception ex)
            {
                app.HandleException(ex, "Setup Form Error", mainForm);
            }
        }

        /// <summary>
        /// Writes the current scene's face path to its data file only when the face-animation
        /// helper reports a size or position change. It is called before the selection changes and
        /// on Leave, so such edits are kept.
        /// </summary>
        public void SaveFaceIfChanged()
        {
            if (currentScene != null && faceAnimController.IsSizePosChanged)
            {
                // save position & size changes
                currentScene.FacePath.Save(currentScene.DataFileName);
            }
        }

        /// <summary>
        /// Tears the page down in order: stop timed syncs, keep face edits, unhook engine events,
        /// request Read All cancellation, clear face selection and reset the animation, release the
        /// render window and webcam, stop playback, and hide the menus. Last, for collaborative
        /// projects, it runs a blocking sync with reload. CancelAsync only requests the stop, and
        /// the worker ends on its own later.
        /// </summary>
        public bool Leave()
        {
            Logger.Instance.Log("PageRecord Leave");

            syncTimer.Stop();            

            SaveFaceIfChanged();
            app.Engine.OnFrameProcessed -= new FrameEventHandler(Engine_OnFrameProcessed);
            app.Engine.OnFrameReceived -= new FrameEventHandler(Engine_OnFrameReceived);
            if (readAllWorker.IsBusy == true)
                readAllWorker.CancelAsync();
            

            Logger.Instance.Log("readAll Completed");

            // When the engine has a layer named face, its selected property is set back to 0.
            FXLayer layer = app.Engine.FindLayer("face");
            if (layer != null)
            {
                layer.SetPropValue("selected", 0);
            }

            faceAnimController.Reset();

            if (!app.UseD3DImage)
            {
                app.Engine.SetRenderWindow(null, true);
            }

            app.StopWebcam();

            if (timelineBuilder.IsRunning)
            {
                timelineBuilder.StopGraph();
                playbackControl.ResetUI();
            }

            mainForm.menuWebcamSettings.IsEnabled = false;
            mainForm.menuPhoneticGuide.Visibility = Visibility.Collapsed;

            if (app.CurrentProject.IsCollabEnabled == true)
            {
                SyncProject(true);
            }

            return true;
        }

        /// <summary>
        /// Destroys the playback timeline. This is separate from Leave, which only stops it.
        /// </summary>
        public void Shutdown()
        {
            Logger.Instance.Log("PageRecord Shutdown");

            timelineBuilder.DestroyTimeline();
        }

        /// <summary>
        /// Runs a sync inside a modal progress dialog, so the caller waits until the dialog closes.
        /// It does nothing without a sync client or in automated mode. The work first waits for any
        /// timed sync already in progress, and with reload it also loads the scenes that Reload
        /// returns.
        /// </summary>
        public void SyncProject(bool reload)
        {
            if (syncClient == null || app.AutomatedMode)
                return;

            Logger.Instance.Log("SyncProject reload=" + reload);

            ProgressForm syncForm = new ProgressForm("Syncing", "Syncing project files, please wait...");
            syncForm.Work += new Action(() =>
            {
                while (syncWorker.IsBusy)
                    Thread.Sleep(1);

                syncClient.Sync(syncForm.Worker);

                // With reload, each returned scene has its scriptlet applied, with errors logged
                // and skipped, and is flagged so its list item refreshes.
                if (reload)
                {
                    var newScenes = new List<ProjectScene>();
                    app.CurrentProject.Reload(newScenes);

                    Logger.Instance.Log("newScenes count: " + newScenes.Count);

                    int count = 0;
                    foreach (ProjectScene scene in newScenes)
                    {
                        count++;
                        // Need to load all scriptlets before rendering old scenes, otherwise thumbnails will be wrong.
                        try
                        {
                            app.Engine.ApplyScriptlet(scene.Scene.ScriptID);
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Log(ex.Message);
                        }

                        scene.OnPropertyChanged("IsRecorded");

                        // Progress is the share of scenes done, in whole percent: with 3 new
                        // scenes it reports 33, 66 and 100. An empty list skips the loop, so the
                        // division never runs with a zero count.
                        syncForm.Worker.ReportProgress(100 * count / newScenes.Count, "Loading new scenes");
                    }
                }
            });
            // Owning the dialog by the main window keeps it on top of that window while it is
            // shown.
            syncForm.Owner = mainForm;
            syncForm.ShowDialog();
        }
        #endregion        

        #region Engine Events
        /// <summary>
        /// Keeps only the first non-null raw frame after StartRecord cleared savedFrame, then turns
        /// raw frames off again. SbCountdown_Completed turns them on, so this normally keeps one
        /// frame per recording, taken at the end of the countdown.
        /// </summary>
        private void Engine_OnFrameReceived(Bitmap frame)
        {
            if (savedFrame == null && frame != null)
            {
                Logger.Instance.Log("Has frame!");
                savedFrame = frame;
                Logger.Instance.Log(savedFrame.Width + " x " + savedFrame.Height);
            }

            app.Engine.NeedRawFrame = false;
        }

        /// <summary>
        /// During Record, stores one face sample per processed frame in the scene's face path,
        /// keyed by the engine's clock value now. Outside Record it only copies the playback paste
        /// rectangle to the face-animation helper and ignores any error from that call.
        /// </summary>
        private void Engine_OnFrameProcessed(Bitmap frame)
        {
            if (state == UIState.Record)
            {
                FXCoreNET.FaceData face = new FaceData();
                // Both values come from the engine cache as boxed objects. The casts expect
                // hasFace as an int and now as a double.
                var hasFace = (int)app.Engine.GetCacheValue("hasFace");
                var now = (double)app.Engine.GetCacheValue("now");
                if (hasFace == 1)
                {
                    face.hasFace = true;
                    // A found face has four corners, read from the cache keys org_face_x1 to
                    // org_face_x4 and org_face_y1 to org_face_y4. Without a face, the sample is
                    // stored with hasFace left at its default.
                    for (int i = 0; i < 4; i++)
                    {
                        face.corners[i].X = System.Convert.ToSingle(app.Engine.GetCacheValue(string.Format("org_face_x{0}", i + 1)));
                        face.corners[i].Y = System.Convert.ToSingle(app.Engine.GetCacheValue(string.Format("org_face_y{0}", i + 1)));
                    }
                }
                currentScene.FacePath.Faces[now] = face;
            }                         
            else
            {                
                try
                {
                    faceAnimController.PasteFaceRect = app.Engine.FacePlayback.GetPasteFaceRect();
                }
                catch (Exception)
                { 
                }
            }            
        }
        #endregion

        #region UI Events
        /// <summary>
        /// Sets every state-dependent control from state. Preview and Record show the record panel
        /// and source preview, and Play and Stop show the playback control; Pause and ReadAll leave
        /// those three as they were. Navigation, the scene list and the speaker buttons are locked
        /// during Record and ReadAll. Read All is disabled only during Record, because it is hidden
        /// during ReadAll.
        /// </summary>
        private void UpdateUIStates()
        {
            try
            {
                if (state == UIState.Preview || state == UIState.Record)
                {
                    playbackControl.Visibility = Visibility.Collapsed;
                    panelRecord.Visibility = Visibility.Visible;
                    srcPreview.Visibility = Visibility.Visible;
                    mainForm.EnableNavigation(true);

                    if (state == UIState.Preview)
                    {
                        btnRecord.Visibility = Visibility.Visible;
                        btnStopRecord.Visibility = Visibility.Collapsed;
                    }
                    else if (state == UIState.Record)
                    {
                        btnRecord.Visibility = Visibility.Collapsed;
                        btnStopRecord.Visibility = Visibility.Visible;
                    }
                    Trace.WriteLine("PageRecord UpdateUIStates " + app.IsWebcamAvailable + " " + app.IsMicAvailable);
                }
                else if (state == UIState.Play || state == UIState.Stop)
                {
                    playbackControl.Visibility = Visibility.Visible;
                    panelRecord.Visibility = Visibility.Hidden;
                    srcPreview.Visibility = Visibility.Hidden;
                }

                btnReadAll.Visibility = (state == UIState.ReadAll) ? Visibility.Collapsed : Visibility.Visible;
                btnStopReadAll.Visibility = (state == UIState.ReadAll) ? Visibility.Visible : Visibility.Collapsed;
                mainForm.EnableNavigation(state != UIState.Record && state != UIState.ReadAll);                
                
                listScenes.IsEnabled = !((state == UIState.Record) || (state == UIState.ReadAll));

                speakerControl.EnableSpeakButtons(state != UIState.ReadAll && state != UIState.Record);

                btnReadAll.IsEnabled = State != UIState.Record;

                // Recording needs both a webcam and a microphone. In a remote project, a user who
                // is neither the owner nor cast as the scene's main character cannot record. With
                // no scene selected, IsCasted returns false, so only the owner can record.
                btnRecord.IsEnabled = app.IsWebcamAvailable && app.IsMicAvailable && State != UIState.ReadAll;
                if (app.CurrentProject != null && app.CurrentProject.IsRemote && 
                    !IsCasted(currentScene) && 
                    !app.CurrentProject.IsOwner(Account.Instance.UserName))
                {
                    btnRecord.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex.Message);
                Logger.Instance.Log(ex.ToString());
            }

            // Outside the try, a retold story disables Read All whatever the state.
            if (app.CurrentProject.Story.IsRetold)
            {
                btnReadAll.IsEnabled = false;
            }
        }

        /// <summary>
        /// Returns true when the project's castings assign the signed-in user, with user names
        /// compared case-insensitively, to the scene's main character. Example: a casting of
        /// account abc to character Fox makes every scene whose main character is named Fox count
        /// as cast for ABC.
        /// </summary>
        private bool IsCasted(ProjectScene scene)
        {
            if (scene == null)
                return false;

            var castings = app.CurrentProject.Castings.Where(c => c.RemoteUserName.ToLower() == DorriRo_SDK.Account.Instance.UserName.ToLower());
            var characters = castings.Select(c => c.Character.Name).ToList();
            return characters.Contains(scene.Scene.MainCharacter.Name);
        }

        /// <summary>
        /// Hands the current scene back to the speaker control, but only for Chinese stories whose
        /// scene has content.
        /// </summary>
        public void TogglePhoneticGuide()
        {
            if (currentScene.Scene.Content != null && app.CurrentProject.Story.IsChinese)
            {
                speakerControl.SetSceneContent(currentScene.Scene);
            }
        }

        /// <summary>
        /// Switches to the newly selected scene. It stops any playback and saves the old scene's
        /// face edits, then shows a recorded scene in playback mode and any other scene in camera
        /// preview. During Read All the state stays ReadAll, and recorded scenes also take the
        /// camera branch.
        /// </summary>
        private void listScenes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (timelineBuilder.IsRunning)
            {
                timelineBuilder.StopGraph();
                playbackControl.ResetUI();
            }

            txtNoWebcam.Visibility = Visibility.Hidden;

            SaveFaceIfChanged();
            faceAnimController.Reset();

            if (listScenes.SelectedItem != null)
            {
                currentScene = (ProjectScene)listScenes.SelectedItem;
                speakerControl.SetSceneContent(currentScene.Scene);

                if (currentScene.IsRecorded && state != UIState.ReadAll)
                {
                    btnPlayback.IsEnabled = true;
                    // Checking the playback button raises btnPlayback_Checked, which stops the
                    // webcam and prepares playback. If the button is already checked no event
                    // fires, so the same two calls are made here.
                    if (btnPlayback.IsChecked == false)
                    {
                        btnPlayback.IsChecked = true;
                    }
                    else
                    {
                        app.StopWebcam();
                        playbackManager.PreparePlayback(currentScene);
                    }
                    State = UIState.Stop;
                }
                else
                {
                    btnPlayback.IsEnabled = false;
                    // In Read All the state is kept, so UpdateUIStates keeps the list and buttons
                    // locked.
                    if (State != UIState.ReadAll)
                    {
                        State = UIState.Preview;
                    }
                    // If the camera button was not checked, only the button is checked here. If it
                    // already was, the preview, or the no-webcam notice, starts here.
                    if (btnCamera.IsChecked == false || btnCamera.IsChecked == null)
                    {
                        btnCamera.IsChecked = true;
                    }
                    else if (app.IsWebcamAvailable)
                    {
                        recordManager.StartPreview(currentScene.Scene);
                    }
                    else
                    {
                        ShowNoWebcam();
                    }
                }
            }
        }

        /// <summary>
        /// Without a webcam, the engine is set to webcam size and given the webcam scriptlet and a
        /// refresh, and the notice text is shown. listScenes_SelectionChanged and
        /// btnPlayback_Checked hide it again.
        /// </summary>
        private void ShowNoWebcam()
        {
            app.Engine.SetSourceSize(app.WebcamWidth, app.WebcamHeight);
            app.Engine.ApplyScriptlet("app/webcam.scriptlet");
            app.Engine.SetPropValue("refresh", 1);
            txtNoWebcam.Visibility = Visibility.Visible;
        }
        #endregion        

        #region Recording

        /// <summary>
        /// First step of a recording. The scene's face path is swapped for an empty one, the engine
        /// clock is put under manual control, and the capture graph starts writing to the scene's
        /// output file. Any failure goes to StartRecordFailed.
        /// </summary>
        private void StartRecord()
        {
            Logger.Instance.Log("StartRecord");
            try
            {
                savedFacePath = currentScene.FacePath;
                currentScene.FacePath = new FacePath();
                // Engine_OnFrameReceived keeps the first frame after this recording's countdown.
                savedFrame = null;

                // manualClock stays 1 until SbCountdown_Completed sets it back to 0 and resets the
                // engine time.
                app.Engine.SetPropValue("manualClock", 1);
                app.GraphBuilder.BuildCaptureGraphVirtualCam(app.WebcamWidth, app.WebcamHeight, currentScene.OutputFileName);
                app.GraphBuilder.RunCaptureGraph();
                recordStartTime = DateTime.Now;                

                StartCountdown();
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex.ToString());
                StartRecordFailed();
            }
        }

        /// <summary>
        /// Starts the three-second countdown storyboard; its Completed event continues in
        /// SbCountdown_Completed. In the WinForms render path the preview host is hidden meanwhile
        /// so the countdown text is not covered. Stop stays disabled until the countdown ends, and
        /// the state turns to Record.
        /// </summary>
        private void StartCountdown()
        {
            if (!app.UseD3DImage)
            {
                windowsFormsHost1.Visibility = Visibility.Hidden;
            }
            Storyboard sb = FindResource("SbCountdown") as Storyboard;
            sb.Duration = new Duration(new TimeSpan(0, 0, 3));
            sb.Begin(this);
            countdownStartTime = DateTime.Now;
            btnStopRecord.IsEnabled = false;

            State = UIState.Record;
            // btnRecord is collapsed in Record, so enabling it only readies it for the next return
            // to Preview.
            btnRecord.IsEnabled = true;
        }

        /// <summary>
        /// Rebuilds the preview graph and restores the face path, then reuses FinalizeRecordingDone
        /// to reset the saving UI and state.
        /// </summary>
        private void StartRecordFailed()
        {
            MyDialog dialog = new MyDialog(
                Localize.Instance.Translate("Failed to start recording. If this problem persists, please restart DorriRo and open this Project again from the File menu.", app.Language),
                Localize.Instance.Translate("Unknown Error", app.Language),
                MessageBoxButton.OK) { Owner = mainForm };
            dialog.ShowDialog();

            try
            {
                Logger.Instance.Log("try to rebuild graph");
                app.GraphBuilder.BuildGraph(app.WebcamWidth, app.WebcamHeight);
                recordManager.StartPreview(currentScene.Scene);
                currentScene.FacePath = savedFacePath;
                FinalizeRecordingDone();
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Disabled at once so a second click or Space press cannot start another recording. Speech
        /// is stopped before capture begins.
        /// </summary>
        private void btnRecord_Click(object sender, RoutedEventArgs e)
        {
            btnRecord.IsEnabled = false;
            speakerControl.StopSpeaking();
            StartRecord();
        }

        /// <summary>
        /// Used both to run FinalizeRecording on a pool thread and to queue FinalizeRecordingDone
        /// on the dispatcher.
        /// </summary>
        delegate void NoArgDelegate();

        /// <summary>
        /// Runs on a pool thread after Stop. It stops capture, saves the face path, fills clip info
        /// from the engine's last clock value and the saved frame, makes a thumbnail, resets
        /// trimming, saves the project and marks content for sync. Errors are only logged, and
        /// FinalizeRecordingDone is queued to the UI thread in every case.
        /// </summary>
        private void FinalizeRecording()
        {
            Logger.Instance.Log(DateTime.Now.ToString("hh:mm:ss.ff") + " FinalizeRecording");
            
            TimeSpan recordTime = DateTime.Now - recordStartTime;            
            
            try
            {
                // first, stop capture graph
                app.GraphBuilder.StopCaptureGraph();                
                // Setting Stop right after capture ends stops Engine_OnFrameProcessed from adding
                // face samples before the path is saved. The field is written because this thread
                // cannot touch controls; FinalizeRecordingDone sets State on the UI thread.
                state = UIState.Stop;

                // The engine's now value at stop is passed to ClipInfo together with the output
                // file name.
                var lastTime = (double)app.Engine.GetCacheValue("now");
                Logger.Instance.Log("expected duration:  " + recordTime.TotalSeconds + " lastTime = " + lastTime);

                // save face path
                DateTime pauseTime = DateTime.Now;
                currentScene.FacePath.Save(currentScene.DataFileName);           
                app.GraphBuilder.StopGraph();
                Logger.Instance.Log("PauseGraph time: " + (DateTime.Now - pauseTime).TotalSeconds);

                // fill clip properties
                currentScene.ClipInfo.SetInfo(currentScene.OutputFileName, lastTime);
                // Rotate180FlipX turns the bitmap upside down, which is the same as a plain
                // vertical flip.
                savedFrame.RotateFlip(RotateFlipType.Rotate180FlipX);
                currentScene.ClipInfo.Frame = savedFrame;

                currentScene.GenerateThumbnail(app.Engine);

                // reset trimming            
                currentScene.TrimStart = app.CountdownTime;
                // The capture graph already ran during the countdown, so TrimStart is set to
                // app.CountdownTime and TrimEnd to app.EndTrimming before FixTrimming runs.
                currentScene.TrimEnd = app.EndTrimming;
                currentScene.FixTrimming();

                // Saving the project and setting hasNewContent lets the sync timer send the new
                // clip after two seconds instead of ten.
                app.CurrentProject.Save();
                hasNewContent = true;

                if (syncClient != null)
                    syncClient.TryCacheFile(currentScene.OutputFileName);
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex.Message);
                Logger.Instance.Log(ex.ToString());
            }

            // BeginInvoke queues the UI work without blocking this pool thread.
            this.Dispatcher.BeginInvoke(new NoArgDelegate(this.FinalizeRecordingDone));
        }

        /// <summary>
        /// UI-thread end of a recording, also reached from StartRecordFailed. It stops the saving
        /// storyboard, shows the preview host again and plays the done storyboard. A recorded scene
        /// then moves into playback, and checking btnPlayback raises btnPlayback_Checked if it was
        /// unchecked.
        /// </summary>
        private void FinalizeRecordingDone()
        {
            Logger.Instance.Log(DateTime.Now.ToString("hh:mm:ss.ff") + " FinalizeRecordingDone");            
            
            Storyboard sb = FindResource("SbSaving") as Storyboard;            
            sb.Stop(this);

            if (!app.UseD3DImage)
            {
                windowsFormsHost1.Visibility = Visibility.Visible;
            }
            
            Storyboard sbDone = FindResource("SbSavingDone") as Storyboard;            
            sbDone.Begin(this);



            if (currentScene.IsRecorded)
            {
                currentScene.OnPropertyChanged("IsRecorded");
                btnPlayback.IsEnabled = true;
                btnPlayback.IsChecked = true;
                State = UIState.Stop;
            }
            else
            {
                // should not be here
                State = UIState.Preview;
            }

            // Re-enabled last, because btnStopRecord_Click disabled it before saving began.
            btnStopRecord.IsEnabled = true;
        }

        /// <summary>
        /// Space stands in for whichever of Record or Stop is visible and enabled. It is marked
        /// handled so a focused button does not also react to it.
        /// </summary>
        private void Page_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            Logger.Instance.Log("key pressed: " + e.Key);

            if (e.Key == Key.F5)
            {
                // for debugger only, reload all scriptlets...
                app.Engine.ScriptletsLoader.Unload("stories");
                app.Engine.ScriptletsLoader.Load(Globals.Instance.StoriesFolder + "*.scriptlet", "stories");
                app.Engine.Layers.Clear();
                if (currentScene != null)
                    app.Engine.ApplyScriptlet(currentScene.Scene.ScriptID);
            }
            else if (e.Key == Key.Space)
            {
                Logger.Instance.Log("Space pressed");

                // simulate Record / Stop button
                if (btnRecord.IsVisible && btnRecord.IsEnabled)
                {
                    btnRecord_Click(null, null);
                }
                else if (btnStopRecord.IsVisible && btnStopRecord.IsEnabled)
                {
                    btnStopRecord_Click(null, null);
                }

                e.Handled = true;
            }            
        }

        /// <summary>
        /// Pauses the timeline and waits for the pause before the state and controls switch to
        /// Pause.
        /// </summary>
        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            timelineBuilder.PauseGraphAndWait();            
            State = UIState.Pause;
        }

        /// <summary>
        /// Enters playback mode. It hides the no-webcam notice, releases the webcam, loads the
        /// current scene's clip, enables the face-animation helper and shows the playback control
        /// in Stop.
        /// </summary>
        private void btnPlayback_Checked(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Log("btnPlayback_Checked");

            txtNoWebcam.Visibility = Visibility.Hidden;

            app.StopWebcam();
            playbackManager.PreparePlayback(currentScene);

            faceAnimController.IsEnabled = true;
            State = UIState.Stop;

            Logger.Instance.Log("btnPlayback_Checked DONE");
        }

        /// <summary>
        /// Leaves playback mode. The timeline is stopped, destroyed and emptied, with errors only
        /// logged. Then the webcam preview or the no-webcam notice returns, the face-animation
        /// helper is disabled and Record gets focus.
        /// </summary>
        private void btnPlayback_Unchecked(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Log("btnPlayback_Unchecked");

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

            // bring webcam back
            if (app.IsWebcamAvailable)
            {
                recordManager.StartPreview(currentScene.Scene);
            }
            else
            {
                ShowNoWebcam();
            }

            State = UIState.Preview;
            faceAnimController.IsEnabled = false;
            btnRecord.Focus();

            Logger.Instance.Log("btnPlayback_Unchecked DONE");
        }

        /// <summary>
        /// End of the countdown. Stop becomes usable, the engine clock leaves manual mode and is
        /// reset, the preview host reappears, and one raw frame is requested for the clip's frame.
        /// </summary>
        private void SbCountdown_Completed(object sender, EventArgs e)
        {
            Logger.Instance.Log("Countdown completed in: " + (DateTime.Now - countdownStartTime).TotalSeconds);

            btnStopRecord.IsEnabled = true;
            btnStopRecord.Focus();



            // The engine's now value keys the face samples and is read by FinalizeRecording, so
            // the reset here comes right after manual clock mode is turned off.
            app.Engine.SetPropValue("manualClock", 0);
            app.Engine.SetPropValue("resetTime", 1);
            if (!app.UseD3DImage)
            {
                windowsFormsHost1.Visibility = Visibility.Visible;
            }


            // Engine_OnFrameReceived keeps the next raw frame and then clears this flag again.
            app.Engine.NeedRawFrame = true;
        }
        #endregion

        private void btnQuit_Click(object sender, RoutedEventArgs e)
        {
            mainForm.ExitApp();
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            mainForm.WindowState = WindowState.Minimized;
        }

        private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// The UI part of Stop runs here, and the slower saving runs on a pool thread, so the
        /// saving animation keeps playing meanwhile.
        /// </summary>
        private void btnStopRecord_Click(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Log("btnStopRecord_Click");
            recordManager.SetDefaultPinningForPlayback(currentScene);

            btnStopRecord.IsEnabled = false;
            if (!app.UseD3DImage)
            {
                // Hidden for the same reason as during the countdown, so the saving text is
                // visible. FinalizeRecordingDone shows it again.
                windowsFormsHost1.Visibility = Visibility.Hidden;
            }

            Storyboard sb = FindResource("SbSaving") as Storyboard;            
            sb.Begin(this);

            NoArgDelegate finalize = new NoArgDelegate(FinalizeRecording);
            // BeginInvoke on a delegate runs FinalizeRecording on a thread-pool thread, and
            // nothing waits for its result.
            finalize.BeginInvoke(null, null);
        }

        /// <summary>
        /// Toggles Read All. From any other state it switches to camera mode, locks the UI with
        /// ReadAll and starts the worker. In ReadAll it requests cancellation, and the worker's
        /// completion returns the page to Preview.
        /// </summary>
        private void btnReadAll_Click(object sender, RoutedEventArgs e)
        {
            if (State != UIState.ReadAll)
            {
                // switch preview to camera
                if (btnCamera.IsChecked == false || btnCamera.IsChecked == null)
                {
                    btnCamera.IsChecked = true;
                }
                State = UIState.ReadAll;
                readAllWorker.RunWorkerAsync();
            }
            else
            {
                readAllWorker.CancelAsync();
            }

        }

        /// <summary>
        /// Sends the same cancellation request as a second click on btnReadAll.
        /// </summary>
        private void btnStopReadAll_Click(object sender, RoutedEventArgs e)
        {
            readAllWorker.CancelAsync();
        }
        
    }
}
