using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Hokm.Core;
using Godot;

namespace Quamevel.Hokm;

// the tea break at the table. a glass button shows how many glasses are left, and tapping it asks for a break after a confirmation. while
// somebody has asked, a card in the middle shows the question, every player's answer and the seconds left, and a yes and a no for whoever
// may still answer
public partial class TeaAskView : Control
{
    private readonly ITeaAsking _source;
    private readonly Func<TableLayout> _layout;
    private Button _glass;
    private Control _panel;
    private Choice _sure;
    /// <summary>
    /// Read once per view, and cleared the first time the question opens on its own, so the flag
    /// opens it at most once for this view.
    /// </summary>
    private bool _sureOnItsOwn = Launch.Said.Contains("--tea-sure");
    /// <summary>
    /// Empty until the first frame, so the first key always differs and the first frame always
    /// builds.
    /// </summary>
    private string _drawn = string.Empty;

    public TeaAskView(ITeaAsking source, Func<TableLayout> layout)
    {
        _source = source;
        _layout = layout;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        // rebuilt only when something it shows has changed
        Position = Vector2.Zero; Size = GetViewportRect().Size;
        var kettle = _source.Kettle;
        // Everything the screen shows goes into this key, including the size and the language
        // code, so a resize or a change of language also rebuilds; each asked seat is paired with
        // its answer, so a new answer changes the key too.
        var key = $"{_source.MyGlasses}|{_source.MayAskForTea}|{_source.MayAnswerTea}|{Size}|{Words.Code}|"
            + (kettle == null ? "-" : $"{kettle.Value.Asker}:{string.Join(',', kettle.Value.Asked.Select(seat => $"{seat}{_source.TeaAnswer(seat)}"))}");
        if (key != _drawn) { _drawn = key; Build(); }
        // the count moves every frame and needs nothing of ours but a repaint
        if (_panel is Drawn panel && panel.GetChildren(false).OfType<Drawn>().FirstOrDefault() is Control tending) { tending.QueueRedraw(); }
    }

    private void Build()
    {
        // Both pieces are thrown away and made again on every rebuild, so nothing from an older
        // layout or language stays on screen.
        _glass?.QueueFree(); _glass = null;
        _panel?.QueueFree(); _panel = null;
        var layout = _layout();

        if (_source.MyGlasses > 0)
        {
            // the painted glass piece when there is one, else the plain button with a drawn glass on it; the count shows only when more
            // than one glass is left
            var place = layout.TeaButton;
            var left = _source.MyGlasses;
            // Checked when building, so the glass button follows whichever art is present at that
            // time.
            var painted = Tiles.Piece("button-tea") != null;
            _glass = Tiles.RoundPiece(painted ? "button-tea" : "button", place.Size.X, (on, size) =>
            {
                if (!painted) { Throwables.Draw(on, "tea", "face", size / 2f, size.X * 0.62f); }
                // The count is captured when building; a change in glasses changes the key and
                // builds a new button, so the captured value never goes stale.
                if (left > 1) { on.DrawString(Look.Bold, new Vector2(0, size.Y * 0.95f), Words.Digits(left.ToString()), HorizontalAlignment.Right, size.X * 0.95f, Mathf.RoundToInt(size.X * 0.3f), Tiles.Cream); }
            });
            _glass.Position = place.Position;
            _glass.TooltipText = Words.T("ask for tea");
            _glass.Disabled = !_source.MayAskForTea;
            // A disabled glass is faded and lets taps through to the table underneath.
            if (_glass.Disabled) { _glass.SelfModulate = new Color(1, 1, 1, 0.55f); _glass.MouseFilter = MouseFilterEnum.Ignore; }
            _glass.Pressed += Sure;
            AddChild(_glass);
            // --tea-sure opens the question once on its own, so a test can reach it without tapping the glass
            if (_sureOnItsOwn && _source.MayAskForTea) { _sureOnItsOwn = false; Sure(); }
        }

        var kettle = _source.Kettle;
        if (kettle != null) { _panel = Panel(layout, kettle.Value.Asker, kettle.Value.Asked); }
    }

    // one wrong tap on the glass would stop everybody's game, so it asks first, and keeps only one question open at a time
    private void Sure()
    {
        // A question that is still open, or that is only waiting to be freed, blocks a second one;
        // a freed one lets a new one open.
        if (_sure != null && GodotObject.IsInstanceValid(_sure) && !_sure.IsQueuedForDeletion()) { return; }
        _sure = new Choice("Ask for a tea break?",
            Words.T("the others are asked first. if nobody says no, the game stops for {0} seconds after this trick, and nobody can end it early. a no keeps your glass for the next round", Teahouse.Seconds),
            ("ask for tea", _source.AskForTea),
            ("not now", () => { }))
        { ZIndex = 80 };
        // Added to the parent rather than to this view, so the question survives the view's own
        // rebuilds, which free only the glass and the card.
        GetParent().AddChild(_sure);
    }

    private Control Panel(TableLayout layout, Seat asker, IReadOnlyList<Seat> waiting)
    {
        var span = layout.Height;
        var me = _source.Me;
        var size = Mathf.RoundToInt(span * 0.026f);
        var small = Mathf.RoundToInt(span * 0.021f);
        var width = Mathf.Min(layout.Width * 0.42f, span * 0.66f);
        var asks = _source.MayAnswerTea;
        // Room for the title, the line under it, one row per asked seat, the button row only for
        // whoever may answer, and a small bottom margin. With a span of 1000, size 26 and small
        // 21, three seats and no buttons come to 67.6 + 33.6 + 100.8 + 12.6 = 214.6.
        var height = size * 2.6f + small * 1.6f + waiting.Count * small * 1.6f + (asks ? span * 0.08f : 0) + small * 0.6f;
        var asked = asker == me ? Words.T("you asked for tea") : Words.T("{0} asks for tea", _source.NameOf(asker) ?? string.Empty);
        var answers = waiting.Select(seat => (name: seat == me ? Words.T("you") : _source.NameOf(seat) ?? string.Empty, answer: _source.TeaAnswer(seat))).ToArray();

        var card = new Drawn { Size = new Vector2(width, height), MouseFilter = MouseFilterEnum.Stop };
        card.Position = new Vector2(layout.Width / 2f - width / 2f, layout.TopClear + span * 0.02f);
        card.Paint = (on, s) =>
        {
            Tiles.DrawPanel(on, s);
            var right = size * 1.1f; var keyAlign = Words.Along(HorizontalAlignment.Left); var valueAlign = Words.Rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            var y = size * 1.8f;
            // In right-to-left text the title starts further in, leaving the corner free for the
            // clock, which sits on the left there.
            on.DrawString(Look.Bold, new Vector2(Words.Rtl ? right + size * 2.4f : right, y), asked, keyAlign, s.X - right * 2 - size * 2.4f, size, Tiles.Cobalt);
            y += small * 1.5f;
            on.DrawString(Look.Serif, new Vector2(right, y), Words.T("if nobody says no, the table rests after this trick"), keyAlign, s.X - right * 2, small, Tiles.InkSoft);
            y += small * 1.9f;
            foreach (var (name, answer) in answers)
            {
                var said = answer == null ? Words.T("waiting for an answer") : answer.Value ? Words.T("said yes") : Words.T("said no");
                var color = answer == null ? Tiles.InkSoft : answer.Value ? Tiles.Cobalt : Tiles.RedInk;
                on.DrawString(Look.Bold, new Vector2(right, y), name, keyAlign, s.X - right * 2, small, Tiles.Ink);
                // Name and answer share one line, drawn from opposite ends of the same width.
                on.DrawString(Look.Serif, new Vector2(right, y), said, valueAlign, s.X - right * 2, small, color);
                y += small * 1.6f;
            }
        };
        AddChild(card);

        // the seconds left on the question, counted down in the card's corner
        var clock = new Drawn { Size = new Vector2(size * 2.4f, size * 1.4f), MouseFilter = MouseFilterEnum.Ignore };
        clock.Position = new Vector2(Words.Rtl ? size * 1.1f : width - size * 3.5f, size * 0.7f);
        // Rounded up, so the clock shows 1 until the time is fully gone and 0 only at zero.
        clock.Paint = (on, s) => on.DrawString(Look.Bold, new Vector2(0, s.Y * 0.8f), Words.Digits(((int)Math.Ceiling(_source.KettleLeft)).ToString()), Words.Rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right, s.X, small, Tiles.InkSoft);
        card.AddChild(clock);

        if (asks)
        {
            var yes = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, Position = new Vector2(0, height - span * 0.085f), Size = new Vector2(width, span * 0.055f) };
            yes.AddThemeConstantOverride("separation", Mathf.RoundToInt(span * 0.02f));
            var accept = Kit.Button(Words.T("yes, pour it"), new Vector2(width * 0.42f, span * 0.055f), small, Kit.Kind.Main);
            accept.Pressed += () => _source.AnswerTea(true);
            var refuse = Kit.Button(Words.T("no, play on"), new Vector2(width * 0.42f, span * 0.055f), small, Kit.Kind.Plain);
            refuse.Pressed += () => _source.AnswerTea(false);
            // The order is swapped for right-to-left text, so yes always comes first in reading
            // order.
            foreach (var button in Words.Rtl ? new[] { refuse, accept } : new[] { accept, refuse }) { yes.AddChild(button); }
            card.AddChild(yes);
        }
        return card;
    }
}
