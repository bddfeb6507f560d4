/*
 * Checks a remote XML feed for a newer build and, on request, downloads and launches it. Check
 * saves the feed to the app temp folder and reads the first update element's version, chksum
 * attribute and text. It compares that version with the running assembly's file version, and the
 * outcome lands in the static fields HasUpdate, DownloadURL and Checksum. InstallUpdate relies on
 * those fields, so it is only meaningful after Check has found an update. It reuses or downloads
 * the installer, verifies its MD5 and starts it.
 */
using System;
using System.Linq;

using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Windows;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Threading;

namespace Dorriro
{
    public class AutoUpdate
    {
        public AutoUpdate()
        {
        }

        public static bool HasUpdate= false;
        private static string DownloadURL = "";
        private static string Checksum = "";

        /// <summary>
        /// Compares dot-separated numeric parts left to right and stops at the first difference, so
        /// 1.10.0 versus 1.9.2 gives true because 10 &gt; 9.
        /// </summary>
        private static bool IsNewer(string ver1, string ver2) //ver1 > ver2?
        {
            try
            {
                string[] parts1 = ver1.Split(new char[] { '.' });
                string[] parts2 = ver2.Split(new char[] { '.' });
                for (int i=0;i<Math.Min(parts1.Length,parts2.Length);i++)
                {
                    if (int.Parse(parts1[i]) > int.Parse(parts2[i]))
                        return true;
                    else
                        if (int.Parse(parts1[i]) < int.Parse(parts2[i]))
                            return false;
                }
                // When all shared parts are equal, the version with more parts wins, so 1.2.1 is
                // newer than 1.2 and equal versions give false.
                if (parts1.Length > parts2.Length)
                    return true;
        
            }
            catch (Exception e)
            {
                DorriRo_SDK.Logger.Instance.Log(e.ToString());
            }
            // A non-numeric part such as "beta" makes int.Parse throw, which is logged and
            // reported as not newer.
            return false;
        }

        private static string GetChecksum(string file)
        {
            using (FileStream stream = File.OpenRead(file))
            {
                MD5 md5 = MD5.Create();
                byte[] checksum = md5.ComputeHash(stream);
                // Yields the MD5 as uppercase hex with the dashes removed, 32 characters long.
                return BitConverter.ToString(checksum).Replace("-", String.Empty);
            }
        }

        public static string GetCurrentVersion()
        {
            string version = "0.0";
            try
            {
                Assembly assembly= Assembly.GetExecutingAssembly();
                AssemblyName assemblyName= assembly.GetName();
                FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                // Builds a three-part string such as 2.5.13 from the file version. If that cannot
                // be read, the "0.0" default remains, so any published version compares as newer.
                version = fileVersion.FileMajorPart + "." + fileVersion.FileMinorPart+"."+fileVersion.FileBuildPart;
            }
            catch (Exception e)
            {
                DorriRo_SDK.Logger.Instance.Log(e.ToString());
            }
            return version;
        }
        public static void Check(string url,Window splashScreen)
        {
            DorriRo_SDK.Logger.Instance.Log("Check updates...");
            // Cleared first so that a failed or negative check never leaves a stale true.
            HasUpdate = false;
            App app = (App)App.Current;
            string tempFile = app.MyAppTempDir + "version.xml";
            try
            {
                using StreamReader reader = DorriRo_SDK.NetworkUtils.ReadPage(url);
                using StreamWriter writer = new StreamWriter(tempFile);
                // The page is stored in the temp folder and then parsed from there by
                // XDocument.Load.
                writer.Write(reader.ReadToEnd());
                writer.Close();
                reader.Close();

                XDocument doc = XDocument.Load(tempFile);
                // First throws when the feed has no update element; the catch below handles that
                // like a network failure.
                var update = doc.Descendants("update").First();
                string latestVersion = update.Attribute("version").Value;
                Checksum = update.Attribute("chksum").Value;
                string desc = update.Value;
                string curVersion = GetCurrentVersion();
                if (IsNewer(latestVersion, curVersion))
                {
                    HasUpdate = true;
                    // The download address comes from the element's text content, the same value
                    // read into desc.
                    DownloadURL = update.Value;
                }
            }
            catch (Exception e)
            {
                DorriRo_SDK.Logger.Instance.Log("Failed to retrieve update information from " + url + ": "+e.ToString());
                // Invoke runs the dialog on the application's dispatcher thread and waits until it
                // is closed, with the splash screen as its owner.
                app.Dispatcher.Invoke(new Action(() =>
                {
                    new MyDialog(SeldaDex.Localize.Instance.Translate("Cannot connect to DorriRo server. Please check your Internet connection.", app.Language), SeldaDex.Localize.Instance.Translate("DorriRo Update", app.Language), MessageBoxButton.OK) { Owner=splashScreen}.ShowDialog();
                }));
                DorriRo_SDK.NetworkUtils.NetworkFailed = true;
            }
            
        }

        public static bool InstallUpdate(Window owner)
        {
            DorriRo_SDK.Logger.Instance.Log("InstallUpdate");
            App app = (App)App.Current;
            string fileName = DownloadURL;
            // Takes the file name from the end of the URL, first after the last '/' and then after
            // the last '='. For example, a/b/get?f=setup.exe becomes setup.exe.
            int pos = fileName.LastIndexOf('/');
            if (pos >= 0)
                fileName = fileName.Substring(pos + 1);
            pos = fileName.LastIndexOf('=');
            if (pos >= 0)
                fileName = fileName.Substring(pos + 1);
            string filePath = app.MyAppTempDir+fileName;
            bool needDownload = true;


            if (File.Exists(filePath))
            {
                string cs = GetChecksum(filePath);
                // A cached installer whose checksum matches, compared case-insensitively, is
                // reused instead of being downloaded again.
                if (cs.ToUpper() == Checksum.ToUpper())
                {
                    needDownload = false;
                }
            }

            bool validDownloaded = false;

            if (needDownload)
            {
                DownloadForm downloader = new DownloadForm(DownloadURL, filePath);
                downloader.Owner = owner;
                downloader.ShowDialog();
                validDownloaded = downloader.IsDownloaded;
                if (validDownloaded)
                {
                    // A download the form reports as complete is still rejected if the file is
                    // missing or its MD5 differs from the feed's chksum.
                    if (!File.Exists(filePath) || GetChecksum(filePath).ToUpper() != Checksum.ToUpper())
                    {
                        DorriRo_SDK.Logger.Instance.Log("Downloaded update " + filePath + " does not match the expected checksum");
                        validDownloaded = false;
                    }
                }
            }
            else
            {
                validDownloaded = true;
            }

            if (validDownloaded)
            {
                try
                {
                    ProcessStartInfo pr = new ProcessStartInfo(filePath);
                    // True means only that the installer process was started. Start errors go to
                    // the app's handler, and the method returns false.
                    Process.Start(pr);
                    return true;
                }
                catch (Exception e)
                {
                    app.HandleException(e, "DorriRo Error", null);
                }
            }
            return false;
        }
    }
}
