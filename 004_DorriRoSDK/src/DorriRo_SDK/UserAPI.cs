/*
 * Fetches the friend list and a named user's profile from the server as JSON and turns them into
 * RemoteUser objects. Each call takes a URL from Globals.Instance and passes it through the
 * inherited AddAuthentication. It then reads the page with NetworkUtils.ReadPage and checks the
 * reply's status field. A null reader or a status other than "ok" ends in an exception rather than
 * an empty result.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.IO;


namespace DorriRo_SDK
{
    public class UserAPI : WebAPI
    {

        public UserAPI(string usr, string pwd) : base(usr, pwd)
        {}

        public List<RemoteUser> GetFriends()
        {
			List<RemoteUser> list = new List<RemoteUser>();
            StreamReader sr = NetworkUtils.ReadPage(AddAuthentication(Globals.Instance.GetFriendsURL));
            if (sr != null) {
                string text = sr.ReadToEnd();
                Console.WriteLine(text);
                JObject root = JObject.Parse(text);
                // When the status is not "ok", the server's error text is carried in the exception
                // message.
                if (root["status"].ToString() != "ok") {
                    throw new Exception("GetFriends returned failed, error " + root["error"].ToString());
                }

                JArray items = (JArray)root["friends"];
                // The friends array is converted in one step, with each item mapped through
                // RemoteUser's JsonProperty key names.
                list = items.ToObject<List<RemoteUser>>();
                return list;
            }
            throw new Exception("Failed to GetFriends");

        }

        public RemoteUser GetUserProfile(string account)
        {
            // GetProfileURL is used as a format string; the account is placed into it before
            // authentication is added.
            string url = string.Format(Globals.Instance.GetProfileURL, account);
            Console.WriteLine("GetUserProfile url = " + url);
            url = AddAuthentication(url);

            StreamReader sr = NetworkUtils.ReadPage(url);
            if (sr != null) {
                string text = sr.ReadToEnd();
                Console.WriteLine(text);

                JObject root = JObject.Parse(text);
                if (root["status"].ToString() != "ok") {
                    throw new Exception("GetUserProfile returned failed, error " + root["error"].ToString());
                }

                RemoteUser user = new RemoteUser();
                user.Username = root["username"].ToString();
                user.Fullname = root["full_name"].ToString();
                user.PhotoURL = root["photo"].ToString();

                // Country and school are copied only when their keys are present; username,
                // full_name and photo are read unconditionally.
                if (root["country"] != null)
                    user.Country = root["country"].ToString();
                if (root["school"] != null)
                    user.School = root["school"].ToString();

                return user;
            }
            throw new Exception("Failed to GetUserProfile");
        }
    }

}
