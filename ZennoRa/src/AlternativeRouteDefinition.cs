/*
 * Integer codes for an alternative route's validation state; no code 2 exists.
 */
namespace ZennoRa
{
    internal class AlternativeRouteDefinition
    {           
        public const int ValidationNotNeeded = 0;
        public const int ValidationNeeded = 1;
        public const int ValidationNotNeededModifiedByUser = 3;
      
    }
}
