/*
 * Holds one story's metadata, characters and scenes, read from an XML file at a local path or a
 * remote URL. Setting Url comes first: it derives the file name, thumbnail path, story folder and
 * the remote flag that every later load step reads. LoadDetails then parses the XML header, builds
 * the character list and scene list, loads character thumbnails, and for local stories indexes the
 * word sound files. A retold story skips that path and uses LoadRetoldDetails, which maps its own
 * XML onto the characters and scenes of an already loaded BaseStory. Setters for the displayed
 * fields raise PropertyChanged so WPF bindings refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using DorriRo_SDK;
using System.IO;
using System.Collections;
using System.Windows.Media.Imaging;
using System.Net;
using System.Security.Cryptography;
using System.Diagnostics;

namespace SeldaDex
{
    public partial class Story : System.ComponentModel.INotifyPropertyChanged
    {        
        #region INotifyPropertyChanged methods
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(String name)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot leave a null delegate to invoke.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
        #endregion
        /// <summary>
        /// Static, so one value is shared by every story; it is used as the intro clip when a
        /// publish element has no clipIntro attribute, and always for retold stories that have a
        /// publish element.
        /// </summary>
        public static string DefaultIntroClip;
        public string FileID { get; set; }
        public string FileName { get; set; }
        public string ThumbFile { get; set; }
        public string ActivityFile { get; set; }
        public string ActivityFileURL { get; set; }

        /// <summary>
        /// LoadRetoldDetails returns at once unless this is true.
        /// </summary>
        public bool IsRetold { get; set; }

        private int retoldId = 0;
        public int RetoldId
        {
            get { return retoldId; }
            set { retoldId = value; }
        }

        private Story baseStory = null;
        public Story BaseStory { 
            get { return baseStory; } 
            set { baseStory = value; } 
        }
        /// <summary>
        /// Compares dotted numeric versions part by part from the left. For example, "1.2.10"
        /// against "1.2.9" gives true at the third part, because 10 &gt; 9 numerically. When all
        /// shared parts are equal, the longer string counts as newer: "1.2.0" against "1.2" is
        /// true, and "1.2" against "1.2.0" is false. Equal versions return false. Any part that
        /// int.Parse rejects, or a null argument, ends in the catch and returns false.
        /// </summary>
        private bool IsNewerVersion(string ver1, string ver2)
        {
            try
            {
                string[] ver1Split = ver1.Split('.');
                string[] ver2Split = ver2.Split('.');

                for (int i = 0; i < Math.Min(ver1Split.Length, ver2Split.Length); i++)
                {
                    if (int.Parse(ver1Split[i]) > int.Parse(ver2Split[i]))
                    {
                        return true;
                    }
                    if (int.Parse(ver1Split[i]) < int.Parse(ver2Split[i]))
                    {
                        return false;
                    }
                }

                if (ver1Split.Length > ver2Split.Length)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
            }
            return false;
        }
        /// <summary>
        /// True only when this story's Version is strictly newer than the other's; both start as
        /// "1.0" from the constructor.
        /// </summary>
        public bool IsNewer(Story story)
        {
            return IsNewerVersion(Version, story.Version);
        }
        public string Language { get; set; }

        /// <summary>
        /// Lower-cases Language and keeps its first two letters, so "zh-CN" and "ZH" both show as
        /// "Chinese". Codes not in the switch return Language unchanged, so "fr-FR" shows as
        /// "fr-FR", and the constructor's "" shows as "".
        /// </summary>
        public string DisplayedLanguage
        {
            get
            {
                string lang = Language.ToLower();
                if (lang.Length > 2)
                {
                    lang = lang.Substring(0, 2);
                }
                switch (lang)
                {
                    case "zh":
                        return "Chinese";
                    case "en":
                        return "English";
                    case "ms":
                        return "Malay";
                    case "ta":
                        return "Tamil";
                }
                return Language;
            }
        }

        private string category;
        public string Category
        {
            get
            {
                return category;
            }
            set
            {
                category = value;
                OnPropertyChanged("Category");
            }
        }

        public string Publisher { get; set; }

        /// <summary>
        /// LoadXML replaces this with "SimSun" for Chinese stories, but only while it still holds
        /// this initial value.
        /// </summary>
        private string defaultFont = "Comic Sans MS";
        public string DefaultFont
        {
            get
            {
                return defaultFont;
            }
            set
            {
                defaultFont = value;
                OnPropertyChanged("DefaultFont");
            }
        }

        private System.Windows.Media.Imaging.BitmapSource thumbnail;
        public System.Windows.Media.Imaging.BitmapSource Thumbnail
        {
            get { return thumbnail; }
            set
            {
                thumbnail = value;
                OnPropertyChanged("Thumbnail");
            }
        }

        public string StoryFolder { get; set; }
        /// <summary>
        /// These folder paths build on StoryFolder, which only the Url setter fills and which
        /// always ends with a separator, so they are meaningful only after Url is set.
        /// </summary>
        public string SamplesFolder { get { return StoryFolder + @"Samples\"; } }

        public string SampleFolderEN { get { return StoryFolder + @"Samples EN\"; } }

        public string WordsFolder { get { return StoryFolder + @"Words\"; } }


        private string synopsis;
        public string Synopsis
        {
            get { return synopsis; }
            set 
            {
                synopsis = value; 
                OnPropertyChanged("Synopsis");
            }
        }
        public string Description { get; set; }

        public List<Character> Characters
        {
            get { return characters; }
            set
            {
                characters = value;
                OnPropertyChanged("Characters");
            }
        }

        public string Timestamp { get; set; }
        public bool DetailsLoaded { get; set; }
        /// <summary>
        /// Raw XML text kept by LoadRetoldDetails; empty for stories loaded through LoadXML.
        /// </summary>
        public string Xml
        {
            get { return xml; }
        }

        private int charactersCount;
        private int wordsCount;
        /// <summary>
        /// Before LoadCharacters has filled Characters, this returns the count LoadXML read from
        /// the header; after that, it returns the live list count and ignores the stored value.
        /// </summary>
        public int CharactersCount
        {
            get 
            {
                if (Characters == null) return charactersCount;
                return Characters.Count; 
            }
            set { charactersCount = value; }
        }
    
        /// <summary>
        /// Hidden rather than Collapsed, so in WPF the element still keeps its layout space when
        /// the count is zero.
        /// </summary>
        public Visibility CharactersCountVisibility
        {
            get
            {
                if (CharactersCount > 0)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Hidden;
                }
            }
        }

        public string IntroClip { get; set; }
        public string StoryIntroClip { get; set; }
        public string StoryClosingClip { get; set; }
        public string BackgroundMusic { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }
        public bool HasUpdate { get; set; }


        #region scenes
        public List<SeldaDex.Scene> Scenes { get; set; }
        public int ScenesCount { get; set; }
        public List<SeldaDex.Scene> CutScenes { get; set; }
        #endregion

        public int WordsCount
        {
            get { return wordsCount; }
            set
            {
                wordsCount = value;
                OnPropertyChanged("WordsCount");
            }
        }

        public Visibility WordsCountVisibility
        {
            get
            {
                // Reads the backing field directly, so it reflects the value set through
                // WordsCount, including the per-scene total that LoadXML computes.
                if (wordsCount > 0)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Hidden;
                }
            }
        }
        
        public bool HasExpression { get; set; }
        
        public bool IsChinese
        {
            get
            {
                // A prefix test, so "zh", "zh-CN" and "zh-TW" all count. The Tamil and Malay tests
                // below are exact, and they rely on LoadXML reducing any "ta…" or "ms…" code to
                // "ta" or "ms".
                return Language.StartsWith("zh");
            }
        }
        public bool IsTamil
        {
            get
            {
                return Language == "ta";
            }
        }
        public bool IsMalay
        {
            get
            {
                return Language == "ms-MY" || Language == "ms";
            }
        }

        public bool ShowPhonetic { get; set; }
        public bool HasPhonetic { get; set; }

        public Character GetCharacterByName(string characterName)
        {
            // Returns the first character whose name matches exactly and case-sensitively, or null
            // when none does; Characters must already be loaded.
            return (from c in Characters where c.Name == characterName select c).FirstOrDefault();
        }

        public string Author { get; set; }

        private string illustrator = "";
        public string Illustrator
        {
            get { return illustrator; }
            set 
            { 
                illustrator = value;
                OnPropertyChanged("Illustrator");
            }
        }

        public string ReadingModel { get; set; }

        private string url = "";
        public string Url {
            get
            {
                return url;
            }
            // Every path field derives from the new url in one place. FileName takes the stripped
            // last path segment and adds ".xml". ThumbFile and StoryFolder both reuse the whole
            // stripped url, so the thumbnail sits beside the folder of the same base name. FileID
            // is FileName stripped again.
            set
            {
                url = value;
                FileName = TextUtils.StripExtension(Path.GetFileName(url)) + ".xml"; // e.g.zh1_01_tp.xml  
                ThumbFile = TextUtils.StripExtension(url) + ".png";
                FileID = TextUtils.StripExtension(FileName);

                if (url.ToLower().StartsWith("http://") || url.ToLower().StartsWith("ftp://") || url.ToLower().StartsWith("https://"))
                {
                    isRemotePath = true;
                }
                else
                {
                    isRemotePath = false;
                }
                // The trailing separator matches the path kind, "/" for URLs and "\" for local
                // folders, because child paths are appended to this with plain string
                // concatenation.
                StoryFolder = TextUtils.StripExtension(url) + (isRemotePath ? "/" : "\\");
            }

        }

        public string DownloadUrl { get; set; }
        public string PurchaseUrl { get; set; }
        public string SubscribeUrl { get; set; }
        
        /// <summary>
        /// Maps a lower-cased word to the full path of its .mp3 file. LoadSoundWords fills it, and
        /// LoadRetoldDetails replaces it with an empty dictionary.
        /// </summary>
        public Dictionary<string, string> SoundWords = new Dictionary<string, string>();
        /// <summary>
        /// Set only by the Url setter. It picks the network or file branch in LoadXML,
        /// LoadCharacterThumbs and LoadDetails.
        /// </summary>
        bool isRemotePath = false;

        public string ReadingLevel { get; set; }
        public string Translator { get; set; }
        
        string xml = "";
        public string Copyright { get; set; }
        private string musicCopyright = "";
        private string photosCopyright = "";

        public string MusicCopyright
        {
            get { return musicCopyright; }
            set { musicCopyright = value; }
        }
        public string PhotosCopyright
        {
            get { return photosCopyright; }
            set { photosCopyright = value; }
        }

        public bool IsDownloading { get; set; }
        /// <summary>
        /// FileID comes from the Url setter, so this needs Url set first; the prefix is compared
        /// case-insensitively.
        /// </summary>
        public bool IsMultiLanguage
        {
            get
            {
                return FileID.ToLower().StartsWith("moe_multi_");
            }
        }
        public string SelectedLanguage { get; set; }

        /// <summary>
        /// The text fields start as "" rather than null, so LoadXML's StartsWith checks and
        /// DisplayedLanguage still work on a story whose XML has no lang attribute.
        /// </summary>
        public Story()
        {
            IsDownloading = false;
            Version = "1.0";
            HasExpression = false;
            IsRetold = false;
            Language = "";
            Translator = "";
            Copyright = "";
            MusicCopyright = "";
            PhotosCopyright = "";
            ReadingLevel = "";
            DetailsLoaded = false;
            DownloadUrl = "";
            PurchaseUrl = "";
            SubscribeUrl = "";
            Timestamp = "";
        }

        /// <summary>
        /// Picks the XML source, then runs the header parse, the character load and the scene load
        /// in that order. The header parse sets Language and the publish clips first, and the
        /// scenes receive this story as their owner.
        /// </summary>
        public void LoadXML()
        {
            XDocument xDoc;
            if (isRemotePath)
            {
                // Remote stories are read in full as text through NetworkUtils and then parsed,
                // because XDocument.Load is given only local paths here.
                StreamReader streamReader = NetworkUtils.ReadPage(url);
                string text = streamReader.ReadToEnd();
                streamReader.Close();
                xDoc = XDocument.Parse(text);
            }
            else {

                // A multi-language file is a master list of script elements, each with lang and
                // file attributes. The script whose lang equals SelectedLanguage is loaded from
                // the master's directory, so SelectedLanguage must be set before this call.
                if (IsMultiLanguage)
                {
                    XDocument masterXml = XDocument.Load(url);
                    IEnumerable<XElement> scripts = masterXml.Root.Elements("script");
                    string filename = (from scriptElem in scripts where scriptElem.Attribute("lang").Value == SelectedLanguage select scriptElem.Attribute("file").Value).FirstOrDefault();
                    string filepath = Path.Combine(Path.GetDirectoryName(url), filename);
                    xDoc = XDocument.Load(filepath);

                    // The thumbnail follows the chosen language script, with the same path and a
                    // .png extension, rather than the master file.
                    ThumbFile = Path.ChangeExtension(filepath, "png");

                } else {
                    xDoc = XDocument.Load(url);
                }				
            }

            LoadXML(xDoc);
            
            
            // Element is called on the story element directly, so a missing characters element
            // passes null, which LoadCharacters treats as an empty list.
            LoadCharacters(xDoc.Element("story").Element("characters"));
            LoadScenes(xDoc.Element("story"));
        }

        /// <summary>
        /// Copies the header fields from the parsed document. The whole body is in one try, so the
        /// first exception is traced and every field after it keeps its previous value. The name
        /// and characters elements are read without null checks, so a document missing either stops
        /// here before any optional field is read.
        /// </summary>
        void LoadXML(XDocument xDoc)
        {
            Trace.WriteLine("LoadXML: " + url);
            try {                
                Name = xDoc.Element("story").Element("name").Value;
                CharactersCount = xDoc.Element("story").Element("characters").Elements("character").Count();
                ScenesCount = xDoc.Element("story").Elements("scene").Count();
                
                XElement xStory = xDoc.Element("story");
                if (xStory.Element("category") != null) Category = xStory.Element("category").Value;
                if (xStory.Element("publisher") != null) Publisher = xStory.Element("publisher").Value;
                // The XML stores line breaks as the two characters backslash and n; each Replace
                // in this method turns them into real newlines.
                if (xStory.Element("synopsis") != null) Synopsis = xStory.Element("synopsis").Value.Replace("\\n", "\n");
                if (xStory.Element("description") != null) Description = xStory.Element("description").Value.Replace("\\n", "\n");

                if (xStory.Element("author") != null) Author = xStory.Element("author").Value;
                if (xStory.Element("translator") != null) Translator = xStory.Element("translator").Value;
                if (xStory.Element("illustrator") != null) Illustrator = xStory.Element("illustrator").Value;
                if (xStory.Element("reader") != null) ReadingModel = xStory.Element("reader").Value;


                if (xStory.Element("readingLevel") != null) ReadingLevel = xStory.Element("readingLevel").Value;
                if (xStory.Element("wordsCount") != null)
                {
                    // A wordsCount value that is not an integer is ignored, which leaves
                    // WordsCount at 0, and the per-scene count at the end of this method then
                    // fills it in.
                    try
                    {
                        WordsCount = int.Parse(xStory.Element("wordsCount").Value);
                    }
                    catch (Exception e) { 
                    }
                }

                if (xStory.Element("copyright") != null) Copyright = xStory.Element("copyright").Value.Replace("\\n", "\n");
                if (xStory.Element("copyright-music") != null) MusicCopyright = xStory.Element("copyright-music").Value;
                if (xStory.Element("copyright-photos") != null) PhotosCopyright = xStory.Element("copyright-photos").Value;

                if (xStory.Attribute("version") != null) Version = xStory.Attribute("version").Value;
                if (xStory.Attribute("appVersion") != null)
                {
                    // Parsed with the en-US culture so "2.5" reads with a dot as the decimal mark
                    // on any machine. A value above 2.0 throws, the outer catch traces it, and
                    // every field from lang onward is then left unread. "2.0" itself passes.
                    if (double.Parse(xStory.Attribute("appVersion").Value, new System.Globalization.CultureInfo("en-US")) > 2.0) {
                        throw new Exception("Incorrect app version for story" + url);
                    }
                }

                if (xStory.Attribute("lang") != null) Language = xStory.Attribute("lang").Value;
                
                // Region variants are reduced to the bare code, so "ms-MY" becomes "ms" and
                // "ta-IN" becomes "ta", which the IsMalay and IsTamil checks rely on.
                if(Language.StartsWith("ms")) {
                    Language = "ms";
                }
                if (Language.StartsWith("ta"))
                {
                    Language = "ta";
                }

                if (xStory.Attribute("phonetic") != null)
                {
                    // Only "1" or "true" turn the flags on; no value here turns them off, so a
                    // flag set by an earlier load stays true.
                    if (xStory.Attribute("phonetic").Value == "1" || xStory.Attribute("phonetic").Value == "true")
                    {
                        HasPhonetic = true;
                        ShowPhonetic = true;
                    }
                }

                // An explicitly set font is kept; only the unchanged initial font is swapped for
                // Chinese stories.
                if (IsChinese && DefaultFont == "Comic Sans MS")
                {
                    DefaultFont = "SimSun";
                }

                if (xStory.Attribute("expression") != null)
                {
                    if (xStory.Attribute("expression").Value == "1" || xStory.Attribute("expression").Value == "true")
                    {
                        HasExpression = true;
                    }
                }
                
                // Clip paths are relative to StoryFolder. With no publish element the clip fields
                // stay as they were; with one, a missing clipIntro falls back to DefaultIntroClip.
                XElement xPublish = xStory.Element("publish");
                if (xPublish != null)
                {
                    try
                    {
                        if (xPublish.Attribute("clipIntro") != null)
                        {
                            IntroClip = StoryFolder + xPublish.Attribute("clipIntro").Value;
                        }
                        else
                        {
                            IntroClip = DefaultIntroClip;
                        }

                        if (xPublish.Attribute("storyIntro") != null)
                        {
                            StoryIntroClip = StoryFolder + xPublish.Attribute("storyIntro").Value;
                        }
                        if (xPublish.Attribute("storyClosing") != null)
                        {
                            StoryClosingClip = StoryFolder + xPublish.Attribute("storyClosing").Value;
                        }

                        if (xPublish.Attribute("backgroundMusic") != null)
                        {
                            BackgroundMusic = StoryFolder + xPublish.Attribute("backgroundMusic").Value;
                        }

                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.ToString());
                    }
                }


                // Runs only when no usable wordsCount was found. It adds TextUtils.CountWords for
                // each scene's content, passing IsChinese, and each += raises PropertyChanged
                // once.
                if (WordsCount == 0)
                {
                    foreach (XElement xScene in xStory.Elements("scene"))
                    {
                        if (xScene.Element("content") != null)
                        {
                            WordsCount += TextUtils.CountWords(xScene.Element("content").Value, IsChinese);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        /**
         * Load details from retold story directly
         */
        public void LoadRetoldDetails(string xml, string storyUrl)
        {
            // Needs IsRetold, a BaseStory, and base details already loaded. Failing any of these
            // returns with nothing changed except the stored xml text, and DetailsLoaded stays
            // false. Scene positions, content paths and clip paths all come from the base story.
            if (!IsRetold) return;
            if (BaseStory == null) return;

            this.xml = xml;
            Trace.WriteLine("LoadRetoldDetails");

            //Use the data from original story.
            if (!BaseStory.DetailsLoaded)
            {
                Trace.WriteLine("Unexpected: BaseStory Details Not loaded?");
                return;
            }


            Illustrator = BaseStory.Illustrator;

            SoundWords = new Dictionary<string, string>();

            XDocument xDoc = XDocument.Parse(xml);


            // A retold character links to a base character through its org attribute. Entries
            // whose org names no base character, or which lack a name, are skipped and do not
            // appear in the retold story.
            IEnumerable<XElement> xRetoldCharacters = xDoc.Element("story").Element("characters").Elements("character"); // Characters of Retold Story; with mapped
            List<Character> usedCharacters = new List<Character>();

            Dictionary<string, Character> characterMap = new Dictionary<string, Character>(); // maps orgCharacter.name => retoldCharacter

            foreach (XElement xRetoldChar in xRetoldCharacters)
            {
                if (xRetoldChar.Attribute("org") != null)
                {
                    string orgName = xRetoldChar.Attribute("org").Value;
                    Character orgCharacter = (from c in BaseStory.Characters where c.Name == orgName select c).FirstOrDefault();

                    if (orgCharacter != null)
                    {

                        if (xRetoldChar.Attribute("name") != null)
                        {
                            Character retoldChar = new Character(xRetoldChar.Attribute("name").Value, orgCharacter);

                            Trace.WriteLine("Character map: " + retoldChar.Name + " Thumb = " + retoldChar.ThumbFile + " Thumbnail " + retoldChar.Thumbnail);
                            // Keyed by the base character's name, so scenes can swap each base
                            // character for its retold counterpart. A later entry with the same
                            // org replaces an earlier one.
                            characterMap[orgCharacter.Name] = retoldChar;

                        }
                    }
                }
            }


            //Create similar scenes
            List<Scene> retoldScenes = new List<Scene>();

            int idx = 0;
            // Retold scenes are numbered 1, 2, 3… in document order, whatever the numbers of the
            // base scenes they reuse.
            foreach (XElement xScene in xDoc.Element("story").Elements("scene")) // the scenes of retold story
            {
                Scene retoldScene = new Scene(this, ++idx);
                retoldScene.Characters = new List<Character>();
                retoldScene.CharactersPos = new List<CharacterPosition>();

                if (xScene.Attribute("name") != null) { 
                    retoldScene.Name = xScene.Attribute("name").Value;
                }

                // The script attribute is compared with only the file-name part of each base
                // scene's ScriptID, so "s01.xml" matches a base ScriptID of "scenes\s01.xml".
                string scriptID = xScene.Attribute("script").Value;

                Scene orgScene = (from s in BaseStory.Scenes where Path.GetFileName(s.ScriptID) == scriptID select s).FirstOrDefault();

                if (orgScene != null)
                {
                    try
                    {
                        retoldScene.ScriptID = orgScene.ScriptID;
                        // Load content from XML
                        retoldScene.Content = xScene.Element("content").Value.Replace("\\n", "\n");

                        // Characters and CharactersPos are parallel lists, with index i of one
                        // matching index i of the other. Both retold lists get an entry only for
                        // mapped characters, so they stay aligned, and each kept character keeps
                        // its base position.
                        for (int i = 0; i < orgScene.Characters.Count; i++)
                        {
                            Character orgChar = orgScene.Characters[i];
                            CharacterPosition orgPos = orgScene.CharactersPos[i];
                            if (characterMap.ContainsKey(orgChar.Name)) //if the character is in the retold story
                            {
                                Character retoldChar = characterMap[orgChar.Name];
                                retoldScene.Characters.Add(retoldChar);
                                retoldScene.CharactersPos.Add(orgPos);

                                if (!usedCharacters.Contains(retoldChar))
                                {
                                    usedCharacters.Add(retoldChar);
                                }
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.ToString());
                    }
                }
                else
                {
                    Trace.WriteLine("OrgScene not found for scriptID = " + scriptID);
                }

                // A scene whose script has no base match is still added, with empty character
                // lists and no content, so the retold scene count always equals its scene
                // elements.
                retoldScenes.Add(retoldScene);
            }

            // Only characters that appear in at least one scene are kept, in order of first
            // appearance; mapped characters used in no scene are dropped.
            Characters = usedCharacters;

            Scenes = retoldScenes;

            CutScenes = new List<Scene>();

            Trace.WriteLine("Retold LoadPublishInfo");
            // Empty clips first inherit the base story's clips. If a publish element follows,
            // IntroClip is then overwritten with DefaultIntroClip regardless.
            if (IntroClip == "" || IntroClip == null) IntroClip = BaseStory.IntroClip;
            if (BackgroundMusic == "" || BackgroundMusic == null) BackgroundMusic = BaseStory.BackgroundMusic;

            XElement xPublish = xDoc.Element("story").Element("publish");
            if (xPublish != null)
            {
                try
                {
                    IntroClip = DefaultIntroClip;

                    WebClient myWebClient = new WebClient();
                    // Media missing locally is fetched from a folder named like the retold story's
                    // URL, for example "…/r1.xml" becomes "…/r1/". Replace changes every ".xml" in
                    // the URL, not just the last one.
                    string remoteStoryFolder = storyUrl.Replace(".xml", "/");

                    Trace.WriteLine("remoteStoryFolder: " + remoteStoryFolder);

                    if (xPublish.Attribute("storyIntro") != null)
                    {
                        // The local target sits in the base story's folder, and a download happens
                        // only when that file does not exist yet.
                        StoryIntroClip = BaseStory.StoryFolder + xPublish.Attribute("storyIntro").Value;
                        //Now download file 
                        if (!File.Exists(StoryIntroClip))
                        {
                            string storyIntroUrl = remoteStoryFolder + xPublish.Attribute("storyIntro").Value; ;

                            try
                            {
                                // A relative attribute value with ".." segments could resolve
                                // outside the base folder; the download is made only when the
                                // resolved path stays inside it.
                                if (IsInsideFolder(BaseStory.StoryFolder, StoryIntroClip))
                                {
                                    Trace.WriteLine("Downloading " + storyIntroUrl + " -> " + StoryIntroClip);
                                    myWebClient.DownloadFile(storyIntroUrl, StoryIntroClip);
                                }
                                else
                                {
                                    Trace.WriteLine("Skipping download outside story folder: " + StoryIntroClip);
                                }
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine(e.ToString());
                            }
                        }

                    }
                    if (xPublish.Attribute("storyClosing") != null)
                    {
                        StoryClosingClip = BaseStory.StoryFolder + xPublish.Attribute("storyClosing").Value;
                        if (!File.Exists(StoryClosingClip))
                        {
                            string storyClosingUrl = remoteStoryFolder + xPublish.Attribute("storyClosing").Value;
                            try
                            {
                                if (IsInsideFolder(BaseStory.StoryFolder, StoryClosingClip))
                                {
                                    Trace.WriteLine("Downloading " + storyClosingUrl + " -> " + StoryClosingClip);
                                    myWebClient.DownloadFile(storyClosingUrl, StoryClosingClip);
                                }
                                else
                                {
                                    Trace.WriteLine("Skipping download outside story folder: " + StoryClosingClip);
                                }
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine(e.ToString());
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.ToString());
                }
            }
            // Set even when downloads failed, because each download failure is only traced.
            DetailsLoaded = true;
        }

        /// <summary>
        /// Both paths are made absolute before the prefix test. The base gets a trailing separator
        /// so "C:\a" does not accept "C:\ab\x". An empty or null folder means the current
        /// directory, and the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks every child element in document order. Scenes are numbered 1, 2, 3…, and a
        /// cutscene takes the number of the last scene before it, or 0 when it comes first: scene,
        /// cutscene, scene gives 1, 1, 2.
        /// </summary>
        private void LoadScenes(XElement xStory)
        {
            List<Scene> scenes = new List<Scene>();

            List<Scene> cutScenes = new List<Scene>();
              
            int sceneNo = 0;
            foreach (XElement xSceneCutScene in xStory.Elements())
            {
                if (xSceneCutScene.Name == "scene")
                {
                    Scene scene = new Scene(this, ++sceneNo);
                    scene.LoadFromNode(xSceneCutScene, this);
                    scenes.Add(scene);
                }
                else if (xSceneCutScene.Name == "cutscene")
                {
                    Scene cutScene = new Scene(this, sceneNo);
                    cutScene.LoadCutScene(xSceneCutScene, this);
                    cutScenes.Add(cutScene);
                }
            }
            Scenes = scenes;
            CutScenes = cutScenes;
        }

        private List<Character> characters;

        /// <summary>
        /// A null characters element gives an empty list. Each character element must carry name
        /// and image attributes. Image paths are appended to StoryFolder, so for remote stories
        /// ThumbFile becomes a URL, which LoadCharacterThumbs relies on.
        /// </summary>
        private void LoadCharacters(XElement xChars)
        {
            Trace.WriteLine("LoadCharacters: remote? " + isRemotePath + " folder: "+ StoryFolder);

            DateTime start = DateTime.Now;
            List<Character> cs = new List<Character>();
            if (xChars != null)
            {                
                foreach (XElement xchar in xChars.Elements("character"))
                {
                    Character c = new Character();
                    c.Name = xchar.Attribute("name").Value;
                    c.ThumbFile = StoryFolder + xchar.Attribute("image").Value;

                    if (xchar.Attribute("creditsImage") != null)
                    {
                        c.CreditThumbFile = StoryFolder + xchar.Attribute("creditsImage").Value;
                    }
                    cs.Add(c);
                }
            }
            Characters = cs;
        }

        /// <summary>
        /// Reads the characters field, so LoadCharacters must have run first. Characters whose
        /// Thumbnail is already set are skipped, so a repeated call only fills the gaps.
        /// </summary>
        public void LoadCharacterThumbs()
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            WebClient myWebClient = new WebClient();

            foreach (Character c in this.characters)
            {
                if (c.Thumbnail == null)
                {
                    if (isRemotePath)
                    {
                        try
                        {
                            string cachedFileName;

                            // The cache name is the MD5 of the thumbnail URL as 32 hex digits with
                            // the dashes removed, so the same URL always maps to the same cached
                            // file.
                            cachedFileName = BitConverter.ToString(md5.ComputeHash(
                                System.Text.Encoding.UTF8.GetBytes(c.ThumbFile)

                            )).Replace("-", "");

                            // The Dorriro\Images folder under the temp path must already exist.
                            // If a download fails, it is traced and only that character is
                            // skipped.
                            cachedFileName = Path.GetTempPath() + "Dorriro\\Images\\" + cachedFileName + ".png";

                            FileInfo fInfo = new FileInfo(cachedFileName);

                            // The cached copy is downloaded again when it is missing or was last
                            // written more than a day ago; otherwise the file on disk is used.
                            if (!fInfo.Exists || (fInfo.Exists && fInfo.LastWriteTime.AddDays(1) < DateTime.Now))
                            {
                                Trace.WriteLine("Downloading file: " + c.ThumbFile + " => " + cachedFileName);
                                myWebClient.DownloadFile(c.ThumbFile, cachedFileName);
                            }

                            var bi = new BitmapImage();
                            bi.BeginInit();
                            bi.UriSource = new Uri(cachedFileName);
                            bi.EndInit();
                            bi.Freeze(); //ensure thread safe across UI threads

                            c.Thumbnail = bi;
                        }
                        catch (System.Exception e)
                        {
                            Trace.WriteLine(e.ToString());
                        }
                    }
                    else
                    {
                        // A failure loading the main thumbnail is not caught here and ends the
                        // loop; only the credit image load is guarded. Credit images are loaded
                        // only for local stories.
                        c.Thumbnail = ImageUtils.LoadImage(c.ThumbFile);
                        try
                        {
                            c.CreditThumbnail = ImageUtils.LoadImage(c.CreditThumbFile);
                        }
                        catch (System.Exception e)
                        {
                            Trace.WriteLine(e.ToString());
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Rebuilds the map from scratch on each call. A missing Words folder is traced and leaves
        /// the map empty.
        /// </summary>
        public void LoadSoundWords()
        {
            SoundWords.Clear();
            try
            {
                string[] files = Directory.GetFiles(WordsFolder, "*.mp3");
                foreach (string file in files)
                {
                    // Removes the four-character ".mp3" and any folder part, then lower-cases the
                    // rest: "…\Words\Apple.mp3" gives the key "apple". Files whose names differ
                    // only in case share one key, and the last one listed wins.
                    string soundName = file.Substring(0, file.Length - 4);
                    int posSlash = soundName.LastIndexOf('\\');
                    if (posSlash >= 0)
                    {
                        soundName = soundName.Substring(posSlash + 1);
                    }
                    SoundWords[soundName.ToLower()] = file;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// The order matters: LoadXML fills Characters before the thumbnails load. Sound words are
        /// skipped for remote stories because Directory.GetFiles works only on the file system.
        /// </summary>
        public void LoadDetails() {
            LoadXML();
            LoadCharacterThumbs();
            if (!isRemotePath)
            {
                LoadSoundWords();
            }

            DetailsLoaded = true;
        }
    }
}
