/*
 * Shows the player's owned card backs on a shelf grouped by world, and lets them browse, pick and
 * wear one. Gather turns the owned backs into copies and splits each world's copies into niches of
 * at most Holds cards. Build clears every child and rebuilds the niche, the row of world chips and
 * the sheet from the shared state _at, _picked, _slide and _hop. _Process calls Gather and Build
 * again whenever the table's shop version differs from _drawn. Arrows, chips and horizontal swipes
 * all move between niches through Go. Build resets _slide and _hop, so callers must set them
 * before calling it.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quamevel.Hokm;

public partial class BacksPage : Control
{
    /// <summary>
    /// Passed to Kit.Back as the last argument each time the back button is rebuilt.
    /// </summary>
    public string BackTo { get; set; } = "back";

    /// <summary>The world captions listed on the page's lines.</summary>
    public static readonly string[] PageLines =
    [
        "Carpets", "Tilework", "Crafts", "The sky", "Andalus", "Europe", "Africa", "Latin America",
        "The treasury", "The ocean", "The forest", "The desert", "Clockwork", "Alchemy", "The fair",
        "Winter", "Fruit", "The teahouse", "Music", "Nowruz", "Birds", "Cats", "Games", "Tin toys",
        "The night", "Geometry", "Beasts of legend", "Stones", "Space", "Shab-e Divan",
    ];

    /// <summary>
    /// The order of this table is the order of the niches, and its first key is the world for
    /// "banner" and for any name without a dot. A key missing from it falls back to the key itself
    /// as its caption.
    /// </summary>
    private static readonly (string Key, string Caption)[] Worlds =
    [
        ("fereydun", "Fereydun"), ("carpet", "Carpets"), ("tile", "Tilework"), ("crafts", "Crafts"),
        ("sky", "The sky"), ("china", "China"), ("japan", "Japan"), ("andalus", "Andalus"),
        ("mughal", "India"), ("europe", "Europe"), ("africa", "Africa"), ("latam", "Latin America"),
        ("nafis", "The treasury"), ("limited", "Limited"), ("ocean", "The ocean"), ("forest", "The forest"),
        ("desert", "The desert"), ("clock", "Clockwork"), ("alchemy", "Alchemy"), ("fair", "The fair"),
        ("winter", "Winter"), ("fruit", "Fruit"), ("teahouse", "The teahouse"), ("music", "Music"),
        ("nowruz", "Nowruz"), ("birds", "Birds"), ("cats", "Cats"), ("games", "Games"),
        ("tin", "Tin toys"), ("night", "The night"), ("geometry", "Geometry"),
        ("beasts", "Beasts of legend"), ("stone", "Stones"), ("space", "Space"),
        ("divan", "Shab-e Divan"),
    ];

    /// <summary>One card: the back, and the number of this copy of it.</summary>
    private readonly record struct Copy(string Back, int No);

    /// <summary>A niche of the shelf, and the copies that live in it.</summary>
    private sealed record Alcove(string World, int Part, int Parts, List<Copy> Copies);

    /// <summary>
    /// How many copies one niche holds. A world with more copies than this is split
    /// across several niches, so each niche is seen whole.
    /// </summary>
    private const int Holds = 10;

    /// <summary>
    /// Every owned copy with "banner" first; Gather clears and refills it.
    /// </summary>
    private readonly List<Copy> _copies = [];
    /// <summary>
    /// The copies split by world, in the order of Worlds and then any unlisted worlds in the order
    /// they first appear; Gather never makes an empty niche.
    /// </summary>
    private readonly List<Alcove> _niches = [];
    /// <summary>
    /// Read once in _Ready before Session.LooksSeen runs, so the new marks last for the whole
    /// visit.
    /// </summary>
    private HashSet<string> _fresh = [];
    /// <summary>
    /// The copy described on the sheet, which can differ from the worn copy until Wear is called.
    /// </summary>
    private Copy _picked = new("banner", 0);
    /// <summary>
    /// Index into _niches of the niche on show.
    /// </summary>
    private int _at;
    /// <summary>
    /// Screen direction for the next niche entrance (-1, 0 or 1); BuildNiche animates only when it
    /// is non-zero.
    /// </summary>
    private int _slide;
    /// <summary>
    /// Set by Wear so the next Build makes the sheet's card hop.
    /// </summary>
    private bool _hop;
    /// <summary>
    /// Where the current left press started, or null when it began outside the niche, which rules
    /// out a swipe.
    /// </summary>
    private Vector2? _pressAt;
    /// <summary>
    /// Set when a release counts as a swipe, so the card under the finger ignores that same
    /// release; cleared on the next press.
    /// </summary>
    private bool _swiped;
    /// <summary>
    /// The shop version last built. It starts at -1, which differs from the 0 used when there is no
    /// table, so the first frame always builds.
    /// </summary>
    private int _drawn = -1;
    private WiredTable? _wire;
    /// <summary>Holds the recess from the left inner edge, in the cell's own normalised width.</summary>
    private const float FloorFrom = 0.085f;
    /// <summary>
    /// Right end of the recess floor, as a fraction of the cell's width.
    /// </summary>
    private const float FloorTo = 0.915f;
    /// <summary>Holds the cell's floor above its bottom inner edge, normalised.</summary>
    private const float FloorAt = 0.835f;
    /// <summary>Holds the cell's crown from its top inner edge, normalised.</summary>
    private const float HeadRoom = 0.42f;
    /// <summary>Centers the plate - the name of the world - in the band the cell has under its crown.</summary>
    private const float PlateAt = 0.107f;
    /// <summary>
    /// Width of the world's plate text as a fraction of the niche width; the text is centred, so it
    /// starts at (1 - 0.27) / 2 of the width.
    /// </summary>
    private const float PlateWide = 0.27f;
    /// <summary>
    /// Calls LetGo on Backs and Thrones before the base exit runs.
    /// </summary>
    public override void _ExitTree()
    {
        Backs.LetGo();
        Thrones.LetGo();
        base._ExitTree();
    }
    /// <summary>
    /// Resetting _drawn forces a rebuild on the next frame, even when the new table reports the
    /// same version as the old one.
    /// </summary>
    public WiredTable? Wire { get => _wire; set { _wire = value; _drawn = -1; } }
    [Signal] public delegate void ClosedEventHandler();

    private float W => Size.X;
    private float H => Size.Y;
    /// <summary>
    /// Side inset from TableLayout, used as the page's left and right margin.
    /// </summary>
    private float Safe => TableLayout.Of(this, false).Safe;

    /// <summary>
    /// Together with MouseFilter.Stop, this makes the page take every point, so clicks never reach
    /// what lies under it.
    /// </summary>
    public override bool _HasPoint(Vector2 point) => true;

    public override void _Ready()
    {
        Kit.Seat(this);
        GoBack.On(this, () => { EmitSignal(SignalName.Closed); return true; });
        MouseFilter = MouseFilterEnum.Stop;
        Resized += () => { _drawn = -1; };
        // Captured before LooksSeen below, which would otherwise leave nothing new to mark.
        _fresh = [.. Session.NewLooksOf("back")];
        Session.LooksSeen("back");
        Gather();
        var fresh = _copies.FindIndex(copy => _fresh.Contains(copy.Back));
        _picked = fresh >= 0 ? _copies[fresh] : Worn;
        // The first pick is the first fresh copy, or the worn one. _at falls back to niche 0 if no
        // niche holds it. Build waits for _Process, since _drawn is still -1.
        _at = Mathf.Max(0, _niches.FindIndex(niche => niche.Copies.Contains(_picked)));

        // A world named on the command line opens first.
        var said = Launch.Said;
        // The world key is the argument that follows the flag, e.g. "--backs-world carpet". Go
        // uses slide 0, so the niche opens without the entrance run.
        var at = Array.IndexOf(said, "--backs-world");
        if (at >= 0 && at + 1 < said.Length)
        {
            int shelf = _niches.FindIndex(niche => niche.World == said[at + 1]);
            if (shelf >= 0) Go(shelf, 0);
        }
    }

    /// <summary>Rebuilds whenever the shop's version moves, so newly bought backs show without reopening.</summary>
    public override void _Process(double delta)
    {
        // With no table attached the version reads as 0, so the page builds once and then stays
        // until Wire is set.
        var version = _wire?.ShopVersion ?? 0;
        if (version == _drawn) return;
        _drawn = version;
        Gather();
        Build();
    }
    public override void _Draw() => Kit.DrawGround(this, Size, "me");

    /// <summary>
    /// The world is the text before the first dot: "tile.x" gives "tile". "banner" and any name
    /// without a dot go to Worlds[0].
    /// </summary>
    private static string WorldOf(string back) => back != "banner" && back.IndexOf('.') >= 0 ? back[..back.IndexOf('.')] : Worlds[0].Key;
    private static string Called(string world) => Array.Find(Worlds, one => one.Key == world).Caption ?? world;
    /// <summary>
    /// Copy is a record struct, so a copy equals Worn only when both the back and its number match.
    /// </summary>
    private static Copy Worn => new(Backs.Mine, Backs.NoOf(Backs.Mine));

    /// <summary>
    /// Every owned back becomes one card, whether or not its artwork has arrived yet. A
    /// numbered back appears once for each of its numbers, since the number is part of
    /// which copy it is.
    /// </summary>
    private void Gather()
    {
        _copies.Clear();
        // "banner" always comes first, followed by the owned backs in the order Backs.Here lists
        // them.
        foreach (var back in new[] { "banner" }.Concat(Backs.Here.Where(one => Backs.Owns(one.Name)).Select(one => one.Name)))
        {
            var runs = Backs.NumbersOf(back);
            // Several numbers make one copy per number. A single number, or none, gives one copy
            // numbered by NoOf.
            foreach (var no in runs.Count > 1 ? runs : [Backs.NoOf(back)])
                _copies.Add(new Copy(back, no));
        }
        // Worlds that are not in the table are appended after it in the order their copies appear,
        // so they still get niches.
        var order = Worlds.Select(world => world.Key).ToList();
        foreach (var copy in _copies)
            if (!order.Contains(WorldOf(copy.Back))) order.Add(WorldOf(copy.Back));
        _niches.Clear();
        foreach (var world in order)
        {
            var all = _copies.Where(copy => WorldOf(copy.Back) == world).ToList();
            // Ceiling division: 23 copies give 3 niches of 10, 10 and 3. A world with no copies
            // gives 0 niches, so each niche holds at least one copy.
            int parts = (all.Count + Holds - 1) / Holds;
            for (int part = 0; part < parts; part++)
                _niches.Add(new Alcove(world, part, parts, all.Skip(part * Holds).Take(Holds).ToList()));
        }
        // After a rebuild the pick falls back to the worn copy if its back is no longer owned.
        if (!_copies.Contains(_picked)) _picked = Worn;
        // _at keeps its place while it still holds the pick, so a world split into parts stays on
        // the same part. Otherwise it moves to the niche holding the pick.
        if (_at >= _niches.Count || !_niches[_at].Copies.Contains(_picked))
            _at = Mathf.Max(0, _niches.FindIndex(niche => niche.Copies.Contains(_picked)));
    }

    private void Go(int niche, int slide)
    {
        // Going to the niche already on show does nothing, not even a rebuild.
        if (niche == _at) return;
        _at = niche;
        _slide = slide;
        var here = _niches[niche].Copies;
        // Entering a niche picks the worn copy if it is there, else the first copy; every niche
        // has one.
        _picked = here.Contains(Worn) ? Worn : here[0];
        Build();
    }

    private void Step(int side)
    {
        // With a single niche there is nowhere to step.
        if (_niches.Count < 2) return;
        var forward = Words.Rtl ? -side : side;
        // Right-to-left layouts flip the index direction, while side keeps the on-screen direction
        // for the animation. The double modulo wraps negatives: at 0 with 5 niches, forward -1
        // gives ((-1 % 5) + 5) % 5 = 4.
        Go(((_at + forward) % _niches.Count + _niches.Count) % _niches.Count, side);
    }

    private void Wear(Copy copy)
    {
        Backs.Choose(copy.Back, copy.No);
        _wire?.WearBack(copy.Back);
        // Records the version read after WearBack, so _Process does not repeat this Build unless
        // the version moves again.
        _drawn = _wire?.ShopVersion ?? 0;
        _picked = copy;
        _hop = true;
        Build();
    }

    public override void _Input(InputEvent input)
    {
        // Only left button events are handled, and only while the page is visible.
        if (input is not InputEventMouseButton { ButtonIndex: MouseButton.Left } press || !IsVisibleInTree()) return;
        var point = press.GlobalPosition - GlobalPosition;
        if (press.Pressed)
        {
            _swiped = false;
            // A press outside the niche leaves no origin, so its release is ignored.
            _pressAt = Niche.HasPoint(point) ? point : null;
            return;
        }
        if (!_pressAt.HasValue) return;
        var origin = _pressAt.Value;
        _pressAt = null;
        var swipe = point - origin;
        // A swipe must run at least 9% of the height sideways and 1.5 times its vertical travel.
        // With H = 720, a drag of 80 right and 40 down passes (80 ≥ 64.8 and 80 ≥ 60) and steps
        // left.
        if (Mathf.Abs(swipe.X) < H * 0.09f || Mathf.Abs(swipe.X) < Mathf.Abs(swipe.Y) * 1.5f || _niches.Count < 2) return;
        _swiped = true;
        Step(swipe.X < 0 ? 1 : -1);
    }

    /// <summary>The panel the shelf of cards stands in.</summary>
    private Rect2 Niche
    {
        get
        {
            // The niche takes 56% of the width minus the safe inset.
            float wide = W * 0.56f - Safe;
            var enamel = Tiles.Me("niche");
            if (enamel == null) return new Rect2(Safe + H * 0.03f, H * 0.135f, wide, H * 0.665f);
            // With the painted niche, the height follows the texture's aspect ratio; without it,
            // the height is a fixed share of H.
            return new Rect2(Safe + H * 0.03f, H * 0.165f, wide, wide * enamel.GetHeight() / enamel.GetWidth());
        }
    }

    /// <summary>The sheet beside the niche, describing the picked back.</summary>
    private Rect2 Sheet
    {
        get
        {
            // The sheet fills from just right of the niche to the right margin.
            float left = Niche.End.X + H * 0.035f;
            return new Rect2(left, H * 0.135f, W - Safe - H * 0.03f - left, H * 0.825f);
        }
    }

    /// <summary>Three things at once: the niche with its shelf, the row of worlds under it, and the sheet for the picked back.</summary>
    private void Build()
    {
        // QueueFree defers removal to the end of the frame, so the old children linger briefly
        // beside the new ones.
        foreach (var child in GetChildren()) child.QueueFree();
        QueueRedraw();
        AddChild(Kit.Back(H, Safe, () => EmitSignal(SignalName.Closed), BackTo));
        // The title stops before the niche's own edge.
        var indent = Kit.BackAt(H, Safe).X + Kit.BackSize(H).X + H * 0.04f;
        AddChild(Kit.Title("Card backs", H, Safe, Niche.End.X - indent));
        BuildNiche();
        BuildWorlds();
        BuildSheet();
        // Cleared after the three parts are built, so the slide and the hop play only once.
        _slide = 0;
        _hop = false;
    }

    /// <summary>
    /// The niche: a shelf of cards standing on a board under an arch, with the world's name
    /// on its plate. When the painted niche is available the shelf is set into its recess.
    /// </summary>
    private void BuildNiche()
    {
        var rect = Niche;
        var niche = _niches[_at];
        var here = niche.Copies;
        var painted = Tiles.Me("niche");
        float pad = H * 0.05f, head = H * 0.062f;
        // The drawn recess sits inside the panel's padding, below the band that holds the plate
        // text.
        var recess = new Rect2(pad, pad * 0.6f + head, rect.Size.X - pad * 2, rect.Size.Y - pad * 1.6f - head);
        float rise = Mathf.Min(H * 0.13f, recess.Size.Y * 0.28f);
        float board = H * 0.014f, rest = H * 0.022f;
        float floor, edge, inner, headroom;
        // The painted niche places the floor and headroom by the normalised constants. The drawn
        // one derives them from the recess and the arch's rise.
        if (painted != null)
        {
            inner = rect.Size.X * FloorFrom;
            edge = rect.Size.X * FloorTo;
            floor = rect.Size.Y * FloorAt;
            headroom = rect.Size.Y * HeadRoom;
        }
        else
        {
            inner = recess.Position.X + H * 0.045f;
            edge = recess.End.X - H * 0.045f;
            floor = recess.End.Y - board - H * 0.012f;
            headroom = recess.Size.Y - rise * 0.8f - board - H * 0.012f;
        }
        // The card is at most 20% of H tall and leaves room for the picked card's lift; its width
        // keeps a 5:7 ratio.
        float size = Mathf.Min(headroom - rest, H * 0.2f);
        var card = new Vector2(size * 5f / 7f, size);
        // Spacing is at most 1.13 card widths and shrinks so the row fits, overlapping if needed.
        // With inner 40, edge 400, a card 50 wide and 10 copies: (400 - 40 - 50) / 9 ≈ 34.4.
        var step = here.Count < 2 ? 0f : Mathf.Min(card.X * 1.13f, (edge - inner - card.X) / (here.Count - 1));
        var shelf = new Drawn { Position = rect.Position, Size = rect.Size, MouseFilter = MouseFilterEnum.Ignore };
        // A split world shows its part number after its name.
        var name = Words.T(Called(niche.World)) + (niche.Parts > 1 ? "  " + Words.N(niche.Part + 1) : "");
        shelf.Paint = (on, s) =>
        {
            if (painted != null)
            {
                on.DrawTextureRect(painted, new Rect2(Vector2.Zero, s), false,
                    modulate: Night.Painted);
                float wide = s.X * PlateWide;
                int plate = Look.Fits(Look.Bold, name, Mathf.RoundToInt(H * 0.034f), wide);
                PatoqView.Write(on, Look.Bold, name, plate,
                    Kit.EnamelNavy, (s.X - wide) / 2f, wide, s.Y * PlateAt + plate * 0.36f,
                    HorizontalAlignment.Center);
                return;
            }
            Kit.DrawPanel(on, new Rect2(Vector2.Zero, s), H, 0.11f);
            int type = Look.Fits(Look.Bold, name, Mathf.RoundToInt(H * 0.036f), s.X * 0.6f);
            PatoqView.Write(on, Look.Bold, name, type,
                Tiles.Cobalt, s.X * 0.2f, s.X * 0.6f, H * 0.05f * 0.6f + H * 0.062f * 0.72f,
                HorizontalAlignment.Center);
            var outline = Arch(recess, rise);
            var deep = Night.Pick(new Color("111b3d"), new Color("080c1c"));
            var foot = Night.Pick(new Color("24376e"), new Color("141d3f"));
            on.DrawPolygon(outline, [.. outline.Select(point => deep.Lerp(foot,
                Mathf.Clamp((point.Y - recess.Position.Y) / recess.Size.Y, 0, 1)))]);
            var plank = new Rect2(recess.Position.X + H * 0.012f, floor, recess.Size.X - H * 0.024f, board);
            on.DrawRect(plank, Kit.Edge);
            on.DrawRect(new Rect2(plank.Position, new Vector2(plank.Size.X, Mathf.Max(1, board * 0.22f))), Tiles.Gold);
            var headliner = Arch(recess.Grow(-H * 0.014f), rise - H * 0.006f);
            on.DrawPolyline([.. headliner, headliner[0]], Tiles.Gold with { A = 0.45f}, Mathf.Max(1, H * 0.002f), true);
            on.DrawPolyline([.. outline, outline[0]], Tiles.Gold, Mathf.Max(2, H * 0.006f), true);
        };
        AddChild(shelf);
        // Left edge of the first card, chosen so the whole row is centred between inner and edge.
        float first = (inner + edge) / 2 - (card.X + step * (here.Count - 1)) / 2;
        for (int at = 0; at < here.Count; at++)
        {
            var copy = here[at];
            // Right-to-left layouts fill the shelf from the right.
            var seat = Words.Rtl ? here.Count - 1 - at : at;
            var picked = copy == _picked;
            var slot = CardOf(copy, card, picked);
            // Cards stand on the floor, and the picked card is lifted by rest.
            var spot = rect.Position + new Vector2(first + seat * step, floor - card.Y - (picked ? rest : 0));
            slot.Position = spot;
            // The picked card is drawn above its neighbours.
            if (picked) slot.ZIndex = 1;
            AddChild(slot);
            if (_slide == 0) continue;
            // A card does not appear where it is going, it runs along the shelf to meet you.
            slot.Position = spot + new Vector2(_slide * H * 0.09f, 0);
            slot.Modulate = new Color(1, 1, 1, 0);
            var note = slot.CreateTween().SetParallel();
            note.TweenProperty(slot, "position", spot, 0.24).SetDelay(seat * 0.025).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            note.TweenProperty(slot, "modulate:a", 1.0f, 0.18).SetDelay(seat * 0.025);
        }

        // The arrows appear only when there is another niche to step to.
        if (_niches.Count < 2) return;
        var chest = H * FloorFrom;
        foreach (int way in new[] { -1, 1 })
        {
            var arrow = Kit.Round(chest, false, (on, s) => Chevron(on, s, way));
            arrow.MouseDefaultCursorShape = CursorShape.PointingHand;
            // Each arrow sits mostly inside the niche's side edge, at 60% of its height.
            arrow.Position = new Vector2(way < 0 ? rect.Position.X - chest * 0.22f : rect.End.X - chest * 0.78f,
                rect.Position.Y + rect.Size.Y * 0.6f - chest / 2);
            arrow.Pressed += () => Step(way);
            AddChild(arrow);
        }
    }

    /// <summary>One card on the shelf: pressing it picks the copy, pressing the picked copy wears it.</summary>
    private Button CardOf(Copy copy, Vector2 size, bool picked)
    {
        // The worn copy gets the worn mark; the new mark is shown only on copies that are not
        // worn.
        var worn = copy == Worn;
        var fresh = !worn && _fresh.Contains(copy.Back);
        var plate = Plate(size);
        var face = new Brought { MouseFilter = MouseFilterEnum.Ignore, Size = size, What = Backs.Fetch(copy.Back) };
        // A back whose art has not arrived keeps its place, its hover and its marks; only the picture is missing.
        face.Paint = (on, s) =>
        {
            if (face.Here) // A back that is here is its art, with the copy's number engraved on it.
            {
                var art = Backs.Picture(copy.Back) ?? CardArt.Back();
                if (art != null)
                    BackPlates.Engrave(on, copy.Back, copy.No, MyPage.Fit(on, art, s / 2, s.X, s.Y, true));
            }
            if (picked)
            {
                // The ring is the card's own padding, on the gold the world's plate is struck in - not a glowing line laid over it.
                on.DrawStyleBox(Look.Ring(Tiles.Gold, Mathf.Max(2, H * 0.005f), s.X * 0.07f, 0), new Rect2(Vector2.Zero, s).Grow(H * 0.006f));
            }
            var corner = new Vector2(Words.Rtl ? H * 0.012f : s.X - H * 0.012f, H * 0.012f);
            if (worn) Kit.DrawWorn(on, corner, H * 0.020f);
            else if (fresh) MyPage.DrawNew(on, corner, H * 0.011f);
        };
        plate.AddChild(face);
        plate.TooltipText = Words.T(Backs.Called(copy.Back));
        plate.MouseEntered += () => face.Position = new Vector2(0, -H * 0.008f);
        plate.MouseExited += () => face.Position = Vector2.Zero;
        plate.Pressed += () =>
        {
            // The release that ended a swipe is not a press on the card.
            if (_swiped) return;
            // Pressing the picked copy wears it, unless it is already worn. Pressing any other
            // copy only picks it and rebuilds.
            if (picked) { if (!worn) Wear(copy); }
            else { _picked = copy; Build(); }
        };
        return plate;
    }

    /// <summary>A row of chips under the niche, one per niche, each showing its first back; pressing one goes there.</summary>
    private void BuildWorlds()
    {
        if (_niches.Count < 2) return;
        var rect = Niche;
        var gap = H * 0.014f;
        // Chips are at most 10% of H wide and shrink so every chip plus gaps fits the niche width;
        // their height is 7/5 of their width.
        var pick = Mathf.Min(H * 0.1f, (rect.Size.X - gap * (_niches.Count - 1)) / _niches.Count);
        var chip = new Vector2(pick, pick * 7f / 5f);
        float left = rect.Position.X + (rect.Size.X - _niches.Count * pick - (_niches.Count - 1) * gap) / 2f;
        // The row sits under the niche but is held up so its bottom stays above 95.5% of the
        // height.
        float bottom = Mathf.Min(rect.End.Y + H * 0.05f, H * 0.955f - chip.Y);
        for (int at = 0; at < _niches.Count; at++)
        {
            var niche = _niches[at];
            var on = at == _at;
            var first = niche.Copies[0];
            // A chip carries the new mark if its niche holds an unseen copy that is not worn; the
            // chip on show never does.
            var fresh = !on && niche.Copies.Any(copy => _fresh.Contains(copy.Back) && copy != Worn);
            var chip_ = Plate(chip);
            var page = new Brought { MouseFilter = MouseFilterEnum.Ignore, Size = chip, What = Backs.Fetch(first.Back) };
            page.Paint = (canvas, s) =>
            {
                if (page.Here)
                {
                    var art = Backs.Picture(first.Back) ?? CardArt.Back();
                    if (art != null)
                        MyPage.Fit(canvas, art, s / 2, s.X, s.Y, true,
                            on ? Colors.White : new Color(.82f, .82f, .82f));
                }
                if (on) canvas.DrawStyleBox(
                    Look.Ring(Tiles.Gold, Mathf.Max(2, H * 0.005f), s.X * 0.09f, 0), new Rect2(Vector2.Zero, s).Grow(H * 0.005f));
                if (fresh) MyPage.DrawNew(canvas, new Vector2(Words.Rtl ? H * 0.008f : s.X - H * 0.008f, H * 0.008f), H * 0.010f);
            };
            chip_.AddChild(page);
            chip_.TooltipText = Words.T(Called(niche.World));
            int seat = Words.Rtl ? _niches.Count - 1 - at : at;
            chip_.Position = new Vector2(left + seat * (pick + gap), bottom - (on ? H * 0.014f : 0));
            var at_ = at;
            // The slide is 1 when the chip lies to the right of the current niche on screen and -1
            // when it lies to the left; the chip on show gets no handler.
            if (!on) chip_.Pressed += () => Go(at_, at_ > _at == !Words.Rtl ? 1 : -1);
            AddChild(chip_);
        }
    }

    /// <summary>
    /// The sheet for the picked back: the card itself, its name and title, its story, and
    /// the button to wear it.
    /// </summary>
    private void BuildSheet()
    {
        AddChild(Kit.Sheet(Sheet, H));
        var spot = Sheet;
        var inset = new Rect2(spot.Position.X + H * 0.06f, spot.Position.Y + H * 0.045f,
            spot.Size.X - H * 0.12f, spot.Size.Y - H * 0.09f);
        var (name, no) = _picked;
        var said = CardLore.BackOf(name, no);
        // The card's height is capped at 33% of H and at the HeadRoom share of the inset, and it
        // is centred on the inset with a 5:7 ratio.
        var cell = Mathf.Min(H * 0.33f, inset.Size.Y * HeadRoom);
        var card = new CardSlot
        {
            FaceDown = true, Wears = name, WearsNo = no,
            Size = new Vector2(cell * 5f / 7f, cell),
            Position = new Vector2(inset.GetCenter().X - cell * 5f / 14f, inset.Position.Y),
            MouseFilter = MouseFilterEnum.Ignore,
            Sand = name == "limited.hourglass" ? new Hourglass.Sand() : null
        };
        AddChild(card);
        if (_hop) card.Hop();
        // The back's own name, capitalised where the language calls for it.
        var caption = Words.T(said.Name);
        // The caption is capitalised only when the language uses capitals and the caption is not
        // empty.
        if (Words.Capitals && caption.Length > 0) caption = Words.Capital(caption);
        int type = Mathf.RoundToInt(H * 0.038f);
        float at = inset.Position.Y + cell + H * 0.024f;
        var title = Look.Text(caption, new Rect2(inset.Position.X, at, inset.Size.X, type * 1.4f),
            type, Tiles.Cobalt, HorizontalAlignment.Center, VerticalAlignment.Top, Look.Bold);
        Centred(title);
        Look.Fit(title, Look.Bold, type, inset.Size.X);
        AddChild(title);
        at += type * 1.45f;
        int role = Mathf.RoundToInt(H * 0.024f);
        var kind = Look.Text(Words.T(said.Title), new Rect2(inset.Position.X, at, inset.Size.X, role * 1.4f), role,
            Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Top);
        Centred(kind);
        Look.Fit(kind, Look.Serif, role, inset.Size.X);
        AddChild(kind);
        at += role * 1.8f;
        // The note is pinned to the inset's bottom; the wear button is placed above it, and the
        // story fills the space left between title and button.
        var note = Look.Text("the whole pack wears it in the rounds where you are hakem",
            new Rect2(inset.Position.X, inset.End.Y - role * 1.5f, inset.Size.X, role * 1.5f),
            Mathf.RoundToInt(H * 0.021f), Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Center);
        note.HorizontalAlignment = HorizontalAlignment.Center;
        note.AutowrapMode = TextServer.AutowrapMode.Off;
        Look.Fit(note, Look.Serif, Mathf.RoundToInt(H * 0.021f), inset.Size.X);
        AddChild(note);
        // The button for the worn copy reads "worn" and is disabled. For any other copy it wears
        // the pick captured at build time.
        var worn = _picked == Worn;
        var wear = Kit.Fitting(worn ? "worn" : "wear it", H, H * 0.3f, worn ? Kit.Kind.Main : Kit.Kind.Plain);
        wear.Position = new Vector2(inset.GetCenter().X - wear.Size.X / 2, note.Position.Y - wear.Size.Y - H * 0.008f);
        if (worn)
        {
            wear.Disabled = true;
            Pointer.Still(wear);
        }
        else { var picked = _picked; wear.Pressed += () => Wear(picked); }
        AddChild(wear);
        var text = Words.T(said.Line);
        // Height left for the story between the title lines and the wear button.
        var room = wear.Position.Y - H * 0.02f - at;
        int size = Mathf.RoundToInt(H * 0.027f);
        int floor = Mathf.RoundToInt(size * 0.72f);
        // Shrinks the story's type one point at a time until its measured height, plus 10%, fits
        // the room, stopping at 72% of the start size. With H = 720 that is 19 down to 14.
        while (size > floor && Look.Serif.GetMultilineStringSize(text, HorizontalAlignment.Left, inset.Size.X
            , size, -1, TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).Y * 1.1f > room) size--;
        var line = Look.Text(text, new Rect2(inset.Position.X, at, inset.Size.X, room), size, Tiles.Ink,
            HorizontalAlignment.Center, VerticalAlignment.Top);
        Centred(line);
        AddChild(line);
    }

    private static void Centred(Label label)
    {
        // The texts have already been through Words.T, so automatic translation is turned off to
        // keep them from being translated twice.
        label.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        label.HorizontalAlignment = HorizontalAlignment.Center;
    }

    /// <summary>The niche's head in outline: straight jambs up to the springing, then a pointed arch of two mirrored curves meeting at the middle.</summary>
    private static Vector2[] Arch(Rect2 rect, float rise)
    {
        // The outline starts at the bottom-left corner, runs up the left jamb to the springing
        // line, and traces the left curve.
        float half = rect.Size.X / 2, middle = rect.GetCenter().X;
        float spring = rect.Position.Y + rise;
        float reach = half * 1.3f, sweep = Mathf.Acos(0.23076925f);
        // Scales the curve vertically so its last point lands exactly rise above the springing, at
        // the rectangle's top.
        float stretch = rise / (reach * Mathf.Sin(sweep));
        var arch = new List<Vector2> { new(rect.Position.X, rect.End.Y) };
        var headline = new List<Vector2>();
        // Fifteen points on the left curve. The first, at angle pi, sits on the left edge at
        // springing height, since 0.3 + (-1.3) halves from the middle equals the left edge.
        for (int step = 0; step <= 14; step++)
        {
            float angle = Mathf.Pi - sweep * step / 14;
            headline.Add(new(middle + half * 0.3f + reach * Mathf.Cos(angle), spring - reach * Mathf.Sin(angle) * stretch));
        }
        arch.AddRange(headline);
        // The right curve mirrors the left about the centre, skipping the shared top point.
        // Callers close the outline by repeating the first point.
        for (int step = headline.Count - 2; step >= 0; step--) arch.Add(new(middle * 2 - headline[step].X, headline[step].Y));
        arch.Add(rect.End);
        return [.. arch];
    }

    /// <summary>Faces the way a step goes: 1 points right, -1 points left.</summary>
    internal static void Chevron(CanvasItem on, Vector2 s, int side)
    {
        // The chevron is centred on the button, its tip half a span toward side and its arms span
        // above and below.
        var mark = s / 2;
        float span = s.X * 0.17f;
        var pen = new Vector2(-side * span * 0.5f, -span);
        on.DrawPolyline([mark + pen, mark + new Vector2(side * span * 0.5f, 0), mark + new Vector2(-side * span * 0.5f, span)],
            Kit.PaperInk, Mathf.Max(2.5f, s.X * 0.075f), true);
    }

    private static Button Plate(Vector2 size)
    {
        var button = new Button { CustomMinimumSize = size, Size = size, FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand };
        // Empty style boxes for every state mean the button draws nothing itself; only its
        // children show.
        var empty = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            button.AddThemeStyleboxOverride(state, empty);
        return button;
    }

}
