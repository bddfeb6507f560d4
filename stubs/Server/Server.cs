// Stands in for the DorriRo web service (api2) and file server: one HttpListener on 127.0.0.1, state in memory, files in a folder.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace DorriroServer
{
    public class Server
    {
        class User { public string Email, Name, Salt, Hash; public HashSet<string> Stories = new HashSet<string>(); public List<JObject> Inbox = new List<JObject>(); public int Seen; }
        class Project { public long Id; public string Name, Story, Folder; public User Owner; public DateTime Created; public Dictionary<string, User> Castings = new Dictionary<string, User>(); }
        class RemoteFile { public string Guid, Name, Folder; public long Size, Received; public DateTime Created; }

        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        const string BadLogin = "Wrong user name or password";
        readonly HttpListener listener = new HttpListener();
        readonly object sync = new object();
        readonly string catalogue, dataDir, filesDir, retoldDir;
        readonly Dictionary<string, User> users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        readonly List<Project> projects = new List<Project>();
        readonly HashSet<string> folders = new HashSet<string>();
        readonly Dictionary<string, RemoteFile> files = new Dictionary<string, RemoteFile>();
        readonly Dictionary<string, int> installs = new Dictionary<string, int>();
        int videos;

        public string BaseUrl { get; private set; }

        public Server(int port, string catalogueFile, string dataFolder)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            catalogue = catalogueFile;
            dataDir = Directory.CreateDirectory(dataFolder).FullName;
            filesDir = Directory.CreateDirectory(Path.Combine(dataFolder, "files")).FullName;
            retoldDir = Directory.CreateDirectory(Path.Combine(dataFolder, "retold")).FullName;
            foreach (string served in new[] { "scripts", "stories", "updates" })
                Directory.CreateDirectory(Path.Combine(dataFolder, served));
            listener.Prefixes.Add(BaseUrl);
        }

        // Usage: Server.exe <port> [catalogue.xml] [data folder]
        static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0]), args.Length > 1 ? args[1] : AppDomain.CurrentDomain.BaseDirectory + "all_stories.xml",
                args.Length > 2 ? args[2] : "ServerData");
            server.Start();
            Console.WriteLine("Serving " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(c));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        // A purchase comes only from the store, never from a request; tests record one here.
        public void RecordPurchase(string user, string storyId)
        {
            lock (sync) users[user].Stories.Add(storyId);
        }

        void Handle(HttpListenerContext c)
        {
            object reply;
            try
            {
                var body = new MemoryStream();
                c.Request.InputStream.CopyTo(body);
                var args = new NameValueCollection(c.Request.QueryString);
                string type = c.Request.ContentType ?? "";
                if (type.StartsWith("application/x-www-form-urlencoded"))
                    args.Add(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body.ToArray()), Encoding.UTF8));
                // HTTP Basic credentials (a file download's) stand for usr and pw.
                string auth = c.Request.Headers["Authorization"];
                if (auth != null && auth.StartsWith("Basic "))
                {
                    string[] basic = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(new[] { ':' }, 2);
                    args["usr"] = basic[0];
                    args["pw"] = basic.Length > 1 ? basic[1] : "";
                }
                string[] path = c.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                lock (sync) reply = Route(path, args, body.ToArray(), type);
            }
            catch (Exception ex)
            {
                reply = ex;
            }
            var res = c.Response;
            if (reply == null || reply is int || reply is Exception)
                res.StatusCode = reply == null ? 404 : reply is int ? (int)reply : 500;
            if (reply is int && (int)reply == 401)
                res.AddHeader("WWW-Authenticate", "Basic realm=\"files\"");
            if (reply != null && !(reply is int))
            {
                byte[] data = reply as byte[] ?? Encoding.UTF8.GetBytes(reply is Exception ? ((Exception)reply).Message : reply.ToString());
                res.ContentType = reply is JObject ? "application/json" : reply is XElement ? "text/xml; charset=utf-8" :
                    reply is byte[] ? "application/octet-stream" : "text/plain; charset=utf-8";
                res.ContentLength64 = data.Length;
                res.OutputStream.Write(data, 0, data.Length);
            }
            res.Close();
        }

        object Route(string[] p, NameValueCollection a, byte[] body, string type)
        {
            User u = users.TryGetValue(a["usr"] ?? "", out u) && string.Equals(u.Hash, a["pw"], StringComparison.OrdinalIgnoreCase) ? u : null;
            User other;
            switch (p.Length > 0 ? p[0] : "")
            {
                case "salt":
                    return users.TryGetValue(a["usr"] ?? "", out other) ? other.Salt : "";
                case "account":
                    return new XElement("account", new XAttribute("status", u != null ? 1 : 0), new XElement("user", a["usr"]), new XElement("password", a["pw"]),
                        u != null ? new XElement("name", u.Name) : null, u != null ? new XElement("publish_url", BaseUrl) : null);
                case "register":
                    if (users.ContainsKey(a["email"]))
                        return "FAIL:An account with this e-mail already exists.";
                    other = new User { Email = a["email"], Name = a["first_name"] + " " + a["last_name"] };
                    SetPassword(other, a["password"]);
                    users[other.Email] = other;
                    return "OK";
                case "reset_password":
                    if (!users.TryGetValue(a["email"] ?? "", out other))
                        return "FAIL:No account uses this e-mail.";
                    string password = Guid.NewGuid().ToString("N").Substring(0, 8);
                    SetPassword(other, password);
                    Console.WriteLine("Mail to " + other.Email + ": your new password is " + password);
                    return "OK";
                case "all_stories":
                    if (!File.Exists(catalogue))
                        return null;
                    XElement all = XElement.Load(catalogue);
                    all.SetElementValue("base_download_url", BaseUrl + "stories/");
                    return all;
                case "scripts":
                case "stories":
                case "updates":
                    string served = Path.Combine(dataDir, Path.Combine(p));
                    return p.Length > 1 && File.Exists(served) ? File.ReadAllBytes(served) : null;
                case "my_stories":
                    return u == null ? (object)403 : new XElement("my_stories", new XElement("stories", string.Join(",", u.Stories)));
                case "retold_stories":
                    return u == null ? (object)403 : new XElement("retold", Directory.GetFiles(retoldDir, "*.xml").Select(f =>
                    {
                        XElement x = XElement.Load(f);
                        return new XElement("story", new XElement("id", Path.GetFileNameWithoutExtension(f)), new[] { "name", "synopsis", "language", "template", "image" }
                            .Where(n => x.Attribute(n) != null).Select(n => new XElement(n, x.Attribute(n).Value)));
                    }));
                case "retold_script":
                    string script = Path.Combine(retoldDir, int.Parse(a["story_id"]) + ".xml");
                    return u == null ? (object)403 : File.Exists(script) ? File.ReadAllText(script) : null;
                case "get-friends":
                    return u == null ? Error(BadLogin) : Ok("friends", new JArray(users.Values.Where(f => f != u).Select(Profile)));
                case "get-profile":
                    if (u == null || !users.TryGetValue(a["account"] ?? "", out other))
                        return Error(u == null ? BadLogin : "No such account");
                    JObject profile = Ok();
                    profile.Merge(Profile(other));
                    return profile;
                case "projects":
                    return u == null ? Error(BadLogin) : Projects(p, a, u);
                case "files":
                case "folders":
                    return Files(p, a, u, body, type);
                case "post_video":
                    if (u == null)
                        return Error(BadLogin);
                    Console.WriteLine("Video " + (++videos) + " by " + u.Email + ": " + a["name"] + " " + a["url"]);
                    return Ok("id", videos);
                case "submit_error":
                    Console.WriteLine("Error report from " + a["usr"] + " (" + a["version"] + "): " + a["message"]);
                    return "OK";
                case "submit_logs":
                    Console.WriteLine("Error logs from " + a["userName"] + " (" + a["appName"] + "), " + a["errName"] + ":\n" + a["content"]);
                    return "OK";
                case "update":
                    Version.TryParse(a["version"], out Version mine);
                    var newest = Directory.GetFiles(Path.Combine(dataDir, "updates"), "*.exe")
                        .Select(f => new { File = f, Version = Version.TryParse(Path.GetFileNameWithoutExtension(f), out Version v) ? v : null })
                        .Where(x => x.Version != null && (mine == null || x.Version > mine)).OrderBy(x => x.Version).LastOrDefault();
                    if (newest == null)
                        return new XElement("update", new XAttribute("version", a["version"] ?? "0"), new XAttribute("chksum", ""));
                    return new XElement("update", new XAttribute("version", Path.GetFileNameWithoutExtension(newest.File)),
                        new XAttribute("chksum", Md5(File.ReadAllBytes(newest.File))), BaseUrl + "updates/" + Path.GetFileName(newest.File));
                case "counter.php":
                    installs[a["story"] ?? ""] = (installs.TryGetValue(a["story"] ?? "", out int n) ? n : 0) + 1;
                    return "OK";
            }
            return null;
        }

        object Projects(string[] p, NameValueCollection a, User u)
        {
            Project pr;
            switch (p.Length > 1 ? p[1] : "")
            {
                case "create":
                    pr = new Project { Id = projects.Count + 1, Name = a["name"], Story = a["story"], Folder = Guid.NewGuid().ToString("N"), Owner = u, Created = DateTime.UtcNow };
                    projects.Add(pr);
                    folders.Add(pr.Folder);
                    return Ok("project", Json(pr));
                case "list":
                    return Ok("projects", new JArray(projects.Where(x => x.Owner == u || x.Castings.ContainsValue(u)).Select(Json)));
                case "notifications":
                    var list = u.Inbox.Skip(a["new"] == "1" ? u.Seen : 0).ToList();
                    u.Seen = u.Inbox.Count;
                    return Ok("notifications", new JArray(list));
            }
            pr = projects.FirstOrDefault(x => x.Id.ToString() == p[1] && (x.Owner == u || x.Castings.ContainsValue(u)));
            if (pr == null)
                return Error("No such project");
            switch (p.Length > 2 ? p[2] : "")
            {
                case "":
                    return Ok("project", Json(pr));
                case "add-casting":
                    User actor, was;
                    if (pr.Owner != u || !users.TryGetValue(a["account"] ?? "", out actor))
                        return Error(pr.Owner != u ? "Only the owner casts" : "No such account");
                    if (!pr.Castings.TryGetValue(a["character"], out was) || was != actor)
                        Notify(actor, pr, "invite", actor.Email, u);
                    pr.Castings[a["character"]] = actor;
                    return Ok();
                case "reject_casting":
                    foreach (string character in pr.Castings.Where(c => c.Value == u).Select(c => c.Key).ToList())
                        pr.Castings.Remove(character);
                    Notify(pr.Owner, pr, "reject", u.Email, u);
                    return Ok();
            }
            return null;
        }

        object Files(string[] p, NameValueCollection a, User u, byte[] body, string type)
        {
            RemoteFile f;
            if (p.Length == 3 && p[1] == "get")
            {
                if (!files.TryGetValue(p[2].Split('.')[0], out f) || f.Received != f.Size)
                    return null;
                // A project folder's files go to a signed-in account only; a published video to anyone.
                return f.Folder != null && u == null ? (object)401 : File.ReadAllBytes(Path.Combine(filesDir, f.Guid));
            }
            if (u == null)
                return Error(BadLogin);
            if (p[0] == "folders" && p.Length == 3 && p[2] == "files")
            {
                if (!folders.Contains(p[1]))
                    return Error("No such folder");
                var newest = files.Values.Where(x => x.Folder == p[1] && x.Received == x.Size).GroupBy(x => x.Name).Select(g => g.OrderBy(x => x.Created).Last());
                return Ok("files", new JArray(newest.Select(x => new JObject { { "name", x.Name }, { "GUID", x.Guid },
                    { "created_time", x.Created.ToString(TimeFormat, CultureInfo.InvariantCulture) } })));
            }
            if (p.Length == 2 && p[1] == "create")
            {
                if (a["folder_guid"] != null && !folders.Contains(a["folder_guid"]))
                    return Error("No such folder");
                f = new RemoteFile { Guid = Guid.NewGuid().ToString("N"), Name = a["file_name"], Folder = a["folder_guid"], Size = long.Parse(a["file_size"]),
                    Created = DateTime.ParseExact(a["created_time"], TimeFormat, CultureInfo.InvariantCulture) };
                files[f.Guid] = f;
                File.WriteAllBytes(Path.Combine(filesDir, f.Guid), new byte[0]);
                return Ok("GUID", f.Guid, "download_link", BaseUrl + "files/get/" + f.Guid + Path.GetExtension(f.Name));
            }
            if (p.Length == 4 && p[2] == "upload_part")
            {
                if (!files.TryGetValue(p[1], out f) || long.Parse(p[3]) != f.Received)
                    return Error(f == null ? "No such file" : "Expected offset " + f.Received);
                byte[] data = FilePart(body, type);
                if (f.Received + data.Length > f.Size)
                    return Error("More data than the file size");
                using (var s = new FileStream(Path.Combine(filesDir, f.Guid), FileMode.Append))
                    s.Write(data, 0, data.Length);
                f.Received += data.Length;
                return Ok();
            }
            return null;
        }

        // The content of the one "file" part of a multipart/form-data body.
        static byte[] FilePart(byte[] body, string type)
        {
            byte[] end = Encoding.ASCII.GetBytes("\r\n--" + type.Substring(type.IndexOf("boundary=") + 9));
            int start = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), 0) + 4;
            int stop = IndexOf(body, end, start);
            if (start < 4 || stop < 0)
                throw new Exception("Bad multipart body");
            var data = new byte[stop - start];
            Array.Copy(body, start, data, 0, data.Length);
            return data;
        }

        static int IndexOf(byte[] a, byte[] x, int from)
        {
            for (int i = from; i <= a.Length - x.Length; i++)
            {
                int j = 0;
                while (j < x.Length && a[i + j] == x[j])
                    j++;
                if (j == x.Length)
                    return i;
            }
            return -1;
        }

        static void SetPassword(User user, string password)
        {
            user.Salt = Guid.NewGuid().ToString("N").Substring(0, 10);
            user.Hash = Md5(Encoding.UTF8.GetBytes(password + user.Salt));
        }

        static string Md5(byte[] data)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLower();
        }

        void Notify(User to, Project pr, string action, string data, User from)
        {
            to.Inbox.Add(new JObject { { "project_id", pr.Id }, { "project_name", pr.Name }, { "action", action }, { "data", data },
                { "from_user", from.Name }, { "time", DateTime.UtcNow.ToString(TimeFormat, CultureInfo.InvariantCulture) } });
        }

        JObject Json(Project pr)
        {
            var clips = files.Values.Where(f => f.Folder == pr.Folder && f.Received == f.Size).ToList();
            string story = Path.GetFileNameWithoutExtension(pr.Story ?? "");
            return new JObject
            {
                { "id", pr.Id }, { "name", pr.Name }, { "story", pr.Story }, { "retold_id", story.StartsWith("Retold") && long.TryParse(story.Substring(6), out long r) ? r : 0 },
                { "folder_guid", pr.Folder }, { "owner", pr.Owner.Email }, { "owner_full_name", pr.Owner.Name }, { "file_server", BaseUrl },
                { "created", pr.Created.ToString(TimeFormat, CultureInfo.InvariantCulture) },
                { "last_updated", clips.Select(f => f.Created).Concat(new[] { pr.Created }).Max().ToString(TimeFormat, CultureInfo.InvariantCulture) },
                { "recorded_scenes", clips.Where(f => f.Name.EndsWith(".wmv") || f.Name.EndsWith(".mp4")).Select(f => f.Name).Distinct().Count() },
                { "recorded_characters", pr.Castings.Count },
                { "castings", new JArray(pr.Castings.Select(c => new JObject { { "character", c.Key }, { "actor", c.Value.Name }, { "account", c.Value.Email } })) }
            };
        }

        static JObject Profile(User user)
        {
            return new JObject { { "username", user.Email }, { "full_name", user.Name }, { "photo", "" } };
        }

        static JObject Ok(params object[] pairs)
        {
            var o = new JObject { { "status", "ok" } };
            for (int i = 0; i < pairs.Length; i += 2)
                o[(string)pairs[i]] = JToken.FromObject(pairs[i + 1]);
            return o;
        }

        static JObject Error(string message)
        {
            return new JObject { { "status", "error" }, { "error", message } };
        }
    }
}
