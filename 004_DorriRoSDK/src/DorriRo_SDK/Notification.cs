using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorriRo_SDK
{
    // Action is "invite" (Data = the invited user) or "reject"; FromUser is the sender's full name.
    public class Notification : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copied first so a handler removed after the check is not called on null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// These properties raise no change notice, so they must be set before the item is bound.
        /// </summary>
        public long ProjectID { get; set; }
        public RemoteProject RemoteProject { get; set; }
        public string Action { get; set; }
        public string Data { get; set; }
        public string FromUser { get; set; }
        public string ProjectName { get; set; }
        public DateTime Time { get; set; }

        string message;
        /// <summary>
        /// Notifies, so the text can be filled in after the item is shown.
        /// </summary>
        public string Message { get { return message; } set { message = value; OnPropertyChanged("Message"); } }

        BitmapSource imageProfile;
        public BitmapSource ImageProfile { get { return imageProfile; } set { imageProfile = value; OnPropertyChanged("ImageProfile"); } }

        /// <summary>
        /// Both buttons start hidden; the caller shows the ones that apply.
        /// </summary>
        Visibility openButtonVisibility = Visibility.Collapsed;
        public Visibility OpenButtonVisibility { get { return openButtonVisibility; } set { openButtonVisibility = value; OnPropertyChanged("OpenButtonVisibility"); } }

        Visibility declineButtonVisibility = Visibility.Collapsed;
        public Visibility DeclineButtonVisibility { get { return declineButtonVisibility; } set { declineButtonVisibility = value; OnPropertyChanged("DeclineButtonVisibility"); } }

        /// <summary>
        /// Normal by default; GetNotifications sets Bold for items fetched as new.
        /// </summary>
        FontWeight fontWeight = FontWeights.Normal;
        public FontWeight FontWeight { get { return fontWeight; } set { fontWeight = value; OnPropertyChanged("FontWeight"); } }

        Brush foreground = Brushes.Black;
        public Brush Foreground { get { return foreground; } set { foreground = value; OnPropertyChanged("Foreground"); } }
    }
}
