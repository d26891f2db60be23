using System;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

public static class Road
{
    /// <summary>
    /// Line maps each of these to text; a moment missing from its switch yields an empty string.
    /// </summary>
    public enum Moment { Hokm, Glow, Lead, Taken, Follow, Void, Trump, Partner, Seven, Kot, Passes, Middle }

    public const string Stays = "We won, so the hokm stays with you.";

    /// <summary>
    /// Learning's own lines for the seats at the table. Empty for a name the story passes over.
    /// </summary>
    public static string HouseLine(string house) => house switch
    {
        "Fereydun" => "Father, the first ace fell to you. Tonight you're the hakem, and diamonds are your house.",
        "Iraj" => "The second ace came to me, so I'm your partner, across from you. Hearts are mine. A trick I take is ours.",
        "Salm" => "On your left, Salm, my eldest brother. Clubs are his.",
        "Tur" => "On your right, Tur. Spades are his. Those two play together, and so do we.",
        _ => string.Empty,
    };

    /// <summary>The line for a player who is seated in one of the story's names.</summary>
    public static string WearingLine(string house) => house switch
    {
        "Iraj" => "My son, this time you are Iraj, my youngest, and Iran is yours. Hearts are your house, and I'm your partner across the table.",
        "Salm" => "Brother, this time you are Salm, the eldest, and the west is yours. Clubs are your house, and I'm your partner.",
        "Tur" => "Brother, this time you are Tur, and the east is yours. Spades are your house, and I'm your partner.",
        _ => string.Empty,
    };

    /// <summary>
    /// ourHakem and passesTo are read only for Passes; a null passesTo falls back to "the next
    /// chair".
    /// </summary>
    public static string Line(Moment moment, bool ourHakem = true, string? passesTo = null) => moment switch
    {
        Moment.Hokm => "You're holding your first five. Make the suit you have most of the hokm. The hokm beats every other suit.",
        Moment.Middle => "If your five are weak, you can call my middle: the third card I was dealt is shown to everyone, and its suit is hokm.",
        Moment.Glow => "The card with the star is the one I'd play in your place. I'll only help like this for this one round.",
        Moment.Lead => "You lead this trick. If you have an ace, now's its time.",
        Moment.Taken => "A trick goes to the highest card of the suit that was led, unless a hokm is in it.",
        Moment.Follow => "Play the suit that was led. As long as you have one, nothing else is allowed.",
        Moment.Void => "You're out of this suit, so you're free: trump it and take the trick, or throw away something you don't need.",
        Moment.Trump => "A hokm! Even the smallest hokm beats the ace of any other suit.",
        Moment.Partner => "This trick is mine already. Don't trump it; give me something small.",
        Moment.Seven => "Seven tricks, so this round is ours. The first side to win seven rounds wins the game.",
        Moment.Kot => "Kot! Not one trick. A kot is worth two, and three if it's on the hakem.",
        Moment.Passes => ourHakem ? Words.T("We lost this round. The hokm passes to the right, to {0}.", passesTo ?? "the next chair") : Words.T("The hakem's side lost this round, so the hokm passes to the right, to {0}.", passesTo ?? "the next chair"),
        _ => string.Empty,
    };

    /// <summary>The deal's own shuffles, in the order they fall on the journey.</summary>
    public static readonly ulong[] Seeds = [169487, 273, 26, 203];

    /// <summary>Which game a shuffle falls in, where <see cref="Seeds"/> is the shuffle itself.</summary>
    public static int GameOf(ulong seed) => Array.IndexOf(Seeds, seed) + 1;

    /// <summary>The shuffle of the next game on the road, or null when the road is off or walked.</summary>
    public static ulong? NextSeed => !Tiles.On || Session.RoadWalked >= Seeds.Length ? null : Seeds[Session.RoadWalked];

    /// <summary>Moves the road on when the finished shuffle is the next game on it.</summary>
    public static void Finished(ulong seed)
    {
        // GameOf is 0 for a shuffle not in Seeds, since IndexOf returns -1; that never equals
        // RoadWalked + 1 because RoadWalked is never lowered here below 0.
        int game = GameOf(seed);
        // Progress moves only one step and only in order: replaying an earlier game or finishing
        // one further ahead leaves RoadWalked as it is. With RoadWalked at 1, finishing 273 (game
        // 2) sets it to 2.
        if (game == Session.RoadWalked + 1)
            Session.RoadWalked = game;
    }

    /// <summary>The chapters told in each game, by game number.</summary>
    static readonly int[][] Chapters =
    [
        [1, 2, 3],
        [4, 5],
        [6],
        [7],
    ];

    /// <summary>
    /// Game numbers are 1-based, so game 1 reads Chapters[0]; anything outside 1 to 4, including 0
    /// and negatives, gives null and every chapter query below answers null in turn.
    /// </summary>
    static int[]? Of(int game) => game is >= 1 and <= 4 ? Chapters[game - 1] : null;

    /// <summary>
    /// A game telling a single chapter has no separate start, so only games with two or more
    /// chapters return their first; game 3 with [6] gives null here.
    /// </summary>
    public static int? StartChapter(int game) => Of(game) is { Length: >= 2 } g ? g[0] : null;

    /// <summary>
    /// Only a three-chapter game has a middle, so game 2 with [4, 5] gives null while game 1 gives
    /// 2.
    /// </summary>
    public static int? MiddleChapter(int game) => Of(game) is { Length: 3 } g ? g[1] : null;

    /// <summary>
    /// The last chapter exists for every listed game; for a one-chapter game it is also the only
    /// one, e.g. game 4 gives 7.
    /// </summary>
    public static int? LastChapter(int game) => Of(game) is { Length: > 0 } g ? g[^1] : null;

    /// <summary>
    /// Words for a chapter's opening. Empty for a chapter the story doesn't tell.
    /// </summary>
    public static string ChapterLine(int chapter) => chapter switch
    {
        1 => "The tyrant Zahhak was hunting a child, so his mother hid him in the meadows with a wonderful cow.",
        2 => "A blacksmith tied his leather apron to a spear, and a whole city followed it to Fereydun.",
        3 => "Fereydun did not kill the tyrant. He chained him inside Mount Damavand, and took the throne.",
        4 => "To test his three sons he came at them as a dragon. One ran, one charged, one stood and spoke.",
        5 => "He gave the west to Salm, the east to Tur, and Iran, the heart of the world, to Iraj.",
        6 => "Salm and Tur could not bear it. Iraj rode out to them alone, with no sword, to offer them his crown.",
        7 => "Iraj never came home. Years later his grandson Manuchehr took back what was lost, and the old king crowned him.",
        _ => string.Empty,
    };

    /// <summary>
    /// A word on how the round was played, once a hokm has been named. Empty before that.
    /// </summary>
    public static string Tip(SeatView view)
    {
        // Without a named hokm there is nothing to judge trump play against, so no review is run.
        if (view.Trump is null)
            return string.Empty;
        // Each advice kind below reads only the fields it needs, forcing them non-null with !; a
        // new kind that fills different fields needs its own arm.
        var advice = Coach.Review(view, Brains.Judge(), 0.2);
        return advice.Kind switch
        {
            Quamevel.Hokm.Bots.AdviceKind.TooEarly => Words.T("You played the {0} too early; the {1} was still out.", Words.Card(advice.Mine!.Value), Words.Card(advice.Higher!.Value)),
            Quamevel.Hokm.Bots.AdviceKind.OnTheTable => Words.T("You threw the {0} under the {1} already on the table; a small {2} would have done.", Words.Card(advice.Mine!.Value), Words.Card(advice.Higher!.Value), Words.Suit(advice.Suit!.Value)),
            Quamevel.Hokm.Bots.AdviceKind.TrumpedPartner => Words.T("You trumped a trick your partner already had. That hokm was wasted."),
            Quamevel.Hokm.Bots.AdviceKind.DidNotTrump => Words.T("When you were out of {0} you didn't trump, and the trick went to them.", Words.Suit(advice.Suit!.Value)),
            Quamevel.Hokm.Bots.AdviceKind.TheirCards => Words.T("They had the cards this round, father."),
            _ => Words.T("You played that round well, father."),
        };
    }
}
