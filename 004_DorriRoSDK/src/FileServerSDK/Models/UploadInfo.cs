using System.IO;
using System.Web;

namespace FileServerSDK.Models
{
    // Guid is null until files/create; Offset counts the bytes the server accepted.
    public class UploadInfo
    {
        public UploadInfo(string path)
        {
            ContentPath = path;
        }

        public string ContentPath { get; private set; }
        // Read from the file on each use, so a missing file fails inside the upload thread.
        public long ContentLength { get { return new FileInfo(ContentPath).Length; } }
        public string ContentType { get { return MimeMapping.GetMimeMapping(ContentPath); } }
        public long Offset { get; set; }
        public string Guid { get; set; }
        public string Link { get; set; }
    }
}
