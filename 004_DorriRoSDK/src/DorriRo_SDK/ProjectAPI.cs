using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace DorriRo_SDK
{
    // Every call throws when the reply's status is not "ok".
    public class ProjectAPI : WebAPI
    {
        public ProjectAPI(string usr, string pwd) : base(usr, pwd)
        {}

        /// <summary>
        /// The reply must hold "status"; any value but "ok" turns its "error" text into the
        /// exception message.
        /// </summary>
        private static JObject Check(string text)
        {
            JObject root = JObject.Parse(text);
            if (root["status"].ToString() != "ok")
            {
                throw new Exception(root["error"].ToString());
            }
            return root;
        }

        private JObject Get(string url)
        {
            // Credentials go into the URL query.
            return Check(NetworkUtils.ReadPage(AddAuthentication(url)).ReadToEnd());
        }

        private JObject Post(string url, NameValueCollection values)
        {
            // Credentials go into the posted values, so the caller's collection is changed.
            AddAuthentication(values);
            return Check(NetworkUtils.PostRequest(url, values));
        }

        /// <summary>
        /// The casts throw when a numeric or date field is missing; a character listed twice keeps
        /// its last actor and account.
        /// </summary>
        private static RemoteProject Fill(RemoteProject rp, JToken p)
        {
            rp.ProjectID = (long)p["id"];
            rp.Name = (string)p["name"];
            rp.StoryFile = (string)p["story"];
            rp.RetoldID = (long)p["retold_id"];
            rp.FolderID = (string)p["folder_guid"];
            rp.Owner = (string)p["owner"];
            rp.OwnerFullName = (string)p["owner_full_name"];
            rp.FileServer = (string)p["file_server"];
            rp.CreationDate = (DateTime)p["created"];
            rp.LastUpdated = (DateTime)p["last_updated"];
            rp.RecordedScenes = (int)p["recorded_scenes"];
            rp.RecordedCharacters = (int)p["recorded_characters"];
            // New dictionaries each time, so a refresh drops castings the server no longer lists.
            rp.CastingNames = new Dictionary<string, string>();
            rp.CastingAccounts = new Dictionary<string, string>();
            foreach (JToken c in p["castings"])
            {
                rp.CastingNames[(string)c["character"]] = (string)c["actor"];
                rp.CastingAccounts[(string)c["character"]] = (string)c["account"];
            }
            return rp;
        }

        public List<RemoteProject> GetProjects()
        {
            return Get(Globals.Instance.ListProjectsURL)["projects"].Select(p => Fill(new RemoteProject(), p)).ToList();
        }

        public void GetProjectDetails(RemoteProject rp)
        {
            // The URL format takes the project id as {0}, so an id of 42 fills in "42".
            Fill(rp, Get(string.Format(Globals.Instance.GetProjectDetailsURL, rp.ProjectID))["project"]);
        }

        // folder is the story file ("FileID.moo-s"); the server also makes the project's folder.
        public RemoteProject Create(string name, string folder)
        {
            NameValueCollection values = new NameValueCollection();
            values.Add("name", name);
            values.Add("story", folder);
            return Fill(new RemoteProject(), Post(Globals.Instance.CreateProjectURL, values)["project"]);
        }

        public void AddCasting(long projectId, string character, string username)
        {
            NameValueCollection values = new NameValueCollection();
            values.Add("character", character);
            values.Add("account", username);
            Post(string.Format(Globals.Instance.AddCastingURL, projectId), values);
        }

        public void RejectCasting(long projectId)
        {
            // Only the credentials are posted.
            Post(string.Format(Globals.Instance.RejectCastingURL, projectId), new NameValueCollection());
        }

        // Notifications fetched as new are shown bold (unread).
        public List<Notification> GetNotifications(bool onlyNew)
        {
            // With onlyNew, credentials follow with "&": ".../notifications?new=1&usr=...&pw=...".
            string url = Globals.Instance.NotificationsURL + (onlyNew ? "?new=1" : "");
            return Get(url)["notifications"].Select(n => new Notification()
            {
                ProjectID = (long)n["project_id"],
                ProjectName = (string)n["project_name"],
                Action = (string)n["action"],
                Data = (string)n["data"],
                FromUser = (string)n["from_user"],
                Time = (DateTime)n["time"],
                FontWeight = onlyNew ? FontWeights.Bold : FontWeights.Normal
            }).ToList();
        }
    }
}
