/*
 * Draws an overlay where a player can ask to call the game off and see who asked and how each seat
 * answered, with a short news plaque. Each frame, _Process stretches the control over the
 * viewport, picks up news when the source's version counter changes, and builds a fingerprint
 * string of the source state. Only when that string changes does Build free the flag button and
 * answer panel and make them again. _Draw refreshes the countdown and paints the news plaque while
 * its four seconds last. Everything shown is read from the ICallingOff source, and the buttons
 * only call back into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Godot.HorizontalAlignment;

namespace Quamevel.Hokm;

/// <summary>
/// The "call the game off" overlay, drawn over the table. It holds a flag
/// button for asking, a panel that shows who asked and each answer, and a
/// short news line. What may be done is read from the source, so a sample
/// source and a live match drive it the same way.
/// </summary>
public partial class CallOffView : Control
{
    readonly ICallingOff _source;
    readonly Func<TableLayout> _layout;
    Button? _flag;
    Control? _panel;
    int _newsSeen;
    string? _news;
    double _newsLeft;

    string _drawn = string.Empty;

    public CallOffView(ICallingOff source, Func<TableLayout> layout)
    {
        _source = source;
        _layout = layout;
        // Starting from the source's current version means news already present at construction is
        // never shown; only later version changes open the plaque.
        _newsSeen = source.CallNewsVersion;
        // The overlay itself lets clicks through to the table; only children that set Stop, such
        // as the panel, catch them.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        Position = Vector2.Zero;
        Size = GetViewportRect().Size;
        if (_source.CallNewsVersion != _newsSeen)
        {
            _newsSeen = _source.CallNewsVersion;
            // The version counter, not the text, triggers display, so identical news said twice
            // shows twice. Null news clears the text and hides the plaque even though the timer is
            // reset.
            _news = _source.CallNews is { } said ? Words.T(said) : null;
            _newsLeft = 4;
        }
        else if (_newsLeft > 0)
            _newsLeft -= delta;
        var calling = _source.Calling;
        // This fingerprint covers everything Build depends on: both permissions, viewport size,
        // the asker, and each waiting seat with its answer. AnswerKey turns a seat with no answer
        // into just the seat, so a new yes or no changes the string and rebuilds. CallLeft is left
        // out because the timer repaints itself every frame.
        var drawn = $"{_source.MayAskToCallOff}|{_source.MayAnswerCall}|{Size}|" +
            (calling is { } c ? $"{c.asker}:{string.Join(',', c.waiting.Select(AnswerKey))}" : "-");
        if (drawn != _drawn)
        {
            _drawn = drawn;
            Build();
        }
        QueueRedraw();
    }

    void Build()
    {
        // Old nodes are dropped first so there is at most one flag and one panel. QueueFree
        // removes them at the end of the frame.
        _flag?.QueueFree();
        _flag = null;
        _panel?.QueueFree();
        _panel = null;
        var layout = _layout();
        if (_source.MayAskToCallOff)
        {
            // The flag uses the exit button's width, so the two round buttons match.
            var b = layout.ExitButton.Size.X;
            _flag = Tiles.RoundPiece("button", b, DrawFlag);
            _flag.Position = layout.FlagAt;
            _flag.TooltipText = Words.T("call the game off");
            // Pressing only opens a confirmation. AskToCallOff runs only if "ask them" is chosen,
            // and "play on" does nothing.
            _flag.Pressed += () => GetParent().AddChild(new Choice(
                "Call the game off?",
                "everybody at the table is asked. if they all say yes, the game ends here and nothing of it is written down",
                ("ask them", _source.AskToCallOff),
                ("play on", () => { })
            ));
            AddChild(_flag);
        }
        if (_source.Calling is { } on)
            _panel = Panel(layout, on.asker, on.waiting);
    }

    /// <summary>
    /// A flag on a pole, in the cream used on the other buttons.
    /// </summary>
    static void DrawFlag(CanvasItem on, Vector2 size)
    {
        var s = size.X;
        var metal = Tiles.Cream;
        // Every coordinate is a fraction of the button width so the drawing scales. The pole's
        // stroke never goes below 2 pixels.
        on.DrawLine(new Vector2(s * 0.36f, s * 0.24f), new Vector2(s * 0.36f, s * 0.78f), metal, Mathf.Max(2f, s * 0.055f), true);
        Vector2[] flag =
        {
            new(s * 0.38f, s * 0.25f), new(s * 0.52f, s * 0.21f), new(s * 0.68f, s * 0.28f),
            new(s * 0.72f, s * 0.26f), new(s * 0.72f, s * 0.50f), new(s * 0.58f, s * 0.53f),
            new(s * 0.46f, s * 0.47f), new(s * 0.38f, s * 0.50f)
        };
        on.DrawColoredPolygon(flag, metal);
    }

    Control Panel(TableLayout layout, Core.Seat asker, IReadOnlyList<Core.Seat> waiting)
    {
        var screen = layout.Height;
        var me = _source.Me;
        var size = Mathf.RoundToInt(screen * 0.028f);
        var small = Mathf.RoundToInt(screen * 0.022f);
        var width = Mathf.Min(layout.Width * 0.5f, screen * 0.8f);
        var answering = _source.MayAnswerCall;
        // Height adds up the heading, the two note lines, one row per waiting seat, the button
        // strip when answering, and a bottom margin. For example, with screen 1000, size 28, small
        // 22, two waiting seats and answering, the total is 61.6+52.8+74.8+85+33.6 = 307.8.
        var height = size * 2.2f + small * 2.4f + waiting.Count * small * 1.7f
            + (answering ? screen * 0.085f : 0) + size * 1.2f;
        var asked = asker == me
            ? Words.T("you asked to call the game off")
            : Words.T("{0} asks to call the game off", _source.NameOf(asker) ?? string.Empty);
        var answers = waiting.Select(seat => (
            name: seat == me ? Words.T("you") : Words.T(_source.NameOf(seat) ?? string.Empty),
            answer: _source.CallAnswer(seat)
        )).ToArray();
        // Stop keeps clicks on the panel from reaching the table underneath.
        var panel = new Drawn { Size = new Vector2(width, height), MouseFilter = MouseFilterEnum.Stop };
        panel.Position = layout.TableCentre - panel.Size / 2;
        panel.Paint = (on, size2) =>
        {
            Kit.DrawPanel(on, new Rect2(Vector2.Zero, size2), screen, 0.11f);
            var pad = screen * 0.078f;
            var along = Words.Along(Left);
            var edge = Words.Rtl ? Left : Right;
            var y = size * 1.9f;
            // The heading is narrowed by the timer's width, and in right-to-left it is shifted
            // past the timer, which then sits on the left.
            on.DrawString(Look.Bold, new Vector2(Words.Rtl ? pad + size * 2.4f : pad, y), asked, along, size2.X - pad * 2 - size * 2.4f, size, Tiles.Cobalt);
            y += small * 1.5f;
            on.DrawMultilineString(Look.Serif, new Vector2(pad, y),
                Words.T("if everybody says yes, the game ends here and nothing of it is written down"), along, size2.X - pad * 2, small, 2, Tiles.InkSoft);
            y += small * 2.9f;
            foreach (var (name, answer) in answers)
            {
                // A null answer means still waiting, true means yes, false means no.
                var said = answer is null ? Words.T("waiting for an answer") : answer == true ? Words.T("said yes") : Words.T("said no");
                var ink = answer is null ? Tiles.InkSoft : answer == true ? Tiles.Cobalt : Tiles.RedInk;
                on.DrawString(Look.Bold, new Vector2(pad, y), name, along, size2.X - pad * 2, small, Tiles.Ink);
                // The name and the answer share a row: the name follows the reading direction and
                // the answer sits at the opposite edge.
                on.DrawString(Look.Serif, new Vector2(pad, y), said, edge, size2.X - pad * 2, small, ink);
                y += small * 1.7f;
            }
        };
        AddChild(panel);
        // Seconds left to answer.
        var timer = new Drawn { Size = new Vector2(size * 2.4f, size * 1.4f), MouseFilter = MouseFilterEnum.Ignore };
        timer.Position = new Vector2(Words.Rtl ? screen * 0.078f : width - size * 2.4f - screen * 0.078f, size * 0.8f);
        // Rounding up makes 0.3 seconds left show as 1, so 0 appears only when time is really out.
        timer.Paint = (on2, size2) => on2.DrawString(Look.Bold, new Vector2(0, size2.Y * 0.8f),
            Words.Digits(((int)Math.Ceiling(_source.CallLeft)).ToString()), Words.Rtl ? Left : Right, size2.X, small, Tiles.InkSoft);
        panel.AddChild(timer);
        if (answering)
        {
            var bg = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, Position = new Vector2(0, height - screen * 0.095f), Size = new Vector2(width, screen * 0.06f) };
            bg.AddThemeConstantOverride("separation", Mathf.RoundToInt(screen * 0.02f));
            var yes = Kit.Button(Words.T("yes, call it off"), new Vector2(width * 0.4f, screen * 0.06f), small, Kit.Kind.Main);
            yes.Pressed += () => _source.AnswerCall(true);
            var no = Kit.Button(Words.T("no, play on"), new Vector2(width * 0.4f, screen * 0.06f), small, Kit.Kind.Plain);
            no.Pressed += () => _source.AnswerCall(false);
            // The order is reversed for right-to-left, so yes always comes first in reading order.
            foreach (var button in Words.Rtl ? new[] { no, yes } : new[] { yes, no })
                bg.AddChild(button);
            panel.AddChild(bg);
        }
        return panel;
    }

    public override void _Draw()
    {
        (_panel as Drawn)?.GetChildren().OfType<Drawn>().FirstOrDefault()?.QueueRedraw();
        // Past its four seconds, or with no text, only the timer refresh above happens.
        if (_newsLeft <= 0 || _news is null) return;
        var layout = _layout();
        var side = Mathf.RoundToInt(layout.Height * 0.022f);
        var width = Look.Serif.GetStringSize(_news, Left, -1, side).X + side * 1.6f;
        var centre = layout.Plate(0).GetCenter();
        // The plaque is centred above plate 0, held between the safe margins, and sits four and a
        // half text heights above the plate.
        var box = new Rect2(new Vector2(Mathf.Clamp(centre.X - width / 2, layout.Safe + side, Size.X - layout.Safe - side - width), layout.Plate(0).Position.Y - side * 4.6f), width, side * 2f);
        var plate = new StyleBoxFlat { BgColor = Tiles.Plaque, BorderColor = Tiles.Cobalt, AntiAliasing = true };
        plate.SetBorderWidthAll(2);
        plate.SetCornerRadiusAll(Mathf.RoundToInt(side * 0.5f));
        DrawStyleBox(plate, box);
        DrawString(Look.Serif, new Vector2(box.Position.X, box.Position.Y + side * 1.35f), _news, HorizontalAlignment.Center, box.Size.X, side, Tiles.Ink);
    }

    /// <summary>
    /// Used only for the rebuild fingerprint.
    /// </summary>
    string AnswerKey(Core.Seat seat) => $"{seat}{_source.CallAnswer(seat)}";
}
