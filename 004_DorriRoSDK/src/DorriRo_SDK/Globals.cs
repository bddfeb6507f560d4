/*
 * Holds the SDK's shared settings in one lazily created instance: the server base addresses, the
 * endpoint URLs built from them, and the local folders for account data, stories and temporary
 * files. Each endpoint property is rebuilt on every read by appending a path to ServerURL, so
 * changing ServerURL moves them all at once. The ServerURL setter adds a trailing slash so that
 * this concatenation gives a proper path. Endpoints containing {0} are templates to be filled with
 * string.Format before a request. StoriesFolder falls back to a default under the common
 * application data folder until a custom path is set.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace DorriRo_SDK {
	public class Globals {
		#region Singleton
		/// <summary>
		/// Backing field for Instance; it is public, so assigning it directly replaces the shared
		/// instance every caller sees.
		/// </summary>
		public static Globals inst;
		#endregion

		#region Connection string
		/* The Globals is basically the main storage of all global parameters used in the code,
		 * including defaults and settings variables */
		private string serverURL = 
			"http://www.storyhost.example/api2/";
		private string fileServerURL = 
			"http://media.storyhost.example/";
		/// <summary>
		/// The setter adds a missing trailing slash, so "api" becomes "api/" and AccountURL then
		/// reads "api/account" rather than "apiaccount".
		/// </summary>
		public string ServerURL {
			get { return serverURL; }
			set { 
				serverURL = value; 
				if (!serverURL.EndsWith("/")) {
					serverURL += "/";
				}
			}
		}

		/// <summary>
		/// Stored exactly as given; unlike ServerURL, no trailing slash is added.
		/// </summary>
		public string FileServerURL {
			get { return fileServerURL; }
			set { 
				fileServerURL = value;  
			}
		}
		/* this is where we set the file transfer server and not the actual server 
		 * since both may not be the same address, so two different strings must be used.
		 * This is very usefull is loadbalanced servers infrastructure */
		
		#endregion

		#region Specific URLs
		public string AccountURL			{ get { return ServerURL + "account"; } }
		public string SaltURL				{ get { return ServerURL + "salt"; } }
		public string CounterURL			{ get { return ServerURL + "counter.php"; } }
		public string RegisterURL			{ get { return ServerURL + "register"; } }
		public string ResetPasswordURL		{ get { return ServerURL + "reset_password"; } }
		#endregion

		#region Globals Methods and Variables

		/// <summary>
		/// Built on each read from the machine-wide common application data folder and ends in a
		/// separator, so file and folder names can be appended directly.
		/// </summary>
		public string MyAppDataFolder {
			get {
				return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GalneRo\\Dorriro\\";
			}
		}

		public string AccountFile2 {
			get { return MyAppDataFolder + "\\account.xml"; }
		}

		private string storiesFolder = "";

		/// <summary>
		/// An empty backing value means no custom folder has been set.
		/// </summary>
		public bool IsCustomStoriesFolder {
			get { return storiesFolder != ""; }
		}

		public string DefaultStoriesFolder {
			get { return MyAppDataFolder +  "Stories\\"; }
		}

		public string StoriesFolder {
			get {
				if (storiesFolder == "") {
					return this.DefaultStoriesFolder;
				} else {
					return storiesFolder;
				}
			}
			// Adds a backslash unless the value already ends in either separator, so "D:\Stories"
			// becomes "D:\Stories\"; assigning an empty string brings back DefaultStoriesFolder.
			set {
				storiesFolder = value;
				if (storiesFolder != "" && !storiesFolder.EndsWith("\\") && !storiesFolder.EndsWith("/")) {
					storiesFolder += "\\";
				}
			}
		}

		/// <summary>
		/// A subfolder of the system temp path; AllStoriesFile is placed here.
		/// </summary>
		public string MyAppTempDir {
			get {
				return Path.GetTempPath() + "Dorriro\\";
			}
		}
		#endregion



		#region Story URLs
		public string AllStoriesURL			{ get { return ServerURL + "all_stories"; } }
		public string MyStoriesURL			{ get { return ServerURL + "my_stories"; } }

		public string AllStoriesFile {
			get { return MyAppTempDir + "all_stories.xml"; }
		}
		#endregion

		#region Friends and Profile
		public string GetFriendsURL			{ get { return ServerURL + "get-friends"; } }
		/// <summary>
		/// {0} takes the account value through string.Format before the request is made.
		/// </summary>
		public string GetProfileURL			{ get { return ServerURL + "get-profile?account={0}"; } }
		#endregion

		#region Projects
		public string CreateProjectURL		{ get { return ServerURL + "projects/create"; } }
		public string ListProjectsURL		{ get { return ServerURL + "projects/list"; } }
		/// <summary>
		/// In this and the casting and notification URLs below, {0} is the project identifier.
		/// </summary>
		public string GetProjectDetailsURL	{ get { return ServerURL + "projects/{0}"; } }
		public string AddCastingURL			{ get { return ServerURL + "projects/{0}/add-casting"; } }
		public string RemoveCastingURL		{ get { return ServerURL + "projects/{0}/remove_casting"; } }
		public string RejectCastingURL		{ get { return ServerURL + "projects/{0}/reject_casting"; } }
		public string NotificationsURL		{ get { return ServerURL + "projects/notifications"; } }
		public string AddNotificationURL	{ get { return ServerURL + "projects/{0}/add-notification"; } }
		#endregion

		#region Retold
		public string ListRetoldURL			{ get { return ServerURL + "retold_stories"; } }
		public string RetoldScriptURL		{ get { return ServerURL + "retold_script"; } }
		#endregion

		#region Moderation
		public string SubscribeURL			{ get { return ServerURL + "stories/subscribe"; } }

		/// <summary>
		/// A fixed address not derived from ServerURL, so setting ServerURL does not change it.
		/// </summary>
		public string SubscriptionsURL		{ get { return "http://storyhost.example/account/subscription";} }


		public string SubmitBugsURL			{ get { return ServerURL + "submit_error"; } }
		#endregion

		#region Video
		public string PostVideoURL			{ get { return ServerURL + "post_video"; } }
		#endregion



		/// <summary>
		/// Creates the instance on first read and returns that same object on every later read.
		/// </summary>
		public static Globals Instance {
			get {
				if (inst == null) {
					inst = new Globals();
				}
				return inst;
			}
		}
	}
}
