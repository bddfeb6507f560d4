/*
 * A plain data holder for a project kept on the server: its identifiers, name, owner, dates,
 * recording counts, the linked story and two casting maps keyed by string. FileServer always holds
 * a trailing slash, so file paths can be appended to it directly.
 */
using System;
using System.Collections.Generic;

namespace DorriRo_SDK {
	public class RemoteProject {
		public long ProjectID { get; set; }
        public string StoryFile { get; set; }

		private long retoldId;
		public long RetoldID { set { retoldId = value; } get { return retoldId; } }

		public string FolderID { get; set; }
		public string Name {get; set; }
		public string Owner {get; set; }
		public string OwnerFullName { get; set; }
		public DateTime LastUpdated { get; set; }
		public DateTime CreationDate { get; set; }
		private string fileServer = "http://media.storyhost.example/";
		/// <summary>
		/// For example, "host" is stored as "host/"; a value already ending in a slash is kept
		/// unchanged.
		/// </summary>
		public string FileServer { get { return fileServer; } set { fileServer = value; if (!fileServer.EndsWith("/")) { fileServer += "/"; } } }
		public int RecordedScenes { get; set; }
		public int RecordedCharacters { get; set; }

		public SeldaDex.Story Story { get; set; }
		public Dictionary<string, string> CastingNames { get; set; } 
		public Dictionary<string, string> CastingAccounts { get; set; } 

		public bool IsDownloaded { get; set; }
	}
}
