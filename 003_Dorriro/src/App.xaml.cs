/*
 * Acts as the WPF application object that starts the program and then holds the state the rest of
 * the program shares. Application_Startup parses command-line switches, rotates the log files,
 * loads language packs and reads app.default.xml followed by settings.xml. InitAppBackground takes
 * a BackgroundWorker and checks folders, updates and the account, then loads stories, friends and
 * projects, sending its dialogs to the UI thread through the Dispatcher. InitAppForeground creates
 * the capture devices, the graph builder and the effect engine. Story and project lists, friends
 * and device objects live in fields that other windows reach through the public properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Win32;
using Dorriro.Controllers;
using Dorriro.Utils;
using SeldaDex;
using DorriRo_SDK;
using MediaCoreNET;
using FXCoreNET;
using CabLib;

namespace Dorriro {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    
    public partial class App : System.Windows.Application {
        /// <summary>
        /// Read from the "login" element of app.default.xml; Always makes InitAppBackground clear
        /// the stored password, so the account form asks for it on every start.
        /// </summary>
        public enum LoginOptions : int {
            Once = 0,
            Always = 1,
        }

        /// <summary>
        /// Countdown and trimming values in seconds are consumed elsewhere; the "-auto" switch sets
        /// both to zero so unattended runs neither wait nor cut footage.
        /// </summary>
        public double CountdownTime = 3.0;
        public double EndTrimming = 0.1;
        private DevicesManagerNET devicesManager;
        private GraphBuilderNET graphBuilder;
        private FXEngine engine;
        /// <summary>
        /// Bindable list that windows can show directly; LoadProjects fills it, LoadRemoteProjects
        /// merges into it and SortProjectsByDate rebuilds it in place, so bindings stay attached to
        /// this same instance.
        /// </summary>
        private BindingList<Project> projects = new BindingList<Project>();
        /// <summary>
        /// Kept across calls to LoadRemoteProjects, which adds a project here only when no entry
        /// with the same ProjectID is already present.
        /// </summary>
        private List<RemoteProject> remoteProjects = new List<RemoteProject>();
        private MessageManager messageManager = new MessageManager();
        private ProjectManager projectManager = new ProjectManager();
        /// <summary>
        /// Stories found on disk through stories.xml; when the network has failed, myStories is
        /// pointed at this same list.
        /// </summary>
        private ListStory installedStories = new ListStory();
        /// <summary>
        /// Replaced, not refilled, by LoadStories with the result of RetoldAPI.GetStories, so
        /// references taken to the old list before that call are not updated.
        /// </summary>
        private ListStory retoldStories = new ListStory();
        /// <summary>
        /// Subset of allStories for which StoryCheck.CanInstall is true; BuildMyStories rebuilds
        /// it.
        /// </summary>
        private ListStory myStories = new ListStory();
        /// <summary>
        /// Full online catalogue filled by StoriesLoader.LoadAllStories; the source that myStories
        /// and moreStories are split from.
        /// </summary>
        private ListStory allStories = new ListStory();
        /// <summary>
        /// Complement of myStories within allStories: stories the account cannot install.
        /// </summary>
        private ListStory moreStories = new ListStory();
        private BitmapImage imgProfile;
        /// <summary>
        /// Set in Application_Startup when the OS is Windows NT 5.1; ResetSettings uses it to
        /// choose the default for UseD3DImage.
        /// </summary>
        public bool IsWinXP;
        /// <summary>
        /// Stored in settings.xml; it drives the engine's swap-chain property in SetupDevices and,
        /// on XP, whether the transparent window stays enabled.
        /// </summary>
        public bool UseD3DImage = true;
        public bool UseTransparentWin = true;
        public bool IsAutoUpdate = true;
        public bool IsAutoProxy = true;
        public bool SavePassword = true;
        public bool IsManualProxy = false;
        public string ProxyAddress = "";
        public int ProxyPort = 80;
        public bool PortfolioEnabled = true;
        public bool CollaborationFeature = true;
        /// <summary>
        /// Zero selects a 320x240 webcam size, any other value selects 640x480; see WebcamWidth and
        /// WebcamHeight.
        /// </summary>
        public int VideoQuality = 0;
        public bool OfflineMode = false;
        public string AudioDevice = "";
        public string VideoDevice = "";
        public bool ReflectionEnabled = false;
        public bool UseVMR9;
        /// <summary>
        /// Turned on only by a "/special" argument during Application_Startup and exposed read-only
        /// through IsSpecialMode.
        /// </summary>
        private bool specialMode = false;
        public string Distributor = "";
        public bool ShutdownRequested = false;
        /// <summary>
        /// Defaults to Once; only the exact value "always" in app.default.xml switches it.
        /// </summary>
        public LoginOptions Login = LoginOptions.Once;

        /// <summary>
        /// Raw "version_type" value from app.default.xml; a "school" element with "1" or "true"
        /// overrides it to "school", which IsSchoolVersion tests.
        /// </summary>
        private string version_type = "";
        /// <summary>
        /// Taken from the "save_path" default element; CheckFolders uses it only when the user
        /// setting SavePath is still empty.
        /// </summary>
        private string defaultSavePath = "";
        private string versionTag = "";
        private RemoteUser myself;
        /// <summary>
        /// After LoadFriendList the user's own profile sits at index 0, so a count above 1 means at
        /// least one real friend.
        /// </summary>
        private List<RemoteUser> friends = new List<RemoteUser>();
        /// <summary>
        /// Set by the "-auto" switch; it skips the interactive checks and dialogs in several
        /// methods and makes some failures throw instead of prompting.
        /// </summary>
        private bool automatedMode = false;
        private int autoProjectID = 0;
        private string autoStoryID = "";
        private string autoUploadFile = "";
        private string autoProjectName = "auto";
        private bool ignoreCorruptedFile = true;

        public GraphBuilderNET GraphBuilder {
            get { return graphBuilder; }
        }

        public DevicesManagerNET DevicesManager {
            get { return devicesManager; }
        }

        public FXEngine Engine {
            get { return engine; }
        }

        public BindingList<Project> Projects {
            get { return projects; }
        }

        public List<RemoteProject> RemoteProjects {
            get { return remoteProjects; }
        }

        public MessageManager MessageManager {
            get { return messageManager; }
        }

        public ProjectManager ProjectManager {
            get { return projectManager; }
        }

        public bool IsWebcamAvailable { get; set; }
        public bool IsMicAvailable { get; set; }


        public ListStory InstalledStories {
            get { return installedStories; }
        }

        public ListStory RetoldStories {
            get {
                return retoldStories;
            }
        }

        public ListStory MyStories {
            get { return myStories; }
        }

        public ListStory MoreStories {
            get { return moreStories; }
        }

        public string StoriesInstallFile {
            get { return this.CommonAppDataFolder + "stories.install.xml"; }
        }

        public Project CurrentProject { get; set; }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true whenever automatedMode is set, or
        /// otherwise only when the feature is on, the account status is positive and there is at
        /// least one friend besides the user.
        /// </summary>
        public bool CollaborationAvailable {
            get { return this.CollaborationFeature && Account.Instance.Status > 0 && friends.Count > 1 || automatedMode; }
        }

        public bool IsSpecialMode {
            get { return specialMode; }
        }

        /// <summary>
        /// Machine-wide folder with a trailing backslash, so file names are appended directly;
        /// stories.xml, app.default.xml, settings.xml and the Help folder are all built from it.
        /// </summary>
        public string CommonAppDataFolder {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GalneRo\\Dorriro\\"; }
        }

        public string MyAppTempDir {
            get { return System.IO.Path.GetTempPath() + "Dorriro\\"; }
        }

        public string StoriesFile {
            get { return this.CommonAppDataFolder + "stories.xml"; }
        }

        public string AppDefaultDataFile {
            get { return this.CommonAppDataFolder + "app.default.xml"; }
        }

        private string MoreStoriesFile {
            get { return MyAppTempDir + "moreStories.xml"; }
        }

        private string AllStoriesFile {
            get { return MyAppTempDir + "all_stories.xml"; }
        }

        private string AppGuid {
            get { return "{5116363E-3E59-471E-AC8B-AE090AC6F003}"; }
        }

        /// <summary>
        /// Built each time it is read from the server URL, the running version and the Language;
        /// school builds add "&amp;school=1" so the server can answer for that edition.
        /// </summary>
        public string UpdateURL {
            get {
                var url = DorriRo_SDK.Globals.Instance.ServerURL + "update?version=" + AutoUpdate.GetCurrentVersion() + "&lang=" + Language;
                if (IsSchoolVersion) {
                    url += "&school=1";
                }
                return url;
            }
        }

        private string submitLogsURL = "http://bugs.storytime.example/ErrorLog/SubmitErr";
        public string SubmitLogsURL {
            get { return submitLogsURL; }
        }

        public string RegisterPageURL {
            get { return "http://www.storytime.example/registration/register"; }
        }

        public string PasswordResetURL {
            get { return "http://www.storytime.example/registration/password_reset"; }
        }

        /// <summary>
        /// Compares exactly against lower-case "school"; LoadDefaultSettings sets that value when
        /// the school element is present and true.
        /// </summary>
        public bool IsSchoolVersion {
            get { return this.version_type == "school"; }
        }

        public string DefaultSavePath {
            get { return this.defaultSavePath; }
        }

        /// <summary>
        /// VideoQuality 0 gives 320, otherwise 640; SetupDevices uses this pair to pick the
        /// encoding profile file, for example wmv_320x240.prx.
        /// </summary>
        public int WebcamWidth {
            get {
                if (VideoQuality == 0) {
                    return 320;
                } else {
                    return 640;
                }
            }
        }

        public int WebcamHeight {
            get {
                if (VideoQuality == 0) {
                    return 240;
                } else {
                    return 480;
                }
            }
        }

        public int PlaybackWidth {
            get { return 640; }
        }

        public int PlaybackHeight {
            get { return 480; }
        }

        public string Language { get; set; }

        /// <summary>
        /// Any language code beginning with "zh", such as "zh-CN" or "zh-TW", gets a font that can
        /// show Chinese text; every other language gets the default font.
        /// </summary>
        public string DefaultFontName {
            get {
                if (this.Language.StartsWith("zh")) {
                    return "SimSun";
                } else {
                    return "Comic Sans MS";
                }
            }
        }

        public string HelpFolder {
            get { return this.CommonAppDataFolder + "Help\\"; }
        }
        public string HelpURL {
            get { return "http://www.storytime.example/static/help_files/2.3.9/"; }
        }

        public string VersionTag {
            get { return versionTag; }
        }

        public List<RemoteUser> Friends {
            get { return friends; }
        }

        public RemoteUser Myself {
            get { return myself; }
        }

        public bool AutomatedMode {
            get { return automatedMode; }
        }

        public int AutoProjectID {
            get { return autoProjectID; }
        }

        public string AutoStoryID {
            get { return autoStoryID; }
        }

        public string AutoUploadFile {
            get { return autoUploadFile; }
        }

        public string AutoProjectName {
            get { return autoProjectName; }
        }

        public bool IgnoreCorruptedFile {
            get {
                return ignoreCorruptedFile;
            }
        }

        public App() {
            this.Language = "en-US";
        }

        /// <summary>
        /// Rebuilds the local project list from the folder in the SavePath user setting, matching
        /// projects against both owned and retold stories; CollaborationAvailable must already
        /// reflect the loaded friend list, because it decides whether remote projects are kept.
        /// </summary>
        public void LoadProjects() {
            string dir = Dorriro.Properties.Settings.Default.SavePath;
            // Ensures a trailing backslash so the loader can append file names, for example
            // "D:\Stories" becomes "D:\Stories\".
            if (!dir.EndsWith("\\")) {
                dir += "\\";
            }

            // A combined list is passed so that projects based on retold stories resolve their
            // story as well as those based on owned stories.
            var stories = new ListStory();
            foreach (var story in this.MyStories) {
                stories.Add(story);
            }
            foreach (var story in this.RetoldStories) {
                stories.Add(story);
            }

            var projectSource = ProjectsLoader.Load(dir, stories).ToList();
            this.projects.Clear();
            // Filtering rules: remote projects are kept only while collaboration is available;
            // local projects with an owner are kept only when the owner matches the signed-in user
            // name ignoring case; projects without an owner are always kept.
            foreach (var project in projectSource) {
                if (project.IsRemote) {
                    if (this.CollaborationAvailable) {
                        this.projects.Add(project);
                    }
                } else {
                    if (project.HasOwner) {
                        // Both sides are lowered before comparing, so an owner "Ann" matches a
                        // user name "ann".
                        if (Account.Instance.UserName.ToLower() == project.Owner.ToLower()) {
                            this.projects.Add(project);
                        }
                    } else {
                        this.projects.Add(project);
                    }
                }
            }

            Trace.WriteLine("Local Projects count: " + projects.Count);
            
        }

        /// <summary>
        /// Orders projects newest first by CreationDate: the comparison sorts ascending and Reverse
        /// flips it; List.Sort is not stable, so projects with equal dates have no guaranteed
        /// order.
        /// </summary>
        public void SortProjectsByDate() {
            
            var source = new List<Project>(this.projects);
            source.Sort((a, b) => {
                if (a.CreationDate < b.CreationDate) {
                    return -1;
                } else if (a.CreationDate > b.CreationDate) {
                    return 1;
                } else {
                    return 0;
                }
            });
            source.Reverse();
            // The bindable list is cleared and refilled instead of replaced, so UI bindings to
            // Projects see the new order.
            this.projects.Clear();
            foreach (var pr in source) {
                this.projects.Add(pr);
            }
        }

        /// <summary>
        /// Fetches the user's server-side projects, attaches each to a known story, keeps new ones
        /// in remoteProjects and merges them into Projects; retoldStories and allStories must
        /// already be loaded by LoadStories.
        /// </summary>
        public void LoadRemoteProjects() {
            ProjectAPI api = new ProjectAPI(Account.Instance.UserName, Account.Instance.Password);
            List<RemoteProject> tempList = api.GetProjects();

            foreach (var pr in tempList) {
                // set story
                if (pr.RetoldID > 0) {
                    // Retold projects are matched by their retold id; a RetoldID of 0 or less
                    // means an ordinary story.
                    pr.Story = this.retoldStories.Where(s => s.RetoldId == pr.RetoldID).FirstOrDefault();
                } else {
                    // Ordinary projects are matched by the story file name without its extension,
                    // so a StoryFile "Fox.dst" matches a story whose FileID is "Fox".
                    pr.Story = this.allStories.Where(s => s.FileID == Path.GetFileNameWithoutExtension(pr.StoryFile)).FirstOrDefault();
                }

                // Projects whose story is not in the loaded lists are logged and dropped, since
                // the rest of the program needs pr.Story.
                if (pr.Story == null) {
                    Logger.Instance.Log("Warning: Story not found for project: " + pr.ProjectID);
                    continue;
                }
                
                // Duplicate check by ProjectID so calling this method again does not add the same
                // project twice.
                var count = this.remoteProjects.Where(pr2 => pr2.ProjectID == pr.ProjectID).Count();
                if (count == 0) {
                    this.remoteProjects.Add(pr);
                }
            }

            var remoteProjectManager = new RemoteProjectManager();
            remoteProjectManager.MergeList(projects, remoteProjects);
        }

        /// <summary>
        /// Loads the face mask template from the program folder before building devices and the
        /// engine; throws from SetupDevices propagate to the caller.
        /// </summary>
        public void InitializeEngine() {
            Logger.Instance.Log("InitializeEngine");
            FXCoreNET.FacePlaybackEffect.LoadTemplateMask(
                AppDomain.CurrentDomain.BaseDirectory + "face_mask5.png"
                );

            this.SetupDevices();
        }

        /// <summary>
        /// Loads the locally installed stories listed in stories.xml, then fills each story's
        /// activity URL; a failure on one story is logged and does not stop the others.
        /// </summary>
        public void LoadLocalStories() {
            try {
                StoriesLoader.Load(StoriesFile, DorriRo_SDK.Globals.Instance.StoriesFolder, installedStories);
            } catch (Exception ex) {
                Logger.Instance.Log(ex.Message + "\r\n" + ex.ToString());
            }
            // Each story has its own try block so one bad entry does not stop the URL lookup or
            // renaming of the rest.
            foreach (var story in this.installedStories) {
                try {
                    story.ActivityFileURL = DorriRo_SDK.StoryCheck.Instance.GetActivityURL(story.FileID);
                    // For Malay only, "Page " is removed from scene names, so "Page 3" shows as
                    // "3".
                    if (this.Language == "ms-MY" && story.Scenes != null) {
                        // remove "Page " prefix
                        foreach (var scene in story.Scenes) {
                            if (scene.Name != null) {
                                scene.Name = scene.Name.Replace("Page ", "");
                            }
                        }
                    }
                } catch (Exception ex) {
                    Logger.Instance.Log(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Handles the WPF Startup event: reads switches, refuses a second running instance,
        /// rotates logs, loads language packs, detects XP, and reads default and user settings, in
        /// that order.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e) {
            foreach (var arg in e.Args) {
                Trace.WriteLine("Args: " + arg);
                // "-auto" starts unattended mode; countdown and end trimming drop to zero so
                // recordings start and end without delay.
                if (arg == "-auto") {
                    automatedMode = true;
                    this.CountdownTime = 0.0;
                    this.EndTrimming = 0.0;
                }
                if (arg.StartsWith("--username=")) {
                    Account.Instance.UserName = arg.Substring("--username=".Length).Trim();
                }
                if (arg.StartsWith("--password=")) {
                    Account.Instance.Password = arg.Substring("--password=".Length).Trim();
                }
                if (arg.StartsWith("--project=")) {
                    // int.Parse throws on a value that is not a number, so "--project=abc" ends
                    // startup with an exception.
                    autoProjectID = int.Parse(arg.Substring("--project=".Length).Trim());

                    var outPubDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Publishes");
                    if (!Directory.Exists(outPubDir)) {
                        Directory.CreateDirectory(outPubDir);
                    }
                    // In unattended mode results go to Publishes\<project id>.txt beside the
                    // executable, for example Publishes\42.txt for "--project=42".
                    OutputPipeline.Instance.Redirect(
                        System.IO.Path.Combine(outPubDir, autoProjectID + ".txt"));

                } else {
                    // Surrounding quotes are trimmed so a quoted story id like "--story=\"Fox\""
                    // yields Fox.
                    if (arg.StartsWith("--story=")) {
                        autoStoryID = arg.Substring("--story=".Length).Trim().Trim('\"');
                    }
                }
                // The upload file's name without extension also becomes the project name, so
                // "C:\clips\Trip.wmv" gives "Trip".
                if (arg.StartsWith("--upload=")) {
                    autoUploadFile = arg.Substring("--upload=".Length).Trim().Trim('\"');
                    autoProjectName = System.IO.Path.GetFileNameWithoutExtension(autoUploadFile);
                }
            }

            // Single-instance guard: any other process with the same name, including one run by
            // another user, makes this instance show a message and shut down.
            var current = Process.GetCurrentProcess();
            if (Process.GetProcessesByName(current.ProcessName).Length > 1) {
                MyDialog dialog = new MyDialog("DorriRo application is already running. Please switch to the current instance from taskbar.",
                    "DorriRo", MessageBoxButton.OK);
                dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                dialog.ShowDialog();
                Shutdown();
                return;
            }

            // Both logs sit in the temp folder; an existing log is copied to .bak and deleted so
            // each run starts a fresh log while the previous one is kept for error reports.
            string logPath = MyAppTempDir + "dorriro.log";
            string fxCoreLogPath = MyAppTempDir + "FXCoreNET.log";


            try {
                if (!Directory.Exists(MyAppTempDir)) {
                    Directory.CreateDirectory(MyAppTempDir);
                }
                // Failures in log rotation are swallowed, so the program still starts when the
                // temp folder is not writable, just without the file listener.
                if (System.IO.File.Exists(logPath)) {
                    File.Copy(logPath, MyAppTempDir + "dorriro.log.bak", true);
                    File.Delete(logPath);
                }
                TextWriterTraceListener textlistener = new TextWriterTraceListener(logPath);
                Trace.AutoFlush = true;
                Trace.Listeners.Add(textlistener);
            } catch (Exception) {
            }

            try {
                if (System.IO.File.Exists(fxCoreLogPath)) {
                    File.Copy(fxCoreLogPath, MyAppTempDir + "FXCoreNET.log.bak", true);
                    File.Delete(fxCoreLogPath);
                }
            } catch (Exception) {
            }

            FXCoreNET.FXSystems.AppName = "Dorriro";

            // "/special" is scanned in a separate pass; it only sets specialMode.
            foreach (var arg in e.Args) {
                if (arg == "/special") {
                    specialMode = true;
                }
            }

            Logger.Instance.Log("Use transparent win: " + UseTransparentWin);
            // Each language pack is loaded from the Localize folder under the program directory,
            // keyed by its culture code; Localize.Translate looks these up by Language.
            SeldaDex.Localize.Instance.LoadPack("zh-CN",
                AppDomain.CurrentDomain.BaseDirectory + "Localize\\strings.zh-CN.txt");
            SeldaDex.Localize.Instance.LoadPack("zh-TW",
                AppDomain.CurrentDomain.BaseDirectory + "Localize\\strings.zh-TW.txt");
            SeldaDex.Localize.Instance.LoadPack("nl-NL",
                AppDomain.CurrentDomain.BaseDirectory + "Localize\\strings.nl-NL.txt");
            SeldaDex.Localize.Instance.LoadPack("fr-FR",
                AppDomain.CurrentDomain.BaseDirectory + "Localize\\strings.fr-FR.txt");
            SeldaDex.Localize.Instance.LoadPack("id-ID",
                AppDomain.CurrentDomain.BaseDirectory + "Localize\\strings.id-ID.txt");
            SeldaDex.Localize.Instance.LoadPack("es-ES",
                AppDomain.CurrentDomain.BaseDirectory + "Localize\\strings.es-ES.txt");
            SeldaDex.Localize.Instance.LoadPack("ms-MY",
                AppDomain.CurrentDomain.BaseDirectory + "Localize\\strings.ms-MY.txt");

            // Windows NT version 5.1 is treated as XP; other 5.x versions and later systems leave
            // IsWinXP false.
            var version = Environment.OSVersion;
            Logger.Instance.Log("OS: " + version.Version.ToString() + " service pack: " + version.ServicePack);
            if (version.Platform == PlatformID.Win32NT) {
                if (version.Version.Major == 5) {
                    switch (version.Version.Minor) {
                        case 1:
                            IsWinXP = true;
                            break;
                    }
                }
            }

            // Defaults are read first and settings.xml second, so user settings such as language
            // or renderer override the distributor defaults; IsWinXP must already be known because
            // a failed settings load calls ResetSettings, which depends on it.
            this.LoadDefaultSettings();
            this.LoadSettings();

            // A manual proxy replaces the process-wide default proxy, so every later WebRequest
            // uses it.
            if (this.IsManualProxy) {
                Logger.Instance.Log("ManualProxy: " + this.ProxyAddress + ":" + this.ProxyPort);
                // set default proxy.
                WebRequest.DefaultWebProxy = new WebProxy(this.ProxyAddress, this.ProxyPort);
            }

            // The automatic-proxy choice is passed to the SDK's network helpers.
            DorriRo_SDK.NetworkUtils.IsAutoProxy = this.IsAutoProxy;


            // On XP without D3DImage the transparent window is turned off.
            if (IsWinXP) {
                if (!UseD3DImage) {
                    // disable transparent window
                    UseTransparentWin = false;
                }
            }


            Logger.Instance.Log("UseD3DImage: " + UseD3DImage);
            Logger.Instance.Log("UseTransparentWin: " + UseTransparentWin);

            Logger.Instance.Log("StoriesFolder: " + DorriRo_SDK.Globals.Instance.StoriesFolder);

        }


        /// <summary>
        /// Reads distributor defaults from app.default.xml; every element is optional and unset
        /// ones keep the field initialisers, while a parse error is logged and leaves any values
        /// already applied.
        /// </summary>
        private void LoadDefaultSettings() {
            if (System.IO.File.Exists(AppDefaultDataFile)) {
                try {
                    var doc = XDocument.Load(AppDefaultDataFile);
                    XElement elem;
                    elem = doc.Root.Element("language");
                    if (elem != null) {
                        this.Language = elem.Value;
                    }

                    elem = doc.Root.Element("dist");
                    if (elem != null) {
                        Distributor = elem.Value;
                    }

                    // Only the exact text "always" changes the login option; any other value keeps
                    // Once.
                    elem = doc.Root.Element("login");
                    if (elem != null && elem.Value == "always") {
                        Login = LoginOptions.Always;
                    }

                    elem = doc.Root.Element("version_type");
                    if (elem != null) {
                        version_type = elem.Value;
                    }
                    Logger.Instance.Log("Version type: " + version_type);

                    // The school element overrides version_type when it is "1" or "true" in any
                    // case, so a file with version_type "home" and school "TRUE" is treated as
                    // school.
                    elem = doc.Root.Element("school");
                    if (elem != null) {
                        if (elem.Value == "1" || elem.Value.ToLower() == "true") {
                            version_type = "school";
                        }
                    }

                    elem = doc.Root.Element("save_path");
                    if (elem != null) {
                        defaultSavePath = elem.Value;
                    }
                    Logger.Instance.Log("save path: " + defaultSavePath);

                    // Portfolio is disabled by "disabled" in any case or "0"; other values leave
                    // it enabled.
                    elem = doc.Root.Element("portfolio");
                    if (elem != null) {
                        if (elem.Value.ToLower() == "disabled" ||
                                elem.Value == "0") {
                            PortfolioEnabled = false;
                        }
                    }

                    elem = doc.Root.Element("collaboration");
                    if (elem != null) {
                        if (elem.Value.ToLower() == "off" || elem.Value == "0") {
                            this.CollaborationFeature = false;
                        }
                    }

                    // Reflection has three outcomes: "off"/"0" disables, "on"/"1" enables, any
                    // other text keeps the current value.
                    elem = doc.Root.Element("reflection");
                    if (elem != null) {
                        if (elem.Value.ToLower() == "off" || elem.Value == "0") {
                            this.ReflectionEnabled = false;
                        } else if (elem.Value.ToLower() == "on" || elem.Value == "1") {
                            this.ReflectionEnabled = true;
                        }
                    }

                    elem = doc.Root.Element("offline");
                    if (elem != null) {
                        if (elem.Value.ToLower() == "true" || elem.Value == "1") {
                            this.OfflineMode = true;
                        }
                    }


                    elem = doc.Root.Element("version_tag");
                    if (elem != null) {
                        versionTag = elem.Value;
                    }

                    // Endpoint overrides go straight into shared SDK and loader state, so they
                    // must be read before any network call is made.
                    elem = doc.Root.Element("server_endpoint");
                    if (elem != null) {
                        DorriRo_SDK.Globals.Instance.ServerURL = elem.Value;
                    }

                    elem = doc.Root.Element("script_url");
                    if (elem != null) {
                        StoriesLoader.BaseScriptUrl = elem.Value;
                    }

                    elem = doc.Root.Element("submit_logs_url");
                    if (elem != null) {
                        submitLogsURL = elem.Value;
                    }

                    // Only "vmr9" in any case selects VMR9; any other text turns it off.
                    // LoadSettings can override this afterwards.
                    elem = doc.Root.Element("renderer");
                    if (elem != null) {
                        UseVMR9 = (elem.Value.ToLower() == "vmr9");
                    }
                } catch (Exception ex) {
                    // Errors are logged, not rethrown, so startup continues with whatever defaults
                    // were read before the failure.
                    Logger.Instance.Log(ex.Message + "\r\n" + ex.ToString());
                }
            } else {
                Trace.Write("Default does not exist: " + AppDefaultDataFile);
            }
        }

        /// <summary>
        /// Shows the account form modally on the UI thread; Dispatcher.Invoke blocks the calling
        /// background thread until the form closes.
        /// </summary>
        public void CheckAccount(Window owner) {
            this.Dispatcher.Invoke(new Action(() => {
                try {
                    AccountForm accForm = new AccountForm();
                    accForm.Owner = owner;
                    accForm.ShowDialog();
                } catch (Exception ex) {
                    Logger.Instance.Log(ex.ToString());
                }
            }));
            
        }

        /// <summary>
        /// Rebuilds myStories from allStories with the stories StoryCheck allows this account to
        /// install, then builds the filters for the current language.
        /// </summary>
        public void BuildMyStories() {
            myStories.Clear();
            var foundMyStories = allStories.Where(story => StoryCheck.Instance.CanInstall(story.FileID));

            foreach (var story in foundMyStories) {
                myStories.Add(story);
            }

            Logger.Instance.Log("myStories count: " + myStories.Count());

            myStories.BuildFilters(Language);
        }

        /// <summary>
        /// Mirror of BuildMyStories: collects the stories the account cannot install, so the two
        /// lists together cover allStories.
        /// </summary>
        public void BuildMoreStories() {
            moreStories.Clear();
            foreach (var story in this.allStories) {
                if (!StoryCheck.Instance.CanInstall(story.FileID)) {
                    moreStories.Add(story);
                }
            }
            moreStories.BuildFilters(Language);
        }

        /// <summary>
        /// Loads story lists online when the network works, then always loads local stories; if the
        /// network has failed, the installed stories become the user's list.
        /// </summary>
        public void LoadStories(BackgroundWorker worker) {
            if (!DorriRo_SDK.NetworkUtils.NetworkFailed) {
                // download story list from file server
                if (worker != null) {
                    worker.ReportProgress(10, "Downloading stories list");
                }
                // Order matters: the purchase list must exist before BuildMyStories and
                // BuildMoreStories call CanInstall, and myStories must be built before the retold
                // stories are fetched from it.
                StoryCheck.Instance.GetAllStoriesList(Account.Instance.UserName, Account.Instance.Password);
                StoryCheck.Instance.BuildPurchasedStoriesList();
                StoryCheck.Instance.UpdateStoriesHash(this.StoriesFile);
                StoryCheck.Instance.UpdateStoriesTimestamp(this.StoriesFile);
                StoriesLoader.LoadAllStories(allStories);
                BuildMyStories();
                BuildMoreStories();

                // Retold stories are requested based on myStories, so only stories the account
                // owns can yield retold entries.
                var api = new RetoldAPI(Account.Instance.UserName, Account.Instance.Password);
                retoldStories = api.GetStories(this.myStories);

                Logger.Instance.Log("allStories count: " + allStories.Count());
                Logger.Instance.Log("retoldStories count: " + retoldStories.Count());

                // Thumbnails download on a separate worker that is not awaited, so the lists are
                // usable before their images arrive.
                var thumbThread = new BackgroundWorker();
                thumbThread.DoWork += delegate(object obj, DoWorkEventArgs args) {
                    Logger.Instance.Log("Start Loading MyStories thumbnails");
                    MyStories.LoadOnlineThumbnails(MyAppTempDir + "Images\\");
                    Logger.Instance.Log("Done Loading AllStories thumbnails");

                    MoreStories.LoadOnlineThumbnails(MyAppTempDir + "Images\\");
                    RetoldStories.LoadOnlineThumbnails(MyAppTempDir + "Images\\");
                };
                thumbThread.RunWorkerAsync();
            }

            // Local stories load even online, because InstallAndLoadDetails looks up installed
            // copies in installedStories.
            LoadLocalStories();

            // Offline, myStories points at the same list object as installedStories, so adding to
            // one shows up in the other.
            if (DorriRo_SDK.NetworkUtils.NetworkFailed) {
                //thumbnails in one folder
                installedStories.LoadLocalXmlAndThumbs();
                myStories = installedStories;
                myStories.BuildFilters(Language);
            }
            Logger.Instance.Log("installedStories Count: " + installedStories.Count());
        }

        /// <summary>
        /// Throws with an install hint when wmvcore.dll is missing from the system directory;
        /// otherwise only logs its file version.
        /// </summary>
        public void CheckWMVCore() {
            Logger.Instance.Log("Check WMVCore");
            var wmvcoreFile = Path.Combine(Environment.SystemDirectory, "wmvcore.dll");
            if (!System.IO.File.Exists(wmvcoreFile)) {
                throw new Exception("wmvcore.dll is missing! Please install Media Feature Pack or Windows Media Player 10 or above.");
            } else {
                FileVersionInfo ver = FileVersionInfo.GetVersionInfo(wmvcoreFile);
                Logger.Instance.Log("wmvcore.dll version: " + ver.FileVersion);
            }
        }

        /// <summary>
        /// Reads the IsInstalled and Version values from an Active Setup registry key and throws
        /// unless it reports an installed major version of at least 10.
        /// </summary>
        public void CheckMediaPlayer() {
            Logger.Instance.Log("CheckMediaPlayer");
            bool found = false;
            try {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\{6BF52A52-394A-11d3-B153-00C04F79FAA6}",
                    false);
                // The direct casts throw when a value is missing or of another type; such errors
                // and a missing key are caught below and leave found false, so the method then
                // throws.
                string version = (string)key.GetValue("Version");
                int install = (int)key.GetValue("IsInstalled");
                Logger.Instance.Log(string.Format("MediaPlayer installed={0} version={1}"
                    , install, version));
                if (install > 0) {
                    // The major number is the part before the first comma, so "12,0,7601,17514"
                    // gives 12, which passes.
                    int verNum = Int32.Parse(version.Split(',')[0]);
                    if (verNum >= 10) {
                        found = true;
                    }
                }
            } catch (Exception ex) {
                Logger.Instance.Log(ex.ToString());
            }

            if (!found) {
                throw new Exception("Windows Media Player version 10 or later is required");
            }
        }

        /// <summary>
        /// Auto install stories listed in the install file.
        /// </summary>
        private void AutoInstallStories() {
            // check if stories.install.xml exists
            #region
            if (System.IO.File.Exists(StoriesInstallFile)) {
                // Merges the entries of stories.install.xml into stories.xml: new story files are
                // appended with their code, existing ones get a non-empty code updated; any error
                // is logged and the merge is not saved.
                try {
                    Logger.Instance.Log("AutoInstall " + StoriesInstallFile);

                    XDocument doc;
                    try {
                        // stories.xml is first parsed with XmlDocument and its story nodes counted
                        // for the log; if either parse fails, the document is started again with
                        // an empty stories root.
                        var tmpDoc = new System.Xml.XmlDocument();
                        tmpDoc.XmlResolver = null;
                        tmpDoc.Load(StoriesFile);
                        Logger.Instance.Log("story node: " + tmpDoc.SelectNodes("stories/story").Count);

                        doc = XDocument.Load(StoriesFile);

                    } catch (Exception ex) {
                        Logger.Instance.Log(ex.ToString());
                        Logger.Instance.Log("regen stories.xml file");
                        doc = new XDocument(new XElement("stories"));
                    }
                    Logger.Instance.Log("Before install stories Count: " + doc.Descendants("story").Count());
                    var installDoc = XDocument.Load(StoriesInstallFile);
                    foreach (var elem in installDoc.Descendants("story")) {
                        // Every story element in the install file needs a file attribute; a
                        // missing one throws and ends the whole merge through the outer catch.
                        var file = elem.Attribute("file").Value;
                        var hash = "";
                        if (elem.Attribute("code") != null) {
                            hash = elem.Attribute("code").Value;
                        }

                        // Existing entries are matched by exact file attribute, so an installed
                        // story is not added twice.
                        XElement storyElem = doc.Descendants("story").Where(
                            elem2 => elem2.Attribute("file").Value == file
                        ).FirstOrDefault();
                        if (storyElem == null) {

                            // New entries always get a code attribute, empty when the install file
                            // gave none.
                            doc.Root.Add(new XElement(
                                "story",
                                new XAttribute("file", file),
                                new XAttribute("code", hash)
                            ));
                            Logger.Instance.Log("Installed story: " + file);
                        } else {
                            // An empty code is not written over an existing code.
                            if (hash != "") {
                                storyElem.SetAttributeValue("code", hash);
                            }
                        }
                    }
                    // The merged document is saved back over stories.xml before LoadStories reads
                    // it.
                    doc.Save(StoriesFile);

                    Logger.Instance.Log("After install stories Count: " + doc.Descendants("story").Count());
                } catch (Exception e) {
                    Logger.Instance.Log(e.Message);
                    Logger.Instance.Log(e.ToString());
                }
            }

            #endregion
        }

        

        /// <summary>
        /// Makes sure the projects folder and a custom stories folder exist, asking the user
        /// through dialogs owned by the splash screen when they do not.
        /// </summary>
        private void CheckFolders(Window splashScreen) {
            // save path
            if (Dorriro.Properties.Settings.Default.SavePath == "") {
                // An empty SavePath setting gets a Dorriro folder under the user's documents,
                // unless app.default.xml gave a save_path, which takes precedence.
                string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Dorriro\\";

                // DefaultSavePath is used as given, so its trailing separator comes from
                // app.default.xml.
                if (this.DefaultSavePath != "") {
                    path = this.DefaultSavePath;
                }

                Logger.Instance.Log("DefaultSavePath: " + this.DefaultSavePath);
                Dorriro.Properties.Settings.Default.SavePath = path;
                if (!Directory.Exists(path)) {
                    try {
                        Directory.CreateDirectory(path);
                    } catch (Exception) {
                        Logger.Instance.Log("Failed to createDirectory: " + path);
                    }
                }
            }
            // Checked again after the setup above because creating the folder can fail or a saved
            // path can point to a removed drive.
            if (!Directory.Exists(Dorriro.Properties.Settings.Default.SavePath)) {
                this.Dispatcher.Invoke(new Action(() => {
                    var dialog = new MyDialog(Localize.Instance.Translate("Projects location not found. Please select a valid folder for projects location.", Language),
                        Localize.Instance.Translate("DorriRo Error", Language), MessageBoxButton.OK);
                    dialog.Owner = splashScreen;
                    dialog.ShowDialog();
                }));
            }

            // Only a custom stories folder is checked; the built-in location is not.
            if (
                DorriRo_SDK.Globals.Instance.IsCustomStoriesFolder &&        
                !Directory.Exists(DorriRo_SDK.Globals.Instance.StoriesFolder)) {
                Logger.Instance.Log("Stories folder not found!");

                this.Dispatcher.Invoke(new Action(() => {
                    var dialog = new MyDialog(Localize.Instance.Translate("Stories folder not found. Please select a valid stories folder from Preferences menu.", Language),
                        Localize.Instance.Translate("DorriRo Error", Language), MessageBoxButton.OK);
                    dialog.Owner = splashScreen;
                    dialog.ShowDialog();
                }));
            }
        }

        /// <summary>
        /// Background part of start-up, run by the splash screen's worker: it reports progress,
        /// shows dialogs only through the Dispatcher, and uses ShutdownRequested to stop early; any
        /// exception ends up in the final error dialog.
        /// </summary>
        public void InitAppBackground(BackgroundWorker worker, Window splashScreen) {

            try {
                Logger.Instance.Log("DorriRo Version: " + AutoUpdate.GetCurrentVersion());

                // Interactive start: folders, offline flag, updates and sign-in; unattended runs
                // skip all of this and authenticate directly.
                if (!automatedMode) {
                    CheckFolders(splashScreen);

                    // Offline mode is applied by marking the network as failed, which every later
                    // online step checks.
                    if (this.OfflineMode) {
                        DorriRo_SDK.NetworkUtils.NetworkFailed = true;
                    }

                    //Auto update
                    if (IsAutoUpdate && !this.OfflineMode) {
                        // Update checks run only when enabled and not offline; installing needs an
                        // administrator account, so other users only get a log entry.
                        worker.ReportProgress(10, "Checking for updates");
                        AutoUpdate.Check(UpdateURL, splashScreen);

                        if (AutoUpdate.HasUpdate) {
                            // For XP, need admin to overwrite files
                            if (UserUtils.IsUserAdmin()) {
                                // The prompt runs on the UI thread; the return inside it only
                                // leaves the lambda, so ShutdownRequested is checked again after
                                // Invoke returns.
                                this.Dispatcher.Invoke(new Action(() => {
                                    MyDialog dialog = new MyDialog(
                                        Localize.Instance.Translate("Update has found a newer version of DorriRo 2. Do you want to download and install the latest version?", Language),
                                        Localize.Instance.Translate("DorriRo Update", Language),
                                        MessageBoxButton.YesNo);
                                    dialog.Owner = splashScreen;
                                    dialog.ShowDialog();

                                    // InstallUpdate returning true means the update has started,
                                    // and the application must close instead of loading further.
                                    if (dialog.Result == MessageBoxResult.Yes) {
                                        if (AutoUpdate.InstallUpdate(splashScreen)) {
                                            ShutdownRequested = true;
                                            return;
                                        }
                                    }
                                }));
                            } else {
                                Logger.Instance.Log("User is not admin, skip update");
                            }
                        }
                    }

                    if (ShutdownRequested) {
                        return;
                    }

                    Logger.Instance.Log("Checking account");
                    worker.ReportProgress(10, "Checking account");
                    // Stored credentials are read before the login option is applied, so "always"
                    // clears a password that was just loaded.
                    Account.Instance.ReadAccountFromFile2(false);
                    if (Login == LoginOptions.Always) {
                        Account.Instance.Password = "";
                    }
                    Account.Instance.Version = AutoUpdate.GetCurrentVersion();
                    // The account form is skipped when the network failed, leaving the stored user
                    // name in place.
                    if (!DorriRo_SDK.NetworkUtils.NetworkFailed) {
                        CheckAccount(splashScreen);
                    }

                    if (ShutdownRequested) {
                        return;
                    }
                } else {
                    // verify account in automated mode
                    Account.Instance.Authenticate();
                    // A status of zero or less counts as a failed login; the message goes to the
                    // output pipeline, not a dialog.
                    if (Account.Instance.Status <= 0) {
                        Dorriro.Utils.OutputPipeline.Instance.Output(0, "Failed to authenticate");
                        ShutdownRequested = true;
                        return;
                    }
                }

                Logger.Instance.Log("PublishURL: " + DorriRo_SDK.Globals.Instance.FileServerURL);

                // Shared placeholder photo and intro clip path are set before stories load, since
                // story and casting objects use them.
                SeldaDex.Casting.PhotoUnknown = LoadBitmapResource("Profile.png", true);
                SeldaDex.Story.DefaultIntroClip = AppDomain.CurrentDomain.BaseDirectory + "dorriro_intro.wmv";

                // Install-file entries are merged into stories.xml before LoadStories reads it, so
                // newly listed stories are seen in this same start.
                this.AutoInstallStories();

                this.LoadStories(worker);

                Logger.Instance.Log("Stories loaded: " + this.InstalledStories.Count());

                System.Threading.Thread.Sleep(10);
                // The profile image must be loaded before LoadFriendList, which gives it to the
                // user's own entry.
                this.imgProfile = LoadBitmapResource("Profile.png", true);

                if (!DorriRo_SDK.NetworkUtils.NetworkFailed) {
                    
                    worker.ReportProgress(10, "Retrieving friend list");
                    LoadFriendList();

                    // Friend photos load on the UI thread, so the BitmapImage objects belong to
                    // the UI dispatcher; with only the user in the list nothing is loaded.
                    if (!automatedMode && friends.Count > 1) {
                        this.Dispatcher.Invoke(new Action(() => {
                            this.StartLoadingFriendImages();
                        }));
                    }
                }
                Logger.Instance.Log("Friends count = " + friends.Count);
                worker.ReportProgress(10, "Loading projects");


                Logger.Instance.Log("Loading Projects");
                // Local projects are not loaded in unattended mode; only remote ones can be, when
                // CollaborationAvailable is true, as it is in that mode.
                if (!AutomatedMode) {
                    LoadProjects();
                }

                // Collaboration errors are shown through HandleException on the UI thread and do
                // not stop start-up.
                if (CollaborationAvailable) {
                    try {
                        worker.ReportProgress(10, "Retrieving collaboration projects");
                        LoadRemoteProjects();

                        messageManager.Initialize(Account.Instance.UserName, Account.Instance.Password);
                        messageManager.SetFriends(friends);
                    } catch (Exception ex) {
                        // Must use Dispatcher in bacground thread!
                        this.Dispatcher.Invoke(new Action(() => {
                            HandleException(ex, "Remote API Error", splashScreen);
                        }));
                    }
                }

                // Sorting runs last so both local and merged remote projects end up newest first.
                SortProjectsByDate();
            } catch (Exception ex) {
                // Any other failure is shown in a plain dialog and logged; start-up continues to
                // the foreground step.
                this.Dispatcher.Invoke(new Action(() => {
                    MyDialog dialog = new MyDialog(ex.Message, "Error", System.Windows.MessageBoxButton.OK);
                    dialog.Owner = splashScreen;
                    dialog.ShowDialog();
                }));
                Logger.Instance.Log(ex.ToString());
            }
        }

        /// <summary>
        /// UI-thread part of start-up: checks the Windows Media runtime, builds devices and engine,
        /// then runs diagnostics; a missing runtime sets ShutdownRequested and stops here.
        /// </summary>
        public void InitAppForeground(Window splashScreen) {
            // Check Media Subsystem
            try {
                CheckWMVCore();
            } catch (Exception ex) {
                HandleException(ex, "Error", splashScreen);
                ShutdownRequested = true;
            }

            if (ShutdownRequested) {
                return;
            }

            try {
                // Device warnings are shown only in interactive mode, and only one: a missing
                // microphone is reported before a missing webcam.
                this.InitializeEngine();
                if (!AutomatedMode) {
                    if (devicesManager.GetAudioDevicesName().Count == 0) {
                        MyDialog.ShowDialog("Device not found", "No audio device found on the system. Please plugin a microphone and try again.", MessageBoxButton.OK, splashScreen);
                    } else if (devicesManager.GetVideoDevicesName().Count == 0) {
                        MyDialog.ShowDialog("Device not found", "No webcam found on the system. Please plugin a webcam and try again.", MessageBoxButton.OK, splashScreen);
                    }
                }
            } catch (Exception ex) {
                HandleException(ex, "Error", splashScreen);
            }

            try {
                // Diagnostics run in their own try block, so an engine failure above still lets
                // the Media Player check report.
                graphBuilder.SelfDiagnose();
                CheckMediaPlayer();
            } catch (Exception ex) {
                HandleException(ex, "Error", splashScreen);
            }
        }

        /// <summary>
        /// Replaces the friend list with the server's friends, sorted by full name, and puts the
        /// user's own profile first; imgProfile must already be loaded.
        /// </summary>
        public void LoadFriendList() {
            var api = new UserAPI(Account.Instance.UserName, Account.Instance.Password);
            List<RemoteUser> friendList = api.GetFriends();
            Logger.Instance.Log("GetFriends API count = " + friendList.Count);
            // The sort happens before the user is inserted, so the user stays at index 0 whatever
            // their name.
            friendList = friendList.OrderBy(f => f.Fullname).ToList();
            myself = api.GetUserProfile(Account.Instance.UserName);
            myself.ImageProfile = imgProfile;
            friendList.Insert(0, myself);
            
            friends = friendList;
            
        }

        /// <summary>
        /// Starts an asynchronous download for each friend with a photo URL; friends with an empty
        /// URL keep their current image.
        /// </summary>
        public void StartLoadingFriendImages() {
            Logger.Instance.Log("Loading Friend Photos");
            foreach (var friend in friends) {
                if (friend.PhotoURL != "") {
                    var bmp = new BitmapImage();
                    // Local copy so each failure handler changes its own friend, not the last one
                    // in the loop.
                    var currentFriend = friend;
                    bmp.DownloadFailed += delegate(object obj, ExceptionEventArgs args) {
                        Logger.Instance.Log("image download failed: " + currentFriend.Username);
                        currentFriend.ImageProfile = Casting.PhotoUnknown;
                    };

                    bmp.BeginInit();
                    bmp.UriSource = new Uri(friend.PhotoURL);
                    bmp.UriCachePolicy = new RequestCachePolicy(RequestCacheLevel.Default);
                    // OnLoad caches the whole image in memory once loaded, and the default request
                    // cache policy lets repeated URLs be served from the cache.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    // The bitmap is assigned before the download finishes; if it fails, the
                    // handler swaps in the placeholder photo.
                    friend.ImageProfile = bmp;
                }
            }
        }


        /// <summary>
        /// Loads an image from the assembly's Resources folder by pack URI and freezes it, which
        /// makes it read-only and usable from any thread, as InitAppBackground needs.
        /// </summary>
        public BitmapImage LoadBitmapResource(string fileName, bool freeze) {
            BitmapImage bmp = new BitmapImage();
            bmp.BeginInit();

            bmp.UriSource = new Uri("pack://application:,,,/Dorriro;component/Resources/" + fileName);

            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// Pauses the capture graph only when a webcam is available and the graph is not already
        /// paused; errors are logged, not thrown.
        /// </summary>
        public void PauseWebcam(bool wait = false) {
            if (this.IsWebcamAvailable) {
                if (!graphBuilder.IsPaused) {
                    try {
                        Logger.Instance.Log("PauseWebcam");
                        graphBuilder.PauseGraph(wait);
                    } catch (Exception ex) {
                        Logger.Instance.Log(ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Stops the graph without checking webcam availability; failures are logged.
        /// </summary>
        public void StopWebcam() {
            try {
                Logger.Instance.Log("StopWebcam");
                graphBuilder.StopGraph();
            } catch (Exception ex) {
                Logger.Instance.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Tears the capture graph down so the device is freed; the engine's source size is reset
        /// to the webcam size first.
        /// </summary>
        public void ReleaseWebcam() {
            if (this.IsWebcamAvailable) {
                try {
                    engine.SetSourceSize(this.WebcamWidth, this.WebcamHeight);
                    Logger.Instance.Log("ReleaseWebcam");
                    graphBuilder.StopGraph();
                    Logger.Instance.Log("Graph stopped");
                    graphBuilder.DestroyGraph();
                    Logger.Instance.Log("Graph destroyed");
                    // The flag is cleared only after the graph is destroyed; if any step throws,
                    // it stays true.
                    IsWebcamAvailable = false;
                } catch (Exception ex) {
                    Logger.Instance.Log(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Queries devices, builds the graph builder and D3D effect engine, loads scriptlets and
        /// the encoding profile, and connects the first audio and video devices; an engine format
        /// failure sets ShutdownRequested and throws a user-facing message.
        /// </summary>
        private void SetupDevices() {
            Logger.Instance.Log("SetupDevices");
            devicesManager = new DevicesManagerNET();
            // Video and audio queries are guarded separately so a failure in one still lets the
            // other list its devices.
            try {
                devicesManager.QueryVideoDevices();
            } catch (Exception ex) {
                Logger.Instance.Log(ex.ToString());
            }
            
            try {
                devicesManager.QueryAudioDevices();
            } catch (Exception ex) {
                Logger.Instance.Log(ex.ToString());
            }
            Logger.Instance.Log("video devices: " + devicesManager.GetVideoDevicesName().Count);
            foreach (var s in devicesManager.GetVideoDevicesName()) {
                Logger.Instance.Log("\t" + s);
            }
            Logger.Instance.Log("audio devices: " + devicesManager.GetAudioDevicesName().Count);
            foreach (var s in devicesManager.GetAudioDevicesName()) {
                Logger.Instance.Log("\t" + s);
            }

            // The renderer choice from the settings files is applied when the graph builder is
            // created.
            graphBuilder = new GraphBuilderNET(devicesManager);
            graphBuilder.EnableVideoRenderer(UseVMR9);

            engine = FXCoreNET.FXSystems.Instance.D3D.CreateEngine();
            engine.UseD3DImage = UseD3DImage;
            engine.LoadFakeFace(System.AppDomain.CurrentDomain.BaseDirectory + "\\face_question.png");
            
            // The swap-chain property is the inverse of UseD3DImage: 0 with D3DImage, 1 without.
            if (UseD3DImage) {
                engine.SetPropValue("useSwapChain", 0);
            } else {
                engine.SetPropValue("useSwapChain", 1);
            }
            engine.SetPropValue("renderMode", 1);
            try {
                // Fixes the engine to RGB24 at the playback size of 640x480; failure here is the
                // point where a missing graphics driver shows up.
                engine.SetFormat(FXEngine.FormatRGB24, PlaybackWidth, PlaybackHeight, true);
            } catch (Exception ex) {
                Logger.Instance.Log(ex.Message);
                Logger.Instance.Log(ex.ToString());
                ShutdownRequested = true;
                throw new Exception("Failed to create D3D device. Please check if you have installed correct driver for your graphics card.");
            }

            // Scriptlets are loaded from the program's scriptlets folder under the "app" name.
            engine.ScriptletsLoader = FXCoreNET.FXSystems.Instance.D3D.CreateScriptletsLoader();
            engine.ScriptletsLoader.Load(AppDomain.CurrentDomain.BaseDirectory + "scriptlets\\*.scriptlet", "app");
            Logger.Instance.Log("Scriptlets count: " + engine.ScriptletsLoader.GetScriptletsCount("stories"));

            // The profile follows the webcam size: VideoQuality 1 gives profiles\wmv_640x480.prx.
            string profile = AppDomain.CurrentDomain.BaseDirectory + "profiles\\wmv_" + this.WebcamWidth + "x" + this.WebcamHeight + ".prx";
            graphBuilder.SetProfileFile(profile);
            Logger.Instance.Log("Profile file: " + profile);

            graphBuilder.SetEffectEngine(engine);

            var audios = devicesManager.GetAudioDevicesName();
            var videos = devicesManager.GetVideoDevicesName();

            // The first listed video and audio devices are connected when any exist; with none, no
            // device is set.
            if (videos.Count > 0) {
                graphBuilder.SetVideoDevice(videos[0]);
                Logger.Instance.Log("Use webcam device: " + videos[0]);
            }
            if (audios.Count > 0) {
                graphBuilder.SetAudioDevice(audios[0]);
                Logger.Instance.Log("Use audio device: " + audios[0]);
            }
        }



        private void Application_Exit(object sender, ExitEventArgs e) {
        }

        /// <summary>
        /// Unhandled UI-thread exceptions are only written to the log here.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender,
                System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
            Logger.Instance.Log("unhandled exception " + e.Exception.ToString());
        }

        /// <summary>
        /// Fallback used when settings.xml cannot be read: D3DImage is enabled except on XP, and
        /// auto update and auto proxy are turned back on.
        /// </summary>
        public void ResetSettings() {
            UseD3DImage = !IsWinXP;
            IsAutoUpdate = true;
            IsAutoProxy = true;
        }

        /// <summary>
        /// Reads user settings from settings.xml over the defaults; any exception, including a
        /// missing file on first run, calls ResetSettings.
        /// </summary>
        public void LoadSettings() {
            try {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(CommonAppDataFolder + "\\settings.xml");
                XmlElement settings = doc.DocumentElement;
                if (settings.Attributes["autoUpdate"] != null) {
                    // TryParse writes false into the field when the text is not a boolean, so a
                    // value like "yes" turns the option off instead of keeping its old value.
                    bool.TryParse(settings.Attributes["autoUpdate"].Value, out IsAutoUpdate);
                }
                if (settings.Attributes["autoProxy"] != null) {
                    bool.TryParse(settings.Attributes["autoProxy"].Value, out IsAutoProxy);
                }
                if (settings.Attributes["useD3DImage"] != null) {
                    bool.TryParse(settings.Attributes["useD3DImage"].Value, out UseD3DImage);
                }

                if (settings.Attributes["language"] != null) {
                    Language = settings.GetAttribute("language");
                }

                if (settings.Attributes["savePassword"] != null) {
                    bool.TryParse(settings.Attributes["savePassword"].Value, out SavePassword);
                    // School editions never keep a saved password, but only when the file has a
                    // savePassword attribute; this relies on version_type having been read from
                    // the defaults first.
                    if (IsSchoolVersion) {
                        SavePassword = false;
                    }
                }
                if (settings.SelectNodes("video").Count > 0) {
                    VideoDevice = settings.SelectNodes("video")[0].InnerText;
                }
                if (settings.SelectNodes("audio").Count > 0) {
                    AudioDevice = settings.SelectNodes("audio")[0].InnerText;
                }
                if (settings.SelectNodes("storiesFolder").Count > 0) {
                    DorriRo_SDK.Globals.Instance.StoriesFolder = settings.SelectNodes("storiesFolder")[0].InnerText;
                }
                if (settings.HasAttribute("manualProxy")) {
                    bool.TryParse(settings.Attributes["manualProxy"].Value, out IsManualProxy);
                }
                if (settings.HasAttribute("proxyAddress")) {
                    ProxyAddress = settings.Attributes["proxyAddress"].Value;
                }
                if (settings.HasAttribute("proxyPort")) {
                    // An unparsable port sets ProxyPort to 0, since TryParse writes its out value
                    // on failure: "abc" gives 0, not 80.
                    int.TryParse(settings.Attributes["proxyPort"].Value, out ProxyPort);
                }

                if (settings.SelectNodes("renderer").Count > 0) {
                    this.UseVMR9 = (settings.SelectNodes("renderer")[0].InnerText.ToLower() == "vmr9");
                }

            } catch (Exception) {
                // Only three fields are reset; values read before the failure stay in place.
                ResetSettings();
            }
        }

        /// <summary>
        /// Writes the current settings to settings.xml in the form LoadSettings reads; failures are
        /// logged and the previous file remains as it was.
        /// </summary>
        public void SaveSettings() {
            try {
                XmlDocument doc = new XmlDocument();
                XmlElement settings = doc.CreateElement("settings");
                settings.SetAttribute("autoUpdate", IsAutoUpdate.ToString());
                settings.SetAttribute("autoProxy", IsAutoProxy.ToString());
                settings.SetAttribute("useD3DImage", UseD3DImage.ToString());
                settings.SetAttribute("language", Language);
                settings.SetAttribute("manualProxy", IsManualProxy.ToString());
                settings.SetAttribute("proxyAddress", ProxyAddress);
                settings.SetAttribute("proxyPort", ProxyPort.ToString());
                settings.SetAttribute("savePassword", SavePassword.ToString());

                XmlElement renderer = doc.CreateElement("renderer");
                // Any renderer other than VMR9 is written as "null", which LoadSettings reads back
                // as VMR9 off.
                renderer.InnerText = (this.UseVMR9) ? "vmr9" : "null";
                settings.AppendChild(renderer);

                XmlElement video = doc.CreateElement("video");
                video.InnerText = VideoDevice;
                settings.AppendChild(video);

                XmlElement audio = doc.CreateElement("audio");
                audio.InnerText = AudioDevice;
                settings.AppendChild(audio);

                // The stories folder is saved only when it is a custom one, so a default location
                // is not fixed in the file.
                if (DorriRo_SDK.Globals.Instance.IsCustomStoriesFolder) {
                    XmlElement storiesFolder = doc.CreateElement("storiesFolder");
                    storiesFolder.InnerText = DorriRo_SDK.Globals.Instance.StoriesFolder;
                    settings.AppendChild(storiesFolder);
                }
                doc.AppendChild(settings);
                doc.Save(CommonAppDataFolder + "\\settings.xml");
            } catch (Exception ex) {
                Logger.Instance.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Logs the error, submits it automatically, then asks the user whether to send the log
        /// files too; must run on the UI thread because it shows a modal dialog.
        /// </summary>
        public void HandleException(Exception ex, string title, Window windowOwner) {
            Logger.Instance.Log(ex.Message);
            Logger.Instance.Log(ex.ToString());
            // Automatic submission happens before the dialog, whatever the user chooses.
            BugsSubmit.Instance.AutoSubmit(ex.Message + "\r\n======\r\n" + ex.ToString());
            var msg = Localize.Instance.Translate("DorriRo has encountered the following error:", Language) + "\r\n";
            msg += Localize.Instance.Translate(ex.Message, Language) + "\r\n";
            msg += Localize.Instance.Translate("Do you want to submit the error?", Language);
            MyDialog dialog = new MyDialog(msg,
                Localize.Instance.Translate(title, Language),
                System.Windows.MessageBoxButton.YesNo);
            // Without an owner the dialog is centred on the screen instead.
            if (windowOwner != null) {
                dialog.Owner = windowOwner;
            }else{
                dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            }
            dialog.ShowDialog();
            if (dialog.Result == MessageBoxResult.Yes) {
                SubmitError(windowOwner);
            }
        }

        /// <summary>
        /// Removes a trailing language tag together with the space before it, so "Fox (UK)" becomes
        /// "Fox"; other ids are returned unchanged.
        /// </summary>
        private string StripLanguage(string storyFileID) {
            if (storyFileID.EndsWith("(UK)") || storyFileID.EndsWith("(US)")) {
                return storyFileID.Substring(0, storyFileID.Length - 5);
            }
            return storyFileID;
        }

        /// <summary>
        /// Returns an installed story with its details loaded, installing or updating it first when
        /// online; returns null after telling the user when it is still not installed, and throws
        /// instead in unattended mode.
        /// </summary>
        public Story InstallAndLoadDetails(string storyFileID, Window owner) {
            #region
            var installedStory = InstalledStories.FindStory(storyFileID);

            if (!DorriRo_SDK.NetworkUtils.NetworkFailed) {
                bool updating = false;
                // re-install if story change
                if (installedStory != null) {
                    // An installed story must also appear in the online catalogue; otherwise an
                    // exception is thrown, and the catalogue thumbnail replaces the local one.
                    var selectedStory = this.allStories.Where(s => s.FileID == storyFileID).FirstOrDefault();
                    if (selectedStory == null) {
                        throw new Exception(string.Format(
                            "Story not found: {0}",
                            storyFileID));
                    } else {
                        installedStory.Thumbnail = selectedStory.Thumbnail;
                    }

                    // A different timestamp means a newer story version: interactive users are
                    // asked, unattended mode always reinstalls; clearing installedStory triggers
                    // the install below.
                    if (selectedStory.Timestamp != installedStory.Timestamp) {
                        if (!automatedMode) {
                            Logger.Instance.Log("Installed story obsolette: installed: " + installedStory.Timestamp + " selected: " + selectedStory.Timestamp);
                            var updateDialog = new MyDialog(
                                Localize.Instance.Translate("A newer version of the story is found. Do you want to install it?", Language),
                                Localize.Instance.Translate("Update Story", Language),
                                MessageBoxButton.YesNo);
                            updateDialog.Owner = owner;

                            updateDialog.ShowDialog();
                            if (updateDialog.Result == MessageBoxResult.Yes) {
                                installedStory = null;
                                updating = true;
                            }
                        } else {
                            installedStory = null;
                            updating = true;
                        }
                    }
                }
                // install story if not installed yet.
                if (installedStory == null && !StoryCheck.Instance.CanInstall(storyFileID)) {
                    throw new Exception(string.Format("You do not have access to the story. Please purchase the story {0} first.", StripLanguage(storyFileID)));
                }
                // The story is taken from myStories, and the installed copy is looked up again
                // afterwards because InstallStory adds a new Story object to installedStories.
                if (
                    installedStory == null &&
                    StoryCheck.Instance.CanInstall(storyFileID)) {
                    var story = MyStories.FindStory(storyFileID);
                    this.InstallStory(story, updating, owner);
                    // The catalogue timestamp is copied onto the installed copy so the next call
                    // does not see it as outdated.
                    installedStory = InstalledStories.FindStory(storyFileID);
                    var installedQuery =
                        from s in allStories
                        where s.FileID == storyFileID
                        select s;
                    var tsStory = installedQuery.FirstOrDefault();
                    if (tsStory != null && installedStory != null) {
                        installedStory.Timestamp = tsStory.Timestamp;
                    }
                }
            }
            #endregion

            // Reached offline when the story was never installed, or online when installation
            // failed or was declined.
            if (installedStory == null) {
                if (!this.automatedMode) {
                    Logger.Instance.Log("Error! Story not found!");

                    MyDialog dialog = new MyDialog(Localize.Instance.Translate("Story is not installed.", Language),
                        Localize.Instance.Translate("Install Error", Language), MessageBoxButton.OK);
                    dialog.Owner = owner;
                    dialog.ShowDialog();
                } else {
                    throw new Exception(
                        "Failed to install story " + storyFileID
                    );
                }
                // need restart
                return null;
            }

            // Details are loaded only once per story object.
            if (!installedStory.DetailsLoaded) {
                installedStory.LoadDetails();
            }

            return installedStory;
        }

        /// <summary>
        /// Downloads the story archive to the temp folder, extracts it into the stories folder,
        /// records its timestamp in stories.xml and adds the loaded story to installedStories;
        /// returns false on failure, logging any exception.
        /// </summary>
        protected bool InstallStory(Story story, bool updating, Window owner) {
            #region
            try {
                var filename = this.MyAppTempDir + System.IO.Path.GetFileName(story.DownloadUrl);
                Logger.Instance.Log("Downloading story -> " + filename);
                var downloadUrl = story.DownloadUrl;
                // A tick-count query string makes each download URL different, so no cached copy
                // of an older archive is used.
                downloadUrl += "?ts=" + System.DateTime.Now.Ticks;
                Logger.Instance.Log("Story download URL: " + downloadUrl);
                var form = new DownloadForm(downloadUrl, filename);

                form.Owner = owner;
                form.ShowDialog();

                // A cancelled or failed download skips extraction and the stories.xml update.
                if (form.IsDownloaded) {
                    Extract extract = new Extract();
                    extract.ExtractFile(filename, DorriRo_SDK.Globals.Instance.StoriesFolder);

                    // The story's entry is found by file name or created, then given the new
                    // timestamp, so stories.xml matches the extracted files.
                    var doc = XDocument.Load(StoriesFile);
                    XElement storyElem = null;
                    storyElem = doc.Root.Elements("story").Where(
                        xElem => xElem.Attribute("file").Value == story.FileName
                    ).FirstOrDefault();
                    if (storyElem == null) {
                        storyElem = new XElement(
                            "story", new XAttribute("file", story.FileName));
                        doc.Root.Add(storyElem);
                    }

                    storyElem.SetAttributeValue("timestamp", story.Timestamp);
                    doc.Save(StoriesFile);

                    // The stories hash is recomputed after the file changes so later story checks
                    // accept the updated stories.xml.
                    DorriRo_SDK.StoryCheck.Instance.UpdateStoriesHash(this.StoriesFile);
                    if (!AutomatedMode) {
                        new MyDialog(Localize.Instance.Translate("Story installed successfully", Language) + ":\r\n" + story.Name,
                            Localize.Instance.Translate("Install Story", this.Language),
                            MessageBoxButton.OK) { Owner = owner }.ShowDialog();
                    }
                }

                // The existence check below runs whether or not the download completed, so a story
                // file and thumbnail already on disk also lead to a true result.
                var newStory = new Story() {
                    Url = DorriRo_SDK.Globals.Instance.StoriesFolder + story.FileName,
                    Timestamp = story.Timestamp
                };

                if (System.IO.File.Exists(newStory.Url) &&
                    System.IO.File.Exists(newStory.ThumbFile)) {
                    newStory.Thumbnail = SeldaDex.ImageUtils.LoadImage(newStory.ThumbFile);
                    newStory.LoadDetails();

                    InstalledStories.Add(newStory);
                    return true;
                }
            } catch (Exception ex) {
                Trace.Write(ex.ToString());
            }
            return false;
            #endregion
        }

        /// <summary>
        /// Uploads the current and previous log files while a busy form is shown, then reports
        /// success or failure in a dialog owned by the given window.
        /// </summary>
        public void SubmitError(Window owner) {
            var busy = new BusyForm();
            var error = false;
            // The work delegate only records failure in the captured flag; the result dialog is
            // shown after the busy form closes.
            busy.Work += delegate() {
                try {
                    // Both the current logs and the .bak copies made at start-up are sent, so the
                    // previous run is included.
                    string[] files = {
                                     MyAppTempDir + "dorriro.log",
                                     MyAppTempDir + "FXCoreNET.log",
                                     MyAppTempDir + "dorriro.log.bak",
                                     MyAppTempDir + "FXCoreNET.log.bak",
                                 };
                    BugsSubmit.Instance.SubmitFiles("DorriRo Log Files", files);
                } catch (Exception e) {
                    error = true;
                    Logger.Instance.Log(e.Message);
                }
            };
            busy.Owner = owner;
            busy.ShowDialog();

            if (error) {
                new MyDialog(Localize.Instance.Translate("Error report submission failed. Please try again later.", Language),
                    Localize.Instance.Translate("Error Report", Language),
                    MessageBoxButton.OK) { Owner = owner }.ShowDialog();
            } else {
                new MyDialog(Localize.Instance.Translate("Error Report submitted successfully.", Language),
                    Localize.Instance.Translate("Error Report", Language),
                    MessageBoxButton.OK) { Owner = owner }.ShowDialog();
            }
        }

    }

}
