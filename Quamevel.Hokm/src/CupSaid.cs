using System;
using System.Collections.Generic;

namespace Quamevel.Hokm;

/// <summary>
/// One tournament as a seat at the cup board reads it, as the server tells it: what it costs,
/// how many it seats, when it opens and starts, how the pot is split and which options it plays.
/// Night is the nightly cup's length in minutes (0 = a cup not ended by the clock).
/// </summary>
/// <param name="Entry">One seat's entry</param>
/// <param name="Cap">Most seats this cup ever seats</param>
/// <param name="Opens">When the door opens</param>
/// <param name="Starts">When play starts</param>
/// <param name="Entered">Seats taken so far</param>
/// <param name="State">"soon" the door is shut yet | "open" | "playing" | "done"</param>
/// <param name="Mine">Whether my own seat is at this cup</param>
/// <param name="Name">The cup's name</param>
/// <param name="Split">Who takes the pot: "final" champion and runner-up, "semi" also each
/// semi-final, anything else the champion's share only</param>
/// <param name="Champion">The champion's share in percent (45 by default)</param>
/// <param name="RunnerUp">The runner-up's share in percent</param>
/// <param name="Semi">Each semi-final's share in percent when <c>Split</c> is "semi"</param>
/// <param name="Farr">Kept for the wire's sake</param>
/// <param name="Stays">A cup that is not ended by the clock</param>
/// <param name="Fills">A cup that keeps taking players while it is open</param>
/// <param name="Naras">The cup's scoring option</param>
/// <param name="Hands">The prize's worth in hands</param>
/// <param name="Names">One name per language, or null when none: <see cref="Shown"/> does the picking</param>
/// <param name="Prize">What the champion wins besides his share, or null when this cup has no prize</param>
/// <param name="TablesTo">The score the cup's tables play to</param>
/// <param name="FinalTo">The final's score</param>
/// <param name="Tickets">The cup's tickets, or null when the cup rides the <see cref="Ticket"/> flag only</param>
/// <param name="Night">The nightly cup's length in minutes; 0 when the cup is not ended by the clock</param>
/// <param name="Jar">The jar welcomes gifts</param>
/// <param name="FromJar">The jar's worth of hands found for the cup</param>
/// <param name="Jokers">Play carries the jokers in the deal</param>
public sealed record CupSaid(
    long Id,
    int Entry,
    int Cap,
    DateTime Opens,
    DateTime Starts,
    int Entered,
    string State,
    bool Mine,
    string Name,
    string Split = "all",
    int Champion = 45,
    int RunnerUp = 0,
    int Semi = 0,
    int Farr = 0,
    bool Stays = false,
    bool Fills = false,
    bool Naras = false,
    int Hands = 0,
    IReadOnlyDictionary<string, string>? Names = null,
    CupPrized? Prize = null,
    int TablesTo = 200,
    int FinalTo = 200,
    CupTicketed? Tickets = null,
    bool Ticket = false,
    int Night = 0,
    bool Jar = false,
    long FromJar = 0,
    bool Jokers = false)
{
    /// <summary>Whether this is a nightly cup ended by the clock.</summary>
    public bool IsNight => Night > 0;

    /// <summary>When the nightly cup ends by the clock: <see cref="Starts"/> plus <see cref="Night"/> minutes.</summary>
    public DateTime Closes => Starts.AddMinutes(Night);

    /// <summary>The very last seat the cup will take: half an hour before it closes.</summary>
    public DateTime LastEntry => Closes.AddMinutes(-30);

    /// <summary>The last table's start: five minutes before the cup closes.</summary>
    public DateTime LastTable => Closes.AddMinutes(-5);

    /// <summary>The name a seat sees as the cup's own: the name in its language over the engine's.</summary>
    public string Shown => Names != null && Names.TryGetValue(Words.Code, out string? wanted) && wanted.Length > 0
        ? wanted
        : Name;

    /// <summary>A cup that fills is still taking players while it is open.</summary>
    public bool Filling => Fills && State == "open";

    /// <summary>Seats left at this cup.</summary>
    public int Free => Math.Max(0, Cap - Entered);

    /// <summary>The seats the bracket plays: the whole cap when the cup fills, else the largest
    /// power of two from four up that the seats so far reach (0 when fewer than four).</summary>
    public int Plays
    {
        // With Fills set the bracket always plays the whole cap, whatever Entered says, so Pot
        // counts every seat even while some are still empty.
        get
        {
            if (Fills)
            {
                return Cap;
            }

            // Stays 0 while fewer than four have entered, so Pot and Each read 0 then.
            int players = 0;
            // Doubling from four keeps the last size that both fits the cap and is reached: cap 32
            // with 13 entered gives 8; 16 and 32 are past Entered. A cap below four never enters
            // the loop.
            for (int size = 4; size <= Cap; size *= 2)
            {
                if (size <= Entered)
                {
                    players = size;
                }
            }

            return players;
        }
    }

    /// <summary>Rounds of the bracket at full cap: one, plus one for each halving down to four.</summary>
    public int Rounds
    {
        get
        {
            // Halving from the cap counts rounds until four are left, so the round of four counts
            // as one: cap 32 gives 32, 16, 8 and one more, 4 rounds; cap 4 or less gives 1.
            int rounds = 1;
            for (int size = Cap; size > 4; size /= 2)
            {
                rounds++;
            }

            return rounds;
        }
    }

    /// <summary>The whole: one entry per seat the bracket plays.</summary>
    public long Pot => (long)Entry * Plays;

    /// <summary>The champion's cut of the whole, in whole hands.</summary>
    public long Each => Pot * Champion / 100;

    /// <summary>A share's part of the jar's found hands, per percent of ninety.</summary>
    public long JarTo(int percent) => FromJar * percent / 90;

    /// <summary>Whether the jar takes part in this cup: it still asks for gifts (Jar) or
    /// already says what it paid (FromJar).</summary>
    public bool JarPays => Jar || FromJar > 0;

    /// <summary>How the whole is cut at this cup for the given seats, in words, by the
    /// <see cref="Split"/> rule, the jar's part included.</summary>
    public string Takes(int players)
    {
        // Works from the seats the caller passes, not from Plays, so it can price a bracket not
        // yet filled.
        long whole = (long)Entry * players;
        // Each share is floored on its own, and its jar part is added apart from it: entry 100, 8
        // seats, champion 45 gives 360 plus FromJar * 45 / 90.
        return Split switch
        {
            "final" => Words.T("a champion takes {0}, a runner-up {1}",
                whole * Champion / 100 + JarTo(Champion), whole * RunnerUp / 100 + JarTo(RunnerUp)),
            "semi" => Words.T("a champion takes {0}, a runner-up {1}, a semi-final {2}",
                whole * Champion / 100 + JarTo(Champion), whole * RunnerUp / 100 + JarTo(RunnerUp),
                whole * Semi / 100 + JarTo(Semi)),
            _ => Words.T("each of the final pair takes {0}",
                whole * Champion / 100 + JarTo(Champion)),
        };
    }

    /// <summary>Whether the cup is a thing to point at: the door opens, plays, or still comes.</summary>
    public bool Active => State is "soon" or "open" or "playing";
}
