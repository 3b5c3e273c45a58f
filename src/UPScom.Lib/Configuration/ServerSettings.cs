/*
 * Server settings that keep the TCP port as a string, defaulting to "8888", with broadcast
 * notifications enabled by default.
 */
namespace UPScom.Lib.Configuration
{
    public class ServerSettings
    {
        public string TCPPort
        {
            get { return _tcpPort; }
            set { _tcpPort = value; }
        }

        public bool EnableBroadcastNotifications
        {
            get { return _enableBroadcastNotifications; }
            set { _enableBroadcastNotifications = value; }
        }

        string _tcpPort = "8888";
        bool _enableBroadcastNotifications = true;

    }
}
