/*
 * A bindable list of Story objects that also serves as the catalogue's search and filter source.
 * BuildFilters must run before the filter-list properties are read, since it creates them.
 * FilterStories ranks stories by how many query words appear in their titles. The two load methods
 * fill each story's thumbnail, from local files or downloaded into a cache folder, and log
 * per-story failures instead of stopping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Media.Imaging;

namespace SeldaDex
{
	public class ListStory : BindingList<Story>
	{
		private List<string> searchTerms;
		private Dictionary<string, bool> termExisted;
		private List<string> authors;
		private List<string> illustrators;
		private List<string> grades;
		private List<string> characters;
		private List<string> languages;

		public List<string> SearchTerms { get { return searchTerms; } }
		public List<string> Authors { get { return authors; } }
		public List<string> Illustrators { get { return illustrators; } }
		public List<string> Grades { get { return grades; } }
		public List<string> Characters { get { return characters; } }
		public List<string> Languages { get { return languages; } }

        public Story FindStory(string fileID) {
            return this.Where(s => s.FileID == fileID).FirstOrDefault();
        }

		/// <summary>
		/// Builds phrases from each word onward, ending a phrase before a stop word. For "The cat
		/// and dog" it yields "The cat and dog", "cat", "" (because "and" stops at once) and "dog".
		/// </summary>
		private List<string> GenerateTerms(string content)
		{
			List<string> terms = new List<string>();
			string[] words = content.Split(new char[] { ' ', ',', '.', '?', ':', ';' });
			string[] stopWords = {
				"and", "the", "for", "as", "a", "an", "or", "but", "yet", "so", "nor", "if"
			};
			Dictionary<string, bool> existed = new Dictionary<string, bool>();
			foreach (string term in stopWords) 
			{
				existed[term] = true;	
			}	

			for (int i = 0; i < words.Length; i++) {
				string tempTerm = "";
				for (int j = i; j < words.Length; j ++) {
					// The i > 0 test skips the stop-word check on the first pass, so the first
					// term is always the whole content.
					if (i > 0 && existed.ContainsKey(words[j].ToLower())) {
						break;
					}
					if (tempTerm != "") {
						tempTerm += " ";
					}
					tempTerm += words[j];
				}
				terms.Add(tempTerm);
			}

			return terms;
		}

		/// <summary>
		/// Deduplicates case-insensitively and keeps the first spelling seen; searchTerms and
		/// termExisted must already exist, which BuildFilters ensures.
		/// </summary>
		private void AddTerms(List<string> terms) {
			foreach (string term in terms) {
				if (!termExisted.ContainsKey (term.ToLower ())) {
					searchTerms.Add (term);
					termExisted [term.ToLower ()] = true;
				}
			}
		}


		/// <summary>
		/// Rebuilds every filter list from the current stories and puts a translated catch-all
		/// label at index 0 of each.
		/// </summary>
		public void BuildFilters(string appLang)
		{
			searchTerms = new List<string> ();
			termExisted = new Dictionary<string, bool> ();
	
			authors = (from x in this.OrderBy (x => x.Author) select x.Author).Distinct ().ToList ();
			authors.Insert (0, Localize.Instance.Translate("All authors", appLang));

			illustrators = (from x in this.OrderBy (x => x.Illustrator) select x.Illustrator).Distinct ().ToList ();
			illustrators.Insert (0, Localize.Instance.Translate("All illustrators", appLang));

			grades = (from x in this.Where(x => x.ReadingLevel != "" && x.ReadingLevel != null) select x.ReadingLevel).Distinct ().ToList ();
			// "K" sorts first and other grades compare only by first character, so "1","K","3"
			// becomes K,1,3, while "1" and "10" tie.
			grades.Sort (delegate(string a, string b) {
				if (a == b)
					return 0;
				if (a == "K")
					return -1;
				if (b == "K")
					return 1;
				return a[0] - b[0];
			});
			grades.Insert (0, Localize.Instance.Translate("All", appLang));


			// Ordering by the numeric count before converting to string keeps numeric rather than
			// text order; languages are left in first-seen order.
			characters = (from x in this.OrderBy (x => x.CharactersCount) select x.CharactersCount.ToString ()).Distinct ().ToList ();
			characters.Insert (0, Localize.Instance.Translate("All", appLang));

			languages = (from x in this select x.DisplayedLanguage.ToString ()).Distinct ().ToList ();
			languages.Insert (0, Localize.Instance.Translate("All", appLang));
			
		}

		/// <summary>
		/// Counts query words found in the title, case-insensitively and with repeats, so "red red
		/// fox" against "The Red Fox" gives 3.
		/// </summary>
		private int MatchWords(string[] queryWords, string[] titleWords) {
			Dictionary<string ,bool> keyMap = new Dictionary<string, bool>() ;
			foreach(string key in titleWords){
				keyMap[key.ToLower()] = true;
			}
			int matched = 0;
			for(int i = 0; i < queryWords.Length; i++){
				if(keyMap.ContainsKey(queryWords[i].ToLower())){
					matched++;
				}
			}
			return matched;
		}

		private string[] SplitWords(string content){
			List<string> nonEmptyWords = new List<string>();
			string[] words = content.Split(new char[] { ' ', ',', '.', '?', ':', ';' });
			foreach(string word in words){
				if(word.Trim() != ""){
					nonEmptyWords.Add(word);	
				}	
			}
			return nonEmptyWords.ToArray();	
		}

		public BindingList<Story> FilterStories(string searchTerm) {
			BindingList<Story> results = new BindingList<Story> ();
			string[] words = SplitWords(searchTerm);
			// Starting the best count at 1 means a story needs at least one matching word; if none
			// match, the result is empty.
			int matchedWordCount = 1;
			List<int> matchedWordsList = new List<int>();
			foreach (Story s in this) {
				int matchedWords = 0;
				matchedWords = MatchWords(words, SplitWords(s.Name));
				matchedWordCount = matchedWords > matchedWordCount? matchedWords : matchedWordCount;
				matchedWordsList.Add(matchedWords);
			}

			// Index i lines up with this[i] because the counts were added in list order. Only
			// stories with the top count are returned: for "red fox", "Red Fox" (2) is kept and
			// "Fox Tales" (1) is not.
			for(int i = 0; i < matchedWordsList.Count; i ++){
				if(matchedWordsList[i] == matchedWordCount){
					results.Add(this[i]); 		
				}	
			}

			return results;
		}

        /// <summary>
        /// Multi-language stories are skipped. If the image fails to load, LoadXML is not reached
        /// for that story, and the loop moves on.
        /// </summary>
        public void LoadLocalXmlAndThumbs() {
            foreach (Story s in this) {
                if (s.IsMultiLanguage)
                    continue;
                try {
                    s.Thumbnail = ImageUtils.LoadImage(s.ThumbFile);
                    s.LoadXML();

                }
                catch (Exception e) {
                    Trace.WriteLine(e.ToString());
                }
            }
        }

		public void LoadOnlineThumbnails (string imagesDir)
		{
			WebClient webClient = new WebClient();
			if (!Directory.Exists (imagesDir))
			{
				try
				{
					Directory.CreateDirectory(imagesDir);
				}
				catch (Exception e)
				{
					Trace.WriteLine (e.ToString ());
				}
			}
			foreach (Story s in this) {
				if (s.Thumbnail != null)
					continue;
				try {
					// imagesDir is joined by plain concatenation, so it must end with a path
					// separator.
					string filePath = imagesDir + Path.GetFileName (s.ThumbFile);
					if (s.IsRetold) {
						// Prefixing the base story's FileID gives a retold story's cached
						// thumbnail a name distinct from others with the same file name.
						filePath = imagesDir + s.BaseStory.FileID + "_" + Path.GetFileName (s.ThumbFile);		
					}
					// An already cached file is reused without downloading.
					if (!File.Exists (filePath)) {
						webClient.DownloadFile(s.ThumbFile, filePath);
					}
					
					BitmapImage bmpImg = new BitmapImage();
					bmpImg.BeginInit();
					bmpImg.CacheOption = BitmapCacheOption.Default;
					bmpImg.UriSource = new Uri(filePath);
					bmpImg.EndInit();
					// Freezing makes the bitmap read-only so it can be used from threads other
					// than the one that created it.
					bmpImg.Freeze();
					s.Thumbnail = bmpImg;
				} catch (Exception e) {
					Trace.WriteLine(e.ToString());
				}
			}
			webClient.Dispose();

		}

	}

}
