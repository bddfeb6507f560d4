/*
 * Lets the user choose the actor for the Casting passed to the constructor: either a remote buddy
 * from app.Friends or a local name with a webcam photo. Window_Loaded preselects the current actor
 * and starts the webcam preview. Take Photo asks the engine for one raw frame, which is sent to
 * the UI thread, saved as a temporary PNG and shown in imgProfile. OK or a double-click on a buddy
 * writes ActorName, RemoteUserName and Photo into the Casting and sets DialogResult. The temporary
 * file is deleted when the window closes.
 */
using System;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Forms.Integration;

using Microsoft.Windows.Themes;

using FXCoreNET;

using Dorriro.ViewModels;

using DorriRo_SDK;
using SeldaDex;

using Bitmap = System.Drawing.Bitmap;

namespace Dorriro
{
    /// <summary>
    /// Interaction logic for ActorDialog.xaml
    /// </summary>
    public partial class ActorDialog : Window
    {
        /// <summary>
        /// Lets Dispatcher.BeginInvoke hand the engine's bitmap to CaptureOneFrame.
        /// </summary>
        delegate void CaptureOneFrameFunc(Bitmap bmp);

        /// <summary>
        /// A 320x240, 24-bit copy of the last captured frame; it stays null until a photo is taken.
        /// </summary>
        public Bitmap Frame
        {
            get
            {
                return frame;
            }
        }

        private App app = (App)Application.Current;

        private Bitmap frame = null;
        /// <summary>
        /// Path of the last photo PNG; the empty string means no photo was taken in this dialog,
        /// which OK, Closed and CaptureOneFrame all test.
        /// </summary>
        private string tmpFile = "";

        private Casting casting;

        private ActorDialogViewModel vm = new ActorDialogViewModel();

        /// <summary>
        /// DataContext is set before InitializeComponent, so the FilteredMembers list and the search text
        /// are bound to vm from the start.
        /// </summary>
        public ActorDialog(Casting casting)
        {
            this.casting = casting;
            this.DataContext = vm;
            InitializeComponent();
            LocalizeUI();
            // The last photo taken is deleted however the dialog closes; OK has copied it by then.
            Closed += (obj, args) => { if (tmpFile != "") File.Delete(tmpFile); };
        }

        private void LocalizeUI()
        {
            this.txtTitle.Text = Localize.Instance.Translate("Add Actor", app.Language);
            tabBuddies.Header = Localize.Instance.Translate("Reading Buddies", app.Language);
            tabOthers.Header = Localize.Instance.Translate("Others", app.Language);
            txtEnterName.Text = Localize.Instance.Translate("Enter your name", app.Language);
            txtTakePhoto.Text = Localize.Instance.Translate("Take your photo", app.Language);
            btnTakePhoto.Content = Localize.Instance.Translate("Take Photo", app.Language);
            btnOK.Content = Localize.Instance.Translate("OK", app.Language);
            btnCancel.Content = Localize.Instance.Translate("Cancel", app.Language);
            
            FontFamily fontFamily = new FontFamily(app.DefaultFontName);
            txtTitle.FontFamily = fontFamily;
            tabBuddies.FontFamily = fontFamily;
            tabOthers.FontFamily = fontFamily;
            txtEnterName.FontFamily = fontFamily;
            txtTakePhoto.FontFamily = fontFamily;
            btnTakePhoto.FontFamily = fontFamily;
            btnOK.FontFamily = fontFamily;
            btnCancel.FontFamily = fontFamily;
        }

        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Resets the form, then preselects the current actor. With more than one friend, a remote
        /// actor is selected and scrolled into view, while a local actor fills the name and photo
        /// and opens tab 1. Otherwise tab 1 always opens, but it is filled only for a local actor.
        /// For example, with one friend and a remote actor, the Others tab opens with an empty name
        /// and the unknown photo.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.imgProfile.Source = Casting.PhotoUnknown;
            txtName.Text = "";

            vm.SearchText = "";
            
            if (app.Friends.Count > 1)
            {
                if (this.casting.HasActor)
                {
                    if (this.casting.RemoteUserName != "")
                    {
                        RemoteUser user = app.Friends.Where(friend => friend.Username == this.casting.RemoteUserName).FirstOrDefault();
                        if (user != null)
                        {
                            listBuddies.SelectedItem = user;
                            listBuddies.ScrollIntoView(user);
                        }
                    }
                    else
                    {
                        txtName.Text = casting.ActorName;
                        this.imgProfile.Source = casting.Photo;
                        tabControl1.SelectedIndex = 1;
                    }
                }
            }
            else
            {
                if (this.casting.HasActor && this.casting.RemoteUserName == "")
                {
                    txtName.Text = casting.ActorName;
                    this.imgProfile.Source = casting.Photo;
                }
                tabControl1.SelectedIndex = 1;
            }

            ShowWebcam();
        }

        /// <summary>
        /// With D3DImage the preview binds to the engine's image; otherwise a scriptlet is applied
        /// and the engine renders into the WinForms host. Exceptions are only traced, so the dialog
        /// still opens without a preview.
        /// </summary>
        private void ShowWebcam()
        {
            try
            {
                app.Engine.SetSourceSize(app.WebcamWidth, app.WebcamHeight);
                if (app.IsWebcamAvailable)
                {
                    app.GraphBuilder.RunGraph();
                }
                if (app.UseD3DImage)
                {
                    imgPreview.Source = app.Engine.D3DSrcImg;
                }
                else
                {
                    app.Engine.ApplyScriptlet(@"app/webcam.scriptlet");
                    imgPreview.Visibility = Visibility.Hidden;
                    windowsFormsHost1.Visibility = Visibility.Visible;

                    app.Engine.SetRenderWindow(preview.Handle, true);
                }

                // With no webcam, Take Photo is disabled, so no frame handler is ever attached.
                if (!app.IsWebcamAvailable)
                {
                    this.btnTakePhoto.IsEnabled = false;
                    txtNoWebcam.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.DialogResult = false;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Tab 0 counts as the buddies tab only when the control has more than one tab.
            if (tabControl1.Items.Count > 1 && tabControl1.SelectedIndex == 0)
            {
                // OK with no buddy selected closes the dialog as cancelled and leaves casting
                // unchanged.
                if (listBuddies.SelectedIndex < 0)
                {
                    this.DialogResult = false;
                    return;
                }
                RemoteUser remoteUser = listBuddies.SelectedItem as RemoteUser;
                casting.ActorName = remoteUser.Fullname;
                casting.RemoteUserName = remoteUser.Username;
                casting.Photo = remoteUser.ImageProfile;
            }
            else // use local buddy
            {
                // A local actor clears RemoteUserName; if no photo was taken, casting.Photo keeps
                // its old value.
                casting.RemoteUserName = "";
                casting.ActorName = txtName.Text;
                if (tmpFile != "")
                {
                    Trace.WriteLine("tmpFile: " + tmpFile);
                    // The path is built by plain concatenation, so any separators must already be
                    // part of those values.
                    string photoPath = app.CurrentProject.ProjectFolder + Project.PhotoFolder + casting.PhotoFile;
                    Trace.WriteLine("photoPath: " + photoPath);
                    // Overwrites any earlier photo for this casting.
                    File.Copy(tmpFile, photoPath, true);
                    casting.Photo = (BitmapSource)imgProfile.Source;
                }
            }
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Detaches itself first, so one click gives at most one capture. A null frame returns with
        /// the handler already detached, so the user must click again.
        /// </summary>
        void Engine_OnFrameReceived(Bitmap frame)
        {
            app.Engine.OnFrameReceived -= Engine_OnFrameReceived;
            if (frame == null)
                return;

            Trace.WriteLine("OnFrameReceived frame");
            app.Engine.NeedRawFrame = false;

            // Queues the capture on the dialog's dispatcher, because CaptureOneFrame sets
            // imgProfile.Source.
            Dispatcher.BeginInvoke(new CaptureOneFrameFunc(CaptureOneFrame), frame);
        }

        /// <summary>
        /// Subscribes to frames and asks the engine to deliver raw ones; Engine_OnFrameReceived
        /// turns NeedRawFrame off again.
        /// </summary>
        private void btnTakePhoto_Click(object sender, RoutedEventArgs e)
        {
            app.Engine.OnFrameReceived += new FrameEventHandler(Engine_OnFrameReceived);
            app.Engine.NeedRawFrame = true;
        }

        private void CaptureOneFrame(Bitmap bmp)
        {
            // Frame keeps a copy redrawn at 320x240, while the file saved below is the bitmap
            // exactly as received.
            frame = new Bitmap(320, 240, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(frame);
            g.DrawImage(bmp, new System.Drawing.Rectangle(0, 0, frame.Width, frame.Height));
            g.Dispose();

            // The previous photo and the empty file GetTempFileName creates are deleted.
            if (tmpFile != "")
                File.Delete(tmpFile);
            // GetTempFileName creates an empty .tmp file. It is deleted, and its unique name is
            // reused with a .png extension.
            string emptyFile = Path.GetTempFileName();
            File.Delete(emptyFile);
            tmpFile = Path.ChangeExtension(emptyFile, "png");
            bmp.Save(tmpFile);

            imgProfile.Source = ImageUtils.LoadImage(tmpFile);
        }

        /// <summary>
        /// Picks the double-clicked buddy and closes with true, without pressing OK. If the cast
        /// fails, the error is traced and the dialog stays open.
        /// </summary>
        private void listBuddyItem_DoubleClick(object sender, MouseEventArgs args)
        {
            try
            {
                ListBoxItem item = (ListBoxItem)sender;
                RemoteUser remoteUser = (RemoteUser)item.DataContext;

                casting.ActorName = remoteUser.Fullname;
                casting.RemoteUserName = remoteUser.Username;
                casting.Photo = remoteUser.ImageProfile;

                DialogResult = true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Sets the text from the sender, so each TextBlock wired to this handler is translated
        /// when it loads.
        /// </summary>
        private void lblCountry_Loaded(object sender, RoutedEventArgs e)
        {
            TextBlock txt = (TextBlock)sender;
            txt.Text = Localize.Instance.Translate("Country", app.Language) + ":";
        }

        private void lblSchool_Loaded(object sender, RoutedEventArgs e)
        {
            TextBlock txt = (TextBlock)sender;
            txt.Text = Localize.Instance.Translate("School", app.Language) + ":";
        }

        /// <summary>
        /// Passes the search box text to vm.SearchText, the same property Window_Loaded resets to
        /// empty.
        /// </summary>
        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            Trace.WriteLine("txtSearch_TextChanged: " + txtSearch.Text);
            vm.SearchText = txtSearch.Text;
        }
    }
}
