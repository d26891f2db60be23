using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The strip across the top of every screen that shows what the house has to say — fading out after a while,
/// unless it is a closing, which stays.
/// </summary>
public partial class NoticeBar : Control
{
    static NoticeBar? _one;

    Vector2 _size;
    Button? _strip;
    bool _under;
    int? _minutes;
    /// <summary>How long a notice stays up before it fades out — seen, not just glanced at.</summary>
    const float Stay = 6f;
    /// <summary>And how long the going takes.</summary>
    const float FadeFor = 0.8f;

    /// <summary>What is standing up — what the scene was told — and the moment it went up, which the fade counts from.</summary>
    string? _saying;
    /// <summary>What was left up until given away, so opening a screen that stays does not put back what was seen and let go.</summary>
    string? _faded;
    ulong _since;

    int _drawn = -1;

    /// <summary>
    /// Fades a notice out at the timer — and holds it while a site or store update is telling its own, so the two
    /// do not answer each other at once.
    /// </summary>
    void Fade()
    {
        if (_strip == null) return;
        // Pushing the start forward holds the full stay until the other notice has finished.
        if (SiteUpdate.Telling != null || StoreUpdate.Telling != null) { _since = Time.GetTicksMsec(); return; }
        // A closing stays until the house changes its mind.
        if (Newer.ClosingStays) { _since = Time.GetTicksMsec(); _strip.Modulate = Colors.White; return; }
        // Seconds past the stay; at or below zero the notice is still fully shown. At 6.4 s of age
        // this is 0.4, halfway through the fade.
        float age = (Time.GetTicksMsec() - _since) / 1000f - Stay;
        if (age <= 0f) return;
        // Alpha runs from 1 down to 0 across FadeFor; with age 0.4 the strip sits at alpha 0.5.
        if (age < FadeFor) { _strip.Modulate = new Color(1, 1, 1, 1f - age / FadeFor); return; }
        // Remembered so the next lay does not raise the same text again once it has gone.
        _faded = _saying;
        _strip.QueueFree();
        _strip = null;
        // The bar no longer takes room, so the screen gets its space back.
        Kit.NewsIs(0f);
    }

    /// <param name="from">Anywhere in the tree — the bar belongs to the session, not the screen being left.</param>
    public static void Ensure(Node from)
    {
        // A freed bar from an earlier tree is replaced; only one lives at a time.
        if (_one != null && GodotObject.IsInstanceValid(_one)) return;
        _one = new NoticeBar();
        var layer = new CanvasLayer { Layer = 10, Name = "WhatTheHouseSays" };
        layer.AddChild(_one);
        // Deferred, since the root may be busy setting up children when this is called.
        from.GetTree().Root.CallDeferred(Node.MethodName.AddChild, layer);
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ZIndex = 70;                                   // over the scene's own widgets, which draw by position in tree order
        Lay();
    }

    public override void _Process(double delta)
    {
        // Lay again whenever what is standing, the window, where the bar sits, or a closing's hour has changed.
        var viewport = GetViewportRect().Size;
        // Any change rebuilds the whole strip; the closing's minutes are watched only while a
        // closing stands.
        if (_drawn != Newer.Spoken || _size != viewport || _under != Kit.NewsUnder(viewport)
            || (Newer.ClosingStays && _minutes != Newer.ClosingMinutes)) Lay();
        Fade();
    }

    void Lay()
    {
        _drawn = Newer.Spoken;
        _size = GetViewportRect().Size;
        Position = Vector2.Zero;
        Size = _size;
        // The old strip is thrown away each time, so nothing from the last lay survives.
        _strip?.QueueFree();
        _strip = null;
        _under = Kit.NewsUnder(_size);
        _minutes = Newer.ClosingMinutes;
        if (Newer.ClosingStays) _faded = null;         // a reopening that put off shutting again shows again, whatever ran out last time
        var text = Newer.Shown;
        // Empty text, or text already let go, leaves no strip and gives back its room.
        if (string.IsNullOrEmpty(text) || text == _faded) { Kit.NewsIs(0f); return; }
        // The fade clock restarts only for new text; a re-lay for a window change keeps its age.
        if (text != _saying) { _saying = text; _since = Time.GetTicksMsec(); }
        // Under the scene the bar sizes from Kit.Unit; otherwise from the window height.
        float height = _under ? Kit.Unit(_size) : _size.Y;
        int stature = Mathf.RoundToInt(height * 0.028f);
        float width = Mathf.Min(_size.X * 0.5f, height * 0.9f);
        float x = (_size.X - width) / 2f;
        var face = Look.Serif;
        (float, float)? band =
            Newer.ClosingStays && !_under && Newer.PricesRoom is (var la, var ra) && ra > la
            ? (la, ra) : null;
        // Inside the prices band the width follows the text, shrinking the font to fit, but never
        // below 72% of its size.
        if (band is (var left, var right))
        {
            float span = right - left;
            float margin = height * 0.06f;
            // The 1.15 gives the measured text some slack before it counts as fitting.
            float settled = face.GetStringSize(text, fontSize: stature).X * 1.15f;
            if (settled + margin > span) stature = Mathf.RoundToInt(stature * Mathf.Max(0.72f, (span - margin) / settled));
            width = Mathf.Min(span, face.GetStringSize(text, fontSize: stature).X * 1.15f + margin);
            x = left + (span - width) / 2f;
        }
        // Rows are estimated from measured width over the inner width, kept within 1 to 3; the
        // 0.12 pushes a line that nearly fills into the next row.
        int rows = Mathf.Clamp(Mathf.CeilToInt(face.GetStringSize(text, fontSize: stature).X / (width - height * 0.06f) + 0.12f), 1, 3);
        float tall = height * 0.03f + rows * stature * 1.4f;
        _strip = new Button
        {
            Position = new Vector2(x, _under ? Kit.NewsTop(_size) : band == null
                ? height * 0.012f : Mathf.Max(height * 0.012f, height * 0.069f - tall / 2)),
            Size = new Vector2(width, tall),
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = Newer.ClosingStays ? CursorShape.Arrow : CursorShape.PointingHand,
        };
        _strip.AddThemeStyleboxOverride("normal", Plate()); _strip.AddThemeStyleboxOverride("hover", Plate());
        _strip.AddThemeStyleboxOverride("pressed", Plate()); _strip.AddThemeStyleboxOverride("focus", Plate());
        // Clicking puts the notice away.
        _strip.Pressed += Newer.PutAway;
        AddChild(_strip);
        var said = Look.Text(text, new Rect2(height * 0.03f, 0, width - height * 0.06f, tall),
            stature, Tiles.Ink); said.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        _strip.AddChild(said);
        Kit.NewsIs(_under ? tall : 0f);
        if (Newer.ShownIsHerald && Tiles.Piece("crown") is { } cap)
        {
            // The crown is as big as 70% of the strip height or 4% of the screen height, whichever
            // is smaller, and sits at the reading start.
            var x2 = Mathf.Min(tall * 0.7f, height * 0.04f);
            _strip.AddChild(new TextureRect { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                Texture = cap, Position = new Vector2(Words.Rtl ? width - x2 - height * 0.012f : height * 0.012f, (tall - x2) / 2), Size = new Vector2(x2, x2),
                MouseFilter = MouseFilterEnum.Ignore });
        }
    }

    static StyleBoxFlat Plate() => Kit.Slip(14f);
}
