/*
 * Base class that raises PropertyChanged for a named property, copying the handler first so an
 * unsubscribe cannot null it between the check and the call.
 */
using System.ComponentModel;

namespace Dorriro.Models
{
    public class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }
    }
}
