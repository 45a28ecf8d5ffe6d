// Stand-in for the Plugin.Connectivity package: the device stand-in is taken to be online unless told otherwise.
namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static ConnectivityImplementation Current { get; } = new ConnectivityImplementation();
    }

    public class ConnectivityImplementation
    {
        public bool IsConnected { get; set; } = true;
    }
}
