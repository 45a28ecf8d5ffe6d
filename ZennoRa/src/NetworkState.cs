using Plugin.Connectivity;

namespace ZennoRa
{
    /// <summary>
    /// Network state values:
    /// 
    /// 0 - NotConnected
    /// 1 - Connected Via Data Network
    /// 2 - Connected Via WiFi
    /// </summary>
    public class NetworkState
    {

        /// <summary>
        /// indicates no valid network connection only.
        /// </summary>
        public const int NoNetwork = 0;

        /// <summary>
        /// indicates data network only.
        /// </summary>
        public const int DataNetwork = 1;

        /// <summary>
        /// indicates WiFi Network
        /// </summary>
        public const int WiFiNetwork = 2;

         /// <summary>
         /// Only the constants are used; an instance carries no state, and Plugin.Connectivity is
         /// imported but not called here.
         /// </summary>
         public NetworkState()
        {
          
        }

    }



}
