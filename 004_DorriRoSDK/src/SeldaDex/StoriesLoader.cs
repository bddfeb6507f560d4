/*
 * Fills story lists from two XML catalogues. Load reads the installed-stories file, skips each
 * entry whose code attribute is missing or differs from StoryCheck's hash of its file id, and
 * builds the rest from their own story files. LoadAllStories reads the full catalogue at
 * Globals.Instance.AllStoriesFile and builds Story records holding only metadata and URLs. In
 * both, an exception inside one story entry is traced and that entry is skipped, so the loop goes
 * on with the next one.
 */
using System;
using System.Diagnostics;
using System.Xml.Linq;
using DorriRo_SDK;

namespace SeldaDex
{
    public class StoriesLoader
    {
        // Where the catalogue's story scripts, thumbnails and character images are served.
        public static string BaseScriptUrl = "http://storyhost.example/media/stories/scripts/";

        // An installed story is loaded only when its code is this user's licence hash.
        public static void Load(string storiesXml, string storiesFolder, ListStory target)
        {
            foreach (XElement node in XDocument.Load(storiesXml).Descendants("story"))
            {
                try
                {
                    string fileID = StoryCheck.StripExtension(node.Attribute("file").Value);
                    if (node.Attribute("code") == null || node.Attribute("code").Value != StoryCheck.Instance.GetHash(fileID))
                    {
                        Trace.WriteLine("Story not licensed: " + fileID);
                        continue;
                    }
                    Story story = Story.Load(node, storiesFolder);
                    // Story.Load returns null when the story file or its thumbnail does not exist.
                    // Such stories are left out without a trace here.
                    if (story != null)
                    {
                        // The installed file keeps its time stamp in "timestamp", while the full
                        // catalogue uses "last_update".
                        if (node.Attribute("timestamp") != null)
                        {
                            story.Timestamp = node.Attribute("timestamp").Value;
                        }
                        target.Add(story);
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.ToString());
                }
            }
        }

        public static void LoadAllStories(ListStory all)
        {
            XDocument doc = XDocument.Load(Globals.Instance.AllStoriesFile);
            foreach (XElement x in doc.Descendants("story"))
            {
                try
                {
                    // Entries without a download element cannot be fetched and are skipped without
                    // a trace.
                    if (x.Element("download") == null)
                    {
                        continue;
                    }
                    // The file id comes from the download value with path and extension removed.
                    // The script URL is then BaseScriptUrl plus that id plus ".xml".
                    string fileID = StoryCheck.StripExtension(StoryCheck.StripPath(x.Element("download").Value));
                    Story story = new Story() { Url = BaseScriptUrl + fileID + ".xml" };
                    story.Name = Value(x, "name");
                    story.Author = Value(x, "author");
                    story.Illustrator = Value(x, "illustrator");
                    story.Language = Value(x, "language");
                    story.ReadingLevel = Value(x, "readingLevel");
                    int count;
                    // A missing charsCount (Value gives "") or a non-integer one leaves
                    // CharactersCount unchanged.
                    if (int.TryParse(Value(x, "charsCount"), out count))
                    {
                        story.CharactersCount = count;
                    }
                    story.PurchaseUrl = Value(x, "purchaseUrl");
                    story.SubscribeUrl = Value(x, "subscribeUrl");
                    if (x.Attribute("last_update") != null)
                    {
                        story.Timestamp = x.Attribute("last_update").Value;
                    }
                    story.DownloadUrl = StoryCheck.Instance.GetDownloadURL(fileID);
                    all.Add(story);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.ToString());
                }
            }
        }

        /// <summary>
        /// Returns "" for a missing child element, so the text fields set from it are never null.
        /// </summary>
        private static string Value(XElement x, string name)
        {
            return x.Element(name) != null ? x.Element(name).Value : "";
        }
    }
}
