/*
 * Decides which stories the logged-in account may install and supplies their download details.
 * GetAllStoriesList loads the catalogue of all stories. BuildPurchasedStoriesList then asks the
 * server which story IDs and subscriptions the account holds, and maps the owned IDs to file IDs,
 * meaning the download file name without folder or extension. CanInstall, and through it
 * UpdateStoriesHash, depend on that set, so both fetches must run first and need Account.Status
 * above 0. The remaining methods look stories up in the catalogue by file ID, stamp a local
 * library file with per-user hashes or timestamps, and test the recorded subscription expiry
 * dates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;

namespace DorriRo_SDK
{
    public class StoryCheck
    {
        private static StoryCheck instance;
        public static StoryCheck Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new StoryCheck();
                }
                return instance;
            }
        }
        /// <summary>
        /// Shared hasher used by GetHash for every story.
        /// </summary>
        private MD5 md5;

        /// <summary>
        /// Starts as an empty document, so every catalogue lookup finds nothing until
        /// GetAllStoriesList succeeds.
        /// </summary>
        private XDocument xAllStories = new XDocument();
        /// <summary>
        /// File IDs, as produced by StripExtension(StripPath(download)), of the stories the account
        /// owns.
        /// </summary>
        HashSet<string> purchasedStories = new HashSet<string>();

        /// <summary>
        /// Expiry dates read by BuildPurchasedStoriesList; each call appends to this list.
        /// </summary>
        List<DateTime> expiryDates = new List<DateTime>();

        public StoryCheck()
        {
            md5 = MD5.Create();
        }

        /// <summary>
        /// Reports an installed story to the counter URL along with the account credentials and a
        /// unique ID; the reply is discarded and any failure is only logged.
        /// </summary>
        public void InformServer(string installedStoryFile, string uniqueID)
        {
            Trace.WriteLine("InformServer: " + installedStoryFile);
            try
            {
                string url = Globals.Instance.CounterURL + "?usr=" + Account.Instance.UserName + "&pw=" + Account.Instance.Password + "&story=" + installedStoryFile + "&uid=" + uniqueID;
                StreamReader reader = NetworkUtils.ReadPage(url);
                reader.Close();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Downloads the catalogue to the all-stories file and loads it; on failure it returns
        /// false and keeps the catalogue that was previously loaded.
        /// </summary>
        public bool GetAllStoriesList(string usr, string pw)
        {
            Trace.WriteLine("GetAllStoriesList");
            try
            {
                NetworkUtils.DownloadPage(Globals.Instance.AllStoriesURL + "?usr=" + usr + "&pw=" + pw
                    + "&nocache=" + DateTime.Now.Ticks, Globals.Instance.AllStoriesFile);
                xAllStories = XDocument.Load(Globals.Instance.AllStoriesFile);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Keeps the text after the last slash of either kind, so packs\a/b.zip gives b.zip; with
        /// no slash the input is returned unchanged.
        /// </summary>
        public static string StripPath(string uri)
        {
            int slashPosA = uri.LastIndexOf('\\');
            int slashPosB = uri.LastIndexOf('/');
            int slashPos = Math.Max(slashPosA, slashPosB);
            if (slashPos >= 0)
                return uri.Substring(slashPos + 1);
            else
                return uri;
        }

        /// <summary>
        /// Drops the last dot and everything after it, so b.v2.zip gives b.v2; a leading dot at
        /// index 0, or no dot at all, leaves the name whole.
        /// </summary>
        public static string StripExtension(string uri)
        {
            int dotPos = uri.LastIndexOf('.');
            if (dotPos > 0)
                return uri.Substring(0, dotPos);
            else
                return uri;
        }

        public bool BuildPurchasedStoriesList()
        {
            if (xAllStories == null)
            {
                Trace.WriteLine("all_stories.xml not loaded");
                return false;
            }

            // Status is -1 before login or after a failed attempt, and 0 when the login was
            // refused.
            if (Account.Instance.Status <= 0)
            {
                Trace.WriteLine("User has not logged in");
                return false;
            }
            HashSet<string> myStoriesList = new HashSet<string>();
            string url = Globals.Instance.MyStoriesURL + "?usr=" + Account.Instance.UserName
                + "&pw=" + Account.Instance.Password + "&nocache=" + System.DateTime.Now.Ticks;
            try
            {
                StreamReader reader = NetworkUtils.ReadPage(url);
                string content = reader.ReadToEnd();
                reader.Close();

                var xDoc = XDocument.Parse(content);
                // The stories element holds comma-separated IDs that are matched as written,
                // without trimming, so 1, 2 yields 1 and a space-prefixed 2; an empty element
                // yields one empty ID.
                string[] storyIDs = xDoc.Element("my_stories").Element("stories").Value.Split(',');
                foreach (string s in storyIDs)
                {
                    myStoriesList.Add(s);
                }
                var subs = xDoc.Element("my_stories").Element("subs");
                if (subs != null)
                {
                    foreach(var sub in subs.Elements("sub"))
                    {
                        try
                        {
                            // A sub missing either attribute, or with an expiry not in exact
                            // MM/dd/yyyy form, is logged and skipped without affecting the other
                            // subscriptions.
                            string expiry = sub.Attribute("expiry").Value;
                            string packID = sub.Attribute("pack").Value;
                            DateTime dt = DateTime.ParseExact(expiry, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                            Trace.Write("Subscription: " + packID + " expiry: " + dt.ToShortDateString());
                            expiryDates.Add(dt);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(ex.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed request or a malformed reply returns before the clear below, so the
                // previous purchased set stays in place.
                Trace.WriteLine(ex.ToString());
                return false;
            }

            purchasedStories.Clear();
            foreach (XElement story in xAllStories.Descendants("story"))
            {
                // Each catalogue story whose id is owned contributes its file ID; for example, id
                // 7 with download stories/fox.zip adds fox.
                string storyID = story.Attribute("id").Value;
                if (myStoriesList.Contains(storyID))
                {
                    string downloadFile = story.Element("download").Value;
                    purchasedStories.Add(StripExtension(StripPath(downloadFile)));
                }
            }
            Trace.WriteLine("purchasedStories " + myStoriesList.Count() + " == " + purchasedStories.Count);
            return false;
        }

        /// <summary>
        /// Writes a code attribute into each non-retold story the account may install, then saves
        /// the file. Load and save errors propagate to the caller, while a story without a file
        /// attribute is logged and skipped. Call this after BuildPurchasedStoriesList, because
        /// CanInstall reads the set that method builds.
        /// </summary>
        public void UpdateStoriesHash(string storiesFile)
        {
            XDocument localLibDoc = XDocument.Load(storiesFile);
            var storyList = localLibDoc.Descendants("story").Where(s =>
                s.Attribute("retold") == null || s.Attribute("retold").Value != "true");
            Trace.WriteLine("non re-told stories: " + storyList.Count()); 
            MD5 md5 = MD5.Create();
            foreach (XElement storyElement in storyList)
            {
                try
                {
                    string fileName = storyElement.Attribute("file").Value;
                    // The file attribute is reduced only by its extension, so it must hold a bare
                    // name to match the catalogue's file IDs.
                    string storyFileID = StripExtension(fileName);
                    if (CanInstall(storyFileID))
                    {
                        storyElement.SetAttributeValue("code", GetHash(storyFileID));
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                }
            }
            localLibDoc.Save(storiesFile);
        }

        /// <summary>
        /// Copies the catalogue's last_update into each non-retold story that has no timestamp.
        /// Existing timestamps are left untouched, and the file is rewritten only when at least one
        /// was added.
        /// </summary>
        public void UpdateStoriesTimestamp(string storiesFile)
        {
            try
            {
                XDocument localLibDoc = XDocument.Load(storiesFile);
                bool dirty = false;
                var storyList = localLibDoc.Descendants("story").Where(s =>
                    s.Attribute("retold") == null || s.Attribute("retold").Value != "true");
                foreach (XElement storyElement in storyList)
            
                {
                
                    try
                
                    {
                    
                        if (storyElement.Attribute("timestamp") == null)
                        
                        {
                        
                            string storyFileID = StripExtension(storyElement.Attribute("file").Value);
                        
                            // Finds the first catalogue story whose download reduces to the same
                            // file ID.
                            var storyAll = xAllStories.Descendants("story").Where(s =>
                                s.Element("download") != null &&
                                StripExtension(StripPath(s.Element("download").Value)) == storyFileID).FirstOrDefault();
                            if (storyAll != null && storyAll.Attribute("last_update") != null)
                            
                            {
                                dirty = true;
                                storyElement.SetAttributeValue("timestamp", storyAll.Attribute("last_update").Value);
                           
                            }
                        
                        }
                    
                    }
                
                    catch (Exception ex)
                
                    {
                    
                        Trace.WriteLine(ex.ToString());
                    
                    }
                
                }
                if (dirty)
                {
                    localLibDoc.Save(storiesFile);
                }
            }

            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.ToString());
            }
            
        }

        /// <summary>
        /// Exact, case-sensitive lookup in the set built by BuildPurchasedStoriesList; it returns
        /// false for everything until that method has run.
        /// </summary>
        public bool CanInstall(string storyFileID)
        {
            return purchasedStories.Contains(storyFileID);
        }

        /// <summary>
        /// Computes MD5 over the UTF-8 bytes of the file ID followed by the user name. BitConverter
        /// output such as 0A-1B-… loses its dashes, leaving 32 uppercase hex digits. The same story
        /// therefore hashes differently for each account.
        /// </summary>
        public string GetHash(string storyFileID)
        {
            string text = storyFileID + Account.Instance.UserName;
            byte[] data = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// Returns the story's activityFile text as stored, or an empty string when the story or
        /// the element is absent.
        /// </summary>
        public string GetActivityURL(string storyFileID)
        {
            if (xAllStories == null)
                return "";

            var story =  xAllStories.Descendants("story").Where(s =>
                s.Element("download") != null &&
                StripExtension(StripPath(s.Element("download").Value)) == storyFileID).FirstOrDefault();

            if (story != null && story.Element("activityFile") != null)
            {
                return story.Element("activityFile").Value;
            }
            return "";
        }

        public string GetDownloadURL(string storyFileID)
        {
            if (xAllStories == null)
                return "";

            var story = xAllStories.Descendants("story").Where(s =>
                s.Element("download") != null &&
                StripExtension(StripPath(s.Element("download").Value)) == storyFileID).FirstOrDefault();

            if (story != null)
            {
                // The base URL comes from the first base_download_url element anywhere in the
                // catalogue, and First throws if there is none; the story's download value is
                // appended unchanged.
                string baseUrl = xAllStories.Descendants("base_download_url").First().Value;
                return baseUrl + story.Element("download").Value;
            }
            return "";
        }

        public bool HasExpiringSubscription()
        {
            // True when any expiry falls after today and before 30 days from now; an expiry of
            // tomorrow counts, but one of today does not.
            return expiryDates.Where(d => d > DateTime.Today && d < System.DateTime.Now.AddDays(30)).Count() > 0;
        }
        public bool HasExpiredSubscription()
        {
            // An expiry dated today counts as neither expired nor expiring, since both tests
            // exclude it.
            return expiryDates.Where(d => d < DateTime.Today).Count() > 0;
        }
    }
}
