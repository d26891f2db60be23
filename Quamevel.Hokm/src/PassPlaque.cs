using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Quamevel.Hokm;

/// <summary>The season pass door in Ten Lanterns — lighted and crowned, like the
/// other two doors, so its signal never hides behind the parcels.</summary>
public partial class PassPlaque : Control
{
    /// <summary>The book to open.</summary>
    public System.Func<PassSaid?>? Pass { get; init; }
    public System.Action? Open { get; set; }
    /// <summary>
    /// -1 means nothing has been read yet, and for hours, that no end is shown.
    /// </summary>
    int _flames = -1, _waiting = -1, _hours = -1;
    double _since;
    // The glow is drawn in its own, additively blended child so it brightens
    // whatever is behind the plate instead of washing over the text on it.
    Drawn? _gleam;
    /// <summary>
    /// Set only when a waiting swoop has been painted, so the layer is cleared just once when gifts
    /// are gone.
    /// </summary>
    bool _gleamDrawn;
    float _hover;
    bool _over;                    // hovered rather than merely turned up
    bool _held;                    // a finger is down on it
    Vector2? _home;                // where it rests when nothing lifts it
    string _passDrawn = string.Empty;

    const float HoverIn = 0.18f;   // seconds it takes to come up to a finger
    const float HoverOut = 0.3f;   // seconds it takes to let go again
    const float Lift = 0.05f;      // fraction of the height it floats up by
    const float Brighten = 0.12f;  // extra light at full hover
    const float Round = 2.4f;      // seconds one turn around the edge takes
    const float Trail = 0.16f;     // how far round the edge it trails behind
    const float Measure = 150f;    // the plate's height in its own drawing units
    const float Corner = 24f;      // the plate's corner radius in those units
    const float NicheRadius = 0.2737f;   // the niche's radius, as a share of the picture's height
    const float TwigsFrom = 0.55f; // where the plate starts across the picture
    const float PlateTop = 0.24f;  // how much of the picture's height the plate takes

    static int Flames => DoorPass.Pretended("--flames") ?? Session.Flames;

    static int Waiting => DoorPass.Pretended("--lanterns-waiting") ?? Session.LanternsWaiting;

    static System.DateTime? Ends => Launch.Said.Contains("--pass-sample")
        ? System.DateTime.UtcNow.AddDays(26).AddHours(5)
        : Session.PassEnds;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        // Scale pulses around the pivot, so this keeps the plate growing from its centre.
        PivotOffset = Size / 2;                       // glows out of its middle, not its corner
        _gleam = new Drawn
        {
            Size = Size,
            MouseFilter = MouseFilterEnum.Ignore,
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add },
            Paint = (on, _) => DrawGleam(on),
        };
        AddChild(_gleam);
    }

    /// <summary>Tenths of an hour go unseen, so it is not polled that often.</summary>
    public override void _Process(double delta)
    {
        _since += delta;
        // The -1 in _flames forces a poll on the first frame. After that, polls come every two
        // seconds.
        if (_since >= 2 || _flames < 0)
        {
            _since = 0;
            int flames = Flames, waiting = Waiting;
            // Whole hours only, and -1 when there is no end or it has passed. That hides the time
            // line below.
            int hours = Ends is { } end && end > System.DateTime.UtcNow ? (int)(end - System.DateTime.UtcNow).TotalHours : -1;
            PassSaid? pass = Pass?.Invoke();
            string passDrawn = pass is null ? string.Empty
                : $"{pass.Flames}|{string.Join(',', pass.Steps.Select(step => $"{step.Lower}{step.Upper}"))}";
            if (flames != _flames || waiting != _waiting || hours != _hours || passDrawn != _passDrawn) QueueRedraw();
            _passDrawn = passDrawn;
            (_flames, _waiting, _hours) = (flames, waiting, hours);
        }

        // It turns up to a finger the way a lantern does to an invitation — and
        // floats up, so the mouth opening into it has somewhere to go.
        float want = _over || _held || Launch.Said.Contains("--plaque-hover") ? 1 : 0;
        float was = _hover;
        // Moves toward the target at a rate that covers the full 0 to 1 range in HoverIn seconds
        // going up and in HoverOut seconds going down.
        _hover = Mathf.MoveToward(_hover, want, (float)delta / (want > _hover ? HoverIn : HoverOut));
        // Smoothstep easing: 0.25 becomes about 0.16 and 0.5 stays 0.5, so the motion starts and
        // stops gently.
        float eased = _hover * _hover * (3 - 2 * _hover);
        // The resting place is taken once, on the first frame, and every lift is measured from it.
        _home ??= Position;
        Position = _home.Value - new Vector2(0, Size.Y * Lift * eased);
        // Blue gets less of the extra light than red and green, so the plate warms as it
        // brightens.
        Modulate = new Color(1 + Brighten * eased, 1 + Brighten * eased, 1 + Brighten * eased * 0.8f);

        // A gift waiting is told by the plate beating slowly, not by colour alone,
        // which reads the same to someone who cannot see it.
        float beat = _waiting > 0 ? 0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() / 1000f * Round) : 0;
        // The beat swells the plate by up to 2.5 percent, about the pivot set in _Ready.
        Scale = Vector2.One * (1 + 0.025f * beat);
        if (_hover > 0 || was > 0) { QueueRedraw(); _gleam?.QueueRedraw(); }
        // While a gift waits, both layers redraw every frame to follow the beat. The return skips
        // the clearing below, so the swoop is not wiped each frame.
        if (_waiting > 0) { QueueRedraw(); _gleam?.QueueRedraw(); return; }
        // Runs once after the gifts are gone, so the last swoop drawn does not stay frozen on the
        // gleam layer.
        if (_gleam is { } gleam && _gleamDrawn) { _gleamDrawn = false; gleam.QueueRedraw(); }
    }

    /// <summary>A point a distance round the plate's edge, travelling round it
    /// clockwise from the top left.</summary>
    Vector2 OnTheEdge(float d)
    {
        float corner = Size.Y / Measure * Corner;
        float along = Size.X - corner * 2;
        float down = Size.Y - corner * 2;
        float turn = Mathf.Pi * corner / 2;
        // Wraps any distance, negative ones too, into one lap, so trailing lights behind the start
        // still land on the edge. Example: a 300 by 150 plate gives corner 24, along 252, down 102
        // and turn about 37.7, so one lap is about 858.8.
        d = Mathf.PosMod(d, (along + down + turn * 2) * 2);
        if (d < along) return new Vector2(corner + d, 0);
        d -= along;
        if (d < turn) return new Vector2(Size.X - corner, corner) + Vector2.FromAngle(-Mathf.Pi / 2 + d / corner) * corner;
        d -= turn;
        if (d < down) return new Vector2(Size.X, corner + d);
        d -= down;
        if (d < turn) return new Vector2(Size.X - corner, Size.Y - corner) + Vector2.FromAngle(d / corner) * corner;
        d -= turn;
        if (d < along) return new Vector2(Size.X - corner - d, Size.Y);
        d -= along;
        if (d < turn) return new Vector2(corner, Size.Y - corner) + Vector2.FromAngle(Mathf.Pi / 2 + d / corner) * corner;
        d -= turn;
        if (d < down) return new Vector2(0, Size.Y - corner - d);
        return new Vector2(corner, corner) + Vector2.FromAngle(Mathf.Pi + (d - down) / corner) * corner;
    }

    float EdgeLong => (Size.X + Size.Y) * 2;

    /// <summary>A few small lights chasing round the edge, nearest one brightest.</summary>
    void DrawCircling(CanvasItem on)
    {
        float long_ = EdgeLong;
        float eased = _hover * _hover * (3 - 2 * _hover);
        // The head of the chase completes one lap every Round seconds.
        float spot = (float)(Time.GetTicksMsec() / 1000.0 % Round / Round) * long_;
        float r = Size.Y * 0.04f;
        // Drawn from the tail forward, so the head, the brightest and largest light, is drawn last
        // and sits on top.
        for (int i = 13; i >= 0; i--)
        {
            float f = 1 - i / 14f;
            var at = OnTheEdge(spot - i * Trail * long_ / 14);
            for (int layer = 3; layer >= 1; layer--)
                on.DrawCircle(at, r * (0.45f + layer * 0.4f) * (0.6f + 0.4f * f),
                    new Color(1, 0.80f, 0.45f, 0.11f * eased * f * (4 - layer)));
        }
    }

    /// <summary>Drawn behind the text, only while it is hovered or a gift waits.</summary>
    void DrawGleam(CanvasItem on)
    {
        // Hover shows the chasing lights in place of the waiting swoop, and neither is drawn
        // without the painted picture.
        if (_hover > 0 && Painted is not null) { DrawCircling(on); return; }
        if (_waiting <= 0 || Painted is null) return;
        _gleamDrawn = true;
        // A slow swoop round the edge, then a rest, so the plate stays one nobody
        // is made to watch.
        double phase = Time.GetTicksMsec() / 1000.0 % 4;
        // Each four-second cycle swoops for 1.5 seconds and rests for the other 2.5.
        if (phase > 1.5) return;
        float long_ = EdgeLong;
        float spot = (float)(phase / 1.5) * long_;
        float r = Size.Y * 0.035f;
        for (int i = 0; i < 7; i++)
        {
            for (int layer = 3; layer >= 1; layer--)
                on.DrawCircle(OnTheEdge(spot - i * long_ * 0.012f), r * (0.5f + layer * 0.45f),
                    new Color(1, 0.78f, 0.42f, 0.10f * (1 - i * 0.14f) * (4 - layer)));
        }
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventScreenTouch touch)
        {
            _held = touch.Pressed;
            AcceptEvent();
            // A touch opens the pass only when it lifts inside the plate, so a finger slid off
            // cancels. The press alone only sets the held look.
            if (!touch.Pressed && new Rect2(Vector2.Zero, Size).HasPoint(touch.Position)) Open?.Invoke();
            return;
        }
        if (@event is not InputEventMouseButton click || !click.Pressed
            || click.ButtonIndex != MouseButton.Left) return;
        // Godot sends a mouse event copied from each touch with device -1. Skipping it keeps one
        // tap from opening the pass twice, since the touch branch already handles it.
        if (@event.Device < 0) return;   // touch also sends the mouse
        AcceptEvent();
        Open?.Invoke();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationMouseEnter) _over = true;
        else if (what == NotificationMouseExit) { _over = false; }
    }

    static Texture2D? Painted => DoorPass.Picture("res://assets/skins/fereydun/season/divan-plaque.png");

    /// <summary>True while the season's divan-plaque picture stands behind the door.</summary>
    public static bool IsPainted => Painted is not null;

    public override void _Draw()
    {
        Vector2 size = Size;
        float h = size.Y;
        float beat = _waiting > 0 ? 0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() / 1000f * Round) : 0;
        // The painted card replaces everything below it.
        if (Painted is { } pic) { DrawPainted(pic, beat); return; }   // the thirty-two-bit scene, end to end

        // A lit raised surface, not a dark slab: the card is dark, so the plate has
        // to be the lightest shape on its right to read as something to touch and
        // to open — and the wide gold ring is what marks it against the lanterns.
        // The glow is added first, behind the plate but beyond its edge.
        if (beat > 0)
        {
            Color amber = DoorPass.Amber;
            for (int i = 4; i >= 1; i--)
            {
                var halo = new StyleBoxFlat { BgColor = new Color(amber.R, amber.G, amber.B, 0.05f + 0.05f * beat) };
                halo.SetCornerRadiusAll(Mathf.RoundToInt(h * 0.22f + i * h * 0.06f));
                DrawStyleBox(halo, new Rect2(-Vector2.One * i * h * 0.06f, size + Vector2.One * i * h * 0.12f));
            }
        }
        var back = new StyleBoxFlat
        {
            BgColor = DoorPass.Night,
            BorderColor = _waiting > 0 ? DoorPass.Amber : DoorPass.GoldInk,
            ShadowColor = new Color(0, 0, 0, 0.25f),
            ShadowSize = Mathf.RoundToInt(h * 0.06f),
            ShadowOffset = new Vector2(0, h * 0.03f),
        };
        back.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(h * 0.035f)));
        back.SetCornerRadiusAll(Mathf.RoundToInt(h * 0.22f));
        DrawStyleBox(back, new Rect2(Vector2.Zero, size));

        float dh = h * 1.3f;
        float dw = dh * 0.62f;
        var piece = DoorPass.Piece("door");
        // The door keeps its own proportions when its picture exists. Without it, 0.62 is used.
        if (piece is not null) dw = dh * piece.GetWidth() / piece.GetHeight();
        float edge = h * 0.3f;
        // In right-to-left layouts the door moves to the right end and the writing moves to the
        // left.
        float dx = Words.Rtl ? size.X - edge * 0.6f - dw : edge * 0.6f;
        var art = new Rect2(dx, h * 0.92f - dh, dw, dh);
        if (piece is not null)
        {
            if (beat > 0)
                for (int i = 5; i >= 1; i--)
                    DrawCircle(art.GetCenter(), dh * (0.28f + i * 0.05f),
                        new Color(DoorPass.Amber.R, DoorPass.Amber.G, DoorPass.Amber.B, 0.05f + 0.07f * beat));
            DrawTextureRect(piece, art, false);
        }

        float left = Words.Rtl ? edge : dx + dw + edge * 0.6f;
        float wide = size.X - dw - edge * 2.2f;
        var lead = Words.Rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        var aft = Words.Rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        PatoqView.Write(this, Look.Bold, Words.T("Ten Lanterns"), Mathf.RoundToInt(h * 0.36f), DoorPass.GoldInk, left, wide, h * 0.5f, lead);
        if (_waiting > 0)
            PatoqView.Write(this, Look.Bold, _waiting == 1 ? Words.T("A gift waits") : Words.T("{0} gifts wait", Words.N(_waiting)),
                Mathf.RoundToInt(h * 0.2f), DoorPass.Amber, left, wide, h * 0.45f, aft);
        if (_flames >= 0)
            PatoqView.Write(this, Look.Serif, DoorPass.Flamed(_flames), Mathf.RoundToInt(h * 0.24f), Colors.White, left, wide * 0.5f, h * 0.82f, lead);
        if (_hours >= 0)
            PatoqView.Write(this, Look.Serif, DoorPass.Left(System.TimeSpan.FromHours(_hours)), Mathf.RoundToInt(h * 0.22f), DoorPass.SilverInk,
                Words.Rtl ? left : left + wide * 0.45f, wide * 0.55f, h * 0.82f, aft);
    }

    /// <summary>Written in a Latin face over a Latin background, this card read as
    /// two sheets of paper taped together — the skin's whole colour story is
    /// Persian, and the art was drawn with these lines in mind.</summary>
    void DrawPainted(Texture2D painted, float glow)
    {
        Vector2 size = Size;
        float kx = size.Y / Measure;                        // one unit of the plate's own drawing
        Rect2 frame = new(Vector2.Zero, size);

        if (glow > 0)
            for (int i = 4; i >= 1; i--)
            {
                var halo = new StyleBoxFlat { BgColor = new Color(DoorPass.Amber.R, DoorPass.Amber.G, DoorPass.Amber.B, 0.05f + 0.05f * glow) };
                halo.SetCornerRadiusAll(Mathf.RoundToInt((Corner + i * 5) * kx));
                DrawStyleBox(halo, frame.Grow(i * 5 * kx));
            }

        // The card's own colour and its own thin rules sit behind the picture, so the
        // place where it ends is covered before it could show against the page.
        var slate = Color.Color8(13, 13, 29);
        var back = new StyleBoxFlat
        {
            BgColor = slate,
            BorderColor = new Color("c9992f"),
            ShadowColor = new Color(0, 0, 0, 0.35f),
            ShadowSize = Mathf.RoundToInt(8 * kx),
            ShadowOffset = new Vector2(0, 3 * kx),
            AntiAliasing = true,
        };
        back.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(3 * kx)));
        back.SetCornerRadiusAll(Mathf.RoundToInt(Corner * kx));
        DrawStyleBox(back, frame);
        var rule = new StyleBoxFlat { DrawCenter = false, BorderColor = new Color(DoorPass.GoldInk, 0.4f), AntiAliasing = true };
        rule.SetBorderWidthAll(1);
        rule.SetCornerRadiusAll(Mathf.RoundToInt((Corner - 7) * kx));
        DrawStyleBox(rule, frame.Grow(-7 * kx));

        // The yard the plate was cut for: a space of its own at the right end, with
        // the writing kept to the rest.
        Vector2 Art(float x, float y) => new(x * painted.GetWidth(), y * painted.GetHeight());
        float plateWide = (size.X - 130 * kx) * 0.62f;
        float plateX = size.X - 6 * kx - plateWide;
        var cropFrom = Art(TwigsFrom, 0);
        var cropSize = Art(0.45f, PlateTop);
        // Keeps the cropped region's proportions: it is 0.45 of the picture wide and 0.24 of it
        // high, drawn plateWide across.
        float plateHigh = plateWide * cropSize.Y / cropSize.X;
        // The crop starts 3 units above the plate's top edge, and its bottom edge sits just below
        // the top.
        DrawTextureRectRegion(painted, new Rect2(plateX, 3 * kx - plateHigh, plateWide, plateHigh), new Rect2(cropFrom, cropSize));

        // The lanterns sit over the plate and its rules, so the cut is hidden.
        Vector2 niche = new Vector2(68, 75) * kx;
        float mouthR = 49 * kx;                            // the opening inside the lanterns' painted bars
        float saw = mouthR * 1.24f;                        // just over what reading needs, so it can close
        // Sets how much the picture is scaled, so that the painted niche's radius matches mouthR
        // on the card.
        float front = mouthR / (NicheRadius * painted.GetHeight());   // card px per picture px
        var donut = new Vector2[64];
        var donutUv = new Vector2[64];
        for (int i = 0; i < 64; i++)
        {
            var dir = Vector2.FromAngle(Mathf.Tau * i / 64);
            donut[i] = niche + dir * saw;
            // Texture coordinates run from 0 to 1 across the picture. The ring's radius in card
            // pixels is turned into picture pixels through front, then into a share of the
            // picture's size, and set around the niche's centre.
            donutUv[i] = NicheMiddle + dir * saw / front / painted.GetSize();
        }
        // The dark disc fills the opening first, so the picture's ring drawn over it shows nothing
        // of the page behind.
        DrawCircle(niche, mouthR, slate);
        DrawColoredPolygon(donut, Colors.White, donutUv, painted);

        // One figure held up in the opening, over the plate and the writing, so the
        // invitation to pull wants it rather than fights it.
        if (DoorPass.Piece("door") is { } figure)
        {
            float figureHigh = mouthR * 1.75f;
            var figureSize = new Vector2(figureHigh * figure.GetWidth() / figure.GetHeight(), figureHigh);
            if (glow > 0)
                for (int i = 5; i >= 1; i--)
                    DrawCircle(niche, mouthR * (0.35f + i * 0.11f), new Color(DoorPass.Amber.R, DoorPass.Amber.G, DoorPass.Amber.B, 0.06f + 0.08f * glow));
            Color held = _waiting > 0 ? new Color(1.25f + 0.2f * glow, 1.15f + 0.15f * glow, 1f) : new Color(0.85f, 0.82f, 0.78f);
            float eased = _hover * _hover * (3 - 2 * _hover);
            held = held.Lerp(new Color(1.4f, 1.3f, 1.1f), eased * 0.8f);
            DrawTextureRect(figure, new Rect2(niche - figureSize / 2, figureSize), false, held);
        }

        float left = 134 * kx;
        float wide = size.X - left - 16 * kx;
        var lead = Words.Rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        var aft = Words.Rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        // In right-to-left layouts this mirrors a span of the given width across the text column,
        // so the same layout serves both directions.
        float Mirrored(float x, float across) => Words.Rtl ? left + wide - (x - left) - across : x;
        var rows = Words.Rtl ? PersianRows : LatinRows;
        PatoqView.Write(this, Look.Bold, Words.T("Ten Lanterns"), Mathf.RoundToInt(rows.Name * kx), DoorPass.GoldInk, left, wide, rows.NameLine * kx, lead);
        PatoqView.Write(this, Look.Bold, Words.T("Free season pass"), Mathf.RoundToInt(rows.Tag * kx), DoorPass.Amber, Mirrored(left, wide * 0.58f), wide * 0.58f, rows.TagLine * kx, lead);
        if (_hours >= 0)
            PatoqView.Write(this, Look.Serif, DoorPass.Left(System.TimeSpan.FromHours(_hours)), Mathf.RoundToInt(rows.Days * kx),
                DoorPass.SilverInk, Mirrored(left + wide * 0.58f, wide * 0.42f), wide * 0.42f, rows.TagLine * kx, aft);

        PassSaid? book = Pass?.Invoke();
        if (book is not null)
        {
            var (colour, more) = Prizes(book);
            float pic = rows.Picture * kx;
            // The row's width is the pictures plus 5-unit gaps between them. Example: three
            // 34-unit pictures give 3 × 34 + 2 × 5 = 112 units.
            float gifted = pic * colour.Count + 5 * kx * System.Math.Max(0, colour.Count - 1);
            float at = Mirrored(left, gifted);
            foreach (string thing in colour)
            {
                GiftArt.DrawOne(this, new Rect2(at, rows.PictureTop * kx, pic, pic), thing);
                at += pic + 5 * kx;
            }
            if (more > 0)
                PatoqView.Write(this, Look.Bold, Signed(Words.T("+{0} more prizes", Words.N(more))), Mathf.RoundToInt(rows.More * kx), DoorPass.Amber,
                    Mirrored(left + gifted + 8 * kx, wide - gifted - 8 * kx), wide - gifted - 8 * kx, rows.MoreLine * kx, lead);
            int done = book.Steps.Count(step => step.Flames <= book.Flames);
            // Cast to nullable so FirstOrDefault gives null when every step is reached, rather
            // than a default step that would look like a real target.
            var ahead = book.Steps.Where(step => step.Flames > book.Flames).Cast<PassLines.Step?>().FirstOrDefault();
            // DefaultIfEmpty(0) keeps Max from throwing when no step is reached yet, so progress
            // then counts from zero.
            int since = book.Steps.Where(step => step.Flames <= book.Flames).Select(step => step.Flames).DefaultIfEmpty(0).Max();
            float barWide = wide * 0.5f;
            float barLeft = Mirrored(left, barWide);
            PatoqView.Write(this, Look.Bold, Words.T("step {0} of {1}", Words.N(done), Words.N(book.Steps.Count)), Mathf.RoundToInt(rows.Step * kx),
                Colors.White, barLeft, barWide, rows.StepLine * kx, lead);
            var bar = new Rect2(barLeft, rows.BarTop * kx, barWide, Mathf.Max(3, rows.BarHigh * kx));
            DrawRect(bar, new Color(1, 1, 1, 0.15f));
            // Progress runs between the last step reached and the next one, not from zero.
            // Example: last step at 20, next at 50 and 35 flames give 0.5. The Max(1, …) keeps two
            // steps at equal flames from dividing by zero, and with no step ahead the bar is full.
            float act = ahead is { } wanted ? Mathf.Clamp(((float)(book.Flames - since)) / System.Math.Max(1, wanted.Flames - since), 0, 1) : 1;
            var got = Words.Rtl ? new Rect2(bar.End.X - bar.Size.X * act, bar.Position.Y, bar.Size.X * act, bar.Size.Y) : bar with { Size = bar.Size with { X = bar.Size.X * act } };
            DrawRect(got, DoorPass.Amber);
            if (ahead is { } step)
                PatoqView.Write(this, Look.Serif, Words.T("{0} flames to go", Words.N(step.Flames - book.Flames)), Mathf.RoundToInt(rows.ToGo * kx),
                    DoorPass.SilverInk, barLeft, barWide, rows.ToGoLine * kx, lead);
        }

        // A button on the card, with a name on it, is plainer than a watermark —
        // and the face this sits on is a dim shadow of itself.
        var pill = new Vector2(wide * 0.46f, 30 * kx);
        var button = new Rect2(Mirrored(left + wide - pill.X, pill.X), 104 * kx, pill.X, pill.Y);
        var tab = new StyleBoxFlat { BgColor = DoorPass.Amber, BorderColor = new Color("8a5a12"), AntiAliasing = true };
        tab.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(pill.Y * 0.07f)));
        tab.SetCornerRadiusAll(Mathf.RoundToInt(pill.Y / 2));
        DrawStyleBox(tab, button);
        string said = _waiting > 0 ? (_waiting == 1 ? Words.T("A gift waits") : Words.T("{0} gifts wait", Words.N(_waiting))) : Words.T("See the prizes");
        // Shrinks the label until it fits inside the pill, leaving a quarter of the pill's height
        // clear at each end.
        int fit = Look.Fits(Look.Bold, said, Mathf.RoundToInt(pill.Y * 0.56f), pill.X - pill.Y * 0.5f);
        // Centres the text's height in the pill from the font's ascent and descent at the size it
        // fits.
        float baseline = button.Position.Y + (pill.Y + Look.Bold.GetAscent(fit) - Look.Bold.GetDescent(fit)) / 2;
        DrawString(Look.Bold, new Vector2(button.Position.X, baseline), said, HorizontalAlignment.Center, pill.X, fit, DoorPass.Night);
    }

    /// <summary>Up to three prizes still on the road, one of each kind in the order
    /// of <see cref="Best"/>, and how many more there are.</summary>
    static (IReadOnlyList<string> Colours, int More) Prizes(PassSaid pass) => PrizesOf(pass);

    /// <summary>Keeps a signed amount such as +12 left to right, wherever it sits in
    /// a line of either direction.</summary>
    internal static string Signed(string line) =>
        Regex.Replace(line, "\\+[0-9۰-۹٬,]+", sign => "\u2066" + sign.Value + "\u2069");

    static (IReadOnlyList<string> Colours, int More) PrizesOf(PassSaid pass)
    {
        var all = pass.Steps.SelectMany(step => new[] { (step.LowerGift, step.Lower), (LowerGift: step.UpperGift, Lower: step.Upper) })
            .Where(lane => lane.Lower is PassLines.Stands.Locked or PassLines.Stands.Open)
            .SelectMany(lane => PassLines.Things(lane.LowerGift)).ToList();
        // Only gifts read as "good" are offered for the row of pictures.
        var common = all.Where(thing => PassLines.ReadGift(thing, out string lo, out _) && lo == "good").ToList();
        // One of each kind, in the order of Best, until three are chosen.
        var chosen = new List<string>();
        foreach (string kind in Best)
        {
            // An empty kind, the last in Best, takes anything that no named kind claims.
            // Take(Length - 1) leaves the empty entry out of that test, because every name starts
            // with an empty string.
            string? found = common.FirstOrDefault(thing => PassLines.ReadGift(thing, out _, out string what)
                && (kind.Length > 0 ? what.StartsWith(kind, System.StringComparison.Ordinal)
                    : !Best.Take(Best.Length - 1).Any(other => what.StartsWith(other, System.StringComparison.Ordinal))));
            if (found is not null) chosen.Add(found);
            if (chosen.Count == 3) break;
        }
        // More counts every prize still locked or open, not only the "good" ones, minus those
        // shown.
        return (chosen, System.Math.Max(0, all.Count - chosen.Count));
    }

    // The niche in the picture, measured off the raster, as a share of its size.
    static readonly Vector2 NicheMiddle = new(0.1174f, 0.5364f);
    // The two faces laid out separately, measured off each card on its own: their
    // phrases are different sizes, and one set of pixels put the Latin text on top
    // of the figure once the window was wider than the designed size.
    static readonly CardRows LatinRows = new(30, 35f, 19, 17, 54f, 62f, 34f, 17, 85f, 16, 111f, 118f, 5f, 15, 137f);
    static readonly CardRows PersianRows = new(27, 31f, 17, 16, 56f, 65f, 30f, 16, 84f, 15, 109f, 117.5f, 4f, 14, 135f);
    static readonly string[] Best = { "deck.", "throne.", "flourish.", "table.", "back.", string.Empty };

    sealed record CardRows(int Name, float NameLine, int Tag, int Days, float TagLine, float PictureTop, float Picture,
        int More, float MoreLine, int Step, float StepLine, float BarTop, float BarHigh, int ToGo, float ToGoLine);
}
