/*
 * A workspace profile with its colours and default flag, plus read-only visibility values derived
 * from IsDefault and Globals.CurrentProfileID for the profile list.
 */
namespace TellaLor.Models
{
    public class StrikeProfiles : System.ComponentModel.INotifyPropertyChanged
    {
        public int StrikeProfileID { get; set; }
        public string Name { get; set; }
        public string PositiveColor { get; set; }
        public string NegativeColor { get; set; }
        public string DeviceID { get; set; }
        public bool IsDefault { get; set; }

        public System.Windows.Visibility DefaultButtonVisibility
        {
            get { return IsDefault ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible; }
        }

        public System.Windows.Visibility DeleteButtonVisibility
        {
            // Read from the shared current ID on each get, and no change is raised when that ID
            // changes, so views update only when they re-read.
            get { return StrikeProfileID != Globals.CurrentProfileID ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden; }
        }

        public System.Windows.Visibility IsCheckedVisibility
        {
            get { return StrikeProfileID == Globals.CurrentProfileID ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden; }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public void NotifyDefaultChanged()
        {
            // Raises only the IsDefault name, so a binding on DefaultButtonVisibility is not
            // refreshed by this call.
            this.NotifyPropertyChanged("IsDefault");
        }
    }
}
