using System.Collections.Generic;
using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public sealed record PatoqSaid(long Id, string Role, int Members, string Name)
{
    /// <summary>
    /// Only the exact lowercase roles "owner" and "deputy" count; any other spelling gives false.
    /// </summary>
    public bool Sets => Role is "owner" or "deputy";
}

/// <summary>One member of a circle.</summary>
public sealed record MemberSaid(long AccountId, string Role, string Handle);

public sealed record CircleSaid(
    long Id, string Code, string Clock, string Bot, bool BotTitles, string Name,
    IReadOnlyList<MemberSaid> Members);

public sealed record BoardSaid(
    long Id, IReadOnlyList<PatoqRow> Rows,
    IReadOnlyList<(string TableId, string[] Lines)> Titles,
    (string TableId, int Hands, string Elapsed, string Bot)? Night)
{
    /// <summary>
    /// The handle of the account <paramref name="who"/> names, or, for a bot, its level's name.
    /// When the row has no handle, a dash.
    /// </summary>
    public string NameOf(string who)
    {
        // Bot identifiers are resolved before the row lookup, so a bot's name never comes from
        // Rows.
        if (PatoqLines.IsBotWho(who, out string level))
        {
            // The level's name passes through Words.T, so callers receive the translated text.
            return Words.T(BotName(level));
        }

        string name = System.Linq.Enumerable.FirstOrDefault(Rows, row => row.Who == who).Handle;
        // A null or empty handle both show as a dash.
        return name is { Length: > 0 } ? name : "-";
    }

    /// <summary>The name of a bot's level; any other level is the ordinary bot.</summary>
    public static string BotName(string level) =>
        level switch { "simple" => "the simple bot", "strong" => "the strong bot", _ => "the ordinary bot" };
}
