using System.Windows.Media.Imaging;

namespace SeldaDex
{
    public class Character
    {
        public string Name { get; set; }
        public string ThumbFile { get; set; }
        public string CreditThumbFile { get; set; }
        public BitmapSource Thumbnail { get; set; }
        public BitmapSource CreditThumbnail { get; set; }

        /// <summary>
        /// For object initializers; every property starts null.
        /// </summary>
        public Character()
        {
        }

        // A retold story's character: a new name over the original character's images.
        public Character(string name, Character org)
        {
            Name = name;
            ThumbFile = org.ThumbFile;
            CreditThumbFile = org.CreditThumbFile;
            Thumbnail = org.Thumbnail;
            CreditThumbnail = org.CreditThumbnail;
        }
    }
}
