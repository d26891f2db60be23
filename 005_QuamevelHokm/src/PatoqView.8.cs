using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// The players list and everything around it, except the circle itself.
public partial class PatoqView : Control
{
    /// Same greens as the lobby.
    static readonly Color FeltGreen = new("1f6b35");

    /// Each row that has already played its entrance.
    static readonly HashSet<ulong> Painted = new();

    /// <summary>
    /// Internal, not private, so other types in the assembly can use the same paper colour.
    /// </summary>
    internal static readonly Color Paper = new("f7ecd2");
    static readonly Color Silver = new("c3c7cc");
    static readonly Color Bronze = new("c98a52");

    /// The places the list keeps its things, each behind a button.
    static readonly (string Id, string Label)[] Tabs =
    [
        ("ranks", "rankings"), ("titles", "titles and nights"), ("people", "people"),
        ("settings", "the settings"), ("talk", "talk")];

    /// "score", "win rate", "most kots given", "most kotted"...the boards there are.
    static readonly Ranking[] Rankings =
    [
        new("score", "the score", () => L10n.Pick("man", "woman", "robot"),
            r => r.Score, r => r.Score.ToString("0.#"), r => r.Percent + "%", r => r.Play > 0, null),
        new("rate", "win rate", () => L10n.Pick("man", "woman", "robot"), r => r.Percent,
            r => r.Percent + "%", r => $"{r.Wins}/{r.Play}", r => r.Play > 0, () => L10n.T("rate_note")),
        new("kots", "most kots given", () => L10n.Pick("man", "woman", "robot"),
            r => r.KotsGiven, r => r.KotsGiven + " · " + r.Etab,
            r => $"{r.CardRatio}/card", r => r.Play > 0, () => L10n.T("kots_note")),
        new("kotted", "most kotted", () => L10n.Pick("man", "woman", "robot"),
            r => r.BeenKotted, r => r.BeenKotted + " · " + r.Eboard,
            r => $"{r.FaceRatio}/card", r => r.Play > 0, () => L10n.T("kotted_note")),
        new("hakem", "hakem rate", () => L10n.Pick("man", "woman", "robot"), r => r.HakemRatio,
            r => r.HakemRatio + "%",
            r => $"+{r.Charge}/+{-r.Loss}", r => r.Play > 0, () => L10n.T("hakem_note")),
        new("rounds", "rounds +/-", () => L10n.Pick("man", "woman", "robot"), r => r.Rounds,
            r => "+" + r.Rounds, _ => "", r => r.Play > 0, null),
        new("games", "most games", () => L10n.Pick("man", "woman", "robot"), r => r.Play,
            r => r.Play + " " + L10n.T("rounds"), r => $"{r.Wins}/{r.Play}", r => r.Play > 0, null),
    ];

    /// "circle games", "coin games", "tournaments" - the boards the numbers can come from.
    static readonly (string Id, string Label)[] Boards =
    [
        ("circle", "circle games"), ("coins", "coin games"), ("cups", "tournaments")];

    /// What a title's chip says.
    static readonly string[] TitleKinds = ["shah", "kotkhor", "pair", "hakem"];

    /// The icons the list draws with, by name.
    static readonly Dictionary<string, Texture2D> Icons = new();

    /// <summary>
    /// Keeps the cards on top of the rest of the view.
    /// </summary>
    void RaiseCards()
    {
        // Moves each live PlayerCard or SashView to the end of the child list, so it draws above
        // everything added before it; nodes already queued for deletion are left where they are.
        foreach (var child in GetChildren())
            if (child is PlayerCard or SashView && !child.IsQueuedForDeletion())
                MoveChild(child, -1);
    }

    /// <summary>
    /// Only raises SignIn; whatever listens to it does the signing in.
    /// </summary>
    void AskToSignIn()
        => EmitSignal(SignalName.SignIn);

    /// <summary>
    /// True for every entry except the chosen one, so it can filter the chosen entry out of a list.
    /// </summary>
    bool NotChosen(PatoqSaid said) => said.Id != _chosen;

    /// Where something starting at `start` and `width` wide sits once the layout runs right to left.
    static float Mirror(float start, float width, float across)
        => Words.Rtl ? across - start - width : start;

    private string _friendsTab = "friends";

    // -- the talk tab ---------------------------------------------------------

    /// What is being typed.
    private string _chatTyped = string.Empty;
    /// <summary>
    /// Starts at -1 so that no real count matches it on the first check.
    /// </summary>
    private int _drawnTalk = -1;

    // -- the friends tab ------------------------------------------------------

    /// What somebody has typed to ask after a friend.
    private string _friendCodeTyped = string.Empty;

    /// <summary>
    /// Starts at -1 so that no real count matches it on the first check.
    /// </summary>
    private int _drawn = -1;

    /// <summary>
    /// Starts from Session.BackToCircle; null means nothing is chosen, and NotChosen is then true
    /// for any id that is not null.
    /// </summary>
    private long? _chosen = Session.BackToCircle;

    // -- the people tab --------------------------------------------------------

    private string _nameTyped = string.Empty;
    private string _codeTyped = string.Empty;

    /// <summary>
    /// Starts at (1, 1, "1"), so a pick is set before anybody chooses.
    /// </summary>
    private (int, int, string) _emblemPick = (1, 1, "1");

    /// The tab this is showing.
    private string _tab = "ranks";
    /// <summary>
    /// Has to match an Id in Rankings, such as "score", "rate" or "games".
    /// </summary>
    private string _ranking = "score";
    /// <summary>
    /// Has to match an Id in Boards: "circle", "coins" or "cups".
    /// </summary>
    private string _board = "circle";

    private sealed partial record Ranking(
        string Id,
        string Label,
        Func<string> Heading,
        Func<PatoqRow, double> Key,
        Func<PatoqRow, string> Value,
        Func<PatoqRow, string> Detail,
        Func<PatoqRow, bool> Counts,
        Func<string>? Note);
}
