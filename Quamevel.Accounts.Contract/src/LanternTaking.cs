using System.Runtime.CompilerServices;

namespace Quamevel.Accounts.Contract
{
    /// <summary>
    /// A marshal's take of a Pass rung — two hands reach this rung: the web client (session) and the Game (api key + <c>game_account_id</c> — a Game account has no <c>quamevel_id</c>, so the body names it, the same parameter <c>BuffetSpin</c> takes).
    /// Day-clocked like every earn on this ladder: <c>Step &lt;= floor(days alive)</c> — the 00:00-UTC marshal advances a day of BEING, and turning the key today for tomorrow's rung is not how a Pass is earned.
    /// One earn shape for both gifts: +2 EXP (×2 a ritual night) plus the rung's tile — a flame on the paid lane (bank balance, never the album).
    /// A WEEK's Flames pouch is a two-NIGHT ritual instead (1.1.9, temporary promo) — see <c>RitualFlames</c>.
    /// An EMPTY <c>Game</c> is a hand this Game owns by bloodline but doesn't name — the server serves it that Game's OWN retired-Era default season, so the hand is still HERS (a random guess is <c>sponsor_required</c>).
    /// </summary>
    public sealed record LanternTaking(long AccountId, string Game, int Step, string Lane = "lower");
}
