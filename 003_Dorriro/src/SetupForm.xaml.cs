/*
 * Lets the user choose a microphone and a webcam, shows a live preview and an input level meter,
 * and stores the chosen device names in the shared app settings. The constructor fixes the layout
 * for the non-D3DImage path, prepares a 100 ms meter timer and a private audio graph, then
 * localizes the text. RescanDevices queries both device kinds, fills the two combo boxes and
 * preselects the saved names; the selection handlers build and run the graphs, save the chosen
 * device and set app.IsWebcamAvailable or app.IsMicAvailable. The OK button reads those flags to
 * warn the user, and Window_Closing stops the webcam, the timer and the audio graph.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Forms;
using DorriRo_SDK;
using SeldaDex;
using MediaCoreNET;

namespace Dorriro
{
    public partial class SetupForm : Window
    {
        /// <summary>
        /// Shared application object that holds the device names, availability flags, engine and
        /// graph builder; nearly every handler here reads or writes it.
        /// </summary>
        private App app = (App)App.Current;
        /// <summary>
        /// With System.Windows.Forms imported, this is the Forms timer, so Tick runs on the UI
        /// thread and can set barVolume directly.
        /// </summary>
        Timer volUpdaterTimer = new Timer(); 

        /// <summary>
        /// A graph separate from app.GraphBuilder, used only to test the selected microphone and
        /// feed the meter.
        /// </summary>
        MediaCoreNET.GraphBuilderNET audioGraph;
        MainForm mainForm;

        public SetupForm(MainForm mainForm)
        {
            this.mainForm = mainForm;

            InitializeComponent();

            // AllowsTransparency can only be changed before the window is shown, so this layout
            // switch must stay in the constructor; the margins kept for the drop shadow are
            // dropped, and a NaN width and height let the window size itself to its content.
            if (!app.UseD3DImage)
            {
                AllowsTransparency = false;

                logo.Width = 100;
                logo.Height = 66;
                logo.Margin = new Thickness(15, 8, 0, 0);
                MainShdw.Margin = new Thickness(0);

                this.Width = double.NaN;
                this.Height = double.NaN;
                rootGrid.Margin = new Thickness(0);
                grid.Height = rootGrid.Height;
                grid.Margin = new Thickness(0);
            }

            // Ten meter updates a second; the timer stays disabled until RescanDevices has filled
            // the device lists.
            volUpdaterTimer.Interval = 100;
            volUpdaterTimer.Tick += new EventHandler(volUpdaterTimer_Tick);
            audioGraph = new MediaCoreNET.GraphBuilderNET(app.DevicesManager);

            LocalizeUI();
        }

        /// <summary>
        /// Updates all localizable items on UI.
        /// </summary>
        private void LocalizeUI()
        {
            groupEquipment.Header = SeldaDex.Localize.Instance.Translate("Equipment Check", app.Language);
            txtVideo.Text = SeldaDex.Localize.Instance.Translate("Video", app.Language);
            txtAudio.Text = SeldaDex.Localize.Instance.Translate("Audio", app.Language);
            txtNoVideo.Text = SeldaDex.Localize.Instance.Translate("Cannot connect to webcam", app.Language);

            string fontName = app.DefaultFontName;

            groupEquipment.FontFamily = new FontFamily(fontName);
            txtVideo.FontFamily = new FontFamily(fontName);
            txtAudio.FontFamily = new FontFamily(fontName);
            txtNoVideo.FontFamily = new FontFamily(fontName);

            FormUtils.LocalizeElement(btnOK, "OK");
        }

        void volUpdaterTimer_Tick(object sender, EventArgs e)
        {
            // Scales the raw level so that 20000 fills the bar: a level of 10000 gives 50, and
            // anything at or above 20000 is clamped to 100.
            barVolume.Value = Math.Min((audioGraph.GetSoundLevel() * 100 / 20000), 100);
        }

        /// <summary>
        /// Called when window is initialized and is being displayed.
        /// We setup the webcam and microphone settings on the UI here.
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RescanDevices();
        }

        /// <summary>
        /// Rescans the webcams and microphones
        /// </summary>
        private void RescanDevices()
        {
            // Any failure after the two queries is only traced, so the rest of the setup,
            // including the timer and the preview, can be skipped without the user being told.
            try
            {
                //Try querying for video devices
                try
                {
                    // Each query has its own try so that a failing video query still lets the
                    // audio devices be queried.
                    app.DevicesManager.QueryVideoDevices();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(ex.ToString());
                }

                //Try quering for audio devices
                try
                {
                    app.DevicesManager.QueryAudioDevices();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(ex.ToString());
                }

                System.Diagnostics.Trace.WriteLine("SetupForm Loaded");

                app.Engine.ApplyScriptlet("app/webcam.scriptlet");
                txtNoVideo.Visibility = Visibility.Hidden;

                //Setup audio device list
                cbMics.ItemsSource = app.DevicesManager.GetAudioDevicesName();
                if (cbMics.Items.Count > 0)
                {
                    // Defaults to the first device when the saved name is not in the list; if the
                    // name appears more than once, the last match wins because the loop does not
                    // stop.
                    int index = 0;
                    for (int i = 0; i < cbMics.Items.Count; ++i)
                        if ((string)cbMics.Items[i] == app.AudioDevice)
                            index = i;

                    // Selecting an item is what triggers the microphone test and the saving of
                    // settings in listMics_SelectionChanged.
                    cbMics.SelectedIndex = index;
                }
                else
                    app.IsMicAvailable = false;

                //Setup video device list
                cbWebcams.ItemsSource = app.DevicesManager.GetVideoDevicesName();
                if (cbWebcams.Items.Count > 0)
                {
                    int index = 0;
                    for (int i = 0; i < cbWebcams.Items.Count; ++i)
                        if ((string)cbWebcams.Items[i] == app.VideoDevice)
                            index = i;

                    cbWebcams.SelectedIndex = index;
                }

                // Started only after the microphone list is set, so the meter reads from the graph
                // that the selection built.
                volUpdaterTimer.Enabled = true;

                // On the D3DImage path the engine's image is shown in the WPF Image; otherwise the
                // engine draws into the handle of the hosted Forms preview control.
                if (app.UseD3DImage)
                    imgWebcam.Source = app.Engine.D3DSrcImg;
                else
                    app.Engine.SetRenderWindow(preview.Handle, true);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // At most one warning is shown: the webcam warning appears only when the microphone is
            // fine.
            var microphoneIsBad = false;
            if (app.IsMicAvailable)
            {
                //Build graph
                app.GraphBuilder.SetAudioDevice(app.AudioDevice);
            }
            else
            {
                microphoneIsBad = true;
                MyDialog.ShowDialog("Device Setup Error", "Microphone is not working. Recording function will be disabled.", MessageBoxButton.OK, this);
            }

            if (!microphoneIsBad && !app.IsWebcamAvailable)
                MyDialog.ShowDialog("Device Setup Error", "Webcam is not working. Recording function will be disabled.", MessageBoxButton.OK, this);


            // Closes the window when it was opened with ShowDialog; Window_Closing then releases
            // the devices.
            DialogResult = true;
        }

        /// <summary>
        /// Rebuilds the graph.
        /// The webcam is released and the graph is built and run again
        /// for the selected webcam.
        /// </summary>
        void RebuildGraph()
        {
            // The webcam is released first so the device is free before the graph is built for it
            // again. Exceptions are not caught here; each caller catches them and updates the flag
            // and icons.
            app.ReleaseWebcam();

            app.GraphBuilder.EnableVideoRenderer(app.UseVMR9);

            System.Diagnostics.Trace.WriteLine("Building Graph for " + cbWebcams.SelectedItem.ToString());
            // If nothing is selected, SelectedItem is null and this throws, which the callers
            // handle like any other webcam failure.
            app.GraphBuilder.SetVideoDevice(cbWebcams.SelectedItem.ToString());
            app.GraphBuilder.BuildGraph(app.WebcamWidth, app.WebcamHeight);
            app.GraphBuilder.RunGraph();
        }

        private void listWebcams_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                RebuildGraph();

                app.IsWebcamAvailable = true;

                if (app.UseD3DImage)
                    imgWebcam.Visibility = Visibility.Visible;
                else
                    windowsFormsHost1.Visibility = Visibility.Visible;

                txtNoVideo.Visibility = Visibility.Hidden;
                imgTick.Visibility = Visibility.Visible;
                imgCross.Visibility = Visibility.Hidden;

                // The device name is saved only after the graph runs, so a failing webcam never
                // replaces the stored choice.
                app.VideoDevice = cbWebcams.SelectedItem.ToString();
                app.SaveSettings();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());

                if (app.UseD3DImage)
                    imgWebcam.Visibility = Visibility.Hidden;
                else
                    windowsFormsHost1.Visibility = Visibility.Hidden;

                app.IsWebcamAvailable = false;

                imgTick.Visibility = Visibility.Hidden;
                imgCross.Visibility = Visibility.Visible;

                // A black background keeps the "no video" text readable where the preview used to
                // be.
                webcamView.Background = new SolidColorBrush(Colors.Black);
                txtNoVideo.Visibility = Visibility.Visible;
            }
        }

        private void listMics_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                //Build graph
                audioGraph.SetAudioDevice(cbMics.SelectedItem.ToString());
                // The graph must be built and run before GetSoundLevel gives the meter a live
                // value.
                audioGraph.BuildAudioGraph();
                audioGraph.RunGraph();
                // As with the webcam, the microphone is stored only once its graph runs.
                app.AudioDevice = cbMics.SelectedItem.ToString();

                app.SaveSettings();
                app.IsMicAvailable = true;

                audioCross.Visibility = Visibility.Collapsed;
                audioTick.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                app.IsMicAvailable = false;

                audioCross.Visibility = Visibility.Visible;
                audioTick.Visibility = Visibility.Collapsed;

                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }

        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine("Window_Closing");
            // The webcam is stopped, and the meter and microphone graph released, however the
            // dialog closes, whether by OK, by closing the window or after an update.
            app.StopWebcam();
            // The timer is stopped before the graph is destroyed, so a later tick does not read
            // the level from a graph that has been torn down.
            volUpdaterTimer.Stop();
            audioGraph.DestroyGraph();
        }

        /// <summary>
        /// Once the user clicks on the update text on the form, this function asks the user
        /// whether the update should be installed and installs it if the user agrees.
        /// </summary>
        private void txtUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MyDialog myDialog = new MyDialog(SeldaDex.Localize.Instance.Translate("Update has found a newer version of DorriRo 2. Do you want to download and install the latest version?", app.Language), SeldaDex.Localize.Instance.Translate("DorriRo Update", app.Language), MessageBoxButton.YesNo);
            myDialog.Owner = this;
            myDialog.ShowDialog();        
            if (myDialog.Result == MessageBoxResult.Yes)
            {
                // On a successful install, the webcam is released and setting DialogResult to
                // false closes the setup window, which still runs Window_Closing.
                if (AutoUpdate.InstallUpdate(this))
                {
                    System.Diagnostics.Trace.WriteLine("Update installed");
                    app.ReleaseWebcam();
                    DialogResult = false;
                }
            }
        }

        private void btnRescan_Click(object sender, RoutedEventArgs e)
        {
            RescanDevices();
        }

        private void btnAdvanced_Click(object sender, RoutedEventArgs e)
        {
            // A snapshot of the renderer choice, so the graph is rebuilt only when the advanced
            // dialog actually changed it.
            bool prevUseVMR9 = app.UseVMR9;

            AdvancedSettingsForm asForm = new AdvancedSettingsForm();
            asForm.Owner = this;
            asForm.ShowDialog();

            if (prevUseVMR9 != app.UseVMR9)
            {
                try
                {
                    RebuildGraph();
                    app.IsWebcamAvailable = true;
                }
                catch (Exception ex)
                {
                    // Unlike the selection handler, this path leaves the preview visible and the
                    // stored device name unchanged.
                    System.Diagnostics.Trace.WriteLine(ex.Message + "\r\n" + ex.ToString());
                    app.IsWebcamAvailable = false;
                    imgTick.Visibility = Visibility.Hidden;
                    imgCross.Visibility = Visibility.Visible;
                    txtNoVideo.Visibility = Visibility.Visible;
                }
            }
        }
    }
}
