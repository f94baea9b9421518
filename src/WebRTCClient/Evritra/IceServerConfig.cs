/*
 * Carries one ICE server's URL and credentials, which PeerConnectionClient registers on each new
 * connection.
 */
namespace WebRTCClient.Evritra
{
    public class IceServerConfig
    {
        public string ice_url;
        public string ice_username;
        public string ice_password;

        public IceServerConfig(string uri, string username, string password)
        {
            ice_url = uri;
            ice_username = username;
            ice_password = password;
        }
    }
}
