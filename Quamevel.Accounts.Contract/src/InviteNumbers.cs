using System.Runtime.CompilerServices;

namespace Quamevel.Accounts.Contract
{
    /// <summary>
    /// Share numbers — stamped by the Game out of its own config (<c>buffet_rewards</c> + <c>invite_chest</c> + <c>invite_steps</c> + the store URLs), shipped on every profile answer.
    /// The web never hardcodes a store link: the Steam product id can change (a new version line) and the download routing changes per platform — the Game is the one that knows, so it owns the config and tells everyone.
    /// An empty store URL is the honest "not live for your platform yet" — the button greys, exactly like a Pass track with no rung in range.
    /// </summary>
    public sealed record InviteNumbers(string Chest, int Step, string PlayUrl, string ApkUrl, string SteamUrl = "");
}
