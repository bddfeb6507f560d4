/*
 * Uploads a local file to a file server in segments of up to 512 KB on a background thread, and
 * can delete a remote file. UploadAsync starts UploadThread, which either opens a new server
 * session (when ClientFileInfo has no Guid) or asks the server where an earlier session stopped.
 * It then reads the file from that offset and posts each segment to an URL carrying the session
 * GUID and the current offset. ClientFileInfo, IsCanceling, WorkerThread and errorMessage are
 * shared between the caller's thread and the worker. The request helpers report failure by
 * returning false and leaving text in errorMessage, which UploadThread passes on through
 * UploadErrorOccured; every upload event is raised on the worker thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using System.Collections.Specialized;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorriRo_SDK;
using FileServerSDK.Models;
using System.Security.Cryptography;


namespace FileServerSDK
{
    /// <summary>
    /// The credentials go to the base class, and its AddAuthentication is applied to every request
    /// this class builds, either to a form collection or to an URL.
    /// </summary>
    public class FileAPI : WebAPI
    {
        /// <summary>
        /// Length of every uploading segment is 512KB
        /// </summary>
        const int FileSegmentLength = 512 * 1024;
        /// <summary>
        /// Request paths such as "files/create" are appended directly, so this must end with a
        /// slash for the paths to join correctly.
        /// </summary>
        private string serverUrl;
        /// <summary>
        /// Holds the last failure text, written by the request helpers or by the worker's catch
        /// block and read when UploadErrorOccured is raised; it is never cleared between uploads.
        /// </summary>
        private string errorMessage;

        /// <summary>
        /// Indicates an error occurs during upload
        /// </summary>
        public event EventHandler<UploadEventArgs> UploadErrorOccured;
        /// <summary>
        /// Indicates the upload is started (after initalized)
        /// </summary>
        public event EventHandler<UploadEventArgs> UploadStarted;
        /// <summary>
        /// Indicates the upload is completed
        /// </summary>
        public event EventHandler<UploadEventArgs> UploadCompleted;
        /// <summary>
        /// Indicates the upload is canceled
        /// </summary>
        public event EventHandler<UploadEventArgs> UploadCanceled;
        /// <summary>
        /// Indicates the upload progress
        /// </summary>
        public event EventHandler<UploadEventArgs> UploadProgressUpdated;
        /// <summary>
        /// Indicates a new upload session is initializing
        /// </summary>
        public event EventHandler<UploadEventArgs> UploadInitalizing;
        /// <summary>
        /// Indicates a old upload session is resuming
        /// </summary>
        public event EventHandler<UploadEventArgs> UploadResuming;

        /// <summary>
        /// Uploading info: GUID, FileName, Offset, Content-Length, Content-Type
        /// </summary>
        public UploadInfo ClientFileInfo { get; set; }
        /// <summary>
        /// Working thread when a file is being uploaded, null if no file is uploading
        /// </summary>
        public Thread WorkerThread { get; private set; }
        /// <summary>
        /// true if a file is being uploaded
        /// </summary>
        public bool IsBusy
        {
            // The worker clears WorkerThread on each of its exit paths after raising its final
            // event, so this becomes false only once those events have been delivered.
            get { return WorkerThread != null; }
        }
        /// <summary>
        /// true if the action of canceling is requested
        /// </summary>
        public bool IsCanceling { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileAPI"/> class
        /// </summary>
        /// <param name="serverUrl">the URL of the file server</param>
        /// <param name="usr">The username</param>
        /// <param name="pwd">The password</param>
        public FileAPI(string serverUrl, string usr, string pwd)
            : base(usr, pwd)
        {
            this.serverUrl = serverUrl;
        }

        /// <summary>
        /// Upload the source file to the remote folder on server
        /// </summary>
        /// <param name="filePath">Path of local file</param>
        /// <param name="remoteFolderGUID">GUID of the remote folder on server, optional</param>
        public bool UploadAsync(string filePath, string remoteFolderGUID)
        {
            // Only one upload per instance at a time; a call while the worker is still running
            // returns false and starts nothing.
            if (WorkerThread != null)
                return false;

            // Reset here so that a cancel left over from a previous upload does not stop this one
            // immediately.
            IsCanceling = false;

            // With a null path the existing ClientFileInfo is kept, so if it already has a Guid
            // the worker resumes that session instead of creating a new one.
            if (filePath != null)
                ClientFileInfo = new UploadInfo(filePath);

            WorkerThread = new Thread(UploadThread);
            // The folder GUID travels as the thread start argument and is cast back to a string in
            // UploadThread.
            WorkerThread.Start(remoteFolderGUID);

            return true;
        }

        /// <summary>
        /// Cancel a uploading action, do nothing if no file is uploading
        /// </summary>
        public void Cancel()
        {
            // Only raises the flag; the worker checks it before each segment, so a segment already
            // being sent still finishes.
            if (!IsBusy)
                return;

            IsCanceling = true;
        }

        /// <summary>
        /// Working thread for uploading
        /// </summary>
        protected void UploadThread(object param)
        {
            // A null Guid means no session exists on the server yet; otherwise the server is asked
            // how far the previous session got.
            string remoteFolderGUID = ((string)param);
            if (ClientFileInfo.Guid == null)
            {
                if (UploadInitalizing != null)
                    UploadInitalizing(this, new UploadEventArgs(0));

                if (!NewUploadSession(remoteFolderGUID))
                {
                    if (UploadErrorOccured != null)
                        UploadErrorOccured(this, new UploadEventArgs(errorMessage));
                    // Cleared on this early exit too, so IsBusy turns false and a later
                    // UploadAsync can start.
                    WorkerThread = null;

                    return;
                }

                if (UploadStarted != null)
                    UploadStarted(this, new UploadEventArgs(0));
            }
            else
            {
                if (UploadResuming != null)
                    UploadResuming(this, new UploadEventArgs(0));

                if (!ResumeUploadSession())
                {
                    if (UploadErrorOccured != null)
                        UploadErrorOccured(this, new UploadEventArgs(errorMessage));
                    WorkerThread = null;

                    return;
                }

                // Reports the fraction already stored on the server, e.g. an offset of 1,048,576
                // in a 4,194,304-byte file gives 0.25.
                if (UploadStarted != null)
                    UploadStarted(this, new UploadEventArgs(((double)ClientFileInfo.Offset) / ClientFileInfo.ContentLength));
            }

            try
            {
                // Start uploading the file data
                using (FileStream inputFile = File.OpenRead(ClientFileInfo.ContentPath))
                {
                    // Now skip to the offset position for some reason we stopped uploading last time
                    inputFile.Seek(ClientFileInfo.Offset, SeekOrigin.Begin);

                    var reader = new BinaryReader(inputFile);
                    // Runs until the offset reaches the file length or a cancel is requested; a
                    // zero-length file sends no segment and goes straight to the completion check.
                    while (ClientFileInfo.Offset < ClientFileInfo.ContentLength && !IsCanceling)
                    {
                        // User request to cancel
                        if (IsCanceling)
                        {
                            WorkerThread = null;
                            break;
                        }

                        // Each segment is at most FileSegmentLength bytes, e.g. a 1,200,000-byte
                        // file goes out as 524,288, 524,288 and 151,424 bytes at offsets 0,
                        // 524,288 and 1,048,576.
                        long bytesLeft = ClientFileInfo.ContentLength - ClientFileInfo.Offset;
                        long bytesToSend = bytesLeft;
                        if (bytesLeft > FileSegmentLength)
                            bytesToSend = FileSegmentLength;

                        // The cast cannot overflow because bytesToSend is capped at 524,288.
                        var data = reader.ReadBytes((int)bytesToSend);

                        // On a rejected segment the offset is not advanced, so the loop ends with
                        // Offset short of ContentLength and neither the canceled nor the completed
                        // event is raised.
                        if (!UploadData(data))
                        {
                            if (UploadErrorOccured != null)
                                UploadErrorOccured(this, new UploadEventArgs(errorMessage));

                            break;
                        }

                        // Move offset
                        ClientFileInfo.Offset += bytesToSend;

                        // Raise event
                        if (UploadProgressUpdated != null)
                            UploadProgressUpdated(this, new UploadEventArgs(((double)ClientFileInfo.Offset) / ClientFileInfo.ContentLength));
                    }

                    inputFile.Close();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
                Trace.WriteLine(e.ToString());

                // Any exception while opening, seeking or reading the file ends the loop, and
                // Offset keeps its last confirmed value.
                errorMessage = e.Message;
                if (UploadErrorOccured != null)
                    UploadErrorOccured(this, new UploadEventArgs(errorMessage));
            }

            //  User cancel
            if (IsCanceling)
            {
                if (UploadCanceled != null)
                    UploadCanceled(this, new UploadEventArgs(((double)ClientFileInfo.Offset) / ClientFileInfo.ContentLength));
            }
            else if (ClientFileInfo.Offset == ClientFileInfo.ContentLength)
            {
                // Completion needs the offset to equal the file length exactly, which happens only
                // after the last segment is accepted; a pending cancel takes precedence even when
                // that final segment already went through.
                if (UploadCompleted != null)
                    UploadCompleted(this, new UploadEventArgs(1));
            }

            // Cleared last, after the final event, so handlers still see IsBusy as true while they
            // run.
            WorkerThread = null;
        }

        /// <summary>
        /// Posts the file size, the bare file name, the last write time in UTC formatted as
        /// yyyy-MM-dd HH:mm:ss, and the credentials to files/create; on an "ok" status it stores
        /// the returned GUID, plus the download link when one is present, in ClientFileInfo.
        /// </summary>
        protected bool NewUploadSession(string remoteFolderGUID)
        {
            string url = serverUrl + "files/create";

            Trace.WriteLine("New upload: " + url + " folder: " + remoteFolderGUID);
            try
            {
                // Prepare parameters
                NameValueCollection postValues = new NameValueCollection();
                string fileName = ClientFileInfo.ContentPath;

                postValues.Add("file_size", ClientFileInfo.ContentLength.ToString());

                var utf8 = new UTF8Encoding();
                // Path.GetFileName drops the folder part, and the UTF-8 round trip leaves ordinary
                // text unchanged, so the form value is just the file's name.
                string encodedFileName = utf8.GetString(utf8.GetBytes(Path.GetFileName(fileName)));

                postValues.Add("file_name", encodedFileName);
                string dateStr = string.Format("{0:yyyy-MM-dd HH:mm:ss}", File.GetLastWriteTimeUtc(fileName));
                postValues.Add("created_time", dateStr);

                AddAuthentication(postValues);

                // folder_guid is sent only when a non-empty folder GUID was given.
                if (!string.IsNullOrEmpty(remoteFolderGUID))
                    postValues.Add("folder_guid", remoteFolderGUID);

                // Post new upload session
                string result = NetworkUtils.PostRequest(url, postValues);
                var joResponse = JObject.Parse(result);

                // A missing status or error key makes the JObject indexer return null and the
                // ToString call throw, which the catch turns into a false result carrying the
                // exception text.
                if (joResponse["status"].ToString() == "ok")
                {
                    // Get info
                    ClientFileInfo.Guid = joResponse["GUID"].ToString();
                    if (joResponse["download_link"] != null)
                        ClientFileInfo.Link = joResponse["download_link"].ToString();
                    return true;
                }
                else
                {
                    errorMessage = joResponse["error"].ToString();
                    Trace.WriteLine("NewUploadSession Remote API failed " + errorMessage);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
                Trace.WriteLine(e.ToString());

                errorMessage = e.Message;
                return false;
            }

            return false;
        }

        /// <summary>
        /// Sends one segment as a single-part multipart/form-data body to
        /// files/{guid}/upload_part/{offset}, so the URL tells the server where the bytes belong;
        /// it returns true only when the JSON reply's status is "ok".
        /// </summary>
        private bool UploadData(byte[] data)
        {
            // Start uploading
            string url = string.Format("{0}files/{1}/upload_part/{2}", serverUrl, ClientFileInfo.Guid, ClientFileInfo.Offset);
            url = AddAuthentication(url);
            var httpRequest = WebRequest.Create(url) as HttpWebRequest;

            // Cookie
            httpRequest.CookieContainer = new CookieContainer();
            httpRequest.KeepAlive = false;
            httpRequest.CookieContainer.Add(new CookieCollection());
            httpRequest.KeepAlive = true;
            httpRequest.Method = "POST";
            httpRequest.Accept = "text/html,application/xhtml+xml,*/*";

            // The boundary is built from the current clock ticks in hex, giving a new value for
            // each segment.
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x", System.Globalization.CultureInfo.InvariantCulture);

            httpRequest.ContentType = "multipart/form-data; boundary=" + boundary;

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("--{0}\r\n", boundary);
            sb.AppendFormat("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n", "file", Path.GetFileName(ClientFileInfo.ContentPath));
            sb.AppendFormat("Content-Type: {0}\r\n\r\n", ClientFileInfo.ContentType);
            byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
            byte[] tail = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

            // ContentLength must match the exact byte count written below: the UTF-8 part header,
            // the raw data and the ASCII closing boundary.
            long dataLength = head.Length + data.Length + tail.Length;

            httpRequest.ContentLength = dataLength;
            try
            {
                // Disposing the request stream completes the body before GetResponse is called.
                using (var stream = httpRequest.GetRequestStream())
                {
                    stream.Write(head, 0, head.Length);
                    stream.Write(data, 0, data.Length);
                    stream.Write(tail, 0, tail.Length);
                }

                // Get response
                var response = httpRequest.GetResponse() as HttpWebResponse;
                var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                string text = sr.ReadToEnd();
                sr.Close();

                // The reply is read as a flat string dictionary, so a missing status or error key
                // throws KeyNotFoundException, which the catch below turns into false.
                var reply = JsonConvert.DeserializeObject<Dictionary<string, string>>(text);
                if (reply["status"] == "ok")
                {
                    return true;
                }
                else
                {
                    errorMessage = reply["error"];
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
                Trace.WriteLine(e.ToString());

                errorMessage = e.Message;
            }

            return false;
        }

        /// <summary>
        /// Asks files/resume/{guid} how many bytes the server already holds and moves
        /// ClientFileInfo.Offset there, so the worker seeks to that point and carries on from it.
        /// </summary>
        protected bool ResumeUploadSession()
        {
            string url = serverUrl + "files/resume/" + ClientFileInfo.Guid;
            try
            {
                NameValueCollection postValues = new NameValueCollection();

                postValues.Add("ContentLength", ClientFileInfo.ContentLength.ToString());
                AddAuthentication(postValues);
                string result = NetworkUtils.PostRequest(url, postValues);
                var joResponse = JObject.Parse(result);

                if (joResponse["status"].ToString() == "ok")
                {
                    // An offset of 2,097,152, for example, makes the worker seek there and send
                    // the fifth 512 KB segment next.
                    ClientFileInfo.Offset = Convert.ToInt64(joResponse["offset"]);
                    return true;
                }
                errorMessage = joResponse["error"].ToString();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
                Trace.WriteLine(e.ToString());

                errorMessage = e.Message;
            }

            return false;
        }

        /// <summary>
        /// Deletes a remote file by reading the page at files/{guid}/delete with credentials added
        /// to the URL, on the caller's thread and apart from any upload state. It returns false and
        /// logs the reason when the page cannot be read or the status is not "ok".
        /// </summary>
        public bool RemoveFile(string guid)
        {
            var url = string.Format("{0}files/{1}/delete", serverUrl, guid);
            var sr = NetworkUtils.ReadPage(AddAuthentication(url));
            if (sr != null)
            {
                var joResponse = JObject.Parse(sr.ReadToEnd());
                if (joResponse["status"].ToString() == "ok")
                    return true;

                Trace.WriteLine("RemoveFile API error: " + joResponse["error"].ToString());
            }
            else
            {
                Trace.WriteLine("Failed to read page: " + url);
            }

            return false;
        }

    }
}
