/*
 * Holds one remote user's profile. Json.NET fills the five text properties from the snake_case
 * keys named in JsonProperty, while ImageProfile keeps a loaded image and raises PropertyChanged
 * when set, so bound views refresh.
 */
using System.Windows.Media.Imaging;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorriRo_SDK
{
    public class RemoteUser : INotifyPropertyChanged
    {
        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }
        [JsonProperty(PropertyName = "photo")]
        public string PhotoURL { get; set; }
        [JsonProperty(PropertyName = "full_name")]
        public string Fullname { get; set; }
        [JsonProperty(PropertyName = "country")]
        public string Country { get; set; }
        [JsonProperty(PropertyName = "school")]
        public string School { get; set; }

        BitmapSource imgProfile;
        public BitmapSource ImageProfile { get { return imgProfile; }
            set { imgProfile = value; OnPropertyChanged("ImageProfile"); } }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // The handler is copied to a local before the null check, so a subscriber removed in
            // between cannot cause a call on null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) {
                handler (this, new PropertyChangedEventArgs (name));
            }
        }
    }
}
