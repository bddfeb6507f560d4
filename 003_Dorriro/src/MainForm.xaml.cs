/*
 * Runs a four-step wizard for story selection, casting, recording and publishing inside a
 * navigation frame, and keeps the current step in an index into a page array. Step changes go
 * through IPageNavigator Leave and Enter calls, then UpdateUIStates refreshes the window from that
 * index. The pages are created only in Window_Loaded, after the splash dialog, so navigation
 * depends on that having run. The window also localizes its menus, opens help material, polls the
 * collaboration inbox, and in automated mode opens a project or story without prompts, reporting
 * results through OutputPipeline. On closing it shuts down the record and publish pages, then
 * releases the webcam and the rendering engine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Input;
using System.Linq;
using System.Windows.Interop;
using Dorriro.Utils;
using DorriRo_SDK;
using SeldaDex;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Resources;


namespace Dorriro
{
    /// <summary>
    /// Interaction logic for MainForm.xaml
    /// </summary>
    public partial class MainForm : Window
    {
        /// <summary>
        /// Returns the story-selection page, which stays null until Window_Loaded creates the
        /// pages.
        /// </summary>
        public PageStories PageStories
        {
            get
            {
                return pageStories;
            }
        }

        /// <summary>
        /// Reads Application.Current on every access, which gives access to shared settings, the
        /// current project, the engine and the managers.
        /// </summary>
        private App app { get { return (App)Application.Current; } }
        /// <summary>
        /// Holds the inbox popup's open state as it was before the current mouse click.
        /// Window_PreviewMouseLeftButtonDown records it, and btnInbox_MouseLeftButtonUp uses it to
        /// decide whether to open the popup.
        /// </summary>
        private bool popupOpen = false;
        /// <summary>
        /// Holds the wizard pages, indexed by currentPage: 0 stories, 1 casting, 2 record, 3
        /// publish. Its length is used as the step count, so the last index is the publish step.
        /// </summary>
        private Page[] pages = new Page[4];
        private PageStories pageStories;
        private PageCasting pageCasting;
        private PageRecord pageRecord;
        private PagePublish pagePublish;

        /// <summary>
        /// Indexes pages, pageNames and pageTitles. GoNext, GoBack and CloseProject move it only
        /// between 0 and pages.Length - 1.
        /// </summary>
        private int currentPage;
        /// <summary>
        /// Drives the spinner rotation. At ContextIdle priority its ticks run only when the
        /// dispatcher has no higher-priority work.
        /// </summary>
        private readonly DispatcherTimer animationTimer;
        private Storyboard blinkingInbox;
        /// <summary>
        /// Once ShowInbox starts it, this timer asks MessageManager to refresh every five seconds.
        /// </summary>
        private DispatcherTimer inboxTimer;

        /// <summary>
        /// Gives the base file name of each step's help document and tutorial video. For example,
        /// step 2 gives "Record.pdf" and "Record.wmv".
        /// </summary>
        private string[] pageNames = new string[] { 
            "Select Story", "Choose your role", "Record", "Publish" };

        /// <summary>
        /// Gives the key for each step that UpdateUIStates translates into the window title.
        /// </summary>
        private string[] pageTitles = new string[] { 
            "Select Story", "Choose your role", "Record", "Publish" };

        public MainForm()
        {
            InitializeComponent();
            // In automated mode the window is forced to a normal 800x600 state, whatever the XAML
            // sets.
            if(this.app.AutomatedMode)
            {
                this.WindowState = WindowState.Normal;
                this.Width = 800;
                this.Height = 600;
            }
            // A localization failure is only traced, so the window still opens, with untranslated
            // text.
            try
            {
                this.LocalizeUI();
            }
            catch(Exception e)
            {
                Trace.WriteLine(e.ToString());
            }

            // The overlay stays up until the automated startup or ShowSetupForm hides it.
            this.DarkOverlay.Visibility = Visibility.Visible;

            this.animationTimer = new DispatcherTimer(DispatcherPriority.ContextIdle, Dispatcher);
            // With 75 ms ticks and 36 degrees per tick, the spinner makes one full turn every 10
            // ticks, which is 750 ms.
            this.animationTimer.Interval = new TimeSpan(0, 0, 0, 0, 75);

            inboxTimer = new DispatcherTimer();
            inboxTimer.Interval = new TimeSpan(0, 0, 5);
            inboxTimer.Tick += inboxTimer_Tick;

            // The storyboard is looked up once. FindResource throws if the key is missing, which
            // aborts construction.
            blinkingInbox = (Storyboard)FindResource("BlinkingInbox");
        }

        private void inboxTimer_Tick(object sender, EventArgs e)
        {
            // A true result from Refresh starts the inbox blinking. The blink keeps going until
            // the inbox is clicked or the account changes.
            if (this.app.MessageManager.Refresh())
            {
                blinkingInbox.Begin();
            }
        }

        /// <summary>
        /// Runs again after the setup and settings dialogs, so a changed language or font takes
        /// effect. Headers of items that open a dialog get a "..." suffix after translation.
        /// </summary>
        private void LocalizeUI()
        {
            btnClose.ToolTip = Localize.Instance.Translate("Close Project", app.Language);
            btnMinimize.ToolTip = Localize.Instance.Translate("Minimize", app.Language);
            btnQuit.ToolTip = Localize.Instance.Translate("Exit", app.Language);
            btnInbox.Text = Localize.Instance.Translate("Messages", app.Language);
            FormUtils.LocalizeElement(btnBack, "Back");
            FormUtils.LocalizeElement(btnNext, "Next");    
            FormUtils.LocalizeElement(btnClose, "Close");

            //menu file items
            menuFile.Header = Localize.Instance.Translate("File", app.Language);
            menuOpenProject.Header = Localize.Instance.Translate("Open Project", app.Language) + "...";
            menuCloseProject.Header = Localize.Instance.Translate("Close Project", app.Language);
            menuEquipment.Header = Localize.Instance.Translate("Equipment Check", app.Language) + "...";
            menuExit.Header = Localize.Instance.Translate("Exit", app.Language);
            //menu Settings items
            menuSettings.Header = Localize.Instance.Translate("Settings", app.Language);
            menuAccount.Header = Localize.Instance.Translate("Account", app.Language) + "...";
            menuPhoneticGuide.Header = Localize.Instance.Translate("Phonetic Guide", app.Language);
            menuPreferences.Header = Localize.Instance.Translate("Preferences", app.Language) + "...";
            menuWebcamSettings.Header = Localize.Instance.Translate("Webcam Settings", app.Language) + "...";
            //menu Help items
            menuHelp.Header = Localize.Instance.Translate("Help", app.Language);
            menuAbout.Header = Localize.Instance.Translate("About", app.Language);
            menuHelpHelp.Header = Localize.Instance.Translate("Help", app.Language);
            menuTutorial.Header = Localize.Instance.Translate("Tutorial", app.Language);
            menuFAQ.Header = Localize.Instance.Translate("FAQ", app.Language);
            menuSubmitBugs.Header = Localize.Instance.Translate("Submit Error Report", app.Language);

            // The font goes to the title, the three top menus and their direct MenuItem children,
            // and the account name. The type checks skip separators and other non-MenuItem
            // entries, and nested submenus are not reached.
            string fontName = app.DefaultFontName;
            FontFamily family = new FontFamily(fontName);

            this.txtTitle.FontFamily = family;

            menuFile.FontFamily = family;
            foreach (object obj in menuFile.Items)
            {
                if (obj is MenuItem)
                {
                    ((MenuItem)obj).FontFamily = family;
                }
            }

            menuSettings.FontFamily = new FontFamily(fontName);
            foreach (object obj in menuSettings.Items)
            {
                if (obj is MenuItem)
                {
                    ((MenuItem)obj).FontFamily = family;
                }
            }

            menuHelp.FontFamily = family;
            foreach (object obj in menuHelp.Items)
            {
                if (obj is MenuItem)
                {
                    ((MenuItem)obj).FontFamily = family;
                }
            }

            //fonts for dynamic text
            txtAccountName.FontFamily = family;
        }

        /// <summary>
        /// The hook is added here because the window's HwndSource exists only once the source is
        /// initialized. Before that, FromVisual would give null.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource hws = PresentationSource.FromVisual(this) as HwndSource;
            hws.AddHook(new HwndSourceHook(WndProc));
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            return IntPtr.Zero;
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            this.GoNext();
        }

        /// <summary>
        /// Rebuilds the window chrome from currentPage. Back is hidden on step 0, Next reads
        /// "Publish" on the last step, and Close Project is enabled off step 0. It also sets the
        /// title and shows the story thumbnail instead of the logo. Exceptions go to
        /// app.HandleException.
        /// </summary>
        private void UpdateUIStates()
        {
            try
            {
                if (currentPage == 0)
                {
                    btnBack.Visibility = Visibility.Collapsed;
                }
                else
                {
                    btnBack.Visibility = Visibility.Visible;
                }

                if (currentPage < pages.Length - 1)
                {
                    this.btnNext.Content = Localize.Instance.Translate("Next", app.Language);
                }
                else
                {
                    this.btnNext.Content = Localize.Instance.Translate("Publish", app.Language);
                }

                // Next is enabled here only past step 0. On step 0 its state stays as
                // Window_Loaded, EnableNextButton or EnableNavigation last set it.
                if (currentPage > 0)
                {
                    this.btnNext.IsEnabled = true;
                }

                menuCloseProject.IsEnabled = currentPage > 0;

                FormUtils.LocalizeElement(txtTitle, pageTitles[currentPage]);

                if (currentPage > 0)
                {
                    // Past step 0 a current project is expected. If its Story is null, the
                    // thumbnail keeps its previous source but is still shown.
                    if (this.app.CurrentProject.Story != null)
                    {
                        storyThumb.Source = this.app.CurrentProject.Story.Thumbnail;
                    }

                    storyThumb.Visibility = Visibility.Visible;
                    appLogo.Visibility = Visibility.Collapsed;
                }
                else
                {
                    storyThumb.Visibility = Visibility.Collapsed;
                    appLogo.Visibility = Visibility.Visible;
                }
            }
            catch (Exception e)
            {
                this.app.HandleException(e, "DorriRo Error", this);
            }
        }

        /// <summary>
        /// Moves forward only when the current page's Leave returns true, so any page can refuse to
        /// advance. The next page's Enter runs before the frame navigates to it. On the last step
        /// nothing advances, and Next starts publishing instead.
        /// </summary>
        public void GoNext()
        {
            // For example, from step 2 with Leave returning true, currentPage becomes 3, the
            // publish page is entered, and Equipment Check is disabled. From step 3, DoPublish
            // runs.
            if (currentPage < pages.Length - 1)
            {
                IPageNavigator curPage = (IPageNavigator)pages[currentPage];
                if (curPage.Leave() == true)
                {
                    currentPage++;
                    IPageNavigator page = (IPageNavigator)pages[currentPage];
                    page.Enter();

                    if (currentPage > 0)
                        btnBack.Visibility = Visibility.Visible;

                    MainFrame.Navigate(pages[currentPage]);

                    UpdateUIStates();
                }
                // This is true only after a successful move into the publish step. GoBack and
                // CloseProject turn Equipment Check back on.
                if (currentPage == pages.Length - 1)
                {
                    menuEquipment.IsEnabled = false;
                }
            }
            else
            {
                //this is the publish page
                pagePublish.DoPublish();
            }
        }

        /// <summary>
        /// Unlike GoNext, this ignores the result of the current page's Leave. It always steps back
        /// unless the user declines the prompt shown when leaving casting.
        /// </summary>
        public void GoBack()
        {
            IPageNavigator curPage = (IPageNavigator)pages[currentPage];

            // Going back from casting to story selection needs confirmation. Any answer other than
            // Yes returns before Leave, so the page does not change.
            if (currentPage == 1)
            {
                MyDialog dlg = new MyDialog(Localize.Instance.Translate(
                    "Do you want to close the current project?",
                    app.Language),
                    Localize.Instance.Translate("Close Project", app.Language),
                    MessageBoxButton.YesNo);
                dlg.Owner = this;
                dlg.ShowDialog();
                if (dlg.Result != MessageBoxResult.Yes)
                    return;
            }

            curPage.Leave();
            currentPage--;
            IPageNavigator page = (IPageNavigator)pages[currentPage];
            page.Enter();

            MainFrame.Navigate(pages[currentPage]);

            UpdateUIStates();

            // After any step back the window is no longer on the publish step, so Equipment Check
            // is enabled again.
            menuEquipment.IsEnabled = true;
        }

        public void ShowProjectName(bool show)
        {
            // Hidden rather than Collapsed keeps the label's layout space, so the header does not
            // shift when the name is toggled.
            lblProject.Visibility = show ? Visibility.Visible : Visibility.Hidden;
            txtProjectName.Visibility = show ? Visibility.Visible : Visibility.Hidden;

            if (show && this.app.CurrentProject != null)
            {
                txtProjectName.Text = this.app.CurrentProject.Name;
            }
            else
            {
                txtProjectName.Text = "";
            }
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            this.GoBack();
        }

        /// <summary>
        /// Tears down in this order: sync a collaborative project if closing on the record step,
        /// leave the publish page if it is shown, shut down both pages, release the webcam, release
        /// the engine, then destroy the FX systems. Any exception is traced and swallowed, so the
        /// window still closes.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Trace.WriteLine("Window_Closing");

            try
            {
                // Steps are identified by comparing this page reference with the page fields.
                var page = (IPageNavigator)pages[currentPage];

                if (this.app.CurrentProject != null && page == pageRecord 
                && this.app.CurrentProject.IsCollabEnabled == true)
                {
                    this.pageRecord.SyncProject(false);
                }

                if (page == pagePublish)
                {
                    pagePublish.Leave();
                }

                pageRecord.Shutdown();
                pagePublish.Shutdown();

                app.ReleaseWebcam();

                // The engine is released only when the FX systems have a D3D instance, but Destroy
                // runs in every case.
                if (FXCoreNET.FXSystems.Instance.D3D != null)
                {
                    var engine = app.Engine;
                    // ReleaseEngine gets a local copy by ref, so any value it writes back lands in
                    // the local, not in app.Engine.
                    FXCoreNET.FXSystems.Instance.D3D.ReleaseEngine(ref engine);
                }
                FXCoreNET.FXSystems.Destroy();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Starts up in this order: a modal splash, then an exit if shutdown was requested, then
        /// the four pages with the first one shown. Next it sets the inbox visibility and D3D
        /// rendering. Then it either shows the interactive prompts or queues the automated flow,
        /// and finally shows the welcome text. Any exception is reported and ends the application.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                btnClose.Visibility = Visibility.Hidden;
                Splash dlg = new Splash();
                dlg.Owner = this;
                dlg.ShowDialog();
                // The splash dialog can request shutdown. The return skips page creation, so the
                // page fields stay null.
                if (app.ShutdownRequested == true)
                {
                    Application.Current.Shutdown();
                    return;
                }
                this.Visibility = Visibility.Visible;

                pageStories = new PageStories(this);
                pageCasting = new PageCasting(this);
                pageRecord = new PageRecord(this);
                pagePublish = new PagePublish(this);

                // The slot order here sets the wizard order that currentPage, pageNames and
                // pageTitles follow.
                pages[0] = pageStories;
                pages[1] = pageCasting;
                pages[2] = pageRecord;
                pages[3] = pagePublish;

                MainFrame.Navigate(pageStories);
                currentPage = 0;

                // Next starts disabled on the first step. UpdateUIStates never enables it at step
                // 0, so only EnableNextButton or EnableNavigation turns it on there.
                btnNext.IsEnabled = false;

                //Start off loading some story thumbs
                StartLoadingStoryThumbs();

                if (app.CollaborationAvailable == false)
                {
                    gridInbox.Visibility = Visibility.Hidden;
                }

                if (app.UseD3DImage == true)
                {
                    // In D3D image mode, scene rendering starts on both the source image and the
                    // processed image.
                    app.Engine.D3DSrcImg.BeginRenderingScene();
                    app.Engine.D3DProcessedImg.BeginRenderingScene();
                }

                // ItemsSource gets the manager's collection itself, not a copy.
                listNotifications.ItemsSource = app.MessageManager.Notifications;

                if (app.AutomatedMode == false)
                {
                    //Time to show the subscriptions dialog?
                    MessageBoxResult result = MessageBoxResult.None;
                    // Expired subscriptions are checked first, and expiring ones only when none
                    // have expired, so at most one of the two prompts appears.
                    if (StoryCheck.Instance.HasExpiredSubscription())
                    {
                        result = MyDialog.ShowDialog(
                            "Expired Subscription",
                            "You have one or more subscriptions that have expired. Do you want to review them?",
                            MessageBoxButton.YesNo,
                            this);
                    }
                    else if (StoryCheck.Instance.HasExpiringSubscription())
                    {
                        result = MyDialog.ShowDialog(
                            "Expiring Subscription",
                            "You have one or more subscriptions that will be expiring soon. Do you want to review them?",
                            MessageBoxButton.YesNo,
                            this);
                    }
                    if (result == MessageBoxResult.Yes)
                    {
                        string url = Globals.Instance.SubscriptionsURL +
                            "?usr=" + Uri.EscapeDataString(Account.Instance.UserName ?? "") +
                            "&pw=" + Uri.EscapeDataString(Account.Instance.Password ?? "") +
                            "&nocache=" + DateTime.Now.Ticks;
                        url += "&lang=" + app.Language;
                        Process.Start(url);
                    }

                    // Interactive startup always shows the equipment setup form. The inbox is
                    // shown only when collaboration is available.
                    ShowSetupForm();

                    if (app.CollaborationAvailable == true)
                    {
                        ShowInbox();
                    }
                }
                else
                {
                    // BeginInvoke queues the automated work to run after this Loaded handler
                    // returns. Errors are written to OutputPipeline with code 0 and the
                    // application shuts down.
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            // The engine's source size is set to the playback size before any
                            // project or story is opened.
                            app.Engine.SetSourceSize(this.app.PlaybackWidth, this.app.PlaybackHeight);
                            this.DarkOverlay.Visibility = Visibility.Hidden;

                            // A positive project ID takes priority over a story ID.
                            // AutoOpenProject advances from stories to casting itself, and the
                            // next GoNext goes to record.
                            if (this.app.AutoProjectID > 0)
                            {
                                this.AutoOpenProject();
                                this.GoNext();
                                // The handler is subscribed before the final GoNext to publish, so
                                // a PageReady raised during that step is caught. AutoPublish's
                                // integer result is written with code 1, and the application exits
                                // either way.
                                this.pagePublish.PageReady += (obj, args) =>
                                {
                                    try
                                    {
                                        int ret = this.pagePublish.AutoPublish();
                                        Dorriro.Utils.OutputPipeline.Instance.Output(
                                            1, ret.ToString()
                                        );
                                        Application.Current.Shutdown();
                                    }
                                    catch (Exception ex)
                                    {
                                        Dorriro.Utils.OutputPipeline.Instance.Output(
                                            0, ex.Message
                                        );
                                        Application.Current.Shutdown();
                                    }
                                };


                                this.GoNext();
                            }
                            else if (this.app.AutoStoryID != "")
                            {
                                // A non-empty story ID selects that story and advances to casting
                                // only if the selection succeeds. This path publishes nothing and
                                // leaves the application running.
                                bool success = this.pageStories.AutoSelectStory(this.app.AutoStoryID);
                                if (success)
                                {
                                    this.GoNext();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Dorriro.Utils.OutputPipeline.Instance.Output(0, ex.Message);
                            Application.Current.Shutdown();
                        }

                    }));
                }

                //display account first-last name
                Trace.WriteLine("Account FullName: " + Account.Instance.FullName);
                // An empty full name hides the welcome line. Otherwise the translated format
                // string gets the name in its {0} slot.
                if (Account.Instance.FullName != "")
                {
                    txtAccountName.Text = String.Format(
                        Localize.Instance.Translate("Welcome, {0}", app.Language),
                        Account.Instance.FullName);
                    txtAccountName.Visibility = Visibility.Visible;
                }
                else
                {
                    txtAccountName.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                // Any startup failure is reported, and then the application shuts down.
                this.app.HandleException(ex, "DorriRo Unknown Error", this);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Starts inbox polling. It blinks the inbox when any notification has bold weight, and
        /// bold acts as the unread marker here.
        /// </summary>
        private void ShowInbox()
        {
            inboxTimer.Start();
            IEnumerable<Notification> notifications = 
                from noti in this.app.MessageManager.Notifications
                where noti.FontWeight == FontWeights.Bold
                select noti;

            if (notifications.Count() > 0)
            {
                blinkingInbox.Begin();
            }
            this.gridInbox.Visibility = Visibility.Visible;
        }

        private void StartLoadingStoryThumbs()
        {
        }

        /// <summary>
        /// Empties the engine's layers while the setup dialog is open, then restores them. The
        /// record page gets hooks before and after the dialog. Exceptions are traced and rethrown,
        /// so the caller's handler decides what happens; in Window_Loaded that ends the
        /// application.
        /// </summary>
        private void ShowSetupForm()
        {
            try
            {
                DarkOverlay.Visibility = Visibility.Visible;
                //Switch the webcam feed if we're setting up webcam
                List<FXCoreNET.FXLayer> prevLayers = app.Engine.Layers.ToList(); //cache layers

                // ToList above copies the layers into a new list, so the Clear below does not
                // empty the saved set before SetLayers restores it.
                List<FXCoreNET.FXLayer> layers = new List<FXCoreNET.FXLayer>();
                app.Engine.SetLayers(layers);

                if (pages[currentPage] == pageRecord)
                {
                    this.pageRecord.PreShowSetupForm();
                }

                SetupForm dlg = new SetupForm(this);
                dlg.Owner = this;
                dlg.ShowDialog();

                app.Engine.Layers.Clear();
                app.Engine.SetLayers(prevLayers);

                if (pages[currentPage] == pageRecord)
                {
                    this.pageRecord.PostShowSetupForm();
                }

                // Setup may change the language or font, so the window is localized again. The
                // overlay is hidden and the chrome is refreshed for the current step.
                LocalizeUI();

                DarkOverlay.Visibility = Visibility.Hidden;
                UpdateUIStates();

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                throw;
            }
        }

        public void EnableNextButton(bool enable)
        {
            btnNext.IsEnabled = enable;
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Asks for confirmation, saves face changes if the record page exists, then closes the
        /// window. Closing runs the Window_Closing teardown, and Window_Closed then shuts down the
        /// application.
        /// </summary>
        public void ExitApp()
        {
            MyDialog dlg = new MyDialog(Localize.Instance.Translate(
                    "Are you sure you want to exit DorriRo application?",
                    app.Language),
                    Localize.Instance.Translate("Exit DorriRo", app.Language),
                    MessageBoxButton.YesNo);
            dlg.Owner = this;
            dlg.ShowDialog();
            if (dlg.Result != MessageBoxResult.Yes)
                return;

            if (pageRecord != null)
            {
                this.pageRecord.SaveFaceIfChanged();
            }

            Trace.WriteLine("Exiting App");
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing the main window ends the whole application, even if other windows are still
            // open.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Sets Back and Next to the same state, overriding anything UpdateUIStates set before.
        /// </summary>
        public void EnableNavigation(bool enable)
        {
            btnBack.IsEnabled = enable;
            btnNext.IsEnabled = enable;
        }

        /// <summary>
        /// On Yes, calls Leave on the current page and ignores its result. It then jumps straight
        /// to step 0 without calling its Enter, clears the story details and the current project,
        /// and hides the project name. On any other answer nothing changes, and callers detect that
        /// because currentPage is still above 0.
        /// </summary>
        private void CloseProject()
        {
            MyDialog dlg = new MyDialog(
                Localize.Instance.Translate("Do you want to close the current project?", app.Language),
                Localize.Instance.Translate("Close Project", app.Language),
                MessageBoxButton.YesNo);
            dlg.Owner = this;
            dlg.ShowDialog();
            if (dlg.Result == MessageBoxResult.Yes)
            {
                IPageNavigator curPage = (IPageNavigator)pages[currentPage];
                curPage.Leave();
                MainFrame.Navigate(pages[0]);
                currentPage = 0;

                this.pageStories.ExitStoryDetails();

                app.CurrentProject = null;
                ShowProjectName(false);
                UpdateUIStates();

                menuEquipment.IsEnabled = true;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseProject();
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void btnQuit_Click(object sender, RoutedEventArgs e)
        {
            this.ExitApp();
        }

        private void menuAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutBox dlg = new AboutBox();
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Tries a language-specific PDF first: on step 2 with language L, that is HelpFolder + L +
        /// "\Record.pdf". Otherwise it uses the language-neutral file, downloading it from HelpURL
        /// if absent, and opens it only if it exists afterwards. Paths are built by plain
        /// concatenation, so HelpFolder has to end with a separator. Errors are shown in a dialog.
        /// </summary>
        private void menuHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string pageName = this.pageNames[currentPage];
                string documentName = pageName + ".pdf";
                string localDocument = app.HelpFolder + app.Language + "\\" + documentName;
                if (File.Exists(localDocument))
                {
                    Process.Start(localDocument);
                }
                else
                {
                    if (!File.Exists(app.HelpFolder + documentName))
                    {
                        //download the file
                        DownloadForm dlg = new DownloadForm(app.HelpURL + documentName, app.HelpFolder + documentName);
                        dlg.Owner = this;
                        dlg.ShowDialog();
                    }
                    if (File.Exists(app.HelpFolder + documentName))
                    {
                        Process.Start(app.HelpFolder + documentName);
                    } //else if no file then give up
                }
            }
            catch (Exception ex)
            {
                MyDialog md = new MyDialog(ex.Message,
                    Localize.Instance.Translate("DorriRo Error", app.Language),
                    MessageBoxButton.OK);
                md.Owner = this;
                md.ShowDialog();
                Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Uses the same download-then-open fallback as help, but without the language-specific
        /// lookup.
        /// </summary>
        private void menuTutorial_Click(object sender, RoutedEventArgs e)
        {
            string pageName = this.pageNames[currentPage];
            string documentName = pageName + ".wmv";
            if (!File.Exists(app.HelpFolder + documentName))
            {
                //download the file
                DownloadForm dlg = new DownloadForm(app.HelpURL + documentName, app.HelpFolder + documentName);
                dlg.Owner = this;
                dlg.ShowDialog();
            }
            if (File.Exists(app.HelpFolder + documentName))
            {
                Process.Start(app.HelpFolder + documentName);
            } //else if no file then give up
        }

        private void menuFAQ_Click(object sender, RoutedEventArgs e)
        {
            // Opens the FAQ address with the shell's default handler.
            Process.Start("http://www.storyapp.example/faq");
        }

        private void menuWebcamSettings_Click(object sender, RoutedEventArgs e)
        {
            // The webcam property page opens only when a webcam is available. Errors are shown in
            // a message box and traced.
            if (app.IsWebcamAvailable)
            {
                try
                {
                    app.GraphBuilder.ShowVideoPropPage();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    Trace.WriteLine(ex.ToString());
                }

            }
        }

        /// <summary>
        /// Stores the menu's check state on the current story, which needs a current project with a
        /// story. The record page's guide is toggled only for Chinese stories.
        /// </summary>
        private void menuPhoneticGuide_Click(object sender, RoutedEventArgs e)
        {
            app.CurrentProject.Story.ShowPhonetic = this.menuPhoneticGuide.IsChecked;
            if (app.CurrentProject.Story.IsChinese == true)
            {
                this.pageRecord.TogglePhoneticGuide();
            }
        }

        /// <summary>
        /// Saves the D3D setting before the dialog opens. On OK it saves the settings and localizes
        /// both the window and the current page. A changed D3D mode triggers a restart notice,
        /// because Window_Loaded reads that mode only at startup.
        /// </summary>
        private void ShowSettingsForm()
        {
            bool prevUseD3D = app.UseD3DImage;

            SettingsForm dlg = new SettingsForm();
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                app.SaveSettings();
                LocalizeUI();
                IPageNavigator page = (IPageNavigator)pages[currentPage];
                page.LocalizeUI();

                if (app.UseD3DImage != prevUseD3D)
                {
                    MyDialog md = new MyDialog(
                        Localize.Instance.Translate(
                            "You have changed the setting for Windows XP compatibility mode. You must restart your application for the new setting to take effect.",
                            app.Language),
                        Localize.Instance.Translate("DorriRo Settings", app.Language),
                        MessageBoxButton.OK);
                    md.Owner = this;
                    md.ShowDialog();
                }
            }
        }

        private void menuPreferences_Click(object sender, RoutedEventArgs e)
        {
            this.ShowSettingsForm();
        }

        private void menuEquipment_Click(object sender, RoutedEventArgs e)
        {
            this.ShowSetupForm();
        }

        /// <summary>
        /// Opens a project only from step 0. A true dialog result advances the wizard to casting.
        /// </summary>
        private void ShowOpenProjectForm()
        {
            if (this.currentPage == 0)
            {
                OpenProjectForm dlg = new OpenProjectForm();
                dlg.Owner = this;
                if (dlg.ShowDialog() == true)
                {
                    GoNext();
                }
            }
        }

        private void menuOpenProject_Click(object sender, RoutedEventArgs e)
        {
            // If a project is open, closing it comes first. If the user declines, currentPage
            // stays above 0 and the next check aborts.
            if (this.currentPage > 0)
            {
                this.CloseProject();
            }

            if (this.currentPage > 0)
            {
                return; //ugh.. this means we tried to close project but failed
            }

            this.ShowOpenProjectForm();
        }

        private void MergeProjectFiles(string localFolder)
        {
            string[] files = Directory.GetFiles(localFolder + "\\Clips\\", "*.moo-p");
            foreach (string file in files)
            {
                if (File.Exists(localFolder + "\\project.moo-p")) { break; }
                File.Copy(file, localFolder + "\\project.moo-p");
            }
        }

        /// <summary>
        /// After an accepted account change, the inbox is reset: polling and blinking stop and it
        /// is hidden. It is shown again only if collaboration is still available.
        /// </summary>
        private void menuAccount_Click(object sender, RoutedEventArgs e)
        {
            AccountForm dlg = new AccountForm();
            dlg.PageStories = pageStories;
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                this.inboxTimer.Stop();
                this.blinkingInbox.Stop();

                gridInbox.Visibility = Visibility.Hidden;
                Trace.WriteLine("Collaboration Available: "
                    + this.app.CollaborationAvailable + " Friends count = " + this.app.Friends.Count);

                if (app.CollaborationAvailable == true)
                {
                    ShowInbox();
                }
            }
        }

        private void menuExit_Click(object sender, RoutedEventArgs e)
        {
            ExitApp();
        }

        private void menuCloseProject_Click(object sender, RoutedEventArgs e)
        {
            CloseProject();
        }

        private void menuSubmitBugs_Click(object sender, RoutedEventArgs e)
        {
            app.SubmitError(this);
        }

        #region Animations
        private void menuNotifications_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Start adds the tick handler and Stop removes it, so Start and Stop must alternate to
        /// avoid adding the handler twice. Stop also clears any cursor override.
        /// </summary>
        private void Start()
        {
            this.animationTimer.Tick += HandleAnimationTick;
            this.animationTimer.Start();
        }

        private void Stop()
        {
            this.animationTimer.Stop();
            Mouse.OverrideCursor = null;
            this.animationTimer.Tick -= HandleAnimationTick;
        }

        private void HandleAnimationTick(object sender, EventArgs e)
        {
            // Adds 36 degrees per tick, and the modulo keeps the angle in [0, 360). For example,
            // 324 + 36 = 360 wraps to 0.
            SpinnerRotate.Angle = (SpinnerRotate.Angle + 36) % 360;
        }

        /// <summary>
        /// Places nine ellipses on a circle of radius 10 around (10, 10). The step is 2π/10, so ten
        /// slots exist and one stays empty. With offset π, C0 gets left 10 + sin(π)·10 = 10 and top
        /// 10 + cos(π)·10 = 0, which is top centre. C1 moves to about (4.1, 1.9).
        /// </summary>
        private void HandleLoaded(object sender, RoutedEventArgs e)
        {
            const double offset = Math.PI;
            const double step = Math.PI * 2 / 10.0;

            SetPosition(C0, offset, 0, step);
            SetPosition(C1, offset, 1, step);
            SetPosition(C2, offset, 2, step);
            SetPosition(C3, offset, 3, step);
            SetPosition(C4, offset, 4, step);
            SetPosition(C5, offset, 5, step);
            SetPosition(C6, offset, 6, step);
            SetPosition(C7, offset, 7, step);
            SetPosition(C8, offset, 8, step);
        }

        private void SetPosition(System.Windows.Shapes.Ellipse ellipse, double offset, double posOffSet, double step)
        {
            ellipse.SetValue(Canvas.LeftProperty, 10.0 + Math.Sin(offset + posOffSet * step) * 10);
            ellipse.SetValue(Canvas.TopProperty, 10.0 + Math.Cos(offset + posOffSet * step) * 10);
        }

        private void HandleUnloaded(object sender, RoutedEventArgs e)
        {
            Stop();
        }

        private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The spinner turns only while it is visible, so a hidden spinner uses no timer ticks.
            bool visible = (bool)e.NewValue;
            if (visible)
            {
                Start();
            }
            else
            {
                Stop();
            }
        }
        #endregion

        private void btnInbox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // popupOpen is the popup's state before this click. A click made while the inbox was
            // open therefore does not reopen it. Opening the popup stops the blink.
            if (!popupOpen)
            {
                blinkingInbox.Stop();

                //Open the popup Inbox
                this.popupInbox.IsOpen = true;
            }
        }

        private void popupInbox_Closed(object sender, EventArgs e)
        {
        }

        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.popupOpen = this.popupInbox.IsOpen;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the inbox popup if it is open, and leaves other keys alone.
            if (System.Windows.Input.Key.Escape == e.Key)
            {
                if (this.popupInbox.IsOpen)
                {
                    this.popupInbox.IsOpen = false;
                }
            }
        }

        /// <summary>
        /// Closes any open project first and stops if the user declines. For an "invite" it
        /// preselects the local project whose RemoteProject matches, then shows the open-project
        /// dialog. Other actions do nothing.
        /// </summary>
        private void listNotificationItem_DoubleClick(object sender, MouseEventArgs args)
        {
            Trace.WriteLine("listNotificationItem_DoubleClick");

            if (this.currentPage > 0)
            {
                this.CloseProject();
            }

            if (this.currentPage > 0)
            {
                return; //ugh.. this means we tried to close project but failed
            }

            try
            {
                ListBoxItem clickedItem = (ListBoxItem)sender;
                Notification noti = (Notification)clickedItem.DataContext;

                if (noti.Action == "invite")
                {
                    Project project = app.Projects
                        .Where(p => p.RemoteProject == noti.RemoteProject)
                        .FirstOrDefault();
                    if (project != null)
                    {
                        app.CurrentProject = project;
                    }

                    this.ShowOpenProjectForm();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
                Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Finds the project whose RemoteProjectID equals AutoProjectID, opens it and advances to
        /// casting. A missing project or a failed open throws, which sends the automated flow to
        /// its code-0 exit.
        /// </summary>
        private void AutoOpenProject()
        {
            Project project = this.app.Projects
                            .Where(p => p.RemoteProjectID == this.app.AutoProjectID)
                            .FirstOrDefault();
            if (project != null)
            {
                bool success = this.app.ProjectManager.OpenProject(project, this);
                if (success)
                {
                    GoNext();
                }
                else
                {
                    throw new Exception("Failed to open project");
                }
            }
            else
            {
                throw new Exception("Project not found for user");
            }
        }

        /// <summary>
        /// Takes the notification from the button's Tag and closes any open project first. It then
        /// opens the local project matching the notification's remote project and advances. The
        /// decline button is hidden only after a successful open. Failures go to HandleException.
        /// </summary>
        private void NotificationOpen_Click(object sender, RoutedEventArgs e)
        {
            Button clickedButton = sender as Button;
            Notification noti = clickedButton.Tag as Notification;

            Trace.WriteLine("NotificationOpen_Click " + noti.Message);

            if (this.currentPage > 0)
            {
                this.CloseProject();
            }

            if (this.currentPage > 0)
            {
                return; //ugh.. this means we tried to close project but failed
            }

            try
            {
                Project project = app.Projects
                    .Where(p => p.RemoteProject == noti.RemoteProject)
                    .FirstOrDefault();

                if (project != null)
                {
                    bool ok = app.ProjectManager.OpenProject(project, this);
                    if (ok == true)
                    {
                        this.GoNext();
                        noti.DeclineButtonVisibility = Visibility.Collapsed;
                    }
                    else
                    {
                        throw new Exception("Failed to open downloaded project!");
                    }
                }
                else
                {
                    throw new Exception("Failed to download project!");
                }
            }
            catch (Exception ex)
            {
                this.app.HandleException(ex, "Open Remote Project Error", this);
            }
        }

        private void NotificationDecline_Click(object sender, RoutedEventArgs e)
        {
            Button clickedButton = sender as Button;
            Notification noti = clickedButton.Tag as Notification;

            Trace.WriteLine("NotificationDecline_Click " + noti.Message);
            try
            {
                // The notification is removed only after DeclineProject returns. If it throws, the
                // notification stays in the list.
                app.ProjectManager.DeclineProject(noti.RemoteProject, this);
                app.MessageManager.Notifications.Remove(noti);
            }
            catch (Exception ex)
            {
                app.HandleException(ex, "Decline Project Failed", this);
            }
        }

        public void ShowSync(bool show)
        {
            //Call this function from the background thread
            //It enables or disables the collaboration icons from the
            //main form
            this.Dispatcher.BeginInvoke(
              (Action)(() =>
              {
                  this.canvasSync.Visibility = show ? Visibility.Visible : Visibility.Hidden;
              })
            );
        }
    }
}
