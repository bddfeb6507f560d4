/*
 * Fetches the list of retold stories and the script of a single retold story, using the
 * credentials given to the constructor, which the base class adds to each request URL. GetStories
 * parses the XML reply into Story objects and links each one to its template among the supplied
 * base stories. Entries without a matching base story, or that fail to parse, are left out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DorriRo_SDK {
	public class RetoldAPI : WebAPI {
		public RetoldAPI(string usr, string pwd) : base(usr, pwd) { }

		public SeldaDex.ListStory GetStories(SeldaDex.ListStory baseStories) {
			SeldaDex.ListStory retoldStories = new SeldaDex.ListStory();
			string url = AddAuthentication(Globals.Instance.ListRetoldURL);
			StreamReader sr = NetworkUtils.ReadPage(url);
			// When ReadPage returns null, an empty list is returned.
			if (sr != null) {
				string xmlReceived = sr.ReadToEnd();
				// Malformed XML, or a reply without a retold root, throws here, outside the
				// per-story try, and leaves this method.
				XDocument xml = XDocument.Parse(xmlReceived);
				IEnumerable<XElement> xstories = xml.Element ("retold").Elements ("story");
				Trace.WriteLine ("Retold story count: " + xstories.Count ());
				foreach (XElement xstory in xstories) {
					try {
						SeldaDex.Story retoldStory = new SeldaDex.Story () {
							IsRetold = true,
						};
						retoldStory.Name = xstory.Element ("name").Value;
						retoldStory.Synopsis = xstory.Element ("synopsis").Value;
						// A non-integer id throws a FormatException, which is caught below, and
						// that story is skipped; for id 42 the FileID becomes "Retold42".
						retoldStory.RetoldId = int.Parse (xstory.Element ("id").Value);
						retoldStory.FileID = "Retold" + retoldStory.RetoldId;
						if (xstory.Element ("language") != null) {
							retoldStory.Language = xstory.Element ("language").Value;
						}
						if (retoldStory.IsChinese) {
							retoldStory.DefaultFont = "SimSun";
						}
						if (xstory.Element ("charsCount") != null) {
							// A malformed count is ignored and CharactersCount keeps its previous
							// value.
							try {
								retoldStory.CharactersCount = int.Parse (xstory.Element ("charsCount").Value);
							} catch {
							}
						}

						List<string> names = new List<string> ();
						if (xstory.Element ("members") != null) {
							foreach (XElement xname in xstory.Element ("members").Elements ("member")) {
								// A non-empty name is preferred, then username, and members with
								// neither are skipped; members Ann (by name) and bob (username
								// only) give the Author "Ann, bob".
								if (xname.Attribute ("name") != null && xname.Attribute ("name").Value != "") {
									names.Add (xname.Attribute ("name").Value);
								} else if (xname.Attribute ("username") != null) {
									names.Add (xname.Attribute ("username").Value);
								} 
							}
						}                        
						retoldStory.Author = string.Join (", ", names);

						// Template and image are required; if either is missing the exception is
						// caught below and the story is skipped.
						string template = xstory.Element ("template").Value;
						string image = xstory.Element ("image").Value;
						string nezhaUrl = SeldaDex.StoriesLoader.BaseScriptUrl;
						retoldStory.ThumbFile = nezhaUrl + template + "/" + image;
						// The template must equal a base story's FileID; retold stories with no
						// match are not added.
						SeldaDex.Story baseStory = baseStories.Where (s => s.FileID == template).FirstOrDefault();
						if (baseStory != null) {
							retoldStory.BaseStory = baseStory;
							retoldStories.Add (retoldStory);
						}
					} catch (Exception e) {
						// The error is logged and the loop moves on to the next story.
						Trace.WriteLine (e.Message + "\r\n" + e.ToString ());
					}
				}
			}
			return retoldStories;
		}

		public string GetRetoldScript(int retoldId) {
			// The story id is appended with "&" as one more query parameter after the
			// authenticated URL.
			string url = AddAuthentication (Globals.Instance.RetoldScriptURL) + "&story_id=" + retoldId;
			StreamReader sr = NetworkUtils.ReadPage (url);
			if (sr != null) {
				return sr.ReadToEnd ();
			}
			// An empty string is returned when no reader comes back.
			return "";
		}
	}
}
