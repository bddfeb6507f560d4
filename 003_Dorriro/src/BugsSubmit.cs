/*
 * Sends error reports to web endpoints through one instance that is created when it is first
 * needed. SubmitLog posts the app name with its version, the account user name, an error name and
 * free text to the URL held by the running App. SubmitFiles joins the text of the given files into
 * one report and passes it to SubmitLog. AutoSubmit posts a message with account details and the
 * version to a separate bug URL from the SDK globals.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Specialized;
using System.Diagnostics;

namespace Dorriro
{
    public class BugsSubmit
    {
        /// <summary>
        /// Stays null until Instance is first read; every later read returns the same object.
        /// </summary>
        static BugsSubmit inst = null;
        public static BugsSubmit Instance
        {
            get
            {
                if(inst==null)
                    inst = new BugsSubmit();

                return inst;
            }
        }



        public void SubmitLog(string ErrName, string content)
        {
            App app = (App)System.Windows.Application.Current;

            string URL = app.SubmitLogsURL;
          
            // The version is appended to the fixed prefix, so reports from different releases can
            // be told apart.
            string AppName="DorriRo "+ AutoUpdate.GetCurrentVersion();

            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("appName", AppName);
            nvc.Add("userName", DorriRo_SDK.Account.Instance.UserName);
            nvc.Add("errName", ErrName);
            nvc.Add("content", content);

            DorriRo_SDK.NetworkUtils.PostRequest(URL, nvc);
        }


        #region auto submit
        public void AutoSubmit(string message)
        {
            // Accounts with a status below 1 send nothing. Any exception from building or posting
            // the request is only written to the trace output and is never rethrown.
            if (DorriRo_SDK.Account.Instance.Status < 1)
                return;

            try
            {
                App app = (App)System.Windows.Application.Current;

                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("usr", DorriRo_SDK.Account.Instance.UserName);
                nvc.Add("pw", DorriRo_SDK.Account.Instance.Password);
                nvc.Add("version", AutoUpdate.GetCurrentVersion());
                nvc.Add("message", message);
                nvc.Add("file_url", "");
                DorriRo_SDK.NetworkUtils.PostRequest(DorriRo_SDK.Globals.Instance.SubmitBugsURL, nvc);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Copies the file to a new temp file, overwriting it, reads all text from the copy and
        /// then deletes the copy.
        /// </summary>
        String ReadFile(string fileName)
        {
            String tmpPath = System.IO.Path.GetTempFileName();
            System.IO.File.Copy(fileName, tmpPath, true);
            System.IO.StreamReader rdr = new System.IO.StreamReader(tmpPath);
            string str = rdr.ReadToEnd();
            rdr.Close();
            System.IO.File.Delete(tmpPath);
            return str;
        }

        public void SubmitFiles(string ErrorName, string[] files)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string file in files)
            {
                // Missing files are skipped without notice. Each existing file gets a "==name==="
                // header line before its text, so an empty or all-missing list still submits an
                // empty log.
                if (System.IO.File.Exists(file))
                {
                    sb.Append("==" + System.IO.Path.GetFileName(file) + "==================================\r\n");
                    sb.Append(ReadFile(file));
                }
            }

            SubmitLog(ErrorName, sb.ToString());
        }

        #endregion
    }
}
