using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quamevel.Hokm;

/// <summary>
/// The me-page — the player's window on their own account: their look, their badges, their record, their
/// games, their showcase, and at the end of the list the settings.
/// </summary>
public partial class MyPage : Godot.Control
{
    /// <summary>
    /// The page opens on the look tab, and the settings open on the game section; both are ids from
    /// Tabs and Sections.
    /// </summary>
    private string _tab = "look";
    private string _section = "game";
    private string _facesOf = "all";
    private string _clockTyped = string.Empty;
    /// <summary>
    /// The fields that start at -1 mean nothing is picked yet; any index from zero up points at a
    /// real entry.
    /// </summary>
    private int _honoured = -1;
    private readonly List<Drawn> _glowing = new List<Drawn>();
    private int _drawn = -1;
    /// <summary>
    /// The games list starts with 20 entries shown.
    /// </summary>
    private int _shown = 20;
    private HashSet<string> _fresh = new HashSet<string>();

    /// <summary>The kind the look page is placing (<see cref="ShownKinds"/>).</summary>
    private string _placingKind = "back";

    private int _profiled = -1;

    public MyPage() { }

    [Signal] public delegate void ClosedEventHandler();
    [Signal] public delegate void SignInEventHandler();
    [Signal] public delegate void SignedOutEventHandler();
    [Signal] public delegate void ErasingEventHandler();
    [Signal] public delegate void NameKeptEventHandler(string name);
    [Signal] public delegate void CupMailChangedEventHandler(bool on);
    [Signal] public delegate void VouchAskedEventHandler(string provider);
    [Signal] public delegate void TiesWantedEventHandler();
    [Signal] public delegate void ClockChangedEventHandler();
    [Signal] public delegate void MyCardsEventHandler();
    [Signal] public delegate void MyBadgesEventHandler();
    [Signal] public delegate void MyBacksEventHandler();
    [Signal] public delegate void MyTablesEventHandler();
    [Signal] public delegate void MyTableLookEventHandler();
    [Signal] public delegate void AskedTheHouseEventHandler();
    [Signal] public delegate void PurseEventHandler();
    [Signal] public delegate void SupportEventHandler();

    /// <summary>
    /// The tabs are listed in the order the page shows them, with settings last. The ids are what
    /// _tab holds, so renaming one means changing every check on that id.
    /// </summary>
    static readonly (string id, string label)[] Tabs = { ("look", "my look"), ("badges", "my badges"),
        ("record", "record"), ("games", "my games"), ("showcase", "showcase"), ("settings", "settings") };

    /// <summary>
    /// The section ids are what _section holds, and the same rule as for the tab ids applies.
    /// </summary>
    static readonly (string id, string label)[] Sections = { ("game", "the game"), ("sound", "sound"),
        ("account", "account"), ("about", "about") };

    /// <summary>
    /// The page's own lines — its headings, the settings and what each of them does.
    /// </summary>
    public static readonly string[] PageLines = {
        "Me", "my look", "settings",
        "what the table sees when you play", "face", "the badge", "see them all", "badges are kept on your account: sign in first",
        "the story", "told in your first games alone", "full screen",
        "the game fills the whole screen, or sits in a window", "Sorush's hints",
        "a word the first time you meet something, and a few gifts on the way. off, the gifts wait too",
        "tournament news by email", "a letter when your tournament table sits down", "the words of the whole game", "your address is shown to nobody",
        "sign in, and your coins, your rank and your badges are kept", "how loud the game is", "in full, or calm with fewer sparks",
        "your questions to the house, and its answers", "what the house keeps about you, and for how long", "the game",
        "account", "about", "the door's tune and the tune under the table",
        "the cards, the calls and the flourishes", "which tune plays under the table", "hours and days are shown by it", "your clock", "choose the place whose hour is yours",
        "write a city's name", "no city by that name here. choose one whose hour is yours" };

    /// <summary>
    /// The words shown when a name is refused.
    /// </summary>
    public static readonly string[] Refusals = {
        "a name cannot be nothing", "a name is 2 to 16 letters", "that name has something in it that is not a letter",
        "that name has a mark in it that cannot be written here", "a name carries at most 3 emoji",
        "a name needs at least one letter", "that name belongs to the house", "that name cannot be used here" };

    /// <summary>
    /// The look page's own lines — the throne, the card pack and the card back, and where each shows.
    /// </summary>
    public static readonly string[] WornLines = {
        "the throne", "choose a throne", "the card pack", "choose a card pack", "the table wears it in the rounds where you are hakem",
        "out of the king's chest and the crown's casket", "common", "the card back", "choose a card back", "the whole pack wears it in the rounds where you are hakem",
        "bought in the bazaar or found in a chest", "Kaveh's banner" };

    /// <summary>
    /// The record's four groups: games, games won, kots given and kots taken.
    /// </summary>
    static readonly (string id, string label, Func<Quamevel.Hokm.Net.PastGame, int> weigh)[] Groups =
    {
        ("games", "games", _ => 1),
        ("won", "won", game => game.Won ? 1 : 0),
        ("given", "kots given", game => game.KotsGiven),
        ("taken", "kots taken", game => game.KotsTaken)
    };

    /// <summary>The warning hue.</summary>
    static readonly Color Warning = new Color("b3541e");

    /// <summary>
    /// The showcase page's own lines — the asking, the picker, the motto, and the waits for the house.
    /// </summary>
    public static readonly string[] ShowcaseLines = {
        "showcase", "what others see on your card · tap a place to change it", "what stands here?",
        "leave it empty", "nothing of this kind is yours yet", "your motto",
        "one line under your name, for everybody to see", "choose a motto", "no motto",
        "opens with", "asking the house for your card", "asking the house for the mottos", "asking the house for your badges", "the house did not answer" };

    /// <summary>
    /// The kinds a showcase places, in the order the card's picker lists them.
    /// </summary>
    static readonly (string kind, string label)[] ShownKinds =
        { ("back", "card back"), ("throne", "throne"), ("table", "table"), ("badge", "badge") };

    /// <summary>
    /// The other groups: games and games won.
    /// </summary>
    static readonly (string id, string label, Func<GameBehind, int> weigh)[] OtherGroups =
    {
        ("games", "games", _ => 1),
        ("won", "won", game => game.Won ? 1 : 0)
    };

    /// <summary>
    /// This only builds a Sitter from an account and a name; it checks neither.
    /// </summary>
    internal static Quamevel.Hokm.Net.Sitter SitterOf(long account, string name)
    {
        return new Quamevel.Hokm.Net.Sitter(account, name);
    }

    /// <summary>A pill's box: its fill, its edge, its rounded ends and, for the raised kind, a shadow.</summary>
    private StyleBoxFlat PillStyle(Color bg, ref PillLook pill)
    {
        // Anti-aliasing is kept on because the rounded ends would look stepped without it.
        var box = new StyleBoxFlat { BgColor = bg, BorderColor = pill.edge, AntiAliasing = true };
        // Quiet pills have no border; others get a border that scales with H, thinner for primary
        // (0.2% of H) than for the rest (0.3%), and never under one pixel. With H = 1080, primary
        // gives round(2.16) = 2 and the others round(3.24) = 3.
        box.SetBorderWidthAll(pill.kind == Kind.Quiet ? 0 : Mathf.Max(1, Mathf.RoundToInt(H * (pill.kind == Kind.Main ? 0.002f : 0.003f))));
        // Half the pill's height as radius turns the ends into full semicircles; at high = 44 the
        // radius is 22.
        box.SetCornerRadiusAll(Mathf.RoundToInt(pill.high / 2f));
        box.ContentMarginLeft = box.ContentMarginRight = pill.margin;
        // Only the primary kind is raised, so only it gets a shadow; the soft black and the small
        // downward offset set it just above the page.
        if (pill.kind == Kind.Main)
        {
            box.ShadowColor = new Color(0f, 0f, 0f, 0.22f);
            box.ShadowSize = 3;
            box.ShadowOffset = new Vector2(0f, 2f);
        }
        return box;
    }

    /// <summary>One row of the page: its heading, what is chosen, what it does, its picture and its press.</summary>
    private sealed record Thing(string Heading, string Chosen, string Does, Action<CanvasItem, Rect2> Picture,
        Action Press, string Back = null, bool New = false);
}
