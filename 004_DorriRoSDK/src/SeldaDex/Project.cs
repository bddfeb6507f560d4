/*
 * Represents one story-recording project as an in-memory model that is saved to and loaded from a
 * "project.moo-p" XML file in the project folder. NewProject builds a fresh model from a Story.
 * Loading takes two steps: Load reads the file header (version, collab flag, owner, story, remote
 * info), and LoadDetails then fills castings, scene clips, face data and trims. Save writes the
 * model back. GenerateProjectFile writes a project file for a remote project downloaded into a
 * local folder. Publishing runs SelectCastingScenes and then PreparePublishScenes, which builds
 * the ordered PublishScenes list and the first and last casting entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace SeldaDex
{
    using System.Windows;
    using System.Windows.Media.Imaging;
    using DorriRo_SDK;
    using System.ComponentModel;

    /// <summary>
    /// A project ties a Story to its castings, its per-scene clips in the Clips folder and its
    /// optional remote counterpart. Most collections stay null until NewProject or LoadDetails
    /// fills them.
    /// </summary>
    public class Project
    {
        /// <summary>
        /// Subfolder names end in a backslash because they are joined to ProjectFolder by plain
        /// concatenation, e.g. "C:\P\" + "Clips\" + "02.wmv".
        /// </summary>
        public static string PhotoFolder = @"Photos\";
        public static string ClipFolder = @"Clips\";

        /// <summary>
        /// These thumbnails can only be set through their write-only properties and are read only
        /// by PreparePublishScenes for the dedication, reflection and closing pages; unset means a
        /// null Thumbnail.
        /// </summary>
        private BitmapSource closingThumb;
        private BitmapSource dedicationThumb;
        private BitmapSource reflectionThumb;
        private string m_name;
        private Story story;
        /// <summary>
        /// Stays null until PreparePublishScenes runs, and each call replaces it.
        /// </summary>
        private List<PublishScene> publishScenes;
        /// <summary>
        /// Both are recomputed by each PreparePublishScenes call and stay null when no casting has
        /// a scene.
        /// </summary>
        private PublishScene firstCastingScene;
        private PublishScene lastCastingScene;


        /// <summary>
        /// Null until NewProject (via GenerateCastings) or LoadDetails (via LoadCastings) assigns
        /// it; Save, GetCasting and the publish methods expect it to be set.
        /// </summary>
        public BindingList<Casting> Castings { get; set; }
        public List<ProjectScene> Scenes { get; set; }
        public List<ProjectScene> CutScenes { get; set; }
        public ProjectScene IntroScene { get; set; }
        public ProjectScene StoryIntroScene { get; set; }
        public ProjectScene StoryClosingScene { get; set; }

        
        
        public List<PublishScene> PublishScenes  { get { return publishScenes; } }

        public PublishScene FirstCastingScene { get { return firstCastingScene; } }
        public PublishScene LastCastingScene { get { return lastCastingScene; } }
        
        public string Name 
        { 
            get 
            { 
                return m_name; 
            } 
            set
            {
                m_name = value;
            }
        }
        public Story Story 
        { 
            get 
            { 
                return story; 
            } 
            set 
            { 
                story = value; 
            }
        }

        public string ProjectFolder { get; set; }
        public RemoteProject RemoteProject { get; set; }
        public long RemoteProjectID { get; set; }
        /// <summary>
        /// Any positive ID counts as remote; both constructors set it to 0 for local projects.
        /// </summary>
        public bool IsRemote { get { return RemoteProjectID > 0; } }
        public string RemoteFolder { get; set; }

        public string Owner { get; set; }
        /// <summary>
        /// True only when Owner is neither null nor empty; Save applies the same test before
        /// writing the owner attribute.
        /// </summary>
        public bool HasOwner { get { return Owner != string.Empty && Owner != null && Owner != ""; } }
        public string OwnerFullName { get; set; }
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Three states: null means the file had no collab attribute, and Save then omits it; true
        /// or false is written back as is.
        /// </summary>
        private bool? collabEnabled = null;
        /// <summary>
        /// The parameterless constructor sets this to true and FromRemote sets it to false; the
        /// Story constructor leaves it false.
        /// </summary>
        public bool IsDownloaded { get; set; }
        public bool? IsCollabEnabled 
        {
            get
            {
                return collabEnabled;
            }
            set
            {
                collabEnabled = value;
            } 
        }

        /// <summary>
        /// Both constructors collapse this button, and nothing in this class shows it.
        /// </summary>
        public Visibility BtnDeclineVisibility { get; set; }

        public String ReflectionClip
        {
            get
            {
                return ProjectFolder + "Clips\\reflection.wmv";
            }
        }

        /// <summary>
        /// Setters only; the values feed the page thumbnails in PreparePublishScenes.
        /// </summary>
        public BitmapSource ClosingThumb { set { closingThumb = value; } }
        public BitmapSource DedicationThumb { set { dedicationThumb = value; } }
        public BitmapSource ReflectionThumb { set { reflectionThumb = value; } }
        public String BtnOpenText { get; set; }
        public string BtnDeclineText { get; set; }

        /// <summary>
        /// Visible only for a remote project that is not yet downloaded, which is what FromRemote
        /// produces when its ProjectID is above 0; local projects (ID 0) always collapse it.
        /// </summary>
        public Visibility ControlButtonsVisibility
        {
            get
            {
                if (IsRemote && !IsDownloaded)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }

            }
        }

        #region Constructors 

        /// <summary>
        /// Local, already-present project: ID 0 makes IsRemote false, and IsDownloaded is true.
        /// </summary>
        public Project()
        {
            RemoteProjectID = 0;
            IsDownloaded = true;
            BtnDeclineVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one leaves IsDownloaded false; with ID 0 the
        /// control buttons stay collapsed anyway.
        /// </summary>
        public Project(Story story)
        {
            this.story = story;
            this.RemoteProjectID = 0;
            BtnDeclineVisibility = Visibility.Collapsed;
        }

        #endregion

        #region New Project Factory

        /// <summary>
        /// Builds a project in memory only; call Save to create the folders and the project file.
        /// projectFolder must end with a backslash because clip paths are concatenated onto it.
        /// Story must be assigned before GenerateCastings, which reads this.Story.Characters.
        /// </summary>
        public static Project NewProject(Story story, string projectName, string projectFolder)
        {
            Project project = new Project();
            project.Story = story;
            project.Name = projectName;
            project.ProjectFolder = projectFolder;

            project.Castings = project.GenerateCastings();

            project.Scenes = new List<ProjectScene>();
            foreach (Scene scene in story.Scenes)
            {
                // New projects always use two-digit .wmv clip names starting at 02 (scene 1
                // gives "02.wmv"). This matches LoadDetails' defaults of startIndex 2, doubleDigit
                // true and no mp4.
                int index = scene.Index + 1;
                string fileName = project.ProjectFolder + ClipFolder + string.Format("{0:00}", index) + ".wmv";
                ProjectScene projectScene = new ProjectScene(project, scene, fileName);
                project.Scenes.Add(projectScene);
            }

            project.CutScenes = new List<ProjectScene>();
            foreach (Scene cutScene in story.CutScenes)
            {
                // CreateProjectScene returns a scene with no project or Scene attached, so the
                // story's cut scene is linked afterwards; a missing or unloadable clip drops only
                // that cut scene.
                ProjectScene projectScene = CreateProjectScene(cutScene.ClipFile, cutScene.Name);
                if (projectScene == null)
                {
                    System.Diagnostics.Trace.WriteLine("error! cannot create ProjectScene: " + cutScene.ClipFile + " (" + cutScene.Name + ")");
                    continue;
                }
                projectScene.Scene = cutScene;
                project.CutScenes.Add(projectScene);
            }

            // Each of these is null when its clip file does not exist; PreparePublishScenes then
            // leaves that page out.
            project.IntroScene = CreateProjectScene(story.IntroClip, Localize.Instance.Translate("Trailer",story.Language));
            project.StoryIntroScene = CreateProjectScene(story.StoryIntroClip, Localize.Instance.Translate("Story's trailer",story.Language));
            project.StoryClosingScene = CreateProjectScene(story.StoryClosingClip, Localize.Instance.Translate("Story's closing",story.Language));

            project.CreationDate = DateTime.Now;
            // Owner is filled only when the account status is positive; otherwise it stays null
            // and HasOwner is false.
            if (Account.Instance.Status > 0)
            {
                project.Owner = Account.Instance.UserName;
            }
            return project;
        }

        #endregion

        #region Load / Save

        /// <summary>
        /// Reads only the project header. The caller must then call LoadDetails for castings and
        /// scenes. Returns null when project.moo-p is absent, the version is not 2.0, the story
        /// cannot be found, or the XML fails to parse.
        /// </summary>
        public static Project Load(string dir, ListStory stories)
        {
            if (dir.EndsWith(@"\"))
            {
                dir = dir.Substring(0, dir.Length - 1);
            }
            // The project name is the last path segment, e.g. "C:\Work\MyProj\" is trimmed to
            // "C:\Work\MyProj" and gives "MyProj"; with no backslash, LastIndexOf gives -1 and the
            // whole string is used.
            int urlSplit = dir.LastIndexOf('\\');
            string projectName = dir.Substring(urlSplit + 1);

            // dir has no trailing backslash here, so the separator is added explicitly.
            string projectFile = dir + "\\project.moo-p";
            if (File.Exists(projectFile) == false)
            {
                return null;
            }

            try
            {
                Project project = new Project();
                // GenerateProjectFile sets this file's creation time from the remote project, so
                // the remote creation date comes back through this call.
                project.CreationDate = File.GetCreationTime(projectFile);
                project.Name = projectName;
                project.ProjectFolder = dir;
                // ProjectFolder gets its trailing backslash back because LoadDetails, Save and the
                // clip paths append file names to it directly.
                if (!project.ProjectFolder.EndsWith(@"\"))
                {
                    project.ProjectFolder = project.ProjectFolder + @"\";
                }

                XmlDocument doc = new XmlDocument();
                // With no resolver, external resources referenced by the XML are not fetched
                // during Load.
                doc.XmlResolver = null;
                doc.Load(projectFile);
                XmlElement projectElem = (XmlElement)doc.SelectNodes("project")[0];
                string version = "2.0";
                if (projectElem.GetAttribute("version") != null)
                {
                    version = projectElem.GetAttribute("version");
                }
                // Only version "2.0" is accepted; any other value throws, and the outer catch
                // turns that into a null return.
                if (version != "2.0")
                {
                    throw new Exception("Dorriro cannot load the newer project version");
                }

                // Only the exact text "true" enables collab; any other value disables it, and a
                // missing attribute leaves the flag null.
                if (projectElem.HasAttribute("collab"))
                {
                    project.IsCollabEnabled = (projectElem.Attributes["collab"].Value == "true");
                }

                if (projectElem.HasAttribute("owner"))
                {
                    project.Owner = projectElem.GetAttribute("owner");
                }

                //Story file
                string storyFile = projectElem.SelectNodes("story")[0].InnerText;

                Story story = stories.FindStory(storyFile);
                if (story == null)
                {
                    throw new Exception("Cannot load project, Story not found: " + storyFile);
                }
                project.Story = story;

                // remote project info
                try
                {

                    // This block has its own catch, so a malformed remote element (missing id,
                    // non-numeric id, missing folder or owner) is traced and the project is still
                    // returned, possibly with only some remote fields set. When present, the
                    // remote owner overrides the owner attribute read above.
                    XmlElement remoteElem = (XmlElement)doc.SelectSingleNode("project/remote");
                    if (remoteElem != null)
                    {
                        project.RemoteProjectID = long.Parse(remoteElem.Attributes["id"].Value);
                        project.RemoteFolder = remoteElem.GetElementsByTagName("folder")[0].InnerText;
                        project.Owner = remoteElem.GetElementsByTagName("owner")[0].InnerText;
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e.Message);
                    System.Diagnostics.Trace.WriteLine(e.ToString());
                }
                return project;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Builds an in-memory placeholder for a remote project not yet on disk. It has no
        /// ProjectFolder, castings or scenes, and IsDownloaded is false, so
        /// ControlButtonsVisibility is Visible when the ProjectID is positive.
        /// </summary>
        public static Project FromRemote(RemoteProject remoteProject)
        {
            return new Project()
            {
                RemoteProject = remoteProject,
                RemoteProjectID = remoteProject.ProjectID,
                RemoteFolder = remoteProject.FolderID,
                Owner = remoteProject.Owner,
                OwnerFullName = remoteProject.OwnerFullName,
                Story = remoteProject.Story,
                Name = remoteProject.Name,
                CreationDate = remoteProject.CreationDate,
                IsDownloaded = false
            };
        }

        /// <summary>
        /// Writes localFolder\project.moo-p for a downloaded remote project, using the layout that
        /// Load and LoadDetails read. startIndex, mp4 and doubleDigit are written only when they
        /// differ from the LoadDetails defaults (2, false, true), so the defaults need no
        /// attributes. Collab is always "true". The remote element matches what Load reads back.
        /// </summary>
        public static void GenerateProjectFile(RemoteProject remoteProject, string localFolder, Story story, int startIndex, bool mp4, bool doubleDigit)
        {
            Console.WriteLine("GenerateProjectFile -> " + localFolder);
            if (remoteProject == null)
            {
                System.Diagnostics.Trace.WriteLine("Invalid Param remoteProject (Null)");
                return;
            }

            XDocument doc = new XDocument();
            XElement projectElem;
            doc.Add(projectElem = new XElement("project"
                                    , new XAttribute("version", "2.0")));

            // Omitted when it equals 2, the value LoadDetails assumes when the attribute is
            // missing.
            if (startIndex != 2)
            {
                projectElem.SetAttributeValue("startIndex",startIndex.ToString());
            }
            if (mp4)
            {
                projectElem.SetAttributeValue("mp4","true");
            }
            if (doubleDigit == false)
            {
                projectElem.SetAttributeValue("doubleDigit", "false");
            }

            projectElem.SetAttributeValue("collab", "true");

            projectElem.Add(new XElement("story", story.FileID));

            string projectFileName = System.IO.Path.Combine(localFolder, "project.moo-p");

            // The scenes element stays empty. LoadDetails therefore finds zero scene nodes, and
            // unless the story has no scenes the counts differ and every scene gets the default
            // trims.
            projectElem.Add(new XElement("scenes"));

            XElement castingsElem;
            projectElem.Add(castingsElem = new XElement("castings"));

            string clips = Path.Combine(localFolder, "Clips");
            string castingsFile = Path.Combine(clips, "castings.xml");
            // When Clips\castings.xml exists, its casting elements are the fallback source for
            // actor and account names. Each element must carry a character attribute, because the
            // lookup below reads its Value directly.
            IEnumerable<XElement> oldCastings = null;
            if (File.Exists(castingsFile))
            {

                XDocument oldDoc = XDocument.Load(castingsFile);

                oldCastings = oldDoc.Root.Elements("casting");

            }
            XElement castingElem;

            foreach (Character character in story.Characters)
            {
                string actor = "";
                string account = "";
                // Remote names take priority. CastingAccounts is read with the same key, so it
                // must hold every character that CastingNames holds.
                if (remoteProject.CastingNames.ContainsKey(character.Name))
                {
                    actor = remoteProject.CastingNames[character.Name];
                    account = remoteProject.CastingAccounts[character.Name];
                }
                else
                {
                    // With no remote entry and no old castings file, the actor and account stay
                    // empty strings, and both attributes are still written.
                    if (oldCastings != null)
                    {

                        XElement casting = oldCastings.Where(c => c.Attribute("character").Value == character.Name).FirstOrDefault();
                        if (casting != null)
                        {
                            if (casting.Attribute("actor") != null)
                            {
                                actor = casting.Attribute("actor").Value;
                            }
                            if (casting.Attribute("account") != null)
                            {
                                account = casting.Attribute("account").Value;
                            }
                        }
                    }

                }
                castingElem = new XElement("casting", new XAttribute("character", character.Name),
                              new XAttribute("actor", actor),
                              new XAttribute("account", account)
                              );
                castingsElem.Add(castingElem);
            }
            // The id attribute and the folder and owner children are exactly what Load parses into
            // RemoteProjectID, RemoteFolder and Owner.
            projectElem.Add(new XElement("remote",
                new XAttribute("id", remoteProject.ProjectID),
                new XElement("folder", remoteProject.FolderID),
                new XElement("owner", remoteProject.Owner)

                ));
            doc.Save(projectFileName);
            try
            {
                // The file is already saved, so failing to set the creation time is only traced;
                // Load would then report the file's real creation time.
                System.IO.File.SetCreationTime(projectFileName, remoteProject.CreationDate);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
            System.Diagnostics.Trace.WriteLine("Project file generated to: " + projectFileName);
        }

        /// <summary>
        /// Uses the LoadDetails defaults, so none of the optional naming attributes are written.
        /// </summary>
        public static void GenerateProjectFile(RemoteProject remoteProject, string localFolder, Story story)
        {
            GenerateProjectFile(remoteProject, localFolder, story, 2, false, true);
        }

        /// <summary>
        /// Creates one casting per story character, in story order. Count is read before Add, so
        /// photo names run "00.png", "01.png" and so on, and every photo starts as the placeholder.
        /// </summary>
        private BindingList<Casting> GenerateCastings()
        {
            BindingList<Casting> castings = new BindingList<Casting>();

            foreach (Character character in this.Story.Characters)
            {
                Casting casting = new Casting(this);
                casting.Character = character;
                casting.PhotoFile = string.Format("{0:00}.png", castings.Count);
                castings.Add(casting);
                casting.Photo = Casting.PhotoUnknown;
            }
            return castings;
        }

        /// <summary>
        /// Linear search that returns the first casting whose character name matches exactly, or
        /// null; Castings must already be loaded.
        /// </summary>
        public Casting GetCasting(string characterName)
        {
            foreach (var casting in Castings)
            {
                if (casting.Character.Name == characterName)
                    return casting;
            }
            return null;
        }

        #endregion

        #region Publish

        /// <summary>
        /// Keeps Scenes order and excludes recorded scenes whose LastFaceTime is not positive.
        /// </summary>
        public List<ProjectScene> GetRecordedScenes()
        {
            return Scenes.Where(s => s.IsRecorded && s.LastFaceTime > 0).ToList();
        }

        /// <summary>
        /// Ensures each casting has a scene long enough to show the casting effect after its trim
        /// start. A casting that has no scene, or whose scene is too short, takes the first
        /// recorded scene of its character that is long enough. If none is long enough, it takes
        /// the character's first recorded scene, but only when it had no scene at all. Example with
        /// effect 3: scene A (duration 4, trimStart 2) needs 5 and is too short, so it is taken as
        /// a fallback; scene B (duration 10, trimStart 1) needs 4, so it replaces A and the search
        /// stops.
        /// </summary>
        public void SelectCastingScenes(double castingEffectTime)
        {
            DateTime start = DateTime.Now;

            foreach (var casting in Castings)
            {
                // The existing scene is kept when its duration covers the effect time plus its own
                // trim start.
                if (casting.Scene == null || casting.Scene.ClipInfo.VideoDuration < castingEffectTime + casting.Scene.TrimStart)
                {
                    foreach (var projectScene in Scenes)
                    {
                        // Candidates need only IsRecorded, not the LastFaceTime check used by
                        // GetRecordedScenes.
                        if (projectScene.Scene.MainCharacter == casting.Character && projectScene.IsRecorded)
                        {
                            if (projectScene.ClipInfo.VideoDuration >= projectScene.TrimStart + castingEffectTime)
                            {
                                casting.Scene = projectScene;
                                break;
                            }
                            else if (casting.Scene == null)
                            {
                                // The fallback applies only while no scene is set, so a casting
                                // that already had a short scene keeps it unless a long-enough one
                                // is found.
                                casting.Scene = projectScene;
                            }

                        }
                    }
                }

            }
            System.Diagnostics.Trace.WriteLine("SelectCastingScenes time: " + (DateTime.Now - start));
        }


        /// <summary>
        /// Publish order is: dedication, intro, story intro, each recorded scene followed by its
        /// cut scenes with the same index, story closing, credits intro, casting credits, reflection,
        /// closing.
        /// Call SelectCastingScenes first so that castings have scenes.
        /// </summary>
        public void PreparePublishScenes(bool dedicationPage, bool reflectionPage)
        {
            // Only scenes that pass GetRecordedScenes appear as story pages; unrecorded scenes and
            // their cut scenes are skipped.
            var recorded = GetRecordedScenes();

            publishScenes = new List<PublishScene>();

            String story_language = Story.Language;

            if (dedicationPage)
            {
                PublishScene dedication = new PublishScene(null, SceneType.Dedication, Story);
                dedication.Thumbnail = dedicationThumb;
                publishScenes.Add(dedication);
            }
            if (IntroScene != null)
            {
               publishScenes.Add(new PublishScene(IntroScene, SceneType.Intro, Story));
            }

            if (StoryIntroScene != null)
            {
                publishScenes.Add(new PublishScene(StoryIntroScene, SceneType.StoryIntro, Story));
            }

            foreach (var projectScene in recorded)
            {
                publishScenes.Add(new PublishScene(projectScene, SceneType.Story, Story));
                
                // Cut scenes follow the recorded scene whose Index they share, in CutScenes order;
                // a cut scene whose index has no recorded scene is never published.
                foreach (var cutScene in CutScenes)
                {
                    if (cutScene.Scene.Index == projectScene.Scene.Index)
                    {
                        publishScenes.Add(new PublishScene(cutScene, SceneType.CutScene, Story));
                    }
                }
            }

            if (StoryClosingScene != null)
            {
                publishScenes.Add(new PublishScene(StoryClosingScene, SceneType.StoryClosing,Story));
            }

            // The credits intro and the closing page are always added, even when no casting has a
            // scene.
            publishScenes.Add(new PublishScene(null, SceneType.CreditsIntro, Story));

            // Reset on each call so that repeated preparation does not keep entries from a
            // previous list.
            firstCastingScene = null;
            lastCastingScene = null;
            foreach (var casting in Castings)
            {   
                if (casting.Scene != null) 
                {
                    PublishScene ps;
                    ps = new PublishScene(casting.Scene, SceneType.Casting, Story); 
                    ps.Thumbnail = casting.Character.CreditThumbnail;
                    publishScenes.Add( ps );

                    if (firstCastingScene == null)
                    {
                        firstCastingScene = ps;
                    }
                    lastCastingScene = ps;
                }
            }
            
            // Casting pages follow Castings order, and castings without a scene (see
            // SelectCastingScenes) are left out.
            if (reflectionPage)
            {
                PublishScene reflection = new PublishScene(null, SceneType.Reflection, Story);
                reflection.Thumbnail = reflectionThumb;
                publishScenes.Add(reflection);
            }

            PublishScene closing = new PublishScene(null, SceneType.Closing, Story);
            closing.Thumbnail = closingThumb;
            publishScenes.Add(closing);
        }

        /// <summary>
        /// Gets published scene's thumbnail file (a valid file will be returned even if thumnails are disabled)
        /// </summary>
        /// <returns>thumbnail file</returns>
        public string GetFirstSceneThumbFile()
        {
            var recorded = GetRecordedScenes();
            // Takes the first recorded scene with a loaded thumbnail in Scenes order; without one,
            // it falls back to the story's own thumbnail file, so a file name is always returned.
            ProjectScene firstScene = Scenes.Where(s => s.IsRecorded && s.Thumbnail != null).FirstOrDefault();
            if (firstScene != null && firstScene.Thumbnail != null)
            {
                return firstScene.ThumbFileName;
            }
            else
            {
                return Story.ThumbFile;
            }
        }
        #endregion

        #region Load Details
        /// <summary>
        /// Fills castings, scenes, cut scenes, trims and intro clips from project.moo-p. Requires
        /// ProjectFolder with a trailing backslash and Story already set, as Load leaves them.
        /// There is no catch here, so a missing or malformed file, or a casting without actor or
        /// character attributes, throws to the caller.
        /// </summary>
        public void LoadDetails(double defaultTrimStart, double defaultTrimEnd)
        {
            string projectFile = ProjectFolder + "project.moo-p";
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(projectFile);

            int startIndex = 2; // clips starts with 02.wmv
            XmlElement projectElem = (XmlElement)doc.SelectNodes("project")[0];
            if (projectElem.HasAttribute("startIndex"))
            {
                // If the value is not a number, TryParse sets startIndex to 0, so scene 1 then
                // maps to clip 00.
                int.TryParse(projectElem.Attributes["startIndex"].Value, out startIndex);
            }

            bool doubleDigit = true;
            if (projectElem.HasAttribute("doubleDigit"))
            {
                // "false" in any letter case or "0" turns off zero padding; any other value keeps
                // it.
                string boolstr = projectElem.Attributes["doubleDigit"].Value;
                if (boolstr.ToLower() == "false" || boolstr == "0")
                {
                    doubleDigit = false;
                }
            }

            bool useMp4 = false;
            // mp4 is enabled only by the exact text "true", which is what GenerateProjectFile
            // writes.
            if (projectElem.HasAttribute("mp4") &&
                projectElem.Attributes["mp4"].Value == "true")
            {
                useMp4 = true;
            }

            //casting file
            XmlElement castingsElem = (XmlElement)doc.SelectNodes("project/castings")[0];
            // The castings element must exist; with none, the null element makes LoadCastings
            // throw.
            Castings = LoadCastings(castingsElem);
            System.Diagnostics.Trace.WriteLine("Castings count: " + Castings.Count);
            
            Story story = Story;
            Scenes = new List<ProjectScene>();
            foreach (var scene in story.Scenes)
            {
                // Clip number is the scene index shifted by startIndex - 1. With the default
                // startIndex of 2, scene 1 maps to clip 02. With startIndex 3, scene 1
                // maps to clip 03.
                int index = scene.Index + (startIndex - 1);
                // With doubleDigit the index is padded to two digits, e.g. 2 gives "02" and 12
                // gives "12"; without it, 2 gives "2". Indexes of 100 or more are never cut short.
                string fileIndex = doubleDigit ? string.Format("{0:00}", index) : index.ToString();
                if (useMp4)
                {
                    fileIndex = ProjectFolder + ClipFolder + fileIndex + ".mp4";
                }
                else
                {
                    fileIndex = ProjectFolder + ClipFolder + fileIndex + ".wmv";
                }

                ProjectScene ps = new ProjectScene(this, scene, fileIndex);
                // Clip info is read before IsRecorded is checked, and face data is loaded only for
                // recorded scenes.
                ps.ClipInfo.GetInfo(ps.OutputFileName, false, 0.0);
                if (ps.IsRecorded)
                {

                    try
                    {
                        // If loading the face data throws, the scene keeps the new, unloaded
                        // FacePath and is still added.
                        ps.FacePath = new FXCoreNET.FacePath();
                        ps.FacePath.Load(ps.DataFileName);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("Error! FaceData file is missing!");
                        System.Diagnostics.Trace.WriteLine(ex.ToString());
                    }
                }                 
                Scenes.Add(ps);
            }

            CutScenes = new List<ProjectScene>();
            foreach (var scene in story.CutScenes)
            {
                ProjectScene ps = CreateProjectScene(scene.ClipFile, scene.Name);
                // CreateProjectScene returns null when the clip file is absent or fails to load.
                // As in NewProject, that only drops that cut scene.
                if (ps == null)
                {
                    System.Diagnostics.Trace.WriteLine("error! cannot create ProjectScene: " + scene.ClipFile + " (" + scene.Name + ")");
                    continue;
                }
                ps.Scene = scene;
                CutScenes.Add(ps);
            }

            XmlNodeList sceneNodes = doc.SelectNodes("project/scenes/scene");
            // Trims are matched to scenes by position, and only when the file has exactly one
            // scene node per story scene; otherwise every scene gets the defaults below.
            if (sceneNodes.Count == Scenes.Count)
            {
                for (int i = 0; i < Scenes.Count; i++)
                {
                    ProjectScene ps = Scenes[i];
                    if (sceneNodes[i].Attributes["expression"] != null)
                    {
                        ps.Expression = sceneNodes[i].Attributes["expression"].Value;
                    }
                    if (sceneNodes[i].Attributes["trimStart"] != null)
                    {
                        try
                        {
                            // en-US matches the format Save writes, so "1.5" is read the same on
                            // any machine culture. If parsing fails the error is traced and this
                            // trim is not assigned, not even from the default.
                            ps.TrimStart = Double.Parse(sceneNodes[i].Attributes["trimStart"].Value, new System.Globalization.CultureInfo("en-US"));
                        }
                        catch (Exception e)
                        {
                            System.Diagnostics.Trace.WriteLine(e.ToString());
                        }
                    }
                    else
                    {
                        // A missing attribute takes the caller's default, while a present but
                        // unparsable one does not.
                        ps.TrimStart = defaultTrimStart;
                    }
                    if (sceneNodes[i].Attributes["trimEnd"] != null)
                    {
                        try
                        {
                            ps.TrimEnd = Double.Parse(sceneNodes[i].Attributes["trimEnd"].Value, new System.Globalization.CultureInfo("en-US"));
                        }
                        catch (Exception e)
                        {
                            System.Diagnostics.Trace.WriteLine(e.ToString());
                        }
                    }
                    else
                    {
                        ps.TrimEnd = defaultTrimEnd;
                    }
         
                    ps.FixTrimming();
                }
            }
            else 
            {
                // Used when the counts differ, for example a project written by
                // GenerateProjectFile with its empty scenes element.
                foreach (var ps in Scenes)
                {
                    ps.TrimStart = defaultTrimStart;
                    ps.TrimEnd = defaultTrimEnd;

                    ps.FixTrimming();
                }
            }


            //intro video or picture
            IntroScene = CreateProjectScene(story.IntroClip, Localize.Instance.Translate("Trailer",story.Language));
            // These are rebuilt on every load from the story's clip paths and are null when a file
            // is missing.
            StoryIntroScene = CreateProjectScene(story.StoryIntroClip, Localize.Instance.Translate("Story's trailer",story.Language));
            StoryClosingScene = CreateProjectScene(story.StoryClosingClip, Localize.Instance.Translate("Story's closing",story.Language));
        }

        /// <summary>
        /// Refreshes scenes whose clip, thumbnail and data files all exist; a scene missing any of
        /// the three is skipped. Unrecorded scenes are appended to the caller's newScenes list
        /// (which must not be null) and loaded. Recorded scenes are reloaded when the clip's last
        /// write time is newer than ClipInfo.ModifiedTime, but they are not added to the list.
        /// </summary>
        public void Reload(List<ProjectScene> newScenes)
        {
            foreach (var scene in Scenes)
            {
                bool updated = false;
                // adding a new scene
                if (File.Exists(scene.OutputFileName) && File.Exists(scene.ThumbFileName) && File.Exists(scene.DataFileName))
                {
                    // IsRecorded is read before any reload, so it reflects the state from the
                    // previous load.
                    if (scene.IsRecorded)
                    {
                        if (scene.ClipInfo.ModifiedTime < File.GetLastWriteTimeUtc(scene.OutputFileName))
                        {
                            System.Diagnostics.Trace.WriteLine("File updated: " + scene.OutputFileName);
                            updated = true;
                        }
                    }
                    else
                    {
                        // Only scenes that were unrecorded before this call are reported as new.
                        newScenes.Add(scene);
                    }
                    // if scene recorded, but changed
                    if (!scene.IsRecorded || updated)
                    {
                        System.Diagnostics.Trace.WriteLine("Loading new file: " + scene.OutputFileName);
                        // Refreshes clip info, face data and the thumbnail together, so that they
                        // stay consistent with the new files.
                        scene.ClipInfo.GetInfo(scene.OutputFileName, false, 0.0);

                        try
                        {
                            scene.FacePath = new FXCoreNET.FacePath();
                            scene.FacePath.Load(scene.DataFileName);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine("Error! FaceData file is missing!");
                            System.Diagnostics.Trace.WriteLine(ex.ToString());
                        }

                        // A failed thumbnail load is not caught here, so it stops the loop and
                        // throws to the caller.
                        scene.Thumbnail = ImageUtils.LoadImage(scene.ThumbFileName);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the project folder and its Photos and Clips subfolders, then rewrites
        /// project.moo-p from the model. Only the elements and attributes below are written;
        /// startIndex, mp4 and doubleDigit are not, so after a save LoadDetails uses its defaults
        /// for them.
        /// </summary>
        public void Save()
        {
            string projectFolder = ProjectFolder;
            string projectFile = projectFolder + "project.moo-p";

            // Directory creation is outside the try block, so IO errors here throw, while errors
            // while building or saving the XML are only traced and leave the old file as it was.
            if (!Directory.Exists(projectFolder))
            {
                Directory.CreateDirectory(projectFolder);
            }
            string photoFolder = projectFolder + PhotoFolder;
            if (!Directory.Exists(photoFolder))
            {
                Directory.CreateDirectory(photoFolder);
            }
            string clipFolder = projectFolder + ClipFolder;
            if (!Directory.Exists(clipFolder))
            {
                Directory.CreateDirectory(clipFolder);
            }

            System.Diagnostics.Trace.WriteLine("SaveDetails: " + projectFile);
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement projectElem = doc.CreateElement("project");
                projectElem.SetAttribute("version", "2.0");
                // A null collab flag writes nothing, so Load leaves IsCollabEnabled null again.
                if (collabEnabled != null)
                {
                    projectElem.SetAttribute("collab", collabEnabled.GetValueOrDefault() && collabEnabled != null ? "true" : "false");
                }
                if (Owner != string.Empty && Owner != null && Owner != "")
                {
                    projectElem.SetAttribute("owner", Owner);
                }
                doc.AppendChild(projectElem);

                XmlElement storyElem = doc.CreateElement("story");
                projectElem.AppendChild(storyElem);
                storyElem.InnerText = Story.FileID;

                XmlElement castingsElem = doc.CreateElement("castings");
                projectElem.AppendChild(castingsElem);

                SaveCastings(castingsElem, doc);

                XmlElement scenesElem = doc.CreateElement("scenes");
                projectElem.AppendChild(scenesElem);

                // One scene element per entry in Scenes order; LoadDetails pairs them back by
                // position and only when the counts match.
                for (int i = 0; i < Scenes.Count; i++)
                {
                    ProjectScene projectScene = Scenes[i];
                    XmlElement sceneElem = doc.CreateElement("scene");
                    sceneElem.SetAttribute("expression", projectScene.Expression);
                    scenesElem.AppendChild(sceneElem);
                    // "0.###" with en-US gives at most three decimals and a dot separator, e.g.
                    // 1.23456 becomes "1.235" and 2.0 becomes "2".
                    sceneElem.SetAttribute("trimStart", string.Format(new System.Globalization.CultureInfo("en-US"), "{0:0.###}", projectScene.TrimStart));
                    sceneElem.SetAttribute("trimEnd", string.Format(new System.Globalization.CultureInfo("en-US"), "{0:0.###}", projectScene.TrimEnd));
                }

                // The remote block is written only when RemoteProjectID is positive, in the same
                // shape that Load reads.
                if (IsRemote)
                {
                    XmlElement remoteElem = doc.CreateElement("remote");
                    projectElem.AppendChild(remoteElem);
                    remoteElem.SetAttribute("id", RemoteProjectID.ToString());
                    XmlElement remoteFolderElem = doc.CreateElement("folder");
                    remoteFolderElem.InnerText = RemoteFolder;
                    remoteElem.AppendChild(remoteFolderElem);
                    
                    XmlElement remoteOwnerElem = doc.CreateElement("owner");
                    remoteOwnerElem.InnerText = Owner;
                    remoteElem.AppendChild(remoteOwnerElem);

                }

                // The document is rebuilt from scratch, so anything in the old file that is not
                // written above is lost.
                doc.Save(projectFile);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Returns null when the file does not exist or when reading its info or thumbnail throws.
        /// Pictures serve as their own thumbnail. For videos the thumbnail is the sibling .jpg, or
        /// else the .png, e.g. "Clips\intro.wmv" tries "Clips\intro.jpg" and then
        /// "Clips\intro.png".
        /// </summary>
        public static ProjectScene CreateProjectScene(string fileName, string name)
        {
            if (File.Exists(fileName) == false)
            {
                return null;
            }
            try
            {
                ProjectScene scene = new ProjectScene();
                scene.OutputFileName = fileName;
                scene.ClipInfo.GetInfo(fileName, false, 0.0);
                if (scene.ClipInfo.IsPicture)
                {
                    scene.Thumbnail = ImageUtils.LoadImage(fileName);
                    scene.ThumbFileName = fileName;
                }
                else
                {
                    // Without a dot after the first character, no thumbnail or thumbnail name is
                    // set.
                    int urlSplit = fileName.LastIndexOf('.');
                    if (urlSplit > 0)
                    {
                        string thumbURL = fileName.Substring(0, urlSplit) + ".jpg";
                        // The .png path is used without an existence check; if loading it throws,
                        // the catch below drops the whole scene.
                        if (!File.Exists(thumbURL))
                        {
                            thumbURL = fileName.Substring(0, urlSplit) + ".png";
                        }
                        scene.Thumbnail = ImageUtils.LoadImage(thumbURL);
                        scene.ThumbFileName = thumbURL;
                    }
                }
                scene.Name = name;
                return scene;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
            return null;
        }

       /// <summary>
        /// Loads casting information from XML Element
        /// </summary>
        /// <param name="castingsElem">XmlElement of castings</param>
        /// <returns>List of castings</returns>
        public BindingList<Casting> LoadCastings(XmlElement castingsElem)
        {
            // Castings come back in file order, and the position in the list drives the default
            // photo names below.
            BindingList<Casting> castings = new BindingList<Casting>();

            string photoFolder = ProjectFolder + PhotoFolder;

            foreach (XmlNode node in castingsElem.SelectNodes("casting"))
            {
                Casting casting = new Casting(this);
                // The actor and character attributes are required; a missing one throws out of
                // this method and out of LoadDetails.
                casting.ActorName = node.Attributes["actor"].Value;
                string characterName = node.Attributes["character"].Value;
                System.Diagnostics.Trace.WriteLine(string.Format("casting for {0} is {1}", characterName, casting.ActorName));

                // Character is resolved by name against the current Story, so Story must be set
                // before this call.
                casting.Character = Story.GetCharacterByName(characterName);
                if (node.Attributes["account"] != null)
                {
                    casting.RemoteUserName = node.Attributes["account"].Value;
                }
                // When the photo file is missing or fails to load, Photo was set to null just
                // above, so the default below replaces both the name and the image.
                if (node.Attributes["photo"]  != null)
                {
                    casting.PhotoFile = node.Attributes["photo"].Value;
                    string photoFile = photoFolder + casting.PhotoFile;
                    casting.Photo = null;
                    if (File.Exists(photoFile))
                    {

                        try
                        {
                            casting.Photo = ImageUtils.LoadImage(photoFile);
                        }
                        catch (Exception e)
                        {
                            System.Diagnostics.Trace.WriteLine(e.ToString());
                        }
                    }
                }
                // The default photo name follows the list position, e.g. the third casting read
                // gets "02.png", and the image is the shared placeholder.
                if (casting.Photo == null)
                {
                    casting.PhotoFile = string.Format("{0:00}.png", castings.Count);
                    casting.Photo = Casting.PhotoUnknown;
                }

                castings.Add(casting);
            }
            return castings;
        }

        /// <summary>
        /// Save castings data in XmlElement
        /// </summary>
        /// <param name="castingsElem">XmlElement for castings info</param>
        /// <param name="doc">XmlDocument</param>
        public void SaveCastings(XmlElement castingsElem, XmlDocument doc)
        {
            // Writes one casting element per entry in Castings order. The photo attribute is
            // always written, which is why LoadCastings can find the file again; every casting
            // must have a Character.
            foreach (Casting casting in Castings)
            {
                XmlElement castingElem = doc.CreateElement("casting");
                castingElem.SetAttribute("character", casting.Character.Name);
                castingElem.SetAttribute("actor", casting.ActorName);
                
                castingElem.SetAttribute("photo", casting.PhotoFile);
                // The account attribute is left out when RemoteUserName is empty, and LoadCastings
                // then leaves RemoteUserName unset.
                if (casting.RemoteUserName != "")
                {
                    castingElem.SetAttribute("account", casting.RemoteUserName); 
                }

                castingsElem.AppendChild(castingElem);
            }
        }


        #endregion

        public bool IsOwner(string userName)
        {
            // Case-insensitive comparison. userName must be non-null; a null Owner matches no one.
            return Owner != null && userName.ToLower() == Owner.ToLower();
        }
    }
}
