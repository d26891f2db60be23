using System.Runtime.CompilerServices;

namespace Quamevel.Accounts.Contract
{
    /// <summary>
    /// What the marshal handed over, and where the hand stands after.
    /// AlreadyDone = true is the WELL-FORMED second answer (the rung was lit already — someone pressed the button twice): the balance is read back, nothing is served, and the caller says what a second hand means there — a quiet "already", never a failure.
    /// </summary>
    public sealed record LanternTook(int Step, string Lane, string Gift, long Coins, long Purse, bool AlreadyDone);
}
