/*
 * Two-way sync between a local folder and a remote folder on the file server, driven by Sync on a
 * background worker. ScanFolder first records each local and cache file's write time in UTC, cut
 * to whole seconds to match the server's times. The upload step copies local files that are newer
 * than their remote copy into the Cache subfolder, uploads cache entries still newer than the
 * server's, and deletes them once sent. The download step fetches remote files that are missing
 * locally or newer, staging them through the Cache subfolder. It stamps each one with the server's
 * creation time, so later scans treat it as current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using DorriRo_SDK;
using FileServerSDK.Models;

namespace FileServerSDK
{
    public class SyncClient 
    {
        private string localFolder;
        private string fileServerUrl;
        private string remoteFolder;
        private Exception error;
        public Exception Error { get { return error; } }

        private UploadClient uploadClient;
        private DownloadClient downloadClient;
        private FolderAPI folderAPI;

        private bool uploadEnabled = true;
        private bool downloadEnabled = true;
        public void EnableUpload(bool enabled)
        {
            uploadEnabled = enabled;
        }
        public void EnableDownload(bool enabled)
        {
            downloadEnabled = enabled;
        }

        Dictionary<string, DateTime> localFiles = new Dictionary<string, DateTime>();
        /// <summary>
        /// Maps each file name ScanFolder found in the local folder, plus each file DoDownload
        /// writes, to its whole-second UTC time; download decisions compare against this map.
        /// </summary>
        public Dictionary<string, DateTime> DownloadedFiles { get { return localFiles; } }
        
        public string CacheFolder { get; private set; }
        /// <summary>
        /// Names and times of the files ScanFolder found in the Cache folder; DoUpload picks its
        /// uploads from these names only.
        /// </summary>
        Dictionary<string, DateTime> cacheFiles = new Dictionary<string, DateTime>();

        /// <summary>
        /// Serialises copies into the cache against the cache scan.
        /// </summary>
        object cacheLock = new object();

        public SyncClient(string localFolder, string serverUrl, string remoteFolder, string userName, string password)
        {
            // The trailing slash lets DoDownload append files/get/… directly, and FolderAPI strips
            // it again for its own calls.
            if (!serverUrl.EndsWith("/")) serverUrl = serverUrl + "/";
            this.fileServerUrl = serverUrl;
            // The cache path is built before the backslash is added, and the folder is created
            // immediately because later copies assume it exists.
            CacheFolder = Path.Combine(localFolder, "Cache");
                
            if (!Directory.Exists(CacheFolder))
            {
                Directory.CreateDirectory(CacheFolder);
            }


            if (!localFolder.EndsWith("\\")) localFolder = localFolder + "\\";
            this.localFolder = localFolder;
            this.remoteFolder = remoteFolder;
            this.uploadClient = new UploadClient(serverUrl, userName, password);
            this.downloadClient = new DownloadClient(userName, password);
            this.folderAPI = new FolderAPI(serverUrl, userName, password);
        }

        /// <summary>
        /// Copies a file into the cache and gives the copy the original's whole-second UTC time;
        /// failures are only logged.
        /// </summary>
        public void TryCacheFile(string fileName)
        {
            lock (cacheLock)
            {
                string cacheName = Path.Combine(CacheFolder, Path.GetFileName(fileName));
                try
                {
                    File.Copy(fileName, cacheName, true);
                    File.SetLastWriteTimeUtc(cacheName, GetFileTimeUtc(fileName));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Try Cache File " + ex.Message);
                }
            }
        }

        private bool DoUpload(BackgroundWorker worker)
        {
            bool success = false;

            try
            {
                List<RemoteFile> remoteFiles = folderAPI.GetListOfFiles(remoteFolder);
                // Refreshes the cache against the remote list. Only files present at the last
                // ScanFolder are considered below, so files first cached here wait for the next
                // Sync.
                UpdateCacheFolder(remoteFiles);

                List<string> filesToUpload = new List<string>();

                Trace.WriteLine("DoUpload LocalFiles count = " + cacheFiles.Count);
                foreach (string fileName in cacheFiles.Keys)
                {
                    string localFile = Path.Combine(CacheFolder, fileName);
                    // Files written in the last 3 seconds are left for a later run; a file written
                    // at 10:00:01 is skipped until the clock passes 10:00:04.
                    if (File.GetLastWriteTime(localFile).AddSeconds(3) < DateTime.Now)
                    {
                        RemoteFile rFile = remoteFiles.Where(f => f.Name == fileName).FirstOrDefault();
                        DateTime cachedFileTimeUtc = GetFileTimeUtc(localFile);
                        // Upload when the server has no file of that name, or its creation time is
                        // earlier than the cached file's whole-second UTC time; equal times do not
                        // upload.
                        if (rFile == null || rFile.CreatedTime < cachedFileTimeUtc)
                        {
                            if (rFile != null)
                            {
                                Trace.WriteLine(string.Format("Upload: {0} {1} newer than {2}", fileName, 
                                    cachedFileTimeUtc, rFile.CreatedTime));
                            }
                            filesToUpload.Add(localFile);
                        }
                    }
                }
                
                success = uploadClient.UploadFiles(filesToUpload, remoteFolder, worker);
                if (!success)
                {
                    error = uploadClient.Error;
                }
                else // when upload success, delete cached files
                {
                    // Sent cache copies are deleted only after the whole upload succeeds; on
                    // failure they stay for the next run.
                    foreach (string fileName in filesToUpload)
                    {
                        try
                        {
                            File.Delete(fileName);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("Failed to delete file: " + fileName + " " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                success = false;
                error = ex;
            }
            return success;
        }

        public void ScanFolder()
        {
            // Entries are added or overwritten but never removed, so names of files deleted
            // locally stay in the map.
            string[] files = Directory.GetFiles(localFolder);
            foreach (string fileName in files)
            {
                localFiles[Path.GetFileName(fileName)] = GetFileTimeUtc(fileName);
            }

            lock (cacheLock)
            {
                files = Directory.GetFiles(CacheFolder);
                foreach (string fileName in files)
                {
                    cacheFiles[Path.GetFileName(fileName)] = GetFileTimeUtc(fileName);
                }
                
            }          
        }

        /// <summary>
        /// Accepts only a bare name with no directory part, so a remote name such as ../x or a/b
        /// can never place a file outside the local or cache folder.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".." &&
                Path.GetFileName(name) == name;
        }

        /// <summary>
        /// Drops fractions of a second so local times compare equal to the server's
        /// second-precision times; 12:30:45.678 becomes 12:30:45, and the result's Kind is
        /// Unspecified.
        /// </summary>
        private DateTime GetFileTimeUtc(string file)
        {
            DateTime fileLastWriteTime = File.GetLastWriteTimeUtc(file);
            return new DateTime(fileLastWriteTime.Year, fileLastWriteTime.Month, fileLastWriteTime.Day, fileLastWriteTime.Hour, fileLastWriteTime.Minute, fileLastWriteTime.Second);
        }


        /// <summary>
        /// Copies a local file into the cache unless the cache copy is already at least as new by
        /// local write time, or the server's copy was created at or after the file's whole-second
        /// UTC time. The copy receives the truncated time, so DoUpload compares the same value the
        /// original had; copy errors are logged and that file is skipped.
        /// </summary>
        public void UpdateCacheFolder(List<RemoteFile> remoteFiles)
        {
            Trace.WriteLine("UpdateCacheFolder");
            DateTime now = DateTime.Now;

            string[] files = Directory.GetFiles(localFolder);
            foreach (string file in files)
            {
                string destinationFile = Path.Combine(CacheFolder, Path.GetFileName(file));
                bool cache = true;

                if (File.Exists(destinationFile) && File.GetLastWriteTime(destinationFile) >=
                    File.GetLastWriteTime(file))
                {
                    cache = false;
                }

                // if remote file exists and is newer, don't cache
                RemoteFile f = remoteFiles.Where(r => r.Name == Path.GetFileName(file)).FirstOrDefault();
                if (f != null && f.CreatedTime >= GetFileTimeUtc(file))
                {
                    cache = false;
                }

                if (cache)
                {
                    // Copy file to cache folder
                    try
                    {
                        Trace.WriteLine("Update cache file: " + file);
                        File.Copy(file, destinationFile, true);
                        File.SetLastWriteTimeUtc(destinationFile, GetFileTimeUtc(file));
                    }
                    catch (Exception ex)
                    {
                        Trace.Write(ex.Message);
                    }
                }
            }
            Trace.WriteLine("UpdateCacheFolder time: " + (DateTime.Now - now).TotalSeconds);
        }

        private bool DoDownload(BackgroundWorker worker)
        {
            bool success = false;
            try
            {

                List<RemoteFile> remoteFiles = folderAPI.GetListOfFiles(remoteFolder);

                List<string> filesToDownload = new List<string>();
                List<string> downloadLocations = new List<string>();

                foreach (RemoteFile f in remoteFiles)
                {
                    if (!IsPlainFileName(f.Name))
                    {
                        Trace.WriteLine("Skip remote file with invalid name: " + f.Name);
                        continue;
                    }
                    // Download when the name is unknown locally or the recorded local time is
                    // earlier than the server's creation time.
                    if (!localFiles.ContainsKey(f.Name) || localFiles[f.Name] < f.CreatedTime)
                    {
                        if (localFiles.ContainsKey(f.Name))
                        {
                            Trace.WriteLine(string.Format("Download: {0} {1} newer than {2}", f.Name,
                                            f.CreatedTime, localFiles[f.Name]));
                        }
                        // Files are fetched by GUID plus the name's extension, so GUID g1 with
                        // name notes.txt gives the server URL followed by files/get/g1.txt.
                        filesToDownload.Add(fileServerUrl + string.Format("files/get/{0}", f.GUID) + Path.GetExtension(f.Name));
                        downloadLocations.Add(localFolder + f.Name);
                    }
                }

                if (filesToDownload.Count == 0)
                {
                    Trace.WriteLine("no new file to download");
                }


                // Downloads land in the Cache folder first, so a failed or cancelled run leaves no
                // partial file in the local folder.
                List<string> tempLocations = new List<string>();
                foreach (string localName in downloadLocations)
                {
                    tempLocations.Add(Path.Combine(CacheFolder, Path.GetFileName(localName)));
                }

                // With nothing to fetch, this returns true at once and the copy loop below has
                // nothing to do.
                success = downloadClient.DownloadFiles(filesToDownload, tempLocations, worker);
                if (!success)
                {
                    error = downloadClient.Error;
                }
                else
                {
                    for (int i = 0; i < downloadLocations.Count; i++)
                    {
                        try
                        {
                            Trace.WriteLine("Copy: " + tempLocations[i] + " -> " + downloadLocations[i]);
                            File.Copy(tempLocations[i], downloadLocations[i], true);

                            string fileName = Path.GetFileName(downloadLocations[i]);
                            RemoteFile remoteFile = remoteFiles.Where(f => f.Name == fileName).FirstOrDefault();
                            // Recording and stamping the server's creation time means the next
                            // scan reads back the same value, so the file is neither downloaded
                            // again nor treated as newer for upload.
                            localFiles[fileName] = remoteFile.CreatedTime;
                            File.SetLastWriteTimeUtc(Path.Combine(localFolder, fileName), remoteFile.CreatedTime);

                            File.Delete(tempLocations[i]);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("Cache file error: " + downloadLocations[i] + ex.Message);
                            // A failed copy marks the run as failed, but the loop continues with
                            // the remaining files.
                            success = false;
                            error = ex;
                            File.Delete(tempLocations[i]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                success = false;
                error = ex;
            }
            return success;
        }


        /// <summary>
        /// Runs the scan, the upload and then the download, in that order. A failed scan or upload
        /// returns false at once with Error set; otherwise the result is the last step's outcome.
        /// Uploading first sends and removes pending cache copies before the download step reuses
        /// that folder for staging.
        /// </summary>
        public bool Sync(BackgroundWorker worker)
        {
            try
            {
                Trace.WriteLine("ScanFolder");
                ScanFolder();

            }
            catch (Exception ex)
            {
                Trace.WriteLine("ScanFolder failed: " + ex.Message);
                error = ex;
                return false;
            }
            worker.ReportProgress(0, "Uploading files");
            bool success = true;
            if (uploadEnabled)
            {
                success = DoUpload(worker);
                if (!success) return false;
            }
            if (downloadEnabled)
            {
                worker.ReportProgress(0, "Downloading files");
                success = DoDownload(worker);
            }
            return success;
        }
    }

}
