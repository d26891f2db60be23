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
            r => Points(r), r => Signed(Points(r)), r => Percent(r.Won, r.Games), r => r.Games > 0, null),
        new("rate", "win rate", () => L10n.Pick("man", "woman", "robot"), r => Share(r.Won, r.Games),
            r => Percent(r.Won, r.Games), r => $"{r.Won}/{r.Games}", r => r.Games > 0, () => L10n.T("rate_note")),
        new("kots", "most kots given", () => L10n.Pick("man", "woman", "robot"),
            r => Kots(r), r => r.KotsGiven + " · " + r.ShahKotsGiven,
            r => Percent(r.KotsGiven, r.Games), r => r.Games > 0, () => L10n.T("kots_note")),
        new("kotted", "most kotted", () => L10n.Pick("man", "woman", "robot"),
            r => Kotted(r), r => r.KotsTaken + " · " + r.ShahKotsTaken,
            r => Percent(r.KotsTaken, r.Games), r => r.Games > 0, () => L10n.T("kotted_note")),
        new("hakem", "hakem rate", () => L10n.Pick("man", "woman", "robot"), r => Share(r.HakemHeld, r.TimesHakem),
            r => Percent(r.HakemHeld, r.TimesHakem),
            r => $"{r.HakemHeld}/{r.TimesHakem}", r => r.Games > 0, () => L10n.T("hakem_note")),
        new("rounds", "rounds +/-", () => L10n.Pick("man", "woman", "robot"), r => r.RoundsWon - r.RoundsLost,
            r => Signed(r.RoundsWon - r.RoundsLost), _ => "", r => r.Games > 0, null),
        new("games", "most games", () => L10n.Pick("man", "woman", "robot"), r => r.Games,
            r => r.Games + " " + L10n.T("rounds"), r => $"{r.Won}/{r.Games}", r => r.Games > 0, null),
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

    /// <summary>The line to the house this view reads; set through Wire.</summary>
    private WiredTable? _wire;
    /// <summary>Opened with '--patoq-sample': a sample circle, and nothing asked of the house.</summary>
    private bool _sample;
    /// <summary>Seconds since the patoqs were last asked for.</summary>
    private double _sinceAsked;
    /// <summary>How often, in seconds, the patoqs are asked for afresh.</summary>
    private const double AskEvery = 20;
    /// <summary>The felt's noise and its rim, made once for every view.</summary>
    private static NoiseTexture2D? _felt;
    private static GradientTexture2D? _shade;

    // -- the friends page -------------------------------------------------------

    /// <summary>True while the friends page stands in place of a circle's page.</summary>
    private bool _friendsShown;
    /// <summary>The chat open on the messages tab, or null for the list of chats.</summary>
    private (bool Pair, long Other, string Name)? _chatOn;
    /// <summary>The note whose actions are open.</summary>
    private long? _noteActions;
    /// <summary>The newest note of the open chat already marked read.</summary>
    private long _readSent;
    private bool _emojiOpen;
    private int _emojiRolled;
    private bool _chatFocused;
    /// <summary>A friend's code was sent from the add sheet and its answer is awaited.</summary>
    private bool _friendSent;
    /// <summary>The friend's code and the circle's code already offered from a link, so each opens its sheet once.</summary>
    private string? _friendOffered;
    private string? _inviteOffered;
    /// <summary>The chest of an invite being opened over the view.</summary>
    private ChestOpening? _inviteOpening;

    // -- the sheets and the page -------------------------------------------------

    /// <summary>The sheet open over the view: "make", "join", "friend", "emblem", or null.</summary>
    private string? _asking;
    /// <summary>A join was sent from the join sheet, so the circle's trouble is its answer.</summary>
    private bool _joinSent;
    /// <summary>The next build starts the page at its top.</summary>
    private bool _fresh;
    /// <summary>The page's scroll, read back so a rebuild keeps its place.</summary>
    private ScrollContainer? _page;
    private bool _seatedFromTheCommandLine;

    // -- the settings tab --------------------------------------------------------

    /// <summary>The name field, what was typed in it, and the circle and name it started from.</summary>
    private LineEdit? _renaming;
    private string? _renameText;
    private (long, string)? _renameFrom;
    /// <summary>The circle whose hour list is open (0 for none), whether it just opened, and its row.</summary>
    private long _nightOpen;
    private bool _nightReveal;
    private HBoxContainer? _nightShown;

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

}
