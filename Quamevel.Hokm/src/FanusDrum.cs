/*
 * Draws a turning lantern drum of game panels and moves it by drag, click or code. A fractional
 * position Now is eased toward an integer Target by a damped spring. Each game gets a 700-pixel
 * SubViewport, rendered once with its picture and translated title, and _Draw slices that texture
 * into strips projected onto a cylinder whose faces span sixty degrees each. Go sets the target
 * and starts _Process, which moves Now and calls Repaint each frame; Repaint tints the Pool and
 * redraws the drum and Ring. Turned reports the wrapped index when a turn begins, and Stood fires
 * deferred when the drum rests on a different game or the titles change language.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quamevel.Hokm;

public partial class FanusDrum : Control
{
    /// <summary>
    /// Geometry in unscaled pixels; every drawn position is multiplied by DrumScale. Face is the
    /// arc one game occupies, so six faces close the circle.
    /// </summary>
    const float BrassX = .656f,  BrassY = .55f, ChainsAdded = 250,
        Radius = 315, Middle = 335, Top = 151, Foot = 495,
        BowTop = 41, BowFoot = 25, FootBrass = 465;
    const float Face = MathF.PI / 3, CartoucheMiddle = 584,
        CartoucheSlip = 2, WordDrop = .41f, WordDropRtl = .25f;

    /// <summary>
    /// Vertical slices per face; more strips give a smoother curve at more draw calls.
    /// </summary>
    const int Strips = 44;

    /// <summary>
    /// Pool tint per panel image name; names not listed fall back to white in Dye.
    /// </summary>
    static readonly Dictionary<string, Color> Glows = new()
    {
        ["hokm"]   = new(0.28f, 0.43f, 1.00f),
        ["pasur"]  = new(0.16f, 0.82f, 0.75f),
        ["khabis"] = new(1.00f, 0.28f, 0.20f),
        ["shelem"] = new(0.75f, 0.35f, 1.00f),
    };

    /// <summary>
    /// Indexed like Games, so a wrapped drum position selects its panel texture directly.
    /// </summary>
    readonly List<ViewportTexture> _panels = new();
    /// <summary>
    /// Kept so a language change can redraw each title and re-render its viewport.
    /// </summary>
    readonly List<(SubViewport, Drawn)> _written = new();
    float _speed;
    bool _held, _holding, _twice;
    Vector2 _pressedAt;
    float _from, _lastSpeed;
    ulong _lastMoved;
    /// <summary>
    /// Unwrapped target of the last settle, compared modulo the game count to decide whether Stood
    /// must fire.
    /// </summary>
    int _settledOn;
    Texture2D _top, _foot;
    string _named = string.Empty;

    public float DrumScale { get; init; } = 1f;
    public int At { get; init; }
    public (string Title, string ImageName)[] Games { get; init; } = [];
    public FanusPool Pool { get; init; }
    public Action<int> Turned { get; init; }
    public Action Stood { get; init; }
    public Action Opened { get; init; }

    public FanusRing Ring { get; set; }
    public float Now { get; private set; }
    public int Target { get; private set; }

    public override void _Ready()
    {
        // A negative start index is clamped to 0, and Now begins at rest on it.
        Target = _settledOn = Mathf.Max(0, At);
        Now = Target;
        Size = new Vector2(670, 535) * DrumScale;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        _top = DoorView.DoorPicture("res://assets/door/lantern/brass-top.png");
        _foot = DoorView.DoorPicture("res://assets/door/lantern/brass-foot.png");
        foreach (var game in Games)
            _panels.Add(MakePanel(game));
        _named = NamesNow();
        Dye();
        // The drum stays idle until Go or a click restarts the spring.
        SetProcess(false);
    }

    ViewportTexture MakePanel((string Title, string ImageName) game)
    {
        // Renders a single frame, so any later change to the title must set UpdateMode.Once again.
        var stage = new SubViewport { Size = new(700, 700),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Once,
            Disable3D = true, GuiDisableInput = true };
        stage.AddChild(new TextureRect
        {
            Texture = DoorView.DoorPicture("res://assets/door/lantern/panel-" + game.ImageName + ".jpg"),
            Size = new(700, 700), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale
        });
        var word = new Drawn
        {
            Size = new(700, 700),
            Paint = (on, _) =>
            {
                var text = Tr(game.Title);
                var size = Look.Fits(Look.Bold, text, 112, 560);
                // The baseline sits below CartoucheMiddle by a share of the font size: at size 100
                // it lands at 625, or at 609 for right-to-left text.
                on.DrawString(Look.Bold, new(CartoucheSlip, CartoucheMiddle
                    + size * (Words.Rtl ? WordDropRtl : WordDrop)), text,
                    HorizontalAlignment.Center, 700, size, Kit.EnamelNavy);
            }
        };
        stage.AddChild(word);
        AddChild(stage);
        _written.Add((stage, word));
        return stage.GetTexture();
    }

    public override void _Notification(int what)
    {
        // Reacts only to language changes after _Ready, since the panels do not exist before then.
        if (what != NotificationTranslationChanged || !IsNodeReady())
            return;
        foreach (var (stage, word) in _written)
        {
            word.QueueRedraw();
            // Requests one more frame so the viewport picks up the redrawn title.
            stage.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
        }
        var named = NamesNow();
        // Stood is raised only when a translated title actually changes, not on every language
        // event.
        if (named == _named) return;
        _named = named;
        Callable.From(() => Stood?.Invoke()).CallDeferred();
    }

    /// <summary>
    /// Joins every translated title into a single string so a change to any of them can be detected
    /// by one comparison.
    /// </summary>
    string NamesNow() => string.Join('|', Games.Select(game => Tr(game.Title)));

    public void GoTo(int game)
    {
        var length = Games.Length;
        // Picks the shortest way round. With 4 games, Target 5 and game 0: PosMod(-3, 4) - 2 = -1,
        // so the drum turns to 4 rather than 8.
        var offset = Mathf.PosMod(game - Target + length / 2f, length) - length / 2f;
        Go(Target + Mathf.RoundToInt(offset));
    }

    public void Go(int target)
    {
        Target = target;
        _holding = false;
        // Target may be any integer, since the drum spins without bound; listeners receive the
        // index wrapped into 0..length-1.
        Turned?.Invoke(Mathf.PosMod(target, Games.Length));
        SetProcess(true);
    }

    public void Hold(float at)
    {
        // Lets outside code place the drum at a fractional position and freeze it there; Target is
        // left as it was.
        _holding = true;
        Now = at;
        SetProcess(false);
        Repaint();
    }

    void Repaint()
    {
        Dye();
        QueueRedraw();
        Ring?.QueueRedraw();
    }

    /// Tints the pool with the glows of the two games the drum stands between.
    void Dye()
    {
        if (Pool is null || Games.Length == 0)
            return;
        var at = Mathf.FloorToInt(Now);
        // The fraction blends the two glows: Now 2.25 gives 75% of game 2's glow and 25% of game
        // 3's.
        var between = Now - at;
        var near = Glows.GetValueOrDefault(Games[Mathf.PosMod(at, Games.Length)].ImageName, Colors.White);
        var far = Glows.GetValueOrDefault(Games[Mathf.PosMod(at + 1, Games.Length)].ImageName, Colors.White);
        Pool.Tint = near.Lerp(far, between) with { A = .42f };
        Pool.QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // The frame time is capped at 33 ms and split into three substeps, which keeps the stiff
        // spring stable on long frames.
        var step = Mathf.Min((float)delta, .033f) / 3f;
        for (var three = 0; three < 3; three++)
        {
            // The acceleration pulls toward Target with stiffness 30 and is damped by 10 times the
            // speed; speed is updated before position.
            _speed += ((Target - Now) * 30 - _speed * 10) * step;
            Now += _speed * step;
        }
        // Both the distance and the speed must be tiny before snapping, so the drum is not cut off
        // mid-overshoot.
        if (Mathf.Abs(Target - Now) < .0006f && Mathf.Abs(_speed) < .002f)
        {
            Now = Target;
            _speed = 0;
            SetProcess(false);
            // Resting on 5 after 1 with four games is the same game, so Stood stays silent.
            if (Mathf.PosMod(Target, Games.Length) != Mathf.PosMod(_settledOn, Games.Length))
            {
                _settledOn = Target;
                // Deferred so listeners run after this frame's processing rather than inside it.
                Callable.From(() => Stood?.Invoke()).CallDeferred();
            }
        }
        Repaint();
    }

    /// Dragging sideways turns the drum; a touch tap or a double click opens the game in front,
    /// and a click off the middle turns one step toward that side.
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left)
        {
            // Godot gives device -1 to mouse events emulated from touch, so this marks a touch.
            var felt = button.Device == -1;
            if (button.Pressed)
            {
                _held = true;
                _twice = button.DoubleClick && !felt;
                _holding = false;
                _pressedAt = button.Position;
                _from = Now;
                _lastSpeed = 0;
                _lastMoved = Time.GetTicksMsec();
                _speed = 0;
                // A press halts any glide; releasing without a drag resumes it through
                // SetProcess(true).
                SetProcess(false);
                AcceptEvent();
                return;
            }
            if (!_held) return;
            _held = false;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            AcceptEvent();
            // Only a horizontal move past the 12-pixel dead zone counts as a fling.
            if (MathF.Abs(button.Position.X - _pressedAt.X) > 12 * DrumScale)
            {
                _speed = _lastSpeed * .6f;
                // The kept velocity seeds the spring. A last speed of 4 faces/s becomes 2.4, so
                // Now 1.3 + 0.36 rounds to target 2.
                Go(Mathf.RoundToInt(Now + _speed * .15f));
                return;
            }
            if (_twice)
            {
                SetProcess(true);
                Opened?.Invoke();
                return;
            }
            // A click off the middle turns one step toward that side.
            var half = button.Position.X - Middle * DrumScale;
            // At scale 1, a release at x 100 gives -235, which is beyond 170, so the drum steps
            // one game left.
            if (MathF.Abs(half) > 170 * DrumScale)
                Go(Target + (half < 0 ? -1 : 1));
            else
            {
                SetProcess(true);
                if (felt)
                    Opened?.Invoke();
            }
        }
        else if (e is InputEventMouseMotion motion && _held)
        {
            var pulled = motion.Position.X - _pressedAt.X;
            if (MathF.Abs(pulled) < 12 * DrumScale) return;
            MouseDefaultCursorShape = CursorShape.Drag;
            // Dragging 330 scaled pixels right moves the drum back one face.
            var now = _from - pulled / (330 * DrumScale);
            var moment = Time.GetTicksMsec();
            // Speed is estimated in faces per second, and only when time has advanced, which
            // avoids dividing by zero.
            if (moment > _lastMoved)
                _lastSpeed = (now - Now) / ((moment - _lastMoved) / 1000f);
            _lastMoved = moment;
            Now = now;
            Repaint();
            AcceptEvent();
        }
    }

    public override void _Draw()
    {
        // Six faces starting two before the front one cover the visible half of the drum.
        var from = Mathf.FloorToInt(Now) - 2;
        for (var place = from; place <= from + 5; place++)
        {
            if (Games.Length == 0) break;
            var lean = (place - Now) * Face;
            var plate = _panels[Mathf.PosMod(place, Games.Length)];
            var width = plate.GetWidth();
            for (var strip = 0; strip < Strips; strip++)
            {
                var a = lean + (strip / (float)Strips - .5f) * Face;
                var b = lean + ((strip + 1) / (float)Strips - .5f) * Face;
                var middle = MathF.Cos((a + b) / 2);
                // Strips facing away or almost edge-on are skipped.
                if (middle <= 0.02f) continue;
                // Clamping the angles to ±90° keeps the sine increasing, so strip edges never fold
                // back.
                var left = (Middle + Radius * MathF.Sin(Mathf.Max(a, -MathF.PI / 2))) * DrumScale;
                var right = (Middle + Radius * MathF.Sin(Mathf.Min(b, MathF.PI / 2))) * DrumScale;
                // Top and foot bow toward the middle as a strip turns away; the brightness below
                // falls off the same way.
                var top = (Top + BowTop * (1 - middle)) * DrumScale;
                var height = (Foot - BowFoot * (1 - middle)) * DrumScale - top;
                var paint = 1f - MathF.Pow(1 - middle, 1.3f) * .72f;
                // The source is a square of the texture width; the destination gets one extra
                // pixel so neighbouring strips leave no gap.
                DrawTextureRectRegion(plate,
                    new Rect2(left, top, right - left + 1, height),
                    new Rect2(width * strip / (float)Strips, 0, width / (float)Strips, width),
                    new Color(paint, paint, paint));
            }
            // The brass band on the joint where one game's face meets the next.
            var seam = lean + MathF.PI / 6;
            var across = MathF.Cos(seam);
            // The seam is half a face past the face centre, at the joint shared with the next
            // face.
            if (across <= 0.05f) continue;
            var x = (Middle + Radius * MathF.Sin(seam)) * DrumScale;
            var thick = 12 * across * DrumScale;
            var apexTop = (Top + BowTop * (1 - across)) * DrumScale;
            var apexHeight = (Foot - BowFoot * (1 - across)) * DrumScale - apexTop;
            // Three nested bars, dark to light, narrow toward the centre line.
            DrawRect(new Rect2(x - thick, apexTop, thick * 2, apexHeight), new Color("7a4d12"));
            DrawRect(new Rect2(x - thick * .6f, apexTop, thick * 1.2f, apexHeight), new Color("c9992f"));
            DrawRect(new Rect2(x - thick * .25f, apexTop, thick * .5f, apexHeight), new Color("f6d068"));
        }
        // The top brass is drawn at a negative offset, above the control's own rectangle.
        if (_top is not null)
            DrawTextureRect(_top, new Rect2(new Vector2(0, -ChainsAdded * BrassY) * DrumScale,
                new Vector2(_top.GetWidth() * BrassX, _top.GetHeight() * BrassY) * DrumScale), false);
        if (_foot is not null)
            DrawTextureRect(_foot, new Rect2(new Vector2(0, FootBrass) * DrumScale,
                new Vector2(_foot.GetWidth() * BrassX, _foot.GetHeight() * BrassY) * DrumScale), false);
    }
}
