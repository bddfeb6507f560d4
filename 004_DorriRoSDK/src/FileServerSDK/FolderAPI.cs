/*
 * Wraps the file server's folder listing call. The constructor drops one trailing slash from the
 * server URL. GetListOfFiles then requests a folder's files with the credentials added, checks the
 * JSON status and turns each entry into a RemoteFile with its name, GUID and creation time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FileServerSDK.Models;
using DorriRo_SDK;

namespace FileServerSDK
{
    public class FolderAPI : WebAPI
    {
        private string serverUrl;
        public FolderAPI(string serverUrl, string usr, string pwd)
            : base(usr, pwd)
        {
            this.serverUrl = serverUrl;
            // Only one slash is removed, so a URL ending in two slashes keeps one.
            if (serverUrl.EndsWith("/"))
            {
                this.serverUrl = serverUrl.Substring(0, serverUrl.Length - 1);
            }
        }

        public List<RemoteFile> GetListOfFiles(string folderGuid)
        {
            string url = AddAuthentication(string.Format("{0}/folders/{1}/files", serverUrl, folderGuid));
            // Dates are kept as text so created_time is read exactly, as UTC.
            JObject root = JsonConvert.DeserializeObject<JObject>(NetworkUtils.ReadPage(url).ReadToEnd(),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            // Any status other than ok throws with the server's error value; a reply missing
            // status or files also throws.
            if (root["status"].ToString() != "ok")
            {
                throw new Exception("GetListOfFiles failed, error " + root["error"].ToString());
            }
            return root["files"].Select(f => new RemoteFile()
            {
                Name = (string)f["name"],
                GUID = (string)f["GUID"],
                CreatedTime = DateTime.ParseExact((string)f["created_time"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            }).ToList();
        }
    }
}
