using System;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The button that lets a seat lead a run, with a hint shown the first time it appears.
/// </summary>
public sealed class RunLeadButton
{
    public Button Button { get; }
    public Label Hint { get; }
    bool _hintShown;
    readonly Func<bool> _told;
    readonly Action _tell;

    public RunLeadButton(Control over, float height, Action pressed,
                         Func<bool>? told = null, Action? tell = null)
    {
        _told = told ?? (() => Session.RunTold);
        _tell = tell ?? (() => Session.RunTold = true);
        Button = Kit.Fitting("lead the run", height, height * .2f, Kit.Kind.Main);
        Button.Visible = false;
        Button.Pressed += pressed;
        over.AddChild(Button);
        Hint = Look.Text(Words.T("put the top of a suit down together; tap the last card you want in it"),
            new Rect2(Vector2.Zero, new Vector2(height * .62f, height * .1f)),
            Mathf.RoundToInt(height * .027f), Look.Bone, HorizontalAlignment.Center);
        Hint.AddThemeStyleboxOverride("normal", Look.Plate(false));
        Hint.Visible = false;
        over.AddChild(Hint);
    }

    /// <summary>Where the button belongs, just above the hand, and its hint above it.</summary>
    public void Place(TableLayout l, float handTop)
    {
        var at = Button.Size;
        // Fixed 34 pixels plus 1.2% of height above the hand top; the button's size must be set
        // before this is called.
        var button = new Vector2((l.Width - at.X) / 2, handTop - 34 - at.Y - l.Height * .012f);
        Button.Position = button;
        Hint.Position = new Vector2((l.Width - Hint.Size.X) / 2,
                                    button.Y - Hint.Size.Y - l.Height * .012f);
    }

    /// <remarks>
    /// The first time the button shows, the hint appears for a few seconds and fades away.
    /// </remarks>
    public void Show(bool may, bool picking, Func<bool>? sorush = null)
    {
        Button.Visible = may;
        Button.Modulate = picking ? Kit.Hover : Colors.White;
        if (!may) { Hint.Visible = false; return; }
        // A player who already knows the move never needs the hint.
        if (!_told() && sorush != null && sorush()) { _hintShown = true; _tell(); }
        // Shown at most once per instance, and never once the told flag is set.
        if (_hintShown || _told()) return;
        _hintShown = true;
        _tell();
        Hint.Visible = true;
        Hint.Modulate = Colors.White;
        var linger = Hint.CreateTween();
        // Stays fully visible for 7 seconds, fades over 0.6, then hides so it stops taking space
        // for input.
        linger.TweenInterval(7);
        linger.TweenProperty(Hint, "modulate:a", 0f, .6);
        linger.TweenCallback(Callable.From(() => Hint.Visible = false));
    }
}
