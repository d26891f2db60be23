/*
 * Names five moments with fixed integer values zero through four.
 */
namespace Quamevel.Hokm;

public enum Moment
{
    Cut = 0,
    Win = 1,
    Loss = 2,
    Sweep = 3,
    Take = 4,
}
