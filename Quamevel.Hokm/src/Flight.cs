/*
 * Names five kinds of flight with fixed integer values zero through four.
 */
namespace Quamevel.Hokm;

public enum Flight
{
    Striker = 0,
    Burst = 1,
    Offering = 2,
    Fall = 3,
    Shower = 4,
}
