/*
 * Runs an in-process DorriroServer on a free loopback port, over a temp data folder seeded with a
 * one-story catalogue, and points the client SDK's Globals at it. xUnit builds a new instance per
 * test, so each test gets its own server and folder. Account.Instance and Globals.Instance,
 * however, are process-wide and carry over between tests. The tests cover salted sign-in,
 * registration and reset errors, purchase-gated story installs, casting, chunked upload and
 * download, and two-way clip sync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using DorriRo_SDK;
using DorriroServer;
using FileServerSDK;
using Xunit;

namespace Dorriro.Tests
{
    public class ServerTests : IDisposable
    {
        readonly string data = Path.Combine(Path.GetTempPath(), "ServerTests" + Guid.NewGuid().ToString("N"));
        readonly Server server;
        readonly BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

        public ServerTests()
        {
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "all_stories.xml"),
                "<all_stories><story id=\"1\"><name>The Brave Hen</name><download>BraveHen.cab</download></story></all_stories>");
            // The catalogue's story id "1" is what RecordPurchase uses later, and its BraveHen.cab
            // name matches the BraveHen.xml entry.
            server = new Server(FreePort(), Path.Combine(data, "all_stories.xml"), data);
            server.Start();
            Globals.Instance.ServerURL = server.BaseUrl;
            Directory.CreateDirectory(Globals.Instance.MyAppDataFolder);
            Directory.CreateDirectory(Globals.Instance.MyAppTempDir);
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(data, true);
        }

        static int FreePort()
        {
            // Port 0 lets the operating system choose a free port, and the listener is stopped so
            // the server or a later test can use that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string Md5(string text)
        {
            // Produces upper-case hex with the hyphens removed.
            return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }

        // As AccountForm.btnOK_Click: salt first, then the lower-case MD5 of password + salt.
        static int SignIn(string user, string password)
        {
            Account.Instance.UserName = user;
            // GetSalt depends on the UserName just set. The status comes back as 1 when signed in,
            // 0 for a wrong password and -1 when no server answers.
            Account.Instance.Password = Md5(password + Account.Instance.GetSalt()).ToLower();
            Account.Instance.Authenticate();
            return Account.Instance.Status;
        }

        static void Join(string first, string email)
        {
            Account.Instance.Register(first, "Lee", email, "secret1");
            // Registers with "secret1", then signs in and requires status 1.
            Assert.Equal(1, SignIn(email, "secret1"));
        }

        [Fact]
        public void SignInChecksTheSaltedPassword()
        {
            Account.Instance.Register("Ann", "Lee", "ann@school.example", "secret1");
            Assert.Equal(0, SignIn("ann@school.example", "secret2"));
            Assert.Equal(1, SignIn("ann@school.example", "secret1"));
            // The successful status is also saved in AccountFile2.
            Assert.Equal("1", XDocument.Load(Globals.Instance.AccountFile2).Root.Attribute("status").Value);
            Assert.Equal("Ann Lee", Account.Instance.FullName);
            Assert.Equal(server.BaseUrl, Globals.Instance.FileServerURL);
            // A '+' in the address works for both registering and signing in.
            Account.Instance.Register("Ben", "Lee", "ben+kid@school.example", "secret1");
            Assert.Equal(1, SignIn("ben+kid@school.example", "secret1"));

            // A freshly freed port has nothing listening, so sign-in gives -1.
            Globals.Instance.ServerURL = "http://127.0.0.1:" + FreePort() + "/";
            Assert.Equal(-1, SignIn("ann@school.example", "secret1"));
        }

        [Fact]
        public void RegisterAndResetPasswordReportTheServersFailure()
        {
            Account.Instance.Register("Ann", "Lee", "ann@school.example", "secret1");
            // The server's refusal surfaces as an Exception carrying its message.
            var twice = Assert.Throws<Exception>(() => Account.Instance.Register("Ann", "Wu", "ann@school.example", "secret2"));
            Assert.Equal("An account with this e-mail already exists.", twice.Message);

            var unknown = Assert.Throws<Exception>(() => Account.Instance.ResetPassword("ben@school.example"));
            Assert.Equal("No account uses this e-mail.", unknown.Message);
            Account.Instance.ResetPassword("ann@school.example");
        }

        [Fact]
        public void OnlyAPurchasedStoryCanInstallAndGetsItsCode()
        {
            Join("Ann", "ann@school.example");
            var check = new StoryCheck();
            Assert.True(check.GetAllStoriesList(Account.Instance.UserName, Account.Instance.Password));
            string stories = Path.Combine(data, "stories.xml");
            File.WriteAllText(stories, "<stories><story file=\"BraveHen.xml\"/></stories>");

            // Before any purchase, CanInstall is false and UpdateStoriesHash adds no code
            // attribute.
            check.BuildPurchasedStoriesList();
            check.UpdateStoriesHash(stories);
            Assert.False(check.CanInstall("BraveHen"));
            Assert.Null(XDocument.Load(stories).Root.Element("story").Attribute("code"));

            server.RecordPurchase("ann@school.example", "1");
            check.BuildPurchasedStoriesList();
            check.UpdateStoriesHash(stories);
            Assert.True(check.CanInstall("BraveHen"));
            // After the purchase the code is the upper-case MD5 of story name + e-mail.
            Assert.Equal(Md5("BraveHenann@school.example"), XDocument.Load(stories).Root.Element("story").Attribute("code").Value);
        }

        [Fact]
        public void ACastFriendSeesTheProjectUntilDeclining()
        {
            Join("Ben", "ben@school.example");
            // ProjectAPI keeps the credentials it was built with, so this client stays signed in
            // as the first account after Join switches Account.Instance.
            var ben = new ProjectAPI(Account.Instance.UserName, Account.Instance.Password);
            Join("Ann", "ann@school.example");
            var ann = new ProjectAPI(Account.Instance.UserName, Account.Instance.Password);
            RemoteProject created = ann.Create("Our play", "BraveHen.moo-s");
            ann.AddCasting(created.ProjectID, "Hen", "ben@school.example");

            RemoteProject shared = ben.GetProjects().Single();
            ben.GetProjectDetails(shared);
            Assert.Equal(created.FolderID, shared.FolderID);
            Assert.Equal("BraveHen.moo-s", shared.StoryFile);
            Assert.Equal("ann@school.example", shared.Owner);
            Assert.Equal("ben@school.example", shared.CastingAccounts["Hen"]);
            Assert.Equal("Ben Lee", shared.CastingNames["Hen"]);

            // Declining removes the project from the cast member's list and the casting from the
            // owner's project.
            ben.RejectCasting(created.ProjectID);
            Assert.Empty(ben.GetProjects());
            Assert.Empty(ann.GetProjects().Single().CastingAccounts);
        }

        [Fact]
        public void AFileUploadedInPartsIsListedAndDownloaded()
        {
            Join("Ann", "ann@school.example");
            string folder = new ProjectAPI(Account.Instance.UserName, Account.Instance.Password).Create("Our play", "BraveHen.moo-s").FolderID;
            string file = Path.Combine(data, "02.wmv");
            // 1,200,000 bytes from a seeded Random, so every run uploads the same content. The
            // final byte comparison checks that all parts were reassembled.
            var bytes = new byte[1200000];
            new Random(2).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            // The listing's CreatedTime is checked against this last-write time.
            File.SetLastWriteTimeUtc(file, new DateTime(2026, 1, 2, 3, 4, 5));

            string url = null;
            // On success, url is set through ref to the address used for the download below.
            Assert.True(new UploadClient(server.BaseUrl, Account.Instance.UserName, Account.Instance.Password).UploadFile(file, folder, worker, ref url));
            var listed = new FolderAPI(server.BaseUrl, Account.Instance.UserName, Account.Instance.Password).GetListOfFiles(folder).Single();
            Assert.Equal("02.wmv", listed.Name);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), listed.CreatedTime);

            string copy = Path.Combine(data, "copy.wmv");
            Assert.True(new DownloadClient(Account.Instance.UserName, Account.Instance.Password).DownloadFiles(
                new List<string> { url }, new List<string> { copy }, worker));
            Assert.Equal(bytes, File.ReadAllBytes(copy));
        }

        [Fact]
        public void SyncClientSendsAndFetchesClips()
        {
            Join("Ann", "ann@school.example");
            string folder = new ProjectAPI(Account.Instance.UserName, Account.Instance.Password).Create("Our play", "BraveHen.moo-s").FolderID;
            var time = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            // Clients a and b each get their own Clips folder holding one clip stamped with the
            // same UTC time, and both sync to the same project folder.
            SyncClient[] clients = new[] { "a", "b" }.Select(name =>
            {
                string clips = Directory.CreateDirectory(Path.Combine(data, name, "Clips")).FullName;
                string clip = Path.Combine(clips, name + ".wmv");
                File.WriteAllText(clip, "clip " + name);
                File.SetLastWriteTimeUtc(clip, time);
                // Project folders are downloaded with the account's credentials; b's server URL has no trailing slash.
                var sync = new SyncClient(clips, name == "b" ? server.BaseUrl.TrimEnd('/') : server.BaseUrl, folder, Account.Instance.UserName, Account.Instance.Password);
                sync.TryCacheFile(clip);
                return sync;
            }).ToArray();

            // The order a, b, a means a sends, b sends and fetches a's clip, then a fetches b's.
            // Afterwards each folder holds both clips with content and time kept, and an empty
            // Cache folder.
            Assert.True(clients[0].Sync(worker));
            Assert.True(clients[1].Sync(worker));
            Assert.True(clients[0].Sync(worker));
            foreach (string name in new[] { "a", "b" })
            {
                foreach (string other in new[] { "a", "b" })
                {
                    string clip = Path.Combine(data, name, "Clips", other + ".wmv");
                    Assert.Equal("clip " + other, File.ReadAllText(clip));
                    Assert.Equal(time, File.GetLastWriteTimeUtc(clip));
                }
                Assert.Empty(Directory.GetFiles(Path.Combine(data, name, "Clips", "Cache")));
            }
        }
    }
}
