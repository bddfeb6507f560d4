using System;

namespace FileServerSDK.Models
{
    /// <summary>
    /// Holds only what it is given; nothing is checked here.
    /// </summary>
    public class RemoteFile
    {
        public string Name { get; set; }
        public string GUID { get; set; }
        // UTC, to the second.
        public DateTime CreatedTime { get; set; }
    }
}
