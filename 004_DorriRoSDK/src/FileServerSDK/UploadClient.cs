/*
 * Drives FileAPI from a BackgroundWorker. Each call subscribes to the upload events, starts the
 * upload and polls every millisecond until the completion or error handler clears a local flag or
 * the worker asks to cancel. Progress fractions become percentages for ReportProgress, and the
 * last error is kept in Error for the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.CodeDom;
using System.Threading;
using DorriRo_SDK;

namespace FileServerSDK
{
    public class UploadClient
    {
        /// <summary>
        /// Assigned from the SDK's error events, which run on the upload thread; it is never
        /// cleared, so it can still hold an error from an earlier call.
        /// </summary>
        Exception error;

        public Exception Error { get { return error; }}

        string userName;
        string password;
        string fileServerUrl;

        public UploadClient(string serverUrl, string userName, string password)
        {
            this.fileServerUrl = serverUrl;
            this.userName = userName;
            this.password = password;
        }

        /// <summary>
        /// Blocks the calling worker thread until the upload ends. url is written only on success,
        /// with the download link the server returned when the session was created.
        /// </summary>
        public bool UploadFile(string file, string remoteFolder, BackgroundWorker worker, ref string url)
        {
            Logger.Instance.Log("UploadFile: " + file);
            worker.ReportProgress(0, "Uploading, please wait...");
            var sdk = new FileAPI(fileServerUrl, userName, password);
            sdk.UploadProgressUpdated += (obj, args) =>
            {
                // Progress arrives as a fraction, so 0.37 is reported as 37 percent.
                worker.ReportProgress((int)(args.Progress * 100), "Uploading, please wait...");
            };

            var uploading = true;
            var success = false;

            sdk.UploadCompleted += (obj, args) =>
                {
                    success = true;
                    uploading = false;
                };

            sdk.UploadErrorOccured += (obj, args) =>
                {
                    error = new Exception(args.Error);
                    uploading = false;
                };

            sdk.UploadAsync(file, remoteFolder);

            // A cancel request leaves the loop at once without waiting for the upload thread to
            // finish, and the result is whatever success holds at that moment.
            while (uploading)
            {
                Thread.Sleep(1);
                if (worker.CancellationPending)
                {
                    sdk.Cancel();
                    break;
                }
            }

            if (success)
            {
                url = sdk.ClientFileInfo.Link;
                Logger.Instance.Log("Upload completed " + url);
            }
            else
            {
                Logger.Instance.Log("Upload failed");
            }

            return success;
        }


                /// <summary>
                /// Uploads the files in order through one FileAPI instance and stops at the first
                /// file that does not complete. It returns true for an empty list, and otherwise
                /// whether the last attempted file succeeded.
                /// </summary>
                public bool UploadFiles(List<string> files, string remoteFolder, BackgroundWorker worker)
        {
            Logger.Instance.Log("UploadFiles file count: " + files.Count);
            worker.ReportProgress(0, "Uploading, please wait...");
            
            if (files.Count == 0) return true;
            
            var sdk = new FileAPI(fileServerUrl, userName, password);
            sdk.UploadProgressUpdated += (obj, args) =>
            {
                worker.ReportProgress((int)(args.Progress * 100), "Uploading, please wait...");
            };

            var uploading = true;
            var fileSuccess = false;

            sdk.UploadCompleted += (obj, args) =>
            {
                fileSuccess = true;
                uploading = false;
            };

            sdk.UploadErrorOccured += (obj, args) =>
            {
                error = new Exception(args.Error);
                uploading = false;
            };

            foreach (var file in files)
            {
                Logger.Instance.Log("Upload File: " + file);
                // Both flags are reset before each file because the same handlers serve every
                // upload in the loop.
                uploading = true;
                fileSuccess = false;
                // Passing the path replaces ClientFileInfo with a new UploadInfo for this file.
                sdk.UploadAsync(file, remoteFolder);

                while (uploading)
                {
                    Thread.Sleep(1);
                    if (worker.CancellationPending)
                    {
                        sdk.Cancel();
                        break;
                    }
                }

                if (!fileSuccess)
                {
                    Logger.Instance.Log("Upload Failed");
                    break;
                }

                Logger.Instance.Log("Upload completed");
            }
            return fileSuccess;
        }
    }
}
