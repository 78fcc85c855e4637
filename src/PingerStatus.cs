/*
 * Result of one Pinger check cycle; None until a reply arrives.
 */
namespace Braroro.Elvovia.TC.Omnia.Adapters.Utils
{
    public enum PingerStatus
    {
        None = 0,
        Up = 1,
        Down = 2
    }
}
