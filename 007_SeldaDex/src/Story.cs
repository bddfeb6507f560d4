/*
 * Holds a story's metadata, characters and scenes as read from its XML file, and raises change
 * notifications for the properties that a list view binds to. LoadSimpleDetails reads only the
 * summary fields needed for a listing. LoadDetails reads everything, from a local folder or an
 * http, https or ftp location, after setting StoryFolder from FileID. A retold story hands off to
 * LoadRetoldDetails, which builds its characters and scenes from BaseStory. FileName and FileID
 * must be set before loading. A retold story also needs IsRetold and BaseStory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using System.Xml;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Net;
using DorriRo_SDK;

namespace SeldaDex
{
	public class Story : INotifyPropertyChanged
	{
		/// <summary>
		/// ReadingLevel is left null here, so ProcessReadingLevel needs it assigned first.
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
			ReadingLevelOrder = 0;
			DetailsLoaded = false;
            DownloadUrl = "";
            PurchaseUrl = "";
            SubscribeUrl = "";
        }

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string name)
		{
			// Copying the handler first keeps it from turning null between the check and the call
			// if a listener unsubscribes on another thread.
			var handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		/// <summary>
		/// This value is shared by every story. LoadPublishInfo uses it when a publish node has no
		/// clipIntro attribute.
		/// </summary>
		public static String DefaultIntroClip;

		public String FileID {get;set;}
		public String FileName { get; set; }
		public String ThumbFile { get; set; }
		public String ActivityFile { get; set; }

		// For downloaded story, the actual download links
		public String ActivityFileURL { get; set; }

		// Does the story have retold version
		public bool IsRetold { get; set; }

		// Link to base story if the story is a retold version
		public Story BaseStory { get; set; }

		public String Language { get; set; }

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

		string defaultFont = "Arial";
		public string DefaultFont { get { return defaultFont; } set { defaultFont = value; } }

		public BitmapSource Thumbnail { get; set; }

		public String StoryFolder { get; set; }

        /// <summary>
        /// This and WordsFolder just append to StoryFolder, so they depend on LoadDetails having
        /// set it with a trailing separator.
        /// </summary>
        public String SamplesFolder
        {
            get
            {
                return StoryFolder + "Samples\\";
            }
        }

		public String WordsFolder
		{
			get
			{
				return StoryFolder + "Words\\";
			}
		}

		public string Synopsis { 
			get 
			{ 
				return synopsis; 
			} 
			set 
			{ 
				synopsis = value; 
				OnPropertyChanged("Synopsis");
			} 
		}

		public String Description { get; set; }

		string synopsis;

		// Characters on the story
		// Not all characters are appear in the  story
		public List<Character> Characters {
			get
			{
				return characters;
			}
			set
			{
				characters = value;
				OnPropertyChanged("Characters");
			}
		}

        List<Character> characters;

        private string illustrator = "";

        // Array of SoundWords with key being the word name, in lower case
        public Dictionary<String, String> SoundWords;

		public bool DetailsLoaded { get; set; }

        int charactersCount;
		/// <summary>
		/// Once Characters is loaded, its real count is returned and any assigned value is ignored.
		/// Before that, the count stored by LoadSimpleDetails is returned.
		/// </summary>
		public int CharactersCount { 
            get
            {
                if (Characters == null)
                {
                    return charactersCount;
                }
                else
                {
                    return Characters.Count;
                }
            }
            set
            {
                charactersCount = value;
            }
        }

        // Video/audio clip for intro sequence
		public String IntroClip { get; set; }

        // Video/audio clip for story introduction
        public String StoryIntroClip { get; set; }

        // Video/audio clip for story conclusion
        public String StoryClosingClip { get; set; }

		public String BackgroundMusic { get; set; }

        // Name of the story as it appear in the XML file
        public String Name { get; set; }
        
        // Version of the story
        // "1.0 (beta)", "1.0", "1.2", etc.
        public String Version { get; set; }
        public bool HasUpdate { get; set; }

		// Scenes in the story (including intro and closingg
		public List<Scene> Scenes { get; set; }

        /// <summary>
        /// This count is kept separately from Scenes and is only set by LoadSimpleDetails.
        /// </summary>
        public int ScenesCount
        {
            get;
            set;
        }

        // CutScenes in the story 
        // Cut scenes are skipped in preview. But they will appears in 
        // final video
        public List<Scene> CutScenes { get; set; }

		int wordsCount;
		public int WordsCount { 
			get
			{
				return wordsCount;
			} 
			set
			{
				wordsCount = value;
				OnPropertyChanged("WordsCount");
			}
		}

		public bool HasExpression { get; set; }

		/// <summary>
		/// The language code must match exactly. It decides how CountWords counts and whether
		/// LoadDetails switches the default font.
		/// </summary>
		public bool IsChinese
		{
			get
			{
				return Language == "zh-CN";
			}
		}

        public bool IsMalay
        {
            get
            {
                return Language == "ms-MY";
            }
        }

        public bool ShowPhonetic { get; set; }

        public bool HasPhonetic { get; set; }

		/// <summary>
		/// Returns the first character with exactly this name, or null if there is none. Characters
		/// must already be loaded.
		/// </summary>
		public Character GetCharacterByName(string characterName)
		{
			return Characters.Where((Character c) => { return c.Name == characterName; }).FirstOrDefault();
		}

		public String Author {get; set;}

		public String Illustrator { 
			get
			{
				return illustrator;
			}
			set
			{
				illustrator = value;
				OnPropertyChanged("Illustrator");
			}
		}

		public String ReadingModel {get; set;}

		public String Url {get;set;}

		public String DownloadUrl { get; set; }
        public String PurchaseUrl { get; set; }
        public String SubscribeUrl { get; set; }

		/*
		 * Reading level = grade
		 * Grade 1 to Grade 6, 
		 * Preschool
		 * Standard 1 to Standard 12
		 * PreUniversity, or Pre U
		 * University
		 * Postgraduate
		 */
		public String ReadingLevel { get; set; }

		// Use for sorting. Grade 1 has order 0, Grade 2 has order 1, etc
		public int ReadingLevelOrder { get; set; }

		public String Translator { get; set; }
		public String Copyright { get; set; }

		// Copyright info for music used. Music tracks may appear in BackgroundMusic
		// StoryIntroClip and StoryClosingClip
		// Only use in downloaded stories
		public String MusicCopyright { get; set; }
		
		// Copyright info for photos used in Sample readings and Cutscene
		// Only use in downloaded stories
		public String PhotosCopyright { get; set; }

		public bool IsDownloading { get; set; }

		#region "Load"

		/// <summary>
		/// Compares the dot-separated parts as integers from left to right, so "1.10" is newer than
		/// "1.2". With an equal prefix, the version with more parts wins: "1.0.1" beats "1.0". A
		/// part that is not a number, as in "1.0 (beta)", makes Parse throw, and the result is
		/// false.
		/// </summary>
		bool IsNewerVersion(string ver1, string ver2)
		{
			try
			{
				string[] versions1 = ver1.Split(new char[] { '.' });
				string[] versions2 = ver2.Split(new char[] { '.' });

				for (int i = 0; i < Math.Min(versions1.Length, versions2.Length); i++)
				{
					if (Int32.Parse(versions1[i]) > Int32.Parse(versions2[i]))
						return true;
					if (Int32.Parse(versions1[i]) < Int32.Parse(versions2[i]))
						return false;
				}

				if (versions1.Length > versions2.Length)
					return true;
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// Returns true only when this story's version is strictly newer; a null story counts as
		/// not older.
		/// </summary>
		public bool IsNewer(Story story)
		{
			if (story == null)
				return false;
			return IsNewerVersion(this.Version, story.Version);
		}

		/// <summary>
		/// Strips the "Grade " or "Darjah " prefix and then derives a sort key from the first
		/// digit. For example, "Grade 3A" becomes "3A", and the order is 100 + 3*2 + 1 = 107. A
		/// plain "3" gives 106. A level that does not start with a digit keeps its previous order.
		/// </summary>
		public void ProcessReadingLevel()
		{
			if (ReadingLevel.StartsWith("Grade "))
			{
				ReadingLevel = ReadingLevel.Substring(6);
			}
			else if (ReadingLevel.StartsWith("Darjah "))
			{
				ReadingLevel = ReadingLevel.Substring(7);
			}

			if (ReadingLevel != "" && '0' <= ReadingLevel[0] && ReadingLevel[0] <= '9')
			{
				ReadingLevelOrder = 100;
				ReadingLevelOrder += (ReadingLevel[0] - '0') * 2;
				if (ReadingLevel.Length > 1)
				{
					ReadingLevelOrder += 1; // + Alpha
				}
			}
		}

		public int CountWords(string content)
		{
			if (IsChinese)
			{
				List<string> characters;
				// For Chinese text, the count is the length of the extracted word text after its
				// newlines are removed.
				string wordsContent = TextUtils.ExtractChineseWords(content, out characters).Replace("\n", "");
				return wordsContent.Length;
			}
			else
			{
                int sum = 0;
                // Only the listed characters separate tokens, and the empty tokens left between
                // adjacent separators are skipped. "Hi, Bob." splits into "Hi", "", "Bob", "" and
                // counts 2.
                string[] tokens = content.Split(new char[] { ' ', ':', ';', ',', '.', '?', '!', '"', '(', ')' });
                foreach (string s in tokens)
                {
                    if (s != "")
                    {
                        sum++;
                    }
                }

				return sum;
			}
		}

		/// <summary>
		/// Sums over Scenes, so LoadDetails must have loaded the scenes first.
		/// </summary>
		public int CountWords()
		{
			int sum = 0;
			foreach (Scene scene in Scenes)
			{
				sum += CountWords(scene.Content);
			}
			return sum;
		}

		/// <summary>
		/// Reads listing fields with LINQ to XML without loading characters or scenes. Any
		/// exception stops the remaining reads and is only traced, so the fields set before the
		/// failure keep their new values. The story, name and characters elements are required.
		/// </summary>
		public void LoadSimpleDetails(String storiesFolder, String xmlFileName)
		{
			try
			{
				var doc = XDocument.Load(xmlFileName);

				Name = doc.Element("story").Element("name").Value;
				CharactersCount = doc.Element("story").Element("characters").Elements("character").Count();
				ScenesCount = doc.Element("story").Elements("scene").Count();

				// Descendants matches scene elements at any depth. Each one must have a content
				// element, or the word count is not set.
				var scenes = doc.Descendants("scene");
				WordsCount = scenes.Select(sceneElem => {
					return CountWords(sceneElem.Element("content").Value);
				}).Sum();

				var node = doc.Element("story");

				if (node.Element("category") != null)
				{
					Category = node.Element("category").Value;
				}

				if (node.Element("publisher") != null)
				{
					Publisher = node.Element("publisher").Value;
				}

				if (node.Element("synopsis") != null)
				{
					Synopsis = node.Element("synopsis").Value;
				}

				if (node.Element("description") != null)
				{
					Description = node.Element("description").Value;
				}

				if (node.Element("author") != null)
				{
					Author = node.Element("author").Value;
				}

				if (node.Element("translator") != null)
				{
					Translator = node.Element("translator").Value;
				}

				if (node.Element("illustrator") != null)
				{
					Illustrator = node.Element("illustrator").Value;
				}

				if (node.Element("reader") != null)
				{
					ReadingModel = node.Element("reader").Value;
				}

				if (node.Element("readingLevel") != null)
				{
					ReadingLevel = node.Element("readingLevel").Value;
				}

				ProcessReadingLevel();

				if (node.Element("copyright") != null)
				{
					// A literal backslash-n sequence in the XML becomes a real line break.
					Copyright = node.Element("copyright").Value.Replace("\\n", "\n");
				}

				if (node.Element("copyright-music") != null)
				{
					MusicCopyright = node.Element("copyright-music").Value;
				}

				if (node.Element("copyright-photos") != null)
				{
					PhotosCopyright = node.Element("copyright-photos").Value;
				}

				if (node.Attribute("version") != null)
				{
					// The version attribute on the story element replaces the default "1.0" set in
					// the constructor.
					Version = node.Attribute("version").Value;
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex.ToString());
			}
		}

		/// <summary>
		/// Does nothing unless the story is retold and has a base story. The base story's details
		/// are loaded first, because its characters and scenes are the source for everything copied
		/// here.
		/// </summary>
		public void LoadRetoldDetails(String storiesFolder)
		{
			if (!IsRetold)
				return;

			if (BaseStory == null)
				return;
			if (!BaseStory.DetailsLoaded)
				BaseStory.LoadDetails(storiesFolder);

			Trace.WriteLine("LoadRetoldDetails");
			HasExpression = false;
			Illustrator = BaseStory.Illustrator;
			SoundWords = new Dictionary<string, string>();

			var xmlFileName = storiesFolder + FileName;

			XmlDocument doc = new XmlDocument();
			doc.Load(xmlFileName); // Need to load the main file. The actuall stories is at ../Stories, not on the root folder

			try
			{
				if (doc.SelectNodes("story/synopsis").Count > 0)
				{
					Synopsis = doc.SelectNodes("story/synopsis")[0].InnerText;
				}

				if (doc.SelectNodes("story/author").Count > 0)
				{
					Author = doc.SelectNodes("story/author")[0].InnerText;
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
			}

			XmlNodeList characterNodes = doc.SelectNodes("story/characters/character");
			Characters = new List<Character>();
			Dictionary<string, Character> characterByOrgName = new Dictionary<string, Character>();

			foreach (XmlElement characterNode in characterNodes)
			{
				// Only character elements that have both an org attribute naming an existing base
				// character and a name attribute are kept. The map records each retold character
				// under its base name, so scenes can be remapped.
				if (characterNode.Attributes["org"] != null)
				{
					var orgName = characterNode.Attributes["org"].Value;
					var orgCharacter = BaseStory.Characters.Where((Character c) => { return c.Name == orgName; }).FirstOrDefault();
					if (orgCharacter != null && characterNode.Attributes["name"] != null)
					{
						var newChar = new Character(characterNode.Attributes["name"].Value, orgCharacter);
						Characters.Add(newChar);
						characterByOrgName[orgCharacter.Name] = newChar;
					}
				}
			}

			List<Scene> scenes = new List<Scene>();
			XmlNode storyNode = doc.SelectNodes("story")[0];
			int sceneIndex = 0;
			foreach (XmlNode sceneNode in storyNode.ChildNodes)
			{
				if (sceneNode.Name == "scene")
				{
					// The pre-increment numbers scenes from 1.
					Scene scene = new Scene(this, ++sceneIndex);
					
					// Copy from base version
					scene.Characters = new List<Character>();
					scene.CharactersPos = new List<CharacterPosition>();

					// The script attribute is required: a missing one throws outside any try and
					// aborts the load. It is matched against the file name part of each base
					// scene's ScriptID.
					String scriptID = sceneNode.Attributes["script"].Value; // scenefile.xml from base version of story

					Scene orgScene = BaseStory.Scenes.Where((Scene s) => { return Path.GetFileName(s.ScriptID) == scriptID; }).FirstOrDefault();
					if (orgScene != null)
					{
						try
						{
							scene.ScriptID = orgScene.ScriptID;
							scene.Content = sceneNode.SelectNodes("content")[0].InnerText.Replace("\\n", "\n");
							// Characters and CharactersPos are parallel lists, so a base character
							// and its position are copied together at the same index. Base
							// characters without a retold counterpart are dropped from the scene.
							for (int i = 0; i < orgScene.Characters.Count; i++)
							{
								Character orgChar = orgScene.Characters[i];
								CharacterPosition orgCharPos = orgScene.CharactersPos[i];
								if (characterByOrgName.ContainsKey(orgChar.Name))
								{
									scene.Characters.Add(characterByOrgName[orgChar.Name]);
									scene.CharactersPos.Add(orgCharPos);
								}
							}
						}
						catch (Exception ex)
						{
							Trace.WriteLine(ex.ToString());
						}
					}
					else
					{
						// A scene with no matching base scene is still added, with no content and
						// no characters.
						Trace.WriteLine("OrgScene not found for scriptID = " + scriptID);
					}

					scenes.Add(scene);
				}
			}

			this.Scenes = scenes;
			this.CutScenes = new List<Scene>();

			Trace.WriteLine("Retold LoadPublishInfo");
			// Copy publish info  from the base story if not defined
			LoadPublishInfo(doc);

			// This runs after LoadPublishInfo, so a clip set by the retold file's publish node
			// wins. Only a still-empty value falls back to the base story.
			if (IntroClip == "" || IntroClip == null)
			{
				IntroClip = BaseStory.IntroClip;
			}

			if (BackgroundMusic == "" || BackgroundMusic == null)
			{
				BackgroundMusic = BaseStory.BackgroundMusic;
			}
		}

        public void LoadDetails(String storiesFolder)
		{
			var remotePath = false;
            if (storiesFolder.ToLower().StartsWith("http://") || storiesFolder.ToLower().StartsWith("ftp://") || storiesFolder.ToLower().StartsWith("https://"))
            {
                remotePath = true;
            }

            var xmlFileName = storiesFolder + FileName;

            Trace.WriteLine("LoadStoryDetails path:" + storiesFolder + " file:" + xmlFileName);
			Trace.WriteLine("LoadStoryDetails: " + storiesFolder + xmlFileName);
            Trace.WriteLine("remotePath: " + remotePath);

            // Remote locations get a forward slash and local folders a backslash, so paths built
            // later from StoryFolder use the matching separator.
            if (remotePath)
            {
                StoryFolder = storiesFolder + FileID + "/";
            } else
            {
                StoryFolder = storiesFolder + FileID + "\\";
            }

			// The retold path returns before DetailsLoaded is set, so the flag stays false for a
			// retold story.
			if (IsRetold)
			{
				LoadRetoldDetails(storiesFolder);
				return;
			}

            XmlDocument doc = new XmlDocument();
			if (remotePath)
			{
                using (Stream stream = NetworkUtils.ReadPage(xmlFileName, 6))
                {
                    doc.Load(stream);
                }
            }
			else
			{
				doc.Load(xmlFileName);
			}

            XmlElement root = doc.DocumentElement;
            // Parsing with a fixed en-US culture reads "2.0" with a dot on any system locale.
            // "2.0" passes, "2.1" throws, and a non-numeric value throws a FormatException out of
            // this method.
            if (root.Attributes["appVersion"] != null && Double.Parse(root.Attributes["appVersion"].Value, new CultureInfo("en-US")) > 2.0)
            {
                // This version does not support newer XML.
                throw new Exception("Incorrect app version for story" + xmlFileName);
            }

            if (root.Attributes["lang"] != null)
            {
                Language = root.Attributes["lang"].Value;
            }

            if (root.Attributes["phonetic"] != null)
            {
                // Only the exact values "1" or "true" turn phonetics on; without the attribute,
                // earlier values stay.
                if (root.Attributes["phonetic"].Value == "1" || root.Attributes["phonetic"].Value == "true")
                {
                    HasPhonetic = true;
                    ShowPhonetic = true;
                }
            }

            // The font is switched only while it still holds the default, so an explicitly set
            // font is kept.
            if (IsChinese && DefaultFont == "Arial")
            {
                DefaultFont = "SimSun";
            }

            // Whether story support facial expression
            if (root.Attributes["expression"] != null)
            {
                if (root.Attributes["expression"].Value == "1" || root.Attributes["expression"].Value == "true")
                {
                    HasExpression = true;
                }
            }

            Characters = LoadCharacters(doc, remotePath);

            // For a remote story only the characters are loaded. Scenes, word count, sound words,
            // publish info and ActivityFile are left unchanged.
            if (!remotePath)
            {
                ActivityFile = StoryFolder + "activity.pdf";

                Trace.WriteLine("LoadScenes");
                LoadScenes(doc);
                Trace.WriteLine("Scenes count: " + Scenes.Count);

                // Accumulating through the property raises a change notification for each scene.
                // The final value equals what CountWords() returns.
                WordsCount = 0;
                foreach (Scene scene in Scenes)
                {
                    WordsCount += CountWords(scene.Content);
                }

                SoundWords = LoadSoundWords();

                LoadPublishInfo(doc);
            }

			DetailsLoaded = true;
        }

        // Load scenes from scenes nodes in the story and cutscene node
        void LoadScenes(XmlDocument doc)
        {
            List<Scene> scenes = new List<Scene>();
            List<Scene> cutScenes = new List<Scene>();

            XmlNode storyNode = doc.SelectNodes("story")[0];
            int sceneIndex = 0;
            foreach (XmlNode sceneNode in storyNode.ChildNodes)
            {
                if (sceneNode.Name == "scene")
                {
                    Scene scene = new Scene(this, ++sceneIndex);
                    scene.LoadFromNode(sceneNode, this);
                    scenes.Add(scene);
                }
                else if (sceneNode.Name == "cutscene")
                {
                    Scene cutScene = new Scene(this, sceneIndex);
                    cutScene.LoadCutScene(sceneNode, this);
                    cutScenes.Add(cutScene);
                }
            }

            Scenes = scenes;
			CutScenes = cutScenes;
        }


        /// <summary>
        /// The name and image attributes are required for each character element; a missing one
        /// throws out of this method. For a remote story, each thumbnail is downloaded through one
        /// shared WebClient and read from the cache file.
        /// </summary>
        List<Character> LoadCharacters(XmlDocument doc, bool isRemotePath)
        {
			Trace.WriteLine("LoadCharacters: remote? " + isRemotePath + " folder: " + StoryFolder);

            var timeBegin = DateTime.Now;

            List<Character> characters = new List<Character>();

            XmlNodeList characterListNodes = doc.SelectNodes("story/characters");
            MD5 md5 = MD5.Create();

            WebClient client = new WebClient();

            if (characterListNodes.Count > 0)
            {
                XmlElement characterList = (XmlElement)characterListNodes[0];
                foreach (XmlNode characterNode in characterList.GetElementsByTagName("character"))
                {
                    Character character = new Character();
                    character.Name = characterNode.Attributes["name"].Value;
                    character.ThumbFile = StoryFolder + characterNode.Attributes["image"].Value;

                    if (isRemotePath)
                    {
                        try
                        {
                            // MD5 here only turns the image URL into a fixed file name, so the
                            // same URL always reuses and overwrites the same cache file. The
                            // Dorriro\Images folder is not created here.
                            String cachedFileName = BitConverter.ToString(md5.ComputeHash(UTF8Encoding.UTF8.GetBytes(character.ThumbFile))).Replace("-","");
                            cachedFileName = Path.GetTempPath() + "Dorriro" + "\\" + "Images" + "\\" + cachedFileName + ".png";

                            Trace.WriteLine("Downloading file: " + character.ThumbFile + " => " + cachedFileName);
                            client.DownloadFile(character.ThumbFile, cachedFileName);
                            Trace.WriteLine("File downloaded");

                            Trace.WriteLine("Loading character thumbnail");

                            BitmapImage bmp = new BitmapImage();
							bmp.BeginInit();
							bmp.UriSource = new Uri(cachedFileName);
							bmp.EndInit();
							// Freezing makes the bitmap immutable, so it can be used from threads
							// other than the one that created it.
							bmp.Freeze();

                            character.Thumbnail = bmp;
                            Trace.WriteLine("character thumbnail loaded");
                        }
                        catch (Exception ex)
                        {
                            // A failed download is only traced, and the character is still added
                            // without a thumbnail.
                            Trace.WriteLine(ex.ToString());
                        }
                    }
                    else
                    {
						character.Thumbnail = ImageUtils.LoadImage(character.ThumbFile);

                        // Load CreditThumbFile and CreditRoleFile
                        if (!isRemotePath)
                        {
                            try
                            {
                                // A missing creditsImage attribute throws here and is traced. The
                                // character keeps its main thumbnail and is still added.
                                character.CreditThumbFile = StoryFolder + characterNode.Attributes["creditsImage"].Value;
                                character.CreditThumbnail = ImageUtils.LoadImage(character.CreditThumbFile);
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine(ex.ToString());
                            }
                        }
                    }
                    characters.Add(character);
                }
            }
            client.Dispose();
            Trace.WriteLine("LoadCharacters time: " + (DateTime.Now - timeBegin).TotalSeconds);
            Trace.WriteLine("Characters count: " + characters.Count);

            return characters;
        }

        /// <summary>
        /// Uses the first publish element anywhere in the document; without one, the clip and music
        /// fields keep their values. Clip paths are relative to StoryFolder.
        /// </summary>
        void LoadPublishInfo(XmlDocument doc)
        {
            // Check of there is a publish node. If so load the information
            // from the publish node.
            XmlNodeList nodes = doc.GetElementsByTagName("publish");
            Trace.WriteLine("LoadPublishInfo");
            if (nodes.Count > 0)
            {
                XmlNode pubNode = nodes[0];

                try
                {
                    if (pubNode.Attributes["clipIntro"] != null)
                    {
                        IntroClip = StoryFolder + pubNode.Attributes["clipIntro"].Value;
                    }
                    else
                    {
                        IntroClip = DefaultIntroClip;
                    }

                    if (pubNode.Attributes["storyIntro"] != null)
                    {
                        StoryIntroClip = StoryFolder + pubNode.Attributes["storyIntro"].Value;
                        Trace.WriteLine("StoyrIntroClip = " + StoryIntroClip);
                    }

                    if (pubNode.Attributes["storyClosing"] != null)
                    {
                        StoryClosingClip = StoryFolder + pubNode.Attributes["storyClosing"].Value;
                        Trace.WriteLine("StoryClosingClip = " + StoryClosingClip);
                    }

                    if (pubNode.Attributes["backgroundMusic"] != null)
                    {
                        BackgroundMusic = StoryFolder + pubNode.Attributes["backgroundMusic"].Value;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                }
            }
        }

        Dictionary<String, String> LoadSoundWords()
        {
            Dictionary<String, String> soundWords = new Dictionary<string, string>();

            try
            {
                var files = Directory.GetFiles(WordsFolder, "*.mp3");
                foreach (string audioFile in files)
                {
                    // Drops the four-character ".mp3" extension and everything up to the last
                    // backslash. For example, "...\Words\Apple.mp3" becomes the key "apple".
                    string soundName = audioFile.Substring(0, audioFile.Length - 4);
                    int pos = soundName.LastIndexOf('\\');
                    if (pos >= 0)
                    {
                        soundName = soundName.Substring(pos + 1);
                    }

                    // Names that differ only in case collide, and the file enumerated later
                    // replaces the earlier one.
                    soundWords[soundName.ToLower()] = audioFile;
                }
            }
            catch (Exception ex)
            {
                // A missing Words folder is only traced, and the dictionary returned holds
                // whatever was added before the failure.
                Trace.WriteLine(ex.ToString());
            }

            return soundWords;

        }

		#endregion
	}
}
