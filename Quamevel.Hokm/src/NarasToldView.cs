/*
 * builds, on request, a panel that lists the no-hokm calls, each with a fanned hand of spades in
 * its rank order, and puts a hokm row first when a trump source is given. The call in play is
 * drawn in red ink. Open sizes everything from the layout height and collects each row's position
 * and name. It then paints the text and jewels through the panel's Paint delegate and adds a
 * CardSlot child for each card. The panel reference is the only state. While it is set, the view
 * stops mouse input, so any tap closes it and is used up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Godot;

namespace Quamevel.Hokm;

public sealed partial class NarasToldView : Control
{
    private const string OrderTold = "no hokm. the first card is the highest.";
    /// <summary>
    /// multiplies the small text size to give a card's width; its height is 1.4 times that.
    /// </summary>
    private const float CardWide = 2.8f;
    /// <summary>
    /// each next card is shifted by this fraction of a card's width, so the cards overlap.
    /// </summary>
    private const float CardStep = 0.55f;
    private const string Foot = "the hakem may call one of these in place of a hokm.";
    private const string HokmTold = "the hakem's first card names the hokm, the suit that beats every other.";

    /// <summary>the order it is told in, highest first. in a language that reads back
    ///to front, it is said the other way round, so that side is recognised at once.</summary>
    public static IEnumerable<Rank> InOrder(IReadOnlyList<Rank> highestFirst, bool rtl) =>
        rtl ? highestFirst.Reverse() : highestFirst;

    /// <summary>
    /// these are invoked on each Open, so the panel shows the values at the moment it opens.
    /// </summary>
    private readonly Func<Call> _playing;
    /// <summary>
    /// when null, no hokm row is added and the shorter heading is used.
    /// </summary>
    private readonly Func<Suit?>? _trump;
    private readonly Func<TableLayout> _layout;

    public NarasToldView(ITableSource source, Func<TableLayout> layout)
        : this(() => source.View.Call, layout) { }

    /// <param name="trump">the trump of the game in play; when given, a hokm row heads the list.</param>
    public NarasToldView(Func<Call> playing, Func<TableLayout> layout, Func<Suit?>? trump = null)
    {
        _playing = playing;
        _trump = trump;
        _layout = layout;
        // while closed, mouse input passes through to what lies underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    /// <summary>
    /// set only while open; IsOpen reads it.
    /// </summary>
    private Control? _panel;

    public bool IsOpen => _panel != null;

    public void Toggle()
    {
        if (IsOpen)
        {
            Close();
        }
        else
        {
            Open();
        }
    }

    public void Open()
    {
        // closing first means a second Open replaces the panel instead of stacking another.
        Close();
        var layout = _layout();
        float H = layout.Height;
        // every size follows the layout height: with H = 1000, title is 32, name 27 and small 23.
        int title = Mathf.RoundToInt(H * 0.032f);
        int name = Mathf.RoundToInt(H * 0.027f);
        int small = Mathf.RoundToInt(H * 0.023f);
        float width = Mathf.Min(layout.Width * 0.5f, H * 0.86f);
        float inset = title * 1.1f;
        float room = width - 2 * inset;
        var align = Words.Rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        Vector2 cardSize = new(small * CardWide, small * CardWide * 1.4f);
        float cardStep = cardSize.X * CardStep;
        // fits thirteen cards, twelve steps plus one whole card: with small = 23, the step is
        // 35.42 and the span is 489.44.
        float span = 12f * cardStep + cardSize.X;

        // the lane where the names stand and the hands of cards beside them.
        float jewelSide = name * 1.5f;
        // the widest no-hokm name, plus room for its jewel and the gap after it.
        float nameCol = Calls.NoHokm.Max(c => NameWidth(HokmPlate.NameOf(c))) + jewelSide * 1.25f;
        float passWidth = small * 1.2f;
        // the lane is never wider than the room, and the next line centres it within it.
        float laneWidth = Mathf.Min(room, nameCol + passWidth + span);
        float lane = inset + (room - laneWidth) / 2f;
        // in a right-to-left language the names stand at the right and the hands at the left.
        float nameAt = Words.Rtl ? lane + laneWidth - nameCol : lane;
        float handAt = Words.Rtl ? lane : lane + nameCol + passWidth;

        // the names, one to a line, each with a hand of cards beside it.
        var rows = new List<(float Y, Call Called, string Name, float Height)>();
        float y = title * 2.5f;
        string hokmSaid = Words.T(HokmTold);
        string lead = Words.T(OrderTold);
        // -1 marks that the lead line is not placed yet; the first no-hokm row places it once.
        float leadAt = -1;
        IEnumerable<Call> no = _trump != null
            ? Enumerable.Prepend(Calls.NoHokm, Core.Call.Hokm)
            : Calls.NoHokm;
        foreach (var call in no)
        {
            if (call == Core.Call.Hokm)
            {
                // a height of -1 tells the card loop further down to give this row no hand.
                rows.Add((y, call, Words.T("hokm"), -1));
                y += name * 1.25f + Wrapped(hokmSaid, Look.Serif, width - 2 * inset, small) + small * 0.9f;
                continue;
            }
            if (leadAt < 0)
            {
                leadAt = y - small * 0.4f;
                y += Wrapped(lead, Look.Serif, width - 2 * inset, small) + small * 0.2f;
            }
            // the first value centres the name on the cards; the last is the top of the hand.
            rows.Add((y + cardSize.Y / 2f - name * 0.62f, call, HokmPlate.NameOf(call), y));
            y += cardSize.Y + small * 0.7f;
        }
        string foot = Words.T(Foot);
        float footAt = y + small * 0.2f;
        float panelHeight = footAt + Wrapped(foot, Look.Serif,
                width - 2 * inset, small) + title * 0.9f;

        var playing = _playing();
        var trump = _trump?.Invoke();
        string heading = Words.T(_trump == null
          ? "naras and saras" : "hokm, naras and saras");
        var panel = new Drawn
        {
            Size = new Vector2(width, panelHeight),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // under the hokm plate, but raised if needed so the panel keeps a margin of 0.02 H from
        // the bottom.
        float under = layout.HokmPlate.End.Y + Mathf.Max(18f, H * 0.04f) * 1.8f;
        panel.Position = new Vector2(
            Mathf.Clamp(layout.HokmPlate.GetCenter().X - width / 2f, H * 0.02f, layout.Width - width - H * 0.02f),
            Mathf.Min(under, H - panelHeight - H * 0.02f));
        // runs on each redraw, reading the rows, call and trump captured when Open ran.
        panel.Paint = (on, s) =>
        {
            Tiles.DrawPanel(on, s);
            on.DrawString(Look.Bold, new Vector2(inset, title * 1.7f),
                heading, HorizontalAlignment.Center, room, title, Tiles.Cobalt);
            foreach (var (rowY, called, rowName, handY) in rows)
            {
                var ink = called == playing ? Tiles.RedInk : Tiles.Ink;
                float at = called == Core.Call.Hokm ? inset : nameAt;
                float slot = called == Core.Call.Hokm ? room : nameCol;
                float next = 0;
                // the hokm row shows the trump's jewel, or none when there is no trump.
                var tile = called == Core.Call.Hokm
                    ? (trump is Suit made ? Tiles.Jewel(made) : null)
                    : Tiles.Jewel(called);
                if (tile is Texture2D mark)
                {
                    // in right-to-left, the jewel sits at the slot's far right end.
                    var at2 = new Vector2(Words.Rtl ? at + slot - jewelSide : at,
                        rowY + name * 0.62f - jewelSide / 2f);
                    on.DrawTextureRect(mark, new Rect2(at2, new Vector2(jewelSide, jewelSide)), false);
                    next = jewelSide * 1.25f;
                }
                // the text width loses the jewel's room, so the name never runs under the jewel.
                on.DrawString(Look.Bold, new Vector2(Words.Rtl ? at : at + next, rowY + name),
                    rowName, align, slot - next, name, ink);
                if (called == Core.Call.Hokm)
                {
                    on.DrawMultilineString(Look.Serif, new Vector2(inset, rowY + name * 1.25f + small),
                        hokmSaid, align, room, small, -1, Tiles.InkSoft);
                }
            }
            if (leadAt >= 0)
            {
                on.DrawMultilineString(Look.Serif, new Vector2(inset, leadAt + small),
                    lead, HorizontalAlignment.Center, room, small, -1, Tiles.InkSoft);
            }
            on.DrawMultilineString(Look.Serif, new Vector2(inset, footAt + small),
                foot, HorizontalAlignment.Center, room, small, -1, Tiles.InkSoft);
        };
        foreach (var (rowY, called, rowName, handY) in rows)
        {
            // skips the hokm row, which has no hand.
            if (handY < 0)
            {
                continue;
            }
            // the back-most card sits at the hand's own left and the rest fan to
            // the right of it, so that the hands are told the same way a hand is
            // set out, whichever way the page is written.
            float next = handAt;
            foreach (var pass in InOrder(Calls.Down(called), Words.Rtl))
            {
                panel.AddChild(new CardSlot
                {
                    Card = new Card(Suit.Spades, pass),
                    Position = new Vector2(next, handY),
                    Size = cardSize,
                    MouseFilter = MouseFilterEnum.Ignore,
                });
                next += cardStep;
            }
        }
        AddChild(panel);
        _panel = panel;
        // stopping mouse input lets _GuiInput receive the tap that closes the panel.
        MouseFilter = MouseFilterEnum.Stop;

        // uses the alignment of this opening, so the measured height matches how the text is
        // drawn.
        float Wrapped(string text, Font font, float wide, int size) =>
            font.GetMultilineStringSize(text, align, wide, size).Y;

        float NameWidth(string text) =>
            Look.Bold.GetStringSize(text, HorizontalAlignment.Left, -1, name).X;
    }

    public void Close()
    {
        // QueueFree frees the panel later, so the reference is cleared at once to make IsOpen
        // false now.
        _panel?.QueueFree();
        _panel = null;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>a tap or a click anywhere closes it, and that tap is used up doing so.</summary>
    public override void _GuiInput(InputEvent @event)
    {
        // only a press counts, so the release of the same tap does nothing.
        if (!IsOpen || !Tapped(@event))
        {
            return;
        }
        Close();
        AcceptEvent();
    }

    public static bool Tapped(InputEvent @event) =>
        @event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }
        or InputEventScreenTouch { Pressed: true };
}
