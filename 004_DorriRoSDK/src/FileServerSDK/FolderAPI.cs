using System;

using FileServerSDK.Models;
using DorriRo_SDK;

namespace FileServerSDK
{
    public class FolderAPI : WebAPI
    {
        private string serverUrl;
        public FolderAPI(string serverUrl, string usr, string pwd)
            : base(usr, pwd)
        {
            this.serverUrl = serverUrl;
            if (serverUrl.EndsWith("/"))
            {
                this.serverUrl = serverUrl.Substring(0, serverUrl.Length - 1);
            }
        }

    }
}
