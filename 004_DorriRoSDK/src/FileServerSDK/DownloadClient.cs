/*
 * Downloads a list of files one after another with HTTP credentials, blocking the calling
 * background worker while each transfer runs. Each file starts as an asynchronous WebClient
 * download. Its completion handler sets flags that a polling loop waits on, which lets the loop
 * check for cancellation in between. The run stops at the first failed or cancelled file, deletes
 * that file's partial output and returns false; names of files saved before that point remain in
 * DownloadedFiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace FileServerSDK
{
    public class DownloadClient
    {
        /// <summary>
        /// Holds the last transfer error; it is reset at the start of each run and stays null on
        /// cancellation.
        /// </summary>
        private Exception error;
        public Exception Error { get { return error; } }

        public List<string> DownloadedFiles { get { return downloadedFiles; } }
        List<string> downloadedFiles = new List<string>();
        string userName;
        string password;
        public DownloadClient(string userName, string password)
        {
            this.userName = userName;
            this.password = password;
        }

        /// <summary>
        /// download remote files and save to specified locations
        /// </summary>
        /// <param name="remoteFiles"></param>
        /// <param name="localFiles"></param>
        public bool DownloadFiles(List<string> remoteFiles, List<string> localFiles, BackgroundWorker worker)
        {
            error = null;
            // The two lists pair up by index, so a length mismatch is rejected before anything
            // starts.
            if (remoteFiles.Count != localFiles.Count)
                throw new Exception("DownloadFiles invalid arguments!");

            // An empty list succeeds without touching DownloadedFiles, so it keeps the previous
            // run's names.
            if (remoteFiles.Count == 0) return true;

            WebClient wc = new WebClient();
            wc.Credentials = new NetworkCredential(userName, password);
            downloadedFiles = new List<string>();

            bool downloading = true;

            bool success = false;
            // One handler serves every file; the loop resets both flags before starting each
            // download.
            wc.DownloadFileCompleted += (obj, args) =>
                {
                    // A cancelled transfer leaves success false but records no error.
                    if (args.Error == null && !args.Cancelled)
                    {
                        success = true;
                    }
                    else if (args.Error != null)
                    {
                        error = args.Error;
                        Trace.WriteLine(args.Error.Message);
                        Trace.WriteLine(args.Error.ToString());
                    }
                    downloading = false;
                };

            for (int i = 0; i < remoteFiles.Count; i++)
            {
                string file = remoteFiles[i];
                string local = localFiles[i];
                success = false;
                downloading = true;

                Trace.WriteLine("Downloading " + file);
                wc.DownloadFileAsync(new Uri(file), local);

                while (downloading)
                {
                    Thread.Sleep(1);
                    if (worker.CancellationPending)
                    {
                        wc.CancelAsync();
                        // The completion handler runs once the file is closed, so it can be deleted below.
                        while (downloading) Thread.Sleep(1);
                        break;
                    }
                }

                if (!success)
                {
                    Trace.WriteLine("Download failed");
                    try
                    {
                        File.Delete(local);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.ToString());
                    }
                    break;
                }
                downloadedFiles.Add(Path.GetFileName(local));
                // Multiplying before dividing keeps the percentage whole: with 3 files, the second
                // reports 200/3 = 66.
                worker.ReportProgress(100 * (i + 1)/ remoteFiles.Count);
            }
            wc.Dispose();
            return success;
        }
    }
}
