/*
 * Drives the player's own page: tabs for looks, record, games, showcase, badges and settings, plus
 * a name editor and overlay cards. Each view is rebuilt from scratch by Build, which frees the
 * transient children while keeping PlayerCard and SashView nodes, then redraws from the session
 * and the WiredTable. Open and Stage only set state (tab, section, picker, overlays) and then call
 * Fresh, which forces a rebuild. _Process watches the wire's version counters and rebuilds when
 * the shown data changes. The rename flow runs through BuildField, Check and Keep, then the
 * outside replies through Waiting, Refused and Named.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Transport;
using Quamevel.Accounts.Contract;
using Quamevel.Cards;

namespace Quamevel.Hokm;

public partial class MyPage : Control
{
    private bool _languagesDown;
    private bool _tuneHeard;
    private string _choosing;
    private bool _editing;
    private bool _busy;
    private bool _addressShown;
    private bool _licences;
    private bool _clocks;
    private (string Key, int Line) _rowsAt;
    private string _badge;
    private bool _seal;
    private Drawn _badgesTab;
    private string _trouble;
    private string _typed;
    private int _places;
    private Button _keep;
    private LineEdit _field;
    private WiredTable _wire;
    private string _group;
    private ScrollContainer _games;
    private int _scrolled;
    /// <summary>
    /// Page size for the games list.
    /// </summary>
    private const int GamesAtATime = 20;
    private bool _sample;
    private bool _tiesAsked;
    private IReadOnlyList<(string Hakem, string Vakil)> _ties;
    private string _freshOf;
    private const string NewHere = "new";
    private int? _placing;

    /// <summary>
    /// Filters faces by the current _facesOf group; any value outside the four names shows every
    /// face.
    /// </summary>
    private bool Shown(string face) => _facesOf switch
    {
        "women" => FaceArt.IsWoman(face),
        "men" => FaceArt.IsMan(face),
        "animals" => FaceArt.IsAnimal(face),
        "legends" => FaceArt.IsLegend(face),
        _ => true,
    };
    public string Tab => _tab;
    // The tabs a player gets; only Look and Settings before signing in.
    private static (string Key, string Say)[] Standing => Session.SignedIn ? Tabs
        : Tabs.Where(one => one.id is "look" or "settings").ToArray();
    public WiredTable Wire
    {
        get => _wire;
        set
        {
            _wire = value;
            // Resetting the drawn and profiled markers to -1 makes the next _Process pass treat
            // the new wire's data as unseen.
            _drawn = -1;
            _profiled = -1;
            if (value != null) Ask(value);
        }
    }
    /// Whether opening this would mean asking the house rather than
    /// showing what it last said.
    public bool WantsTheHouse =>
        Session.SignedIn &&
        (_tab is "record" or "games" or "showcase" or "badges" ||
         _badge != null || _choosing == "motto" ||
         Session.Motto == null ||
         Wire?.Sash == null);
    /// <summary>
    /// True when signed in and at least one badge on the sash has a chest ChestToTake returns for
    /// the chests already asked.
    /// </summary>
    bool ChestsWait => Session.SignedIn &&
        Wire?.Sash is { } sash && sash.Badges.Any(c => sash.ChestToTake(c.Id, Session.BadgeChestsAsked) != null);
    float W => Size.X;
    /// <summary>
    /// H is the layout unit that every size on this page scales from, and Extra is the height left
    /// over beyond it.
    /// </summary>
    float H => Kit.Unit(Size);
    float Extra => Size.Y - H;
    float Safe => TableLayout.Of(this).Safe;
    /// <summary>
    /// Font sizes as fractions of the unit: with H = 1000, Small is 26 and Body is 32.
    /// </summary>
    int Small => Mathf.RoundToInt(H * 0.026f);
    int Body => Mathf.RoundToInt(H * 0.032f);
    /// <summary>
    /// Mirrors a horizontal position for right-to-left text: stretch 100, at 10, wide 20 gives 70,
    /// otherwise 10.
    /// </summary>
    static float Along(float stretch, float at, float wide) => Words.Rtl ? stretch - at - wide : at;

    /// Present the page, optionally on one of its tabs.
    public void Open(string tab, string choosing = null)
    {
        // An unknown tab, or one not allowed while signed out, falls back to "look".
        _tab = Standing.Any(one => one.Key == tab) ? tab : "look";
        // A picker is kept only on the look tab and only for face, throne or pack; anything else
        // clears it.
        _choosing = _tab == "look" && choosing is "face" or "throne" or "pack" ? choosing
            : null;
        _badge = null;
        _seal = false;
        _placing = null;
        _group = null;
        // Before the node is in the tree only the state is stored; _Ready builds and asks later.
        if (!IsInsideTree()) return;
        AskTheHouse();
        Fresh();
    }
    /// <summary>
    /// Maps a named destination onto tab, section and overlay state, then opens it; any unmatched
    /// name goes straight to Open as a tab key.
    /// </summary>
    public void Stage(string what)
    {
        switch (what)
        {
            case "faces":
                Open("look", "face");
                break;
            case "faces:women": case "faces:men":
            case "faces:animals": case "faces:legends":
                // Strips the "faces:" prefix, so "faces:women" sets the filter to "women".
                _facesOf = what[6..];
                Open("look", "face");
                break;
            case "thrones":
                Open("look", "throne");
                break;
            case "packs":
                Open("look", "pack");
                break;
            case "backs":
                Open("look", null);
                EmitSignal(SignalName.MyBacks);
                break;
            case "tables":
                Open("look", null);
                EmitSignal(SignalName.MyTables);
                break;
            case "name":
                // Only where the names can be changed — asking
                // where they cannot would lead to a flow that is
                // refused.
                _editing = Session.MayRename;
                Fresh();
                break;
            case "address":
                _addressShown = true;
                _section = "account";
                Open("settings");
                break;
            case "licences":
                _licences = true;
                _section = "about";
                Open("settings");
                break;
            case "badge":
                Open("badges");
                OpenBadge();
                break;
            case "motto":
                ChooseMotto();
                break;
            case var placing when placing.StartsWith("placing"):
                Open("showcase");
                // Sets a placing slot of 5 and takes the kind from after the colon, so
                // "placing:throne" gives "throne" and bare "placing" gives "back".
                _placing = 5;
                _placingKind = placing.Contains(':') ? placing[(placing.IndexOf(':') + 1)..] : "back";
                AskTheHouse();
                Fresh();
                break;
            case "language":
                _languagesDown = true;
                _section = "game";
                Open("settings");
                break;
            case "clock":
                _clocks = true;
                // A bare "clock" starts with empty typed text, while "clock:..." below carries the
                // text after the colon.
                _clockTyped = string.Empty;
                _section = "game";
                Open("settings");
                break;
            case var held when held.StartsWith("clock:"):
                _clocks = true;
                _clockTyped = held[6..];
                _section = "game";
                Open("settings");
                break;
            case "sound": case "game": case "account": case "about":
                _section = what;
                Open("settings");
                break;
            case "courts":
                _section = "game";
                // Points the settings rows at a very large line in the game section.
                _rowsAt = ("game", int.MaxValue / 2);
                Open("settings");
                break;
            case var game when game.StartsWith("record:"):
                Open("record");
                // "record:abc" opens the record tab with group "abc".
                OpenGroup(game[7..]);
                break;
            default:
                Open(what);
                break;
        }
    }
    /// <summary>
    /// Clearing _drawn forces a rebuild here and, on record or games, one more in the next
    /// _Process.
    /// </summary>
    public void Fresh()
    {
        _drawn = -1;
        Build();
    }
    public void Tied(IReadOnlyList<(string Hakem, string Vakil)> ties)
    {
        _ties = ties;
        Fresh();
    }
    /// <summary>
    /// Rename sent: the field and cancel button lock while _busy is set, and old trouble is
    /// cleared.
    /// </summary>
    public void Waiting()
    {
        _busy = true;
        _trouble = null;
        Build();
    }
    /// <summary>
    /// Rename refused: editing reopens with the reason shown, and Check keeps that reason until the
    /// player types.
    /// </summary>
    public void Refused(string why)
    {
        _busy = false;
        _editing = true;
        _trouble = why;
        Build();
    }
    /// <summary>
    /// Rename accepted: leaves editing and drops the typed text so the field would start from
    /// Session.Name next time.
    /// </summary>
    public void Named()
    {
        _busy = false;
        _editing = false;
        _trouble = null;
        _typed = null;
        Build();
    }
    /// <summary>
    /// Claims every point so clicks never fall through to nodes behind the page.
    /// </summary>
    public override bool _HasPoint(Vector2 point) => true;
    public override void _Ready()
    {
        Kit.Seat(this, true);
        // Back steps out of the innermost state first: editing (unless a rename is pending), then
        // placing, then the picker, then the open group, and only then closes the page; it returns
        // true in every case.
        GoBack.On(this, () =>
        {
            if (_editing && !_busy)
                Cancel();
            else if (_placing.HasValue)
            {
                _placing = null;
                Build();
            }
            else if (_choosing != null)
            {
                _choosing = null;
                Build();
            }
            else if (_group != null)
                OpenGroup(null);
            else
                EmitSignal(SignalName.Closed);
            return true;
        });
        MouseFilter = MouseFilterEnum.Stop;
        _sample = Launch.Said.Contains("--me-sample");
        // With the --me-sample flag the page runs on built-in sample data instead of a live wire.
        if (_sample) _wire = Sample();
        Resized += Build;
        Build();
        AskTheHouse();
    }
    /// <summary>
    /// Builds a WiredTable filled by feeding it the same text lines a live one would overhear:
    /// history, player card, history for the door game's card type when there is one, and mottos.
    /// </summary>
    private static WiredTable Sample()
    {
        WiredTable wire = SashView.Sample(null);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        PastGame[] games =
        {
            new PastGame(912, now - 1500, "coin", 250, true, 7, 4, 1, 0, 41, new Sitter(101, "Kaveh"), new Sitter(105, "Reza"), new Sitter(106, "Mina")),
            new PastGame(907, now - 10800, "coin", 500, false, 5, 7, 0, 1, -29, new Sitter(102, "Neda"), new Sitter(100, "Sara"), new Sitter(103, "Omid")),
            new PastGame(901, now - 18000, "circle", 0, true, 7, 2, 2, 0, null, new Sitter(105, "Reza"), new Sitter(0, "Bot"), new Sitter(111, "Arash")),
            new PastGame(880, now - 93600, "cup", 0, true, 7, 6, 0, 0, null, new Sitter(107, "Ali Reza"), new Sitter(108, "Parisa"), new Sitter(110, "Shirin")),
            new PastGame(871, now - 172800, "coin", 100, false, 3, 7, 0, 0, -60, new Sitter(104, "Babak"), new Sitter(109, "Dariush"), new Sitter(106, "Mina")),
            new PastGame(866, now - 259200, "coin", 250, true, 7, 5, 0, 0, 38, new Sitter(103, "Omid"), new Sitter(102, "Neda"), new Sitter(100, "Sara")),
        };
        // The head line carries the count before the rows that follow it.
        wire.Overhear(FarrLines.HistoryHead(games.Length));
        foreach (PastGame game in games)
            wire.Overhear(FarrLines.Played(game));
        wire.AskMyCard(null);
        foreach (string line in PlayerCard.SampleLines("4127", 4127L, Session.Name))
            wire.Overhear(line);
        string card = wire.CardGameOf(Session.DoorGame);
        if (card != null)
        {
            foreach (string line in PlayerCard.SampleLines("4127", 4127L, Session.Name))
            {
                // Before the "profiled " line, an "own 4127 74" line is inserted for the same
                // card.
                if (line.StartsWith("profiled ", StringComparison.Ordinal))
                    wire.Overhear(GameLines.Wrap(card, "own 4127 74"));
                wire.Overhear(GameLines.Wrap(card, line));
            }
            // Each card type gets its own sample rows; any type other than shelem or khabis uses
            // the last set.
            GameBehind[] behind = card switch
            {
                "shelem" => new GameBehind[]
                {
                    new GameBehind(512, now - 2400, "coin", 250, 1000, true, 1040, 620, 9, 38, Seat(105, "Reza"), new[] { Seat(106, "Mina"), Seat(0, "") }),
                    new GameBehind(507, now - 14400, "cup", 0, 1000, false, 760, 1010, 11, null, Seat(100, "Sara"), new[] { Seat(103, "Omid"), Seat(102, "Neda") }),
                    new GameBehind(498, now - 108000, "coin", 100, 500, true, 520, 300, 6, 22, Seat(107, "Ali Reza"), new[] { Seat(108, "Parisa"), Seat(110, "Shirin") }),
                },
                "khabis" => new GameBehind[]
                {
                    new GameBehind(312, now - 1500, "coin", 250, 7, true, 7, 5, 0, 41, null, new[] { Seat(101, "Kaveh"), Seat(105, "Reza"), Seat(106, "Mina") }),
                    new GameBehind(309, now - 10800, "coin", 100, 5, false, 2, 5, 0, -18, null, new[] { Seat(102, "Neda"), Seat(0, "") }),
                    new GameBehind(301, now - 172800, "cup", 0, 7, false, 4, 7, 0, null, null, new[] { Seat(107, "Ali Reza"), Seat(108, "Parisa"), Seat(110, "Shirin") }),
                },
                _ => new GameBehind[]
                {
                    new GameBehind(212, now - 1500, "coin", 250, 0, true, 62, 40, 0, 41, null, new[] { Seat(101, "Kaveh") }),
                    new GameBehind(207, now - 10800, "coin", 500, 0, false, 30, 62, 0, -29, null, new[] { Seat(102, "Neda") }),
                    new GameBehind(199, now - 93600, "cup", 0, 0, true, 70, 12, 0, null, null, new[] { Seat(107, "Ali Reza") }),
                },
            };
            wire.AskHistory(card);
            wire.Overhear(GameLines.Wrap(card, FarrLines.HistoryHead(behind.Length)));
            foreach (GameBehind game in behind)
                wire.Overhear(GameLines.Wrap(card, GameBehind.Line(game)));
        }
        string[] earned = { "hakem-kot", "ace-cutter", "ashes", "champion", "long-reign", "brave-two", "clutch", "tomato-eater", "kotted", "flower-giver", "scholar", "king-hunt" };
        string[] mottos = PlayerCard.MottoLines.Select(line => line.Substring("motto.".Length)).ToArray();
        wire.Overhear(ProfileLines.MottosHead(mottos.Length));
        for (int i = 0; i < mottos.Length; i++)
        {
            // The first twelve mottos are open with no earning badge; each later one is tied to
            // earned[i - 12] and is open only for "kot" or "tomato".
            string by = i < 12 ? null : earned[i - 12];
            bool open = i < 12 || mottos[i] is "kot" or "tomato";
            wire.Overhear(ProfileLines.Saying(new MottoRow(mottos[i], by, open)));
        }
        return wire;

        static Sitter Seat(long id, string name) => new Sitter(id, name);
    }
    public override void _Process(double delta)
    {
        if (Wire == null) return;
        // A card arriving rebuilds at once and skips the other checks this frame.
        if (CardCame(Wire))
        {
            Build();
            return;
        }
        // Views that show honours rebuild on a new honour version; Build then stores that version,
        // so this fires once per change.
        if ((_tab == "badges" || _badge != null || _placing.HasValue) && Wire.HonourVersion != _honoured)
        {
            Build();
            return;
        }
        // Elsewhere only the badges tab redraws, avoiding a full rebuild.
        if (Wire.HonourVersion != _honoured)
        {
            _honoured = Wire.HonourVersion;
            _badgesTab?.QueueRedraw();
        }
        // Glowing drawings redraw every frame.
        foreach (Drawn glow in _glowing)
            glow.QueueRedraw();
        // Record and games rebuild whenever the ladder version moves past what was last drawn.
        if (_tab is "record" or "games" && Wire.LadderVersion != _drawn)
        {
            _drawn = Wire.LadderVersion;
            Build();
        }
    }
    public override void _Draw() => Kit.DrawGround(this, Size, "me");
    /// <summary>
    /// Left column: width is 27% of W clamped to 0.48H–0.6H, so with H = 1000 a W of 2000 gives 540
    /// and a W of 1200 gives 480.
    /// </summary>
    private Rect2 Shelf => new Rect2(Safe + H * 0.045f, H * 0.2f,
        Mathf.Clamp(W * 0.27f, H * 0.48f, H * 0.6f), H * 0.77f + Extra);
    /// <summary>
    /// Right column fills from just past the shelf to the safe margin on the far side.
    /// </summary>
    private Rect2 Side
    {
        get
        {
            float left = Shelf.End.X + H * 0.05f;
            return new Rect2(left, H * 0.13f, W - Safe - H * 0.045f - left, H * 0.85f + Extra);
        }
    }
    private void Build()
    {
        if (!IsInsideTree()) return;
        // Saves the games list scroll before the list is freed, so the rebuilt list can return to
        // it.
        if (_games != null && IsInstanceValid(_games))
            _scrolled = _games.ScrollVertical;
        // PlayerCard and SashView survive rebuilds; every other child is freed.
        foreach (Node child in GetChildren())
            if (child is not (PlayerCard or SashView))
                child.QueueFree();
        // Deferred so the survivors move to the end of the child list after the new children are
        // added, putting them on top.
        Callable.From(() =>
        {
            foreach (Node child in GetChildren())
                if (child is PlayerCard or SashView && !child.IsQueuedForDeletion())
                    MoveChild(child, -1);
        }).CallDeferred();
        // Drops references to nodes just queued for freeing.
        _field = null;
        _keep = null;
        _games = null;
        _badgesTab = null;
        _glowing.Clear();
        QueueRedraw();
        // If the current tab is no longer allowed, for example after signing out, fall back to
        // look.
        if (Standing.All(one => one.Key != _tab))
        {
            _tab = "look";
            _choosing = null;
        }
        AddChild(Kit.Back(H, Safe, () => EmitSignal(SignalName.Closed), "the door"));
        AddChild(Kit.Title("Me", H, Safe, -1f));
        Rect2 shelf = Shelf;
        if (Session.SignedIn && Session.Purse is long coins)
            AddChild(Kit.Purse(H, W, Safe, coins, () => EmitSignal(SignalName.Purse), true));
        // The shelf is narrowed slightly to leave a gap before the side column.
        AddMe(new Rect2(shelf.Position.X, shelf.Position.Y, shelf.Size.X - H * 0.03f, shelf.Size.Y));
        AddPage();
        _honoured = Wire?.HonourVersion ?? -1;
        string open = _badge;
        if (open != null && Session.SignedIn)
        {
            // An open badge takes its step from the sash row when one with an Id is found,
            // otherwise from the worn seals, otherwise 0.
            BadgeRow? row = Wire?.Sash?.Badges.FirstOrDefault(badge => badge.Id == open);
            int step = row is { Id: not null } found
                ? found.Step
                : Session.SealsWorn.Where(seal => seal.Item1 == open).Select(seal => seal.Item2).FirstOrDefault();
            // Overlay cards are added last so they sit above the page; closing one clears its flag
            // and rebuilds.
            var card = new BadgeCard
            {
                Position = Kit.Page(Size).Position,
                Size = Kit.Page(Size).Size,
                Badge = open,
                Step = step,
                Wire = Wire,
            };
            card.Closed += () =>
            {
                _badge = null;
                Build();
            };
            AddChild(card);
        }
        if (_seal && Session.HasSeal)
        {
            var seal = new SealCard { Position = Kit.Page(Size).Position, Size = Kit.Page(Size).Size };
            seal.Closed += () =>
            {
                _seal = false;
                Build();
            };
            AddChild(seal);
        }
        if (!_licences) return;
        var licences = new LicencePage { Size = Size };
        licences.Closed += () =>
        {
            _licences = false;
            Build();
        };
        AddChild(licences);
    }
    /// <summary>
    /// Places the name field on the name line with round keep and cancel buttons to its right, so
    /// the field width leaves room for two buttons and two gaps.
    /// </summary>
    private void BuildField(Rect2 where, float nameLine, int nameSize, float wide, float inset)
    {
        float round = H * 0.06f;
        float gap = H * 0.01f;
        float tall = H * 0.07f;
        LineEdit field = Look.Field("your name", Mathf.RoundToInt(H * 0.034f), 64, true,
            LineEdit.VirtualKeyboardTypeEnum.Default);
        // Typed text outlives rebuilds through _typed; only a fresh edit starts from the session
        // name.
        field.Text = _typed ?? Session.Name;
        field.Position = where.Position + new Vector2(inset, nameLine - nameSize * 0.36f - tall / 2f);
        field.Size = new Vector2(wide - (round + gap) * 2f, tall);
        field.Editable = !_busy;
        field.TextSubmitted += Keep;
        field.TextChanged += text =>
        {
            _typed = text;
            Check(text, true);
        };
        AddChild(field);
        _field = field;
        Button keep = Round(round, Tiles.DayCobalt, (on, s) =>
            on.DrawPolyline(new[] { s * new Vector2(0.3f, 0.52f), s * new Vector2(0.44f, 0.66f), s * new Vector2(0.7f, 0.36f) },
                Tiles.Gold, Mathf.Max(2.5f, s.X * 0.08f), true));
        keep.Position = new Vector2(field.Position.X + field.Size.X + gap, field.Position.Y + (tall - round) / 2f);
        keep.TooltipText = Words.T("keep this name");
        keep.Pressed += () => Keep(field.Text);
        AddChild(keep);
        _keep = keep;
        Button never = Round(round, Night.Pick(PatoqView.Paper, Kit.TabPaper), (on, s) =>
        {
            on.DrawLine(s * 0.35f, s * 0.65f, Tiles.InkSoft, Mathf.Max(2f, s.X * 0.07f), true);
            on.DrawLine(s * new Vector2(0.65f, 0.35f), s * new Vector2(0.35f, 0.65f), Tiles.InkSoft, Mathf.Max(2f, s.X * 0.07f), true);
        });
        never.Position = keep.Position + new Vector2(round + gap, 0f);
        never.TooltipText = Words.T("never mind");
        never.Disabled = _busy;
        never.Pressed += Cancel;
        AddChild(never);
        // Run with typing false so a refusal from the server is not replaced by a local check.
        Check(field.Text, false);
        if (!_busy)
        {
            // Focus is deferred until the new field is in the tree, and the caret goes to the end
            // of the text.
            Callable.From(() =>
            {
                if (IsInstanceValid(field))
                {
                    field.GrabFocus();
                    field.CaretColumn = field.Text.Length;
                }
            }).CallDeferred();
        }
    }
    /// <summary>
    /// Validates the text locally: a null reason from Naming.Try means acceptable, and the keep
    /// button stays disabled while busy or invalid.
    /// </summary>
    private void Check(string text, bool typing)
    {
        string why = Naming.Try(text, null).Item2;
        // Holds the place count of the cleaned text.
        _places = Naming.Places(Naming.Clean(text));
        string was = _trouble;
        // Typing always replaces the trouble; a rebuild only fills it when none is set.
        if (typing)
            _trouble = why;
        else if (_trouble == null)
            _trouble = why;
        if (_keep != null)
            _keep.Disabled = _busy || why != null;
        // Drawings are redrawn only when the trouble message changed.
        if (was != _trouble)
        {
            foreach (Node child in GetChildren())
                if (child is Drawn drawn)
                    drawn.QueueRedraw();
        }
    }
    /// <summary>
    /// Submits a rename: ignored while one is pending, an invalid name shows its reason, and a name
    /// equal to the cleaned current one just cancels.
    /// </summary>
    private void Keep(string name)
    {
        if (_busy) return;
        var (clean, why) = Naming.Try(name, null);
        if (clean == null)
        {
            _trouble = why;
            Build();
            return;
        }
        if (clean == Naming.Clean(Session.Name))
        {
            Cancel();
            return;
        }
        // Emits the cleaned name, not the raw text.
        EmitSignal(SignalName.NameKept, clean);
    }
    private void Cancel()
    {
        _editing = false;
        _busy = false;
        _trouble = null;
        _typed = null;
        Build();
    }
    /// <summary>
    /// Opens a look picker directly, switching to the look tab if needed.
    /// </summary>
    private void Choose(string what)
    {
        _tab = "look";
        _choosing = what;
        Build();
    }
}
