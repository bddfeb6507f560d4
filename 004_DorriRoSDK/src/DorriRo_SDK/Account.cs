/*
 * Holds one process-wide login. Instance creates the Account on first use, and callers then fill
 * in UserName and Password. Authenticate sends those credentials to the account URL, saves the
 * reply to a local file and reads it back through ReadAccountFromFile2. That read sets Status to 1
 * or 0 from the reply's status attribute, and may replace the credentials, the full name and the
 * global file server URL with values from the file. Status starts at -1 and returns to -1 when
 * authentication throws; other classes check Status > 0 before using the credentials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Diagnostics;
using System.Collections.Specialized;

namespace DorriRo_SDK
{
    public class Account
    {
        private static Account instance;
        public static Account Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Account();
                }
                return instance;
            }
        }

        public string UserName { get; set; }
        public string Password { get; set; }
        public string FullName { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// -1 means not yet checked or the last Authenticate threw, 0 means the saved reply lacked
        /// status="1", and 1 means the account was accepted.
        /// </summary>
        private int status = -1;
        public int Status { get { return status; } }

        private List<int> expiredPacks = new List<int>();
        public List<int> ExpiredPacks { get { return expiredPacks; } }

        /// <summary>
        /// initialize Account object with default username and password
        /// </summary>
        public Account()
        {
            UserName = "";
            Password = "";
            Version = "";
            FullName = "";
        }

        public void Authenticate()
        {
            try
            {
                // User name and password are percent-escaped, while Version is appended exactly as
                // given.
                string url = Globals.Instance.AccountURL + "?usr=" + Uri.EscapeDataString(UserName) + "&pw=" + Uri.EscapeDataString(Password);
                if (Version != "")
                {
                    url += "&version=" + Version;
                }
                // The tick count makes every request URL distinct, so no cached reply is reused.
                url += "&nocache=" + DateTime.Now.Ticks;

                NetworkUtils.DownloadPage(url, Globals.Instance.AccountFile2);
                // Passing true lets the freshly saved reply decide Status; if the file is absent,
                // Status keeps its previous value.
                ReadAccountFromFile2(true);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                status = -1;
            }
        }

        /// <summary>
        /// Returns the trimmed body of the salt page for UserName, or an empty string on any
        /// failure, so an empty result can mean either an empty salt or a failed request.
        /// </summary>
        public string GetSalt()
        {
            try
            {
                string url = Globals.Instance.SaltURL + "?usr=" + Uri.EscapeDataString(UserName) + "&nocache=" + DateTime.Now.Ticks;
                StreamReader reader = NetworkUtils.ReadPage(url);
                string saltStr = reader.ReadToEnd().Trim();
                reader.Close();

                return saltStr;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// read user name and password
        /// </summary>
        /// <param name="checkStatus">check user's access status if true</param>
        /// <returns>true is read success</returns>
        public bool ReadAccountFromFile2(bool checkStatus)
        {
            Trace.WriteLine("ReadAccountFromFile2");
            try
            {
                XDocument xAccount = null;
                // The method returns true whenever this outer block completes, including when the
                // file is missing or fails to parse, because parse errors are caught by the inner
                // handler and only logged.
                if (File.Exists(Globals.Instance.AccountFile2))
                {
                    try
                    {
                        xAccount = XDocument.Load(Globals.Instance.AccountFile2);
                        Trace.WriteLine("Account.xml exists and valid");
                        if (checkStatus)
                        {
                            // Status becomes 1 only for a root attribute whose value is exactly 1;
                            // any other value, or no attribute, gives 0.
                            if (xAccount.Root.Attribute("status") != null &&
                                xAccount.Root.Attribute("status").Value == "1")
                            {
                                status = 1;
                            }
                            else
                            {
                                status = 0;
                            }
                        }
                        // XDocument.Element returns the root only when it is named account;
                        // otherwise xact is null and the next line throws into the inner catch,
                        // after Status has already been set.
                        XElement xact = xAccount.Element("account");
                        // A missing user or password element throws here; fields assigned before
                        // the throw keep their new values and the rest keep their old ones.
                        UserName = xact.Elements("user").FirstOrDefault().Value;
                        Password = xact.Elements("password").FirstOrDefault().Value;
                        if (xact.Elements("name").FirstOrDefault() != null)
                        {
                            FullName = xact.Elements("name").FirstOrDefault().Value;
                        }
                        
                        // An optional publish_url element overrides the global file server URL for
                        // the rest of the process.
                        var url = xact.Elements("publish_url").FirstOrDefault();
                        if (url != null)
                        {
                            Globals.Instance.FileServerURL = url.Value;
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.ToString());
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                return false;
            }
        }


        public void Register(string firstName, string lastName, string email, string password)
        {
            var nvc = new NameValueCollection();
            nvc.Add("first_name", firstName);
            nvc.Add("last_name", lastName);
            nvc.Add("email", email);
            nvc.Add("password", password);
            string ret = NetworkUtils.PostRequest(Globals.Instance.RegisterURL, nvc);
            // Any reply not starting with FAIL: counts as success; for example FAIL:Email taken
            // throws an exception whose message is Email taken.
            if (ret.StartsWith("FAIL:"))
            {
                throw new Exception(ret.Substring("FAIL:".Length));
            }
        }

        public void ResetPassword(string email)
        {
            var nvc = new NameValueCollection();
            nvc.Add("email", email);
            string ret = NetworkUtils.PostRequest(Globals.Instance.ResetPasswordURL, nvc);
            Trace.WriteLine("reset password @: " + Globals.Instance.ResetPasswordURL);
            if (ret.StartsWith("FAIL:"))
            {
                throw new Exception(ret.Substring("FAIL:".Length));
            }
        }
    }
}
