using System.Runtime.CompilerServices;

namespace Quamevel.Accounts.Contract
{
    /// <summary>
    /// One rung of the ladder as the caller's row stands at this instant. The SERVER computes the state: today's 4→6 glimpse lands on whichever ids the buffet rolled, so neither the web nor the app can know which step is which without asking.
    /// <c>Lower</c> / <c>Upper</c> are the real gifts behind the two tracks — "debug_skin" until the Game deals a real skin — and the two stand VERBS (<c>LowerStands</c> / <c>UpperStands</c>) carry the reading of those same tiles: <c>exp</c> on the free track (+EXP, ×2 on a ritual night), <c>flames</c> on the paid one (+Flames, ×2 on a ritual night). Verbs, not the numbers behind them — the server computes the tile, the Game owns the EXP/Flames economy — so the bubble is the verb and the coins stay in the Game. A Game that predates these fields sends "" for them and the callers fall back.
    /// </summary>
    public sealed record PassStepSeen(int No, int Flames, string Lower, string LowerStands, string Upper, string UpperStands);
}
