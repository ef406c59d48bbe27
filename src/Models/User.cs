/*
 * Login reply deserialized from the API: id, name, server URL, token, device ID and a volume
 * property that only wraps _volume.
 */
namespace TellaLor.Models
{
    class User
    {
        public int userid;
        public string username;
        public string serverUrl;
        public string token;
        public double _volume;
        public double volume
        {
            get
            {
                return _volume;
            }
            set
            {

                _volume = value;
            }
        }

        public string deviceID;
    }
}
