/*
 * Shows one speech card at a time through a single static instance, which is built on the first
 * Say and put on its own canvas layer under the tree root. Say fills in the text, plaque, callback
 * and time, and Hush clears the text. Each frame, _Process lays the card out again if the viewport
 * size or the Stand setting has changed, counts down the time, and fades the card over the last
 * half second before hushing it. Lay works out the card, bust and words rectangles and rebuilds
 * the buttons, and _Draw paints from those rectangles.
 */
using System;
using Godot;
using FileAccess = Godot.FileAccess;

namespace Quamevel.Hokm;

/// <summary>
/// A single speech card from Sorush: his bust beside the words, with an
/// optional button. It sits within the stretch of the row set by
/// <see cref="Stand"/>, closes when tapped and fades out when its time is up.
/// </summary>
public partial class SorushRibbon : Control
{
    /// <summary>Seconds over which the card fades out at the end of its time.</summary>
    const float FadeFor = .5f;
    /// <summary>The bust's picture.</summary>
    const string Picture = "res://assets/skins/fereydun/sorush/sorush.png";
    static Texture2D _picture; static bool _looked;
    /// <summary>
    /// _from and _to are fractions of the viewport width. _stood counts changes made through Stand,
    /// so a card already shown can tell it must be laid out again.
    /// </summary>
    static float _from, _to = 1; static bool _head; static int _stood;
    static SorushRibbon _one;
    string _text, _plaque; Action _pressed; double _left;
    Vector2 _laidFor; Rect2 _card, _bust, _words; int _size;
    Button _tap, _button;

    public static void Stand(float from, float to, bool head)
    {
        // Repeating the same values returns early without bumping _stood, so calling Stand every
        // frame causes no relayouts.
        if (Mathf.IsEqualApprox(_from, from) && Mathf.IsEqualApprox(_to, to) && _head == head) return;
        _from = from; _to = to; _head = head; _stood++;
    }
    public static bool Speaking => _one is { _text: not null };
    static Texture2D Portrait
    {
        get
        {
            // _looked records that the lookup was tried, so a missing picture is searched for once
            // and gives null from then on.
            if (_looked) return _picture;
            _looked = true;
            // Tries the imported resource first and falls back to reading the raw image file from
            // its globalized path.
            if (ResourceLoader.Exists(Picture)) return _picture = GD.Load<Texture2D>(Picture);
            if (!FileAccess.FileExists(Picture)) return null;
            var a = Image.LoadFromFile(ProjectSettings.GlobalizePath(Picture));
            if (a == null || a.IsEmpty()) return null;
            a.GenerateMipmaps(false); return _picture = ImageTexture.CreateFromImage(a);
        }
    }
    public static void Say(Node from, string text, string plaque, Action pressed,
        double seconds = 14)
    {
        Ensure(from);
        _one._text = text; _one._plaque = plaque; _one._pressed = pressed; _one._left = seconds;
        // -1 never equals _stood, which starts at zero, so the next _Process lays the card out
        // even while it is not yet in the tree.
        _one._laidStand = -1;
        if (_one.IsInsideTree()) _one.Lay();
    }
    public static void Hush()
    {
        if (_one == null || !GodotObject.IsInstanceValid(_one)) return;
        _one._text = null;
        if (_one.IsInsideTree()) _one.Lay();
    }
    static void Ensure(Node from)
    {
        if (_one != null && GodotObject.IsInstanceValid(_one)) return;
        _one = new();
        var l = new CanvasLayer { Layer = 9, Name = "Sorush" };
        l.AddChild(_one);
        // The layer joins the root deferred, so a first card is laid out by _Ready rather than by
        // Say.
        from.GetTree().Root.CallDeferred(Node.MethodName.AddChild, l);
    }

    public override void _Ready()
    {
        // The control covers the whole viewport, so Ignore lets clicks through; only the tap area
        // and the button take input.
        MouseFilter = MouseFilterEnum.Ignore;
        Lay();
    }

    public override void _Process(double delta)
    {
        if (_text == null) return;
        if (_laidFor != GetViewportRect().Size || _laidStand != _stood) Lay();
        _left -= delta;
        if (_left <= 0) { Hush(); return; }
        // Alpha is _left over FadeFor, clamped to 0..1: at 0.25 seconds left it is 0.5, and
        // anything above 0.5 seconds stays fully opaque.
        Modulate = new Color(1, 1, 1, Mathf.Clamp((float)_left / FadeFor, 0, 1));
    }

    int _laidStand = -1;

    /// <summary>
    /// Lays out the card, the bust and the words within the stretch of the
    /// row set by <see cref="Stand"/>, and rebuilds the tap area and button.
    /// </summary>
    void Lay()
    {
        _laidFor = GetViewportRect().Size;
        _laidStand = _stood;
        Position = Vector2.Zero;
        Size = _laidFor;
        Modulate = Colors.White;
        // Each layout frees the old buttons, so at most one tap area and one button exist.
        _tap?.QueueFree(); _button?.QueueFree(); _tap = _button = null;
        QueueRedraw();
        var text = _text;
        if (text == null) return;
        float h = Size.Y;
        _size = Mathf.RoundToInt(h * .030f);
        float pad = h * .022f;
        var picture = Portrait;
        // Without a picture, an aspect ratio of 1.2 keeps the layout sizes defined.
        float r = picture == null ? 1.2f : (float)picture.GetWidth() / picture.GetHeight();
        float pic = h * .200f, picW = pic * r;
        float roomW = Size.X * (_to - _from);
        // The bust sticks out 38% past the card edge. For 1920x1080 over the full span with ratio
        // 1.2: pic 216, picW 259.2, pad 23.76, so w is min(1773.9, 1134) = 1134.
        float w = Mathf.Min(roomW - picW * .38f - pad * 2, h * 1.05f);
        float textW = w - picW * .62f - pad * 2;
        var words = new TextParagraph
        {
            Width = textW,
            Direction = Words.Rtl ? TextServer.Direction.Rtl : TextServer.Direction.Ltr,
        };
        words.AddString(text, Look.Serif, _size);
        float title = _size * 1.25f;
        float below = _plaque == null ? 0 : Kit.Tall(h) * .78f + pad * .6f;
        // The card is never shorter than 72% of the bust's height.
        float hh = Mathf.Max(pad + title + words.GetSize().Y + below + pad, pic * .72f);
        // At the head it hangs from the top edge; otherwise it stands on the bottom edge.
        float bottom = _head ? h * .020f + Mathf.Max(hh, pic) : h * .978f;
        // Centres the card plus the bust's overhang within the span. Left to right, it shifts by
        // the overhang because the bust sits on the left.
        float side = Size.X * _from + (roomW - w - picW * .38f) / 2
            + (Words.Rtl ? 0 : picW * .38f);
        _card = new(side, bottom - hh, w, hh);
        _bust = Words.Rtl
            ? new(_card.End.X - picW * .62f, bottom - pic, picW, pic)
            : new(_card.Position.X - picW * .38f, bottom - pic, picW, pic);
        _words = Words.Rtl
            ? new(_card.Position.X + pad, _card.Position.Y + pad, textW, hh - pad * 2)
            : new(_card.End.X - pad - textW, _card.Position.Y + pad, textW, hh - pad * 2);
        // The invisible tap area covers both the card and the bust, and any tap hushes the card.
        var all = _card.Merge(_bust);
        _tap = new() { Flat = true, Position = all.Position, Size = all.Size,
                       FocusMode = FocusModeEnum.None };
        foreach (var at in new[] { "normal", "hover", "pressed", "focus" })
            _tap.AddThemeStyleboxOverride(at, new StyleBoxEmpty());
        _tap.Pressed += Hush;
        AddChild(_tap);
        if (_plaque is { } plaque)
        {
            _button = Kit.Button(plaque, Vector2.One, Mathf.RoundToInt(h * .027f));
            float bg = Look.Bold.GetStringSize(Words.T(plaque), fontSize: Mathf.RoundToInt(h * .027f))
                .X + h * .120f;
            _button.CustomMinimumSize = _button.Size = new(bg, Kit.Tall(h) * .78f);
            _button.Position = new(
                Words.Rtl ? _words.Position.X : _words.End.X - bg,
                _card.End.Y - pad - _button.Size.Y);
            // Hush runs before the callback, so a Say made inside the callback shows a new card
            // instead of being cleared.
            _button.Pressed += () => { var p = _pressed; Hush(); p?.Invoke(); };
            AddChild(_button);
            // With the "--sorush-press" launch argument, the button presses itself after two
            // seconds, but only if it is still the current button.
            if (Array.Exists(Launch.Said, a => a == "--sorush-press"))
            { var here = _button;
              GetTree().CreateTimer(2).Timeout += () =>
              { if (GodotObject.IsInstanceValid(here) && here == _button)
                    here.EmitSignal(BaseButton.SignalName.Pressed); }; }
        }
    }

    public override void _Draw()
    {
        var text = _text;
        if (text == null) return;
        float h = Size.Y;
        Kit.DrawCard(this, _card, h, true);
        var picture = Portrait; if (picture != null) DrawTextureRect(picture, _bust, false);
        var dir = Words.Rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // The title is drawn at 82% of the text size. The body starts 1.25 text sizes down,
        // matching the title height reserved in Lay.
        DrawString(Look.Bold, new(_words.Position.X, _words.Position.Y + _size * .82f),
            Words.T("Sorush"), dir, _words.Size.X, Mathf.RoundToInt(_size * .82f), Tiles.RedInk);
        // Built with the same width, font and size as in Lay, so its height fits the card height
        // measured there.
        var words = new TextParagraph
        {
            Width = _words.Size.X, Alignment = dir,
            Direction = Words.Rtl ? TextServer.Direction.Rtl : TextServer.Direction.Ltr,
        };
        words.AddString(text, Look.Serif, _size);
        words.Draw(GetCanvasItem(), new(_words.Position.X, _words.Position.Y + _size * 1.25f),
            Tiles.Ink);
    }
}
