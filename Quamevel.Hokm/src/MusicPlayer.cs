/*
 * Builds a Godot control that shows and drives the background music, either as a full strip or as
 * a small one. The full strip has the tune's name and dots, loop, skip, pause and speaker signs, a
 * loudness slider and an optional close sign; the small one has a pause sign and a notes sign.
 * Static state ties all players together. Begin records the place and hooks GoOn once to
 * Sound.MusicEnding, so a finished tune can lead to the next. Any change goes through the static
 * Moved event, which each player joins on entering the tree, so every player on screen redraws.
 * All sizes are fractions of one unit.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quamevel.Hokm;

/// <summary>
/// The music player, shared by the menu and the table: a strip on glass with
/// the tune's name, its signs and a loudness line, or a small one whose notes
/// sign opens it.
/// </summary>
public partial class MusicPlayer : Control
{
    /// <summary>
    /// Door pairs with Session.DoorTuneCue and the -6 level, Table with Session.TableTuneCue and
    /// the -12 level, through TuneOf and LevelOf.
    /// </summary>
    public enum Place { Door, Table }

    /// <summary>How loud the music plays in each place.</summary>
    private const float AtTheDoor = -6f;
    /// <summary>
    /// The table level sits 6 lower than the door level.
    /// </summary>
    private const float UnderTheTable = -12f;

    /// <summary>Where the music last began, so the next tune plays at its level.</summary>
    private static Place _at = Place.Door;
    /// <summary>
    /// Keeps GoOn from being added to Sound.MusicEnding more than once; without it each Begin would
    /// add another handler, and one ending would advance several tunes.
    /// </summary>
    private static bool _listening;

    private Place _place;
    /// <summary>
    /// The unit that every proportion multiplies: Unit(screen) for the full player, but the height
    /// itself for the small one.
    /// </summary>
    private float _u;
    private HSlider _loud;
    /// <summary>
    /// In the full player, the close sign invokes this; in the small player, the notes sign does.
    /// </summary>
    private Action? _turn;
    /// <summary>
    /// When set, LayGlass puts a back-buffer copy under the glass.
    /// </summary>
    private bool _over;

    public static float LevelOf(Place place) =>
        place == Place.Door ? AtTheDoor : UnderTheTable;

    public static string TuneOf(Place place) =>
        place == Place.Door ? Session.DoorTuneCue : Session.TableTuneCue;

    /// <summary>
    /// Known cues get a display name, and any other cue is shown as it is; Build passes the result
    /// through Words.T.
    /// </summary>
    public static string NameOf(string cue) => cue switch
    {
        "menu" => "Fereydun",
        "table-one" => "Iraj",
        "table-two" => "Salm",
        "table-three" => "Tur",
        _ => cue,
    };

    /// <summary>
    /// _at is stored so that GoOn later plays the following tunes at this place's level.
    /// </summary>
    public static void Begin(Place place)
    {
        _at = place;
        if (!_listening) { _listening = true; Sound.MusicEnding += GoOn; }
        Sound.Music(TuneOf(place), LevelOf(place));
    }

    /// <summary>
    /// Runs when a tune ends, and advances only while MusicThrough is on. With three tunes and the
    /// last ending, i = 2 and (2 + 1) % 3 = 0, so it wraps to the first. It stops if the ended tune
    /// is not among the available ones, or if fewer than two are available. Moved then makes every
    /// player redraw its name and dots.
    /// </summary>
    private static void GoOn()
    {
        if (!Session.MusicThrough) return;
        var tunes = Tunes();
        var i = Array.IndexOf(tunes, Sound.MusicOn);
        if (i < 0 || tunes.Length < 2) return;
        Sound.Music(tunes[(i + 1) % tunes.Length], LevelOf(_at));
        Moved?.Invoke();
    }

    /// <summary>
    /// What the player is drawn to: the screen's height, or its width over 1.6,
    /// whichever is smaller.
    /// </summary>
    public static float Unit(Vector2 screen) => Mathf.Min(screen.Y, screen.X / 1.6f);

    // The proportions, with the panel's ends.
    private const float Tall = 0.092f;
    private const float Ends = 0.030f;
    private const float Named = 0.100f;
    private const float Between = 0.012f;
    private const float Sign = 0.044f;
    private const float Pause = 0.058f;
    private const float Loud = 0.080f;
    /// <summary>
    /// Four signs, the wider pause and the two 0.004 gaps beside it: 4·0.044 + 0.058 + 0.008 =
    /// 0.242.
    /// </summary>
    private static float Signs => 4 * Sign + Pause + 2 * 0.004f;

    /// <summary>
    /// The width adds up to 0.534 of the unit, so u = 1080 gives about 576.7 × 99.4.
    /// </summary>
    public static Vector2 SizeFor(float u)
    {
        var full = u * Tall;
        return new Vector2(u * (Ends + Named + 2 * Between + Signs + 2 * Between + Loud + Ends + 0.004f), full);
    }

    /// <summary>
    /// Mouse Stop keeps clicks on the strip from reaching controls beneath it. The fields are set
    /// before Build, which reads them.
    /// </summary>
    public static MusicPlayer Make(Place place, Vector2 screen, Action? small = null, bool over = false)
    {
        var u = Unit(screen);
        var size = SizeFor(u);
        var p = new MusicPlayer
        {
            _place = place, _u = u, _turn = small,
            _over = over, Size = size, CustomMinimumSize = size, MouseFilter = MouseFilterEnum.Stop,
        };
        p.Build();
        return p;
    }

    /// <summary>The small player: a pause sign, and a notes sign that opens the full one.</summary>
    public static Vector2 MiniSize(float tall) => new(tall * 1.740f, tall);

    /// <summary>
    /// Here _u is the given height, not Unit(screen), so BuildMini's fractions are of the height; a
    /// height of 40 gives 69.6 × 40.
    /// </summary>
    public static MusicPlayer MakeMini(Place place, float tall, Action open)
    {
        var size = MiniSize(tall);
        var p = new MusicPlayer
        {
            _place = place, _u = tall, _turn = open,
            Size = size, CustomMinimumSize = size, MouseFilter = MouseFilterEnum.Stop,
        };
        p.BuildMini();
        return p;
    }

    // The dots say which tune is playing, and the audio finishes a tune of its
    // own, so every player has to be told.
    private static event Action? Moved;

    /// <summary>Has every player on screen drawn again, after a change made elsewhere (the level from the gear).</summary>
    public static void Refresh() => Moved?.Invoke();

    /// <summary>
    /// Joining on enter and leaving on exit keeps the static event from holding players that have
    /// left the tree.
    /// </summary>
    public override void _EnterTree() => Moved += Redraw;
    public override void _ExitTree() => Moved -= Redraw;

    /// <summary>
    /// Shows the playing cue only if it is in Session.TuneList; otherwise, including before
    /// anything plays, it shows this place's chosen tune.
    /// </summary>
    private string Now
    {
        get
        {
            var on = Sound.MusicOn;
            return on is not null && Array.IndexOf(Session.TuneList, on) >= 0 ? on : TuneOf(_place);
        }
    }

    /// <summary>
    /// The glass, laid first under everything else. Over other drawing, a copy
    /// of the back buffer, a little larger than the player, gives the glass
    /// what lies behind it.
    /// </summary>
    private void LayGlass()
    {
        if (_over)
        {
            // Half the height is added on every side; a 100-high strip copies from (-50, -50), 100
            // wider and 100 taller than itself.
            var cover = Size.Y * 0.5f;
            AddChild(new BackBufferCopy
            {
                CopyMode = BackBufferCopy.CopyModeEnum.Rect,
                Rect = new Rect2(-cover, -cover, Size.X + cover * 2, Size.Y + cover * 2),
            });
        }
        // Added before anything else, so every later child draws over it; Ignore lets clicks
        // through to the signs.
        AddChild(new MusicGlass { Size = Size, MouseFilter = MouseFilterEnum.Ignore });
    }

    private Button SignButton(Vector2 size, Vector2 at, Action<CanvasItem, Vector2> picture, Action pressed)
    {
        // Empty style boxes in all five states leave only the Drawn picture. Feedback comes
        // through Modulate: the hover tint, 0.6 alpha while held, and white on release or leave.
        var b = new Button { Size = size, CustomMinimumSize = size, Position = at,
                             FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
        foreach (var state in new[] { "normal", "hover", "pressed", "disabled", "focus" })
            b.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        b.AddChild(new Drawn { Size = size, MouseFilter = MouseFilterEnum.Ignore, Paint = picture });
        b.MouseEntered += () => b.Modulate = Kit.Hover;
        b.MouseExited += () => b.Modulate = Colors.White;
        b.ButtonDown += () => b.Modulate = new Color(1, 1, 1, 0.6f);
        b.ButtonUp += () => b.Modulate = Colors.White;
        b.Pressed += pressed;
        AddChild(b);
        return b;
    }

    /// <summary>
    /// Lays out left to right: the name area after Ends, a double Between gap, the signs from x0,
    /// another double gap, and the slider at loud. With u = 1080, the name spans 32.4–140.4, x0 =
    /// 166.32 and loud = 453.6; the slider ends at 540.
    /// </summary>
    private void Build()
    {
        var u = _u;
        var tall = Size.Y;

        LayGlass();

        var named = new Rect2(u * Ends, 0, u * Named, tall);
        var x0 = named.End.X + u * Between * 2;
        var loud = x0 + u * Signs + u * Between * 2;

        AddChild(new Drawn
        {
            Size = Size, MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, s) =>
            {
                var serif = Look.Serif;
                // With u = 1080 the font size is 28.08, rounded to 28.
                var size = Mathf.RoundToInt(u * 0.026f);
                PatoqView.Write(on, serif, Words.T(NameOf(Now)), size, Kit.PaperInk,
                    named.Position.X, named.Size.X, s.Y * 0.44f, HorizontalAlignment.Center);
                DrawDots(on, new Vector2(named.GetCenter().X, s.Y * 0.68f));
                var rule = Mathf.Max(1f, u * 0.0016f);
                // Each rule sits in the middle of a double gap, from 24% to 76% of the height, and
                // is at least one pixel wide.
                foreach (var at in new[] { named.End.X + u * Between, loud - u * Between })
                    on.DrawLine(new Vector2(at, s.Y * 0.24f), new Vector2(at, s.Y * 0.76f),
                                Kit.PaperInk with { A = 0.45f }, rule, true);
            },
        });

        // Put reads and advances x, so the order of the calls below sets the order on screen:
        // loop, back, pause, forward, speaker.
        float x = x0;
        // Each sign draws in a square, centred in its button.
        Button Put(float wide, Action<CanvasItem, Vector2> picture, Action pressed)
        {
            var square = Mathf.Min(wide, tall);
            var button = SignButton(new Vector2(wide, tall), new Vector2(x, 0),
                (on, s) =>
                {
                    // Centres the square: a 47.52 × 99.36 button with a 47.52 square shifts the
                    // drawing down 25.92.
                    on.DrawSetTransform((s - new Vector2(square, square)) / 2);
                    picture(on, new Vector2(square, square));
                }, pressed);
            x += wide;
            return button;
        }

        // The loop shows its one while MusicThrough is off; flipping it decides whether GoOn moves
        // on when a tune ends.
        Put(u * Sign, (on, s) => DrawRound(on, s, Kit.PaperInk, !Session.MusicThrough), () =>
        {
            Session.MusicThrough = !Session.MusicThrough;
            Again();
        });

        Put(u * Sign, (on, s) => DrawSkip(on, s, Kit.PaperInk, false), () => Step(-1));
        // These two gaps around the pause are the 2·0.004 counted in Signs.
        x += u * 0.004f;
        Put(u * Pause, DrawPauseOrPlay, Toggle);
        x += u * 0.004f;
        Put(u * Sign, (on, s) => DrawSkip(on, s, Kit.PaperInk, true), () => Step(1));

        // Muted, the speaker is drawn at level 0. Pressing at zero sets the slider to 0.5, which
        // fires ValueChanged and stores the level; otherwise it flips MusicMuted.
        Put(u * Sign, (on, s) => DrawSpeaker(on, s, Kit.PaperInk, Session.MusicMuted ? 0f : Session.Music),
            () =>
            {
                // Off, it comes back at half.
                if (Session.Music <= 0.001f) _loud!.Value = 0.5;
                else Session.MusicMuted = !Session.MusicMuted;
                Again();
            });

        // The slider takes 60% of the height, starting at 20%, so it is vertically centred.
        _loud = Hairline(new Vector2(u * Loud, tall * 0.6f), u, Session.Music);
        _loud.Position = new Vector2(loud, tall * 0.2f);
        // Each move writes the level to Session.Music and redraws every player, so the speaker
        // waves follow the slider.
        _loud.ValueChanged += level => { Session.Music = (float)level; Again(); };
        AddChild(_loud);

        if (_turn is not null)
        {
            // The close sign sits at the top right, 0.020u from the right edge and 0.004u from the
            // top; it is drawn as a circle with a bar across it.
            var small = u * 0.034f;
            SignButton(new Vector2(small, small), new Vector2(Size.X - u * 0.020f - small, u * 0.004f),
                (on, s) =>
                {
                    var ink = Kit.PaperInk;
                    var width = Mathf.Max(1.2f, s.X * 0.06f);
                    on.DrawArc(s / 2, s.X * 0.30f, 0, Mathf.Tau, 24, ink, width, true);
                    on.DrawLine(new Vector2(s.X * 0.36f, s.Y / 2), new Vector2(s.X * 0.64f, s.Y / 2),
                                ink, width * 1.3f, true);
                }, () => _turn?.Invoke());
        }
    }

    /// <summary>
    /// Both signs are vertically centred. With a height of 40, the pause spans 4.8–37.6 and the
    /// notes 38.4–66.4, inside the 69.6 width.
    /// </summary>
    private void BuildMini()
    {
        var u = _u;
        LayGlass();

        var pause = u * 0.82f;
        SignButton(new Vector2(pause, pause), new Vector2(u * 0.12f, (u - pause) / 2), DrawPauseOrPlay, Toggle);

        var notes = u * 0.70f;
        SignButton(new Vector2(notes, notes), new Vector2(u * 0.96f, (u - notes) / 2),
            (on, s) => DrawNotes(on, s, Kit.PaperInk), () => _turn?.Invoke());
    }

    private static HSlider Hairline(Vector2 size, float u, double value)
    {
        // The slider runs from 0 to 1 in steps of 0.05.
        var slider = new HSlider { MinValue = 0, MaxValue = 1, Step = 0.05, Value = value, Size = size,
            CustomMinimumSize = size, FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand };
        var line = Mathf.Max(2f, u * 0.003f);

        StyleBoxFlat Bar(Color colour)
        {
            var bar = new StyleBoxFlat { BgColor = colour };
            // The bar's thickness comes from its top and bottom margins of half the line each,
            // with round ends; the line is at least 2 pixels.
            bar.ContentMarginTop = bar.ContentMarginBottom = line / 2;
            bar.AntiAliasing = true;
            bar.SetCornerRadiusAll(Mathf.CeilToInt(line));
            return bar;
        }

        // The unfilled track is 30% ink; the filled part is full ink.
        slider.AddThemeStyleboxOverride("slider", Bar(Kit.PaperInk with { A = 0.30f }));
        slider.AddThemeStyleboxOverride("grabber_area", Bar(Kit.PaperInk));
        slider.AddThemeStyleboxOverride("grabber_area_highlight", Bar(Kit.PaperInk));
        // The grabber is at least 8 pixels across.
        var dot = Dot(Mathf.Max(8, Mathf.RoundToInt(u * 0.020f)));
        slider.AddThemeIconOverride("grabber", dot);
        slider.AddThemeIconOverride("grabber_highlight", dot);
        return slider;
    }

    /// <summary>One texture per size, shared: HSlider's icon sizes come from the texture itself.</summary>
    private static readonly Dictionary<int, ImageTexture> Dots = new();

    private static ImageTexture Dot(int across)
    {
        if (Dots.TryGetValue(across, out var held)) return held;
        // A soft-edged disc whose alpha is the radius minus the pixel's distance from the centre,
        // clamped to 0–1. With across = 8 the centre is 3.5, so pixel (0, 0), 4.95 away, is clear,
        // and pixel (3, 3), 0.71 away, is opaque.
        var image = Image.CreateEmpty(across, across, false, Image.Format.Rgba8);
        var centre = (across - 1) / 2f;
        for (int y = 0; y < across; y++)
            for (int x = 0; x < across; x++)
            {
                var a = Mathf.Clamp(across / 2f - new Vector2(x - centre, y - centre).Length(), 0f, 1f);
                image.SetPixel(x, y, Kit.PaperInk with { A = a });
            }
        return Dots[across] = ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Unpausing when nothing has played starts this place's tune; then every player redraws.
    /// </summary>
    private void Toggle()
    {
        Sound.MusicPaused = !Sound.MusicPaused;
        // Nothing has played yet: this place's tune starts.
        if (!Sound.MusicPaused && Sound.MusicOn is null) Begin(_place);
        Again();
    }

    /// <summary>
    /// Keeps the order of Session.TuneList, so GoOn, Step and DrawDots agree on the position of
    /// each tune.
    /// </summary>
    private static string[] Tunes() => Session.TuneList.Where(Sound.Has).ToArray();

    /// <summary>Plays the tune one down or up, wrapping round.</summary>
    private void Step(int by)
    {
        var tunes = Tunes();
        if (tunes.Length == 0) return;
        // If Now is not available, stepping counts from index 0. Adding the length keeps the index
        // non-negative: with three tunes, 0 − 1 gives (0 − 1 + 3) % 3 = 2.
        var now = Math.Max(0, Array.IndexOf(tunes, Now));
        var next = tunes[(now + by + tunes.Length) % tunes.Length];
        // Storing the choice makes TuneOf and Now follow it, and setting _at makes GoOn play later
        // tunes at this place's level.
        if (_place == Place.Door) Session.DoorTuneCue = next; else Session.TableTuneCue = next;
        _at = _place;
        Sound.Music(next, LevelOf(_place));
        // Back it comes at once: pressing one wants the music, not a pause.
        if (Sound.MusicPaused) Sound.MusicPaused = false;
        Again();
    }

    private static void Again() => Moved?.Invoke();

    // Every drawing in the player, down to the signs, is redrawn.
    private void Redraw() => PropagateCall(CanvasItem.MethodName.QueueRedraw);

    /// <summary>
    /// The current tune's dot is larger and in full ink, the others at 28% alpha. With four tunes
    /// and u = 1000, the spacing is 16 and the dots sit 24 and 8 pixels either side of the middle.
    /// </summary>
    private void DrawDots(CanvasItem on, Vector2 middle)
    {
        var tunes = Tunes();
        if (tunes.Length < 2) return;
        var now = Math.Max(0, Array.IndexOf(tunes, Now));
        var spacing = _u * 0.016f;
        var first = middle.X - (tunes.Length - 1) * spacing / 2;
        for (int i = 0; i < tunes.Length; i++)
            on.DrawCircle(new Vector2(first + i * spacing, middle.Y),
                          _u * (i == now ? 0.0048f : 0.0038f),
                          i == now ? Kit.PaperInk : Kit.PaperInk with { A = 0.28f },
                          antialiased: true);
    }

    /// <summary>
    /// Pause while playing, play while held.
    /// </summary>
    private static void DrawPauseOrPlay(CanvasItem on, Vector2 s) => DrawPause(on, s, Sound.MusicPaused);
    /// <summary>
    /// A navy disc, with a play triangle when held and two bars otherwise.
    /// </summary>
    public static void DrawPause(CanvasItem on, Vector2 s, bool held)
    {
        on.DrawCircle(s / 2, s.X * 0.46f, Kit.Navy, antialiased: true);
        if (held)
            on.DrawColoredPolygon(new Vector2[] { new(s.X * 0.42f, s.Y * 0.31f), new(s.X * 0.42f, s.Y * 0.69f),
                                                  new(s.X * 0.71f, s.Y * 0.50f) }, Kit.OnNavy);
        else
        {
            on.DrawRect(new Rect2(s.X * 0.36f, s.Y * 0.32f, s.X * 0.09f, s.Y * 0.36f), Kit.OnNavy);
            on.DrawRect(new Rect2(s.X * 0.55f, s.Y * 0.32f, s.X * 0.09f, s.Y * 0.36f), Kit.OnNavy);
        }
    }

    /// <summary>A triangle and a bar, drawn rather than a glyph.</summary>
    private static void DrawSkip(CanvasItem on, Vector2 s, Color ink, bool forward)
    {
        // Mirrors the picture horizontally for the backward sign.
        float at(float share) => s.X * (forward ? share : 1 - share);
        on.DrawColoredPolygon(new Vector2[]
        {
            new(at(0.30f), s.Y * 0.30f), new(at(0.30f), s.Y * 0.70f), new(at(0.62f), s.Y * 0.50f),
        }, ink);
        // The bar follows the triangle's tip. Forward it spans 0.62–0.70 of the width; backward,
        // min(0.38, 0.30) = 0.30, so it spans 0.30–0.38.
        var stem = new Rect2(Mathf.Min(at(0.62f), at(0.70f)), s.Y * 0.30f, s.X * Loud, s.Y * 0.40f);
        on.DrawRect(stem, ink);
    }

    /// <summary>
    /// A closed loop with two arrowheads; for a single tune, a one inside it.
    /// </summary>
    private static void DrawRound(CanvasItem on, Vector2 s, Color ink, bool one)
    {
        // The loop is two straight edges with half-circle ends, each of half the loop's height.
        // The arrowheads at top right and bottom left point around the loop clockwise.
        var width = Mathf.Max(1.5f, s.X * 0.06f);
        var left = s.X * 0.27f;
        var right = s.X * 0.73f;
        var top = s.Y * 0.30f;
        var bottom = s.Y * 0.70f;
        var arc = (bottom - top) / 2;
        var tip = s.X * 0.09f;

        // Top edge, far side, bottom edge, near side.
        on.DrawLine(new Vector2(left, top), new Vector2(right - tip, top), ink, width, true);
        on.DrawArc(new Vector2(right, s.Y / 2), arc, -Mathf.Pi / 2, Mathf.Pi / 2, 14, ink, width, true);
        on.DrawLine(new Vector2(right, bottom), new Vector2(left + tip, bottom), ink, width, true);
        on.DrawArc(new Vector2(left, s.Y / 2), arc, Mathf.Pi / 2, Mathf.Pi * 1.5f, 14, ink, width, true);

        on.DrawColoredPolygon(new Vector2[]
        {
            new(right - tip * 1.6f, top - tip), new(right - tip * 1.6f, top + tip), new(right, top),
        }, ink);
        on.DrawColoredPolygon(new Vector2[]
        {
            new(left + tip * 1.6f, bottom - tip), new(left + tip * 1.6f, bottom + tip), new(left, bottom),
        }, ink);

        // The one is a vertical stroke with a short flag slanting down to the left.
        if (!one) return;
        var serif = Mathf.Max(2f, s.X * 0.07f);
        var centre = new Vector2(s.X * 0.51f, s.Y * 0.40f);
        on.DrawLine(centre, new Vector2(s.X * 0.51f, s.Y * 0.61f), ink, serif, true);
        on.DrawLine(centre + new Vector2(0, serif * 0.3f), new Vector2(s.X * 0.43f, s.Y * 0.47f),
                    ink, serif * 0.8f, true);
    }

    /// <summary>Its waves mark how loud; silent, it shows a cross.</summary>
    private static void DrawSpeaker(CanvasItem on, Vector2 s, Color ink, float level)
    {
        on.DrawColoredPolygon(new Vector2[]
        {
            new(s.X * 0.20f, s.Y * 0.40f), new(s.X * 0.33f, s.Y * 0.40f), new(s.X * 0.48f, s.Y * 0.26f),
            new(s.X * 0.48f, s.Y * 0.74f), new(s.X * 0.33f, s.Y * 0.60f), new(s.X * 0.20f, s.Y * 0.60f),
        }, ink);
        var width = Mathf.Max(1.5f, s.X * 0.06f);
        // At or below 0.001 the speaker shows a cross; above that it shows one wave, and a second,
        // wider wave from 0.5 up.
        if (level <= 0.001f)
        {
            on.DrawLine(new Vector2(s.X * 0.60f, s.Y * 0.40f), new Vector2(s.X * 0.80f, s.Y * 0.60f), ink, width, true);
            on.DrawLine(new Vector2(s.X * 0.60f, s.Y * 0.60f), new Vector2(s.X * 0.80f, s.Y * 0.40f), ink, width, true);
        }
        else
        {
            var from = new Vector2(s.X * 0.48f, s.Y * 0.50f);
            on.DrawArc(from, s.X * 0.15f, -Mathf.Pi / 4, Mathf.Pi / 4, 12, ink, width, true);
            if (level >= 0.5f) on.DrawArc(from, s.X * 0.28f, -Mathf.Pi / 4, Mathf.Pi / 4, 16, ink, width, true);
        }
    }

    /// <summary>Two notes joined by a beam.</summary>
    public static void DrawNotes(CanvasItem on, Vector2 s, Color ink)
    {
        // The right head sits higher than the left. Each stem rises 38% of the height from the
        // right edge of its head, and a slanted beam, 9% of the height thick, joins the stem tops.
        var head = s.X * 0.095f;
        var stem = Mathf.Max(2f, s.X * 0.055f);
        var left = new Vector2(s.X * 0.36f, s.Y * 0.69f);
        var right = new Vector2(s.X * 0.64f, s.Y * 0.62f);
        var rise = s.Y * 0.38f;
        foreach (var at in new[] { left, right })
        {
            on.DrawCircle(at, head, ink, antialiased: true);
            var edge = at + new Vector2(head - stem / 2, 0);
            on.DrawLine(edge, edge - new Vector2(0, rise), ink, stem, true);
        }
        var hook = s.Y * 0.09f;
        var a = left + new Vector2(head - stem, -rise);
        var b = right + new Vector2(head, -rise);
        on.DrawColoredPolygon(new Vector2[] { a, b, b + new Vector2(0, hook), a + new Vector2(0, hook) }, ink);
    }
}
