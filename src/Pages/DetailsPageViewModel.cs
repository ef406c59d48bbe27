/*
 * Holds the text and two visibility flags that a details view binds to. Each setter stores its
 * value and then raises PropertyChanged with the property's name, so bound elements refresh. Both
 * visibilities start Hidden and the status starts empty. Nothing here keeps the connected and
 * disconnected flags opposite to each other, so callers must set each one.
 */
using System.ComponentModel;

namespace TellaLor.Pages
{
    internal class DetailsPageViewModel : INotifyPropertyChanged
    {
        public string PingStatus
        {
            get => _pingStatus;
            set
            {
                _pingStatus = value;

                RaisePropertyChange("PingStatus");
            }
        }


        private string _pingStatus = string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises the event only when a handler is attached. The name passed must match the
        /// property name exactly, or bindings on that property won't refresh.
        /// </summary>
        public void RaisePropertyChange(string propertyname)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyname));
            }
        }

        private System.Windows.Visibility _StatusConnectedVisibility = System.Windows.Visibility.Hidden;

        public System.Windows.Visibility StatusConnectedVisibility
        {
            get => _StatusConnectedVisibility;
            set
            {
                _StatusConnectedVisibility = value;


                RaisePropertyChange("StatusConnectedVisibility");
            }
        }

        private System.Windows.Visibility _StatusDisconnectedVisibility = System.Windows.Visibility.Hidden;

        public System.Windows.Visibility StatusDisconnectedVisibility
        {
            get => _StatusDisconnectedVisibility;
            set
            {
                _StatusDisconnectedVisibility = value;


                RaisePropertyChange("StatusDisconnectedVisibility");
            }
        }
    }
}
