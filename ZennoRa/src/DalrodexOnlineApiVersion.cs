/*
 * Integer constants for versions one to three of the online API.
 */
namespace ZennoRa
{
    internal class DalrodexOnlineApiVersion
    {
        public const int Version1 = 1;
        public const int Version2 = 2;
        public const int Version3 = 3;
    }
}
