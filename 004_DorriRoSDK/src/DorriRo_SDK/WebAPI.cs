using System;
using System.Collections.Specialized;

namespace DorriRo_SDK
{
    public class WebAPI
    {
        private string usr;
        private string pwd;

        public WebAPI(string usr, string pwd)
        {
            this.usr = usr;
            this.pwd = pwd;
        }

        protected string AddAuthentication(string url)
        {
            // "a?x=1" becomes "a?x=1&usr=...&pw=..."; "a" becomes "a?usr=...&pw=..."; both values
            // are escaped.
            return url + (url.Contains("?") ? "&" : "?") + "usr=" + Uri.EscapeDataString(usr) + "&pw=" + Uri.EscapeDataString(pwd);
        }

        protected void AddAuthentication(NameValueCollection values)
        {
            // Encoded with the rest of the form by UploadValues.
            values.Add("usr", usr);
            values.Add("pw", pwd);
        }
    }
}
