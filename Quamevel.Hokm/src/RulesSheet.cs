/*
 * Builds a full-screen modal that dims the screen and centres a bordered panel holding a title,
 * one row per rule and a footer, all sized as fractions of the viewport. The constructor only
 * stores its arguments; _Ready lays everything out once. Each row gets an optional card or drawn
 * seal in a shared band, then a short word column and a wider text column, all mirrored for
 * right-to-left text. A left-button release that reaches the sheet removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// <summary>
/// The rules sheet: a panel of rule rows over a dimmed screen, closed with a click.
/// </summary>
public partial class RulesSheet : Control
{
    readonly string _title, _foot;
    readonly IReadOnlyList<Row> _rows;

    /// <summary>One rule: a picture where it is not in the words, the words, what it says.</summary>
    public sealed record Row(
        Action<CanvasItem, Rect2> Seal, string Word, string Says, Card? Card = null);

    public RulesSheet(string title, IReadOnlyList<Row> rows, string foot)
    {
        _title = title; _rows = rows; _foot = foot;
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop; // the table underneath takes no input while it is open
        ZIndex = 70;
        var screen = GetViewportRect().Size;
        Position = Vector2.Zero; Size = screen;
        AddChild(new ColorRect { Color = new Color(0, 0, 0, .45f), MouseFilter = MouseFilterEnum.Ignore, Size = screen });

        // Rows that carry cards need taller slots.
        bool cards = _rows.Any(r => r.Card != null);
        // Slot height, e.g. with a 1080-pixel-high screen and no cards, is 88.56 pixels per row.
        float slotH = screen.Y * (cards ? .105f : .082f);
        float wide = Mathf.Min(screen.X * .72f, screen.Y * 1.3f);
        float titleH = screen.Y * .12f;
        // Title band, one slot per row, then a footer band of a tenth of the screen; at 1080 high
        // with five card-less rows that is 129.6 + 442.8 + 108 = 680.4.
        float height = titleH + _rows.Count * slotH + screen.Y * .1f;
        var at = (screen - new Vector2(wide, height)) / 2f;

        var paper = new StyleBoxFlat { BgColor = Kit.Paper, BorderColor = Kit.Edge, AntiAliasing = true };
        paper.SetBorderWidthAll(2); paper.SetCornerRadiusAll(Mathf.RoundToInt(screen.Y * .03f));
        var panel = new Panel { Position = at, Size = new Vector2(wide, height), MouseFilter = MouseFilterEnum.Ignore };
        panel.AddThemeStyleboxOverride("panel", paper);
        AddChild(panel);

        panel.AddChild(Look.Text(_title, new Rect2(0, 0, wide, titleH), Mathf.RoundToInt(screen.Y * .042f), Tiles.Ink));

        float edge = wide * .05f;
        // Where the words start differs: past the card there, past the margin here.
        float cardBand = _rows.Any(r => r.Card != null || r.Seal != null) ? slotH * .8f : 0f;
        float wordW = wide * .24f;
        // Right-to-left text mirrors every column across the panel.
        float X(float offset, float size) => Words.Rtl ? wide - edge - offset - size : edge + offset;

        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            float y = titleH + i * slotH;
            if (row.Card is { } rowCard)
            {
                // Cards keep a 5:7 shape at 92% of the slot height, centred within the band.
                var card = new CardSlot
                {
                    Card = rowCard,
                    Size = new Vector2(slotH * .92f * 5f / 7f, slotH * .92f)
                };
                card.Position = new Vector2(X((cardBand - card.Size.X) / 2f, card.Size.X),
                                            y + (slotH - card.Size.Y) / 2f);
                card.MouseFilter = MouseFilterEnum.Ignore;
                panel.AddChild(card);
            }
            else if (row.Seal != null)
            {
                var mark = new Drawn
                {
                    Position = new Vector2(X(0, cardBand), y + (slotH - cardBand) / 2f),
                    Size = new Vector2(cardBand, cardBand),
                    MouseFilter = MouseFilterEnum.Ignore
                };
                var drawSeal = row.Seal;
                // Hands the seal a rectangle covering the mark's own area, whatever size it is
                // drawn at.
                mark.Paint = (on, size) => drawSeal(on, new Rect2(Vector2.Zero, size));
                panel.AddChild(mark);
            }
            HorizontalAlignment align = Words.Rtl
                ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            float wordX = cardBand + wide * .015f;
            panel.AddChild(Look.Text(row.Word,
                new Rect2(X(wordX, wordW), y, wordW, slotH),
                Mathf.RoundToInt(screen.Y * .032f), Tiles.Ink, align));
            // The text column takes what is left after both margins, the band and the word column.
            float says = wide - 2f * edge - wordX - wordW;
            panel.AddChild(Look.Text(row.Says, new Rect2(X(wordX + wordW, says), y, says, slotH),
                Mathf.RoundToInt(screen.Y * .03f), Tiles.InkSoft, align));
        }
        // The footer spans symmetric margins, so it needs no mirroring.
        panel.AddChild(Look.Text(_foot,
            new Rect2(edge, titleH + _rows.Count * slotH, wide - 2f * edge, screen.Y * .1f),
            Mathf.RoundToInt(screen.Y * .032f), Tiles.Ink));
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Acts on the left button's release only; presses and other events pass through unhandled.
        if (@event is not InputEventMouseButton press || press.Pressed ||
            press.ButtonIndex != MouseButton.Left) return;
        // Accepting the event keeps it from reaching controls beneath before the sheet is freed at
        // the end of the frame.
        AcceptEvent(); QueueFree();
    }

    /// <summary>The question mark that stands for the rules.</summary>
    public static void DrawMark(CanvasItem on, Vector2 size)
    {
        // The glyph is 56% of the height, with its baseline at 70% and centred across the full
        // width.
        int glyph = Mathf.RoundToInt(size.Y * .56f);
        on.DrawString(Look.Bold, new Vector2(0, size.Y * .7f), Words.Rtl ? "؟" : "?",
                      HorizontalAlignment.Center, size.X, glyph, Kit.OnNavy);
    }
}
