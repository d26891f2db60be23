using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Array = System.Array;
using Math = System.Math;
using Mathf = Godot.Mathf;

namespace Quamevel.Hokm;

/// <summary>
/// Opens a chest the player got. The chest may first turn to another
/// chest's art, then it cracks and its coins fly out into the purse.
/// After that, each thing it held is shown in turn until a tap closes
/// the view.
/// </summary>
public partial class ChestOpening : Control
{
    // How long the chest takes to turn into another chest's art, and
    // the point in that turn where the art is swapped.
    private const double TurnLength = 1.2;
    private const double TurnSwap = 0.55;

    private readonly WiredTable _wire;
    private readonly Texture2D[] _frames = new Texture2D[4];
    private readonly string _art;
    private readonly IReadOnlyDictionary<string, (string Art, string Name)> _arts;
    private string _became;
    private string _becameName;

    // ---- purse ----------------------------------------------------
    private readonly Rect2 _purse;
    private readonly Rect2 _from;
    private readonly long _before;
    private readonly int _asked;

    // ---- the beats -------------------------------------------------
    private enum Beat { Asking, Turn, Crack, Open, Quiet, Showing, Refused, Leaving }
    private Beat _beat = Beat.Asking;
    private double _t;
    private double _inBeat;

    // ---- what the shop answered -----------------------------------
    private Spilled _spill;
    private long _shown;

    // ---- the reveal -------------------------------------------------
    private readonly List<Flying> _coins = [];
    private readonly List<(Texture2D Art, string Name, string Status, string Flourish, string Table)> _things = [];
    private int _thing = -1;
    private double _thingAt;
    // The back a thing opens on its back page when it is held, by the
    // thing's index. Filled in `Gather`.
    private readonly Dictionary<int, string> _backs = [];
    private bool _held;
    private ulong _heldSince;
    private double _landedAt = double.NegativeInfinity;
    private long _landed;
    private double? _crackedAt;

    // The flourish preview shown over the panel of the thing on show.
    private FlourishPreview _preview;
    private int _previewOf = -1;

    [Signal]
    public delegate void DoneEventHandler();

    public ChestOpening(WiredTable wire, string art,
        IReadOnlyDictionary<string, (string Art, string Name)> arts,
        long before, Rect2 purse, Rect2 from)
    {
        _wire = wire;
        _art = art;
        _arts = arts;
        _before = before;
        _shown = before;
        _purse = purse;
        _from = from;
        // The shop version at the time of asking; the Asking beat moves on only once the wire
        // reports a different version, meaning an answer has come in.
        _asked = wire.ShopVersion;
        Frames(art);
    }

    private void Frames(string art)
    {
        for (var a = 0; a < 4; a++)
            _frames[a] = Tiles.Bazaar($"{art}-{a + 1}");
    }

    public override void _Ready()
    {
        GoBack.On(this, () => { Leave(); return true; });
        MouseFilter = MouseFilterEnum.Stop;
        Modulate = new Color(1, 1, 1, 0);
        CreateTween().TweenProperty(this, "modulate", Colors.White, 0.2);
    }

    // ---- frame ----------------------------------------------------

    /// <summary>Height of the view.</summary>
    private float H => Size.Y;

    /// <summary>Whether the shop has answered and the opening moved on.</summary>
    public bool Answered => _beat != Beat.Asking;

    /// <summary>Where the chest art stands: 0.62 of the height tall,
    /// kept to the art's own aspect, its bottom edge at 0.74 of the
    /// height.</summary>
    private Rect2 Stage
    {
        get
        {
            var art = _frames[0];
            var sz = H * 0.62f;
            var w = art is null ? sz : sz * art.GetWidth() / art.GetHeight();
            return new Rect2(Size.X / 2 - w / 2, H * 0.74f - sz, w, sz);
        }
    }

    public override void _Process(double delta)
    {
        _t += delta;
        _inBeat += delta;

        Previewed();

        // A left press held for 450 ms opens the back page here, without waiting for release.
        // Clearing `_held` then keeps the later release from also stepping to the next thing.
        if (_held && Time.GetTicksMsec() - _heldSince >= 450)
        {
            _held = false;
            if (_beat == Beat.Showing && _backs.TryGetValue(_thing, out var held))
                BackPage.Open(this, held, Backs.NoOf(held));
        }

        switch (_beat)
        {
            case Beat.Asking:
                if (_wire.ShopVersion != _asked)
                {
                    if (_wire.ShopTrouble is not null)
                    {
                        // The shop refused: there is nothing to open.
                        if (_inBeat > 0.3) Next(Beat.Refused);
                        break;
                    }

                    // Even a quick answer is held until the Asking beat has run 0.9s.
                    if (_wire.LastSpill is { } spill && _inBeat > 0.9)
                    {
                        _spill = spill;
                        // The chest turns only when the answered chest maps to different art. An
                        // unknown chest or the same art goes straight to Crack.
                        if (_arts.TryGetValue(spill.Chest, out var next) && next.Art != _art)
                        {
                            _became = next.Art;
                            _becameName = next.Name;
                            Sound.Play("chest-turn", 0);
                            Next(Beat.Turn);
                        }
                        else Next(Beat.Crack);
                    }
                }
                break;

            case Beat.Turn:
                // The art is swapped once, at TurnSwap; nulling `_became` stops `Frames` from
                // reloading the textures every frame after that.
                if (_became is not null && _inBeat >= TurnSwap)
                {
                    Frames(_became);
                    _became = null;
                }
                if (_inBeat > TurnLength) Next(Beat.Crack);
                break;

            case Beat.Crack:
                // The first Crack frame only stamps the crack time and plays the lid. The 0.35s
                // wait runs from the beat's start, and `DrawSum` times its pop from `_crackedAt`.
                if (_crackedAt is null)
                {
                    _crackedAt = _t;
                    Sound.Play("lid");
                }
                else if (_inBeat > 0.35)
                {
                    Next(Beat.Open);
                    // This plays the sound of the answered chest's art when it is known, else of
                    // the chest first shown.
                    Sound.Play("chest-" + (_arts.TryGetValue(_spill.Chest, out var got) ? got.Art : _art));
                    Throw();
                }
                break;

            case Beat.Open:
                foreach (var c in _coins)
                    if (!c.Landed && _t >= c.Start + c.Length)
                    {
                        c.Landed = true;
                        Sound.Play("coin");
                        _shown += c.Worth;
                        // Landings less than 0.6s apart add up into one running sum, and a longer
                        // gap starts it again. For example, 10 lands at 1.0s and 10 at 1.4s,
                        // giving 20; a coin of 5 at 2.1s gives 5.
                        _landed = _t - _landedAt < 0.6 ? _landed + c.Worth : c.Worth;
                        _landedAt = _t;
                    }
                // `All` is true for an empty list, so a chest with no coins still waits out
                // TurnLength here before going quiet.
                if (_coins.All(c => c.Landed) && _inBeat > TurnLength)
                {
                    // Settle the shown balance on the exact total, whatever
                    // the per-coin shares added up to.
                    _shown = _before + _spill.Coins;
                    // Quiet lasts 0.35s; `DrawSum` fades the sum over that same span.
                    Next(Beat.Quiet);
                }
                break;

            case Beat.Quiet:
                if (_inBeat > 0.35)
                {
                    Gather();
                    Next(Beat.Showing);
                    // `--thing N` on the command line starts on that thing.
                    _thing = int.TryParse(Launch.Said.ElementAtOrDefault(Array.IndexOf(Launch.Said, "--thing") + 1), out var seeded)
                        && Array.IndexOf(Launch.Said, "--thing") >= 0
                        ? Math.Clamp(seeded, 0, _things.Count - 1)
                        : 0;
                    _thingAt = _t;
                }
                break;
        }

        QueueRedraw();
    }

    private void Next(Beat beat) { _beat = beat; _inBeat = 0; }

    /// <summary>Sends the chest's coins flying from its mouth into the purse, one after another,
    /// their shares adding up to what it paid.</summary>
    private void Throw()
    {
        _coins.Clear();
        var coins = _spill.Coins;
        if (coins <= 0) return;
        var many = (int)Math.Clamp(coins / 25, 3, 14);
        var mouth = new Vector2(Stage.GetCenter().X, Stage.Position.Y + Stage.Size.Y * 0.45f);
        var to = _purse.GetCenter();
        for (var n = 0; n < many; n++)
            _coins.Add(new Flying
            {
                From = mouth + new Vector2((n - (many - 1) / 2f) * H * 0.012f, 0),
                // The arc rises above the higher of its two ends.
                Via = new Vector2((mouth.X + to.X) / 2, Mathf.Min(mouth.Y, to.Y) - H * 0.18f),
                To = to,
                Start = _t + n * 0.07,
                Length = 0.65,
                Worth = coins / many + (n < coins % many ? 1 : 0),
            });
    }

    public override void _Draw()
    {
        // The page dims under the chest.
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0, 0, 0, 0.72f));
        if (_beat is Beat.Showing or Beat.Leaving && _thing >= 0 && _thing < _things.Count)
        {
            DrawThing(_things[_thing], (float)(_t - _thingAt));
            return;
        }
        if (_beat == Beat.Refused)
        {
            DrawString(Look.Serif, new Vector2(0, H * 0.5f), _wire.ShopTrouble, HorizontalAlignment.Center, Size.X,
                Mathf.RoundToInt(H * 0.034f), Tiles.Cream);
            return;
        }

        // Shut while asking and turning, cracking over the crack beat, then open; a turning chest
        // narrows to its edge at the swap and widens again in its new art.
        var frame = _beat switch { Beat.Asking or Beat.Turn => 0, Beat.Crack => _inBeat < 0.17 ? 1 : 2, _ => 3 };
        var squeeze = _beat == Beat.Turn ? Mathf.Abs(Mathf.Cos((float)(_inBeat / TurnSwap) * Mathf.Pi / 2)) : 1f;
        if (_beat == Beat.Turn && _inBeat > TurnSwap)
            squeeze = Mathf.Clamp((float)((_inBeat - TurnSwap) / (TurnLength - TurnSwap)), 0, 1);
        if ((_frames[frame] ?? _frames[0]) is { } art)
        {
            // The chest first rises from where it was tapped onto the stage.
            var rise = Mathf.Clamp((float)_t / 0.35f, 0, 1);
            var stage = new Rect2(_from.Position.Lerp(Stage.Position, rise), _from.Size.Lerp(Stage.Size, rise));
            var wide = stage.Size.X * Mathf.Max(0.02f, squeeze);
            DrawTextureRect(art, new Rect2(stage.GetCenter().X - wide / 2, stage.Position.Y, wide, stage.Size.Y), false);
        }
        // Once turned, the chest it became is named under it.
        if (_becameName is { Length: > 0 } named && _beat == Beat.Turn && _inBeat >= TurnSwap)
            DrawString(Look.Bold, new Vector2(0, H * 0.8f), Words.T(named), HorizontalAlignment.Center, Size.X,
                Mathf.RoundToInt(H * 0.04f), Tiles.Cream);

        // The coins in flight, each along its arc, spinning.
        foreach (var c in _coins)
        {
            if (c.Landed || _t < c.Start) continue;
            var k = (float)Math.Clamp((_t - c.Start) / c.Length, 0, 1);
            var at = c.From.Lerp(c.Via, k).Lerp(c.Via.Lerp(c.To, k), k);
            DrawFlyingCoin(at, H * 0.05f * (1 - 0.4f * k), (float)(_t - c.Start) * 9f);
        }
        DrawSum();
    }

    // ---- reveal -----------------------------------------------------

    /// <summary>Lists what the chest held: first its coins, then each
    /// good it gave, as a face, a flourish, a table or anything else.</summary>
    private void Gather()
    {
        var coins = _spill.Coins;
        // Coin art tiers are 100 or less → 1, 250 → 2, 800 → 3, 1500 → 4, and 1501 or more → 5.
        var tier = coins <= 100 ? 1 : coins <= 300 ? 2 : coins <= 800 ? 3 : coins <= 1500 ? 4 : 5;
        _things.Add((Tiles.Bazaar($"coins-{tier}"), Words.T("{0} coins", coins), Words.T("into the purse"), null, null));

        Card card = default;
        foreach (var id in _spill.Goods)
        {
            // Withheld goods are left out entirely, so indexes in `_things` count only shown
            // goods.
            if (ShopView.Withheld(_wire, id)) continue;

            // When no sold good matches, this is the default tuple. The `sold.Id == id` checks
            // below tell a real match from that default.
            var sold = _wire.Goods.FirstOrDefault(g => g.Id == id);
            if (sold.Kind == "face" || FaceArt.IsWorld(id))
                _things.Add((ShopView.GoodArt(id, "face"), Words.T("a new face"), Words.T("yours: choose it on your card"), null, null));
            else if (Flourishes.Parts(id) is (var fam, var face) && Card.TryParse(face, out card))
                _things.Add((null, Words.T("{0} on {1}", Words.T(FlourishCard.Name(fam)), Words.Card(card)),
                    Words.T("{0}: put it on in my cards",
                        Words.T("when it takes the trick, and on the cards it beats")), id, null));
            else if (Tables.Of(id) is { } back && Tables.Has(back))
                _things.Add((null, Words.T(Tables.Called(back)), Words.T("yours"), null, back));
            else
            {
                // Without a shop entry, the name is the id's last dot-separated segment, or the
                // whole id when it has no dot.
                var name = sold.Id == id ? sold.Name : id[(id.LastIndexOf('.') + 1)..];
                var face2 = Backs.Of(id);
                if (face2 is not null && Backs.Has(face2))
                    _backs[_things.Count] = face2;
                _things.Add((ShopView.GoodArt(id, sold.Id == id ? sold.Kind : null), Words.T(name), Words.T("yours"), null, null));
            }
        }
    }

    // ---- input -----------------------------------------------------

    public override void _GuiInput(InputEvent @event)
    {
        // Every input is accepted, so nothing under the view reacts while it is open.
        AcceptEvent();

        // A thing with a back page: a long press (or a right click) opens
        // it, a short tap goes on to the next thing.
        if (_beat == Beat.Showing && _backs.TryGetValue(_thing, out var back))
        {
            // While a thing with a back page is on show, only mouse buttons count; other buttons
            // and events are ignored.
            if (@event is not InputEventMouseButton button) return;
            if (button.ButtonIndex == MouseButton.Right)
            {
                if (button.Pressed)
                {
                    _held = false;
                    BackPage.Open(this, back, Backs.NoOf(back));
                }
                return;
            }
            if (button.ButtonIndex != MouseButton.Left) return;
            if (button.Pressed)
            {
                _held = true;
                _heldSince = Time.GetTicksMsec();
                return;
            }
            // A release that follows a long press (already cleared in `_process`) does not
            // advance.
            if (!_held) return;
            _held = false;
        }
        else if (@event is not InputEventMouseButton { Pressed: true }) return;

        if (_beat == Beat.Refused) { Leave(); return; }

        // A 0.25s guard after each step keeps one quick double tap from skipping a thing.
        if (_beat == Beat.Showing && _t - _thingAt > 0.25)
            if (++_thing >= _things.Count) Leave();
            else _thingAt = _t;
    }

    private void Leave()
    {
        // Leave can be reached from the back action and from taps, so a second call is ignored.
        if (_beat == Beat.Leaving) return;
        Next(Beat.Leaving);
        var t = CreateTween();
        t.TweenProperty(this, "modulate", new Color(1, 1, 1, 0), 0.2);
        // Done is emitted after the fade, just before the node is freed.
        t.TweenCallback(Callable.From(() => { EmitSignal(SignalName.Done); QueueFree(); }));
    }

    // ---- drawing ----------------------------------------------------

    /// <summary>The "+N" the chest paid, with a coin before it and
    /// "into the purse" under it. It pops up from the crack, swells
    /// once, and fades out during the quiet beat.</summary>
    private void DrawSum()
    {
        if (_crackedAt is not { } cracked || _beat is Beat.Showing or Beat.Refused or Beat.Leaving) return;
        if (_spill.Coins <= 0) return;

        var lift = (float)(_t - cracked);
        // `tumble` runs 0→1 over the first 0.3s after the crack.
        var tumble = Mathf.Clamp(lift / 0.3f, 0, 1);
        // Grows over 0.3s, then swells a little once.
        var pop = tumble < 1
            ? 0.4f + 0.75f * (1 - Mathf.Pow(1 - tumble, 3))
            : 1 + 0.08f * Mathf.Sin(Mathf.Min(1f, (lift - 0.3f) / 0.25f) * Mathf.Pi);
        // The sum fades out across the 0.35s Quiet beat and is fully opaque before it.
        var part = _beat == Beat.Quiet ? 1 - Mathf.Clamp((float)_inBeat / 0.35f, 0, 1) : 1f;

        var o = new Vector2(Size.X / 2, H * 0.83f);
        var size = Mathf.RoundToInt(H * 0.085f);
        var text = "+" + Words.Grouped(_spill.Coins);
        var under = Words.T("into the purse");
        var smallPx = Mathf.RoundToInt(H * 0.032f);
        // Font sizes are kept at least 1 so a tiny pop or view never asks for size 0.
        size = Mathf.Max(1, Mathf.RoundToInt(size * pop));
        smallPx = Mathf.Max(1, Mathf.RoundToInt(smallPx * pop));

        // The coin and the number, centred together.
        var textWide = Look.Bold.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
        var coin = H * 0.07f * pop;
        // Coin plus gap (1.15 coin widths) plus text are centred as one block on the view's
        // middle.
        var left = o.X - (textWide + coin * 1.15f) / 2;
        DrawFlyingCoin(new Vector2(left + coin / 2, o.Y - size * 0.3f), coin, 0);
        var at = new Vector2(left + coin * 1.15f, o.Y + size * 0.05f);
        DrawStringOutline(Look.Bold, at, text, HorizontalAlignment.Left, -1, size, Mathf.Max(4, size / 8),
            new Color(0.12f, 0.06f, 0.02f, 0.9f * part));
        DrawString(Look.Bold, at, text, HorizontalAlignment.Left, -1, size, Tiles.Gold with { A = part });

        // Centring the caption over a box 2H wide around the centre means a long caption never
        // leans to one side.
        var below = new Vector2(o.X - H, o.Y + size * 0.05f + smallPx * 1.5f);
        DrawStringOutline(Look.Serif, below, under, HorizontalAlignment.Center, H * 2, smallPx, 3,
            new Color(0.12f, 0.06f, 0.02f, 0.8f * part));
        DrawString(Look.Serif, below, under, HorizontalAlignment.Center, H * 2, smallPx, Tiles.Cream with { A = part });
    }

    /// <summary>One coin, `across` wide, squeezed by `turn` as it spins.
    /// Draws the coin art when there is one, else a plain gold and
    /// cobalt disc.</summary>
    private void DrawFlyingCoin(Vector2 at, float across, float turn)
    {
        // The squeeze goes from full width at turn 0 down to 0.35 when edge-on, so the coin never
        // vanishes.
        var thin = 0.35f + 0.65f * Mathf.Abs(Mathf.Cos(turn));
        if (Tiles.DrawCoin(this, at, across, thin)) return;
        DrawSetTransform(at, 0, new Vector2(thin, 1));
        DrawCircle(Vector2.Zero, across / 2, Tiles.Gold);
        DrawCircle(Vector2.Zero, across * 0.42f, Tiles.DayCobalt);
        DrawArc(Vector2.Zero, across * 0.28f, 0, Mathf.Tau, 24, Tiles.Gold, Mathf.Max(1, across * 0.05f));
        DrawSetTransform(Vector2.Zero);
    }

    /// <summary>The size of the panel a thing is shown on; a flourish
    /// gets a bigger one.</summary>
    private (float w, float h) ThingPanel(bool flourish)
    {
        if (!flourish)
        {
            var text = Mathf.Min(H * 0.6f, Size.X * 0.8f);
            return (text, text * 0.62f);
        }
        var w = Mathf.Min(H * 0.8f, Size.X * 0.86f);
        var h = Mathf.Min(w * 0.9f, H * 0.8f);
        return (w, h);
    }

    /// <summary>The flourish card's box inside a panel, relative to the
    /// panel's centre.</summary>
    private static Rect2 PreviewBox(float wide, float high)
    {
        return new Rect2(-wide * 0.46f, -high * 0.47f, wide * 0.92f, high * 0.7f);
    }

    /// <summary>Keeps the flourish preview in step with the thing on
    /// show, adding it once the panel has grown.</summary>
    private void Previewed()
    {
        var want = _beat == Beat.Showing && _thing >= 0 && _thing < _things.Count ? _thing : -1;
        if (want == _previewOf) return;
        // The preview waits 0.22s, the time `DrawThing` takes to grow the panel, so it appears at
        // full size.
        if (want >= 0 && _t - _thingAt < 0.22) return;         // wait for the panel to grow to full size

        // Any old preview goes whenever the thing changes, including when leaving Showing (want
        // -1).
        _preview?.QueueFree();
        _preview = null;
        _previewOf = want;
        Card card = default;
        if (want >= 0 && _things[want].Flourish is { } id && Flourishes.Parts(id) is (var fam, var face) && Card.TryParse(face, out card))
        {
            // Only flourishes get a preview, so the large panel size is always the right one here.
            var (panel, high) = ThingPanel(true);
            var box = PreviewBox(panel, high);
            // A child of the view, faded in from nothing.
            _preview = new FlourishPreview { Position = new Vector2(Size.X / 2, H * 0.52f) + box.Position, Size = box.Size, Modulate = new Color(1, 1, 1, 0) };
            AddChild(_preview);
            _preview.Card = card;
            _preview.Families = [fam];
            _preview.CreateTween().TweenProperty(_preview, "modulate:a", 1f, 0.2);
        }
    }

    /// <summary>One thing on its panel: a flourish card, a table, or an
    /// art, with its name and status under it and the tap hint below.</summary>
    private void DrawThing((Texture2D Art, string Name, string Status, string Flourish, string Table) thing, float since)
    {
        // The panel grows from 0.6 to full size over 0.22s, easing out.
        var grow = Mathf.Clamp(since / 0.22f, 0, 1);
        // Eased out: 0.6 at the start, 1 after 0.22s.
        var pop = 0.6f + 0.4f * (1 - Mathf.Pow(1 - grow, 3));
        var flourish = thing.Flourish is not null;
        var (w, h) = ThingPanel(flourish);

        var centre = new Vector2(Size.X / 2, H * 0.52f);
        // The panel is drawn from its top-left corner, then the transform moves to the centre for
        // the contents.
        DrawSetTransform(centre - new Vector2(w, h) * pop / 2, 0, new Vector2(pop, pop));
        Tiles.DrawPanel(this, new Vector2(w, h));
        DrawSetTransform(centre, 0, new Vector2(pop, pop));

        Card card = default;
        if (thing.Flourish is { } id && Flourishes.Parts(id) is (var family, var face) && Card.TryParse(face, out card))
        {
            // The card is drawn by hand only until the preview child exists, so the two never show
            // together.
            if (_preview is null)
                FlourishCard.Draw(this, PreviewBox(w, h), card, family, "win");
        }
        else if (thing.Table is { } table)
            Tables.DrawSmall(this, table, ShopView.TableRoom(
                new Rect2(-w * 0.36f, -h * 0.36f, w * 0.72f, h * 0.48f)),
                transform: new Transform2D(0, new Vector2(pop, pop), 0, centre));
        else if (thing.Art is { } texture)
        {
            var fit = new Rect2(-w * 0.3f, -h * 0.36f, w * 0.6f, h * 0.48f);
            var ratio = Mathf.Min(fit.Size.X / texture.GetWidth(), fit.Size.Y / texture.GetHeight());
            var drawn = new Vector2(texture.GetWidth(), texture.GetHeight()) * ratio;
            DrawTextureRect(texture, new Rect2(fit.Position + (fit.Size - drawn) / 2, drawn), false);
        }

        // The words are laid out on the small panel's height for every thing.
        var text = ThingPanel(false).h;
        var top = h / 2 - text / 2;
        var nameSize = Mathf.RoundToInt(text * 0.13f);
        DrawString(Look.Bold, new Vector2(-w / 2, top + text * 0.245f), thing.Name, HorizontalAlignment.Center, w, nameSize, Tiles.Ink);

        var underWide = w * 0.92f;
        var statusSize = Look.Fits(Look.Serif, thing.Status, Mathf.RoundToInt(text * 0.075f), underWide);
        if (Look.Serif.GetStringSize(thing.Status, HorizontalAlignment.Left, -1, statusSize).X <= underWide)
            DrawString(Look.Serif, new Vector2(-w / 2, top + text * 0.345f), thing.Status, HorizontalAlignment.Center, w, statusSize, Tiles.InkSoft);
        else
        {
            // Too wide for one line: break it after its colon, if it has one.
            var cut = thing.Status.IndexOfAny([':', '؛', ';']);
            // `cut > 0` means a status starting with a separator stays on one line.
            string[] lines = cut > 0
                ? [thing.Status[..(cut + 1)], thing.Status[(cut + 1)..].Trim()]
                : [thing.Status];
            // Both lines share the smallest fitting size so they match.
            var px = lines.Min(line => Look.Fits(Look.Serif, line, Mathf.RoundToInt(text * 0.075f), underWide));
            for (var i = 0; i < lines.Length; i++)
                DrawString(Look.Serif, new Vector2(-w / 2, top + text * 0.33f + i * px * 1.25f), lines[i], HorizontalAlignment.Center, w, px, Tiles.InkSoft);
        }

        DrawSetTransform(Vector2.Zero);

        // Say what a tap does.
        var tap = Words.T(_thing < _things.Count - 1 ? "tap for the next" : "tap to close");

        DrawString(Look.Serif, new Vector2(0, H * 0.93f), tap, HorizontalAlignment.Center, Size.X,
            Mathf.RoundToInt(H * 0.026f), Tiles.Cream with { A = 0.7f });
    }

    private sealed class Flying
    {
        public Vector2 From;
        public Vector2 Via;
        public Vector2 To;
        public double Start;
        public double Length;
        public long Worth;
        public bool Landed;
    }
}
