/*
 * Two push action values, ActionA and ActionB, numbered 0 and 1 by default.
 */
namespace ZennoRa.Models
{
    public enum PushAction
    {
        ActionA,
        ActionB
    }
}
