/*
 * Builds the row of controls for the school's current step and paints the school's overlays above
 * the Shelem table. LayRow clears the row and fills it according to the step: call and pass
 * controls while bidding, one lay-down button while laying, a button per number for a numeric
 * choice, or plaque buttons. Presses go to Try with an Act, to Raise, or to Advance. Raise changes
 * _asking and then rebuilds the row through a deferred call. DrawOver is the drawing entry point
 * and paints its parts in a fixed order, so the banner lands on top of everything else.
 */
using System;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm;
using Quamevel.Shelem;

namespace Quamevel.Hokm;

/// <summary>
/// The lessons, played over the Shelem board.
/// </summary>
public partial class ShelemSchoolView : Godot.Control
{
    private void LayRow(Step step)
    {
        // Every earlier button is queued for freeing before the new ones are added, so controls
        // from the last step never pile up under the new ones.
        foreach (var gone in _row.GetChildren(false))
        {
            gone.QueueFree();
        }
        _row.Visible = true;
        // The lay-down button hangs on _top, not _row, so clearing the row misses it; it is freed
        // and forgotten here on its own.
        _lay?.QueueFree();
        _lay = null!;

        var button = H * 0.085f;
        var gap = H * 0.016f;
        var font = Mathf.RoundToInt(H * 0.034f);
        var my = _layout.MyCard(0, 1);
        var y = my.Position.Y;
        // With cards in hand, the row sits above the hand, higher by a fifth of a card, one button
        // height and a small margin; with no cards it sits just below where the first card would
        // be.
        var row = _hand.Count > 0 ? y - CardSize.Y * 0.2f - button - H * 0.03f : y + H * 0.04f;

        if (step.Bidding)
        {
            var bid = new Vector2(H * 0.24f, button);
            var pass = new Vector2(H * 0.18f, button);
            // Centres the four controls: two round buttons, the call, pass and three gaps. With
            // H=1000 and W=2000 this is (2000 - 170 - 240 - 180 - 48) / 2 = 681.
            var at = (W - button * 2 - bid.X - pass.X - gap * 3) / 2;
            var up = Kit.Round(button, main: false, picture: (on, size) => ShelemView.DrawSign(on, size, plus: false));
            up.Position = new Vector2(at, row);
            // The sign drawn with plus: false lowers the call by one step, so it is shut off once
            // the call is already at the lowest allowed.
            up.Disabled = _asking <= _lowest;
            up.Pressed += () => Raise(-Rules.BidStep);
            _row.AddChild(up);
            at += button + gap;
            // The label shows the current _asking, and the press reads _asking when it fires, so
            // the act carries the value on screen after any Raise.
            var said = Kit.Button(Words.N(_asking), bid, font, Kit.Kind.Main);
            said.Position = new Vector2(at, row);
            said.Pressed += () => Try(new Act(Doing.Bid, null, _asking), null, said);
            _row.AddChild(said);
            at += bid.X + gap;
            var down = Kit.Round(button, main: false, picture: (on, size) => ShelemView.DrawSign(on, size, plus: true));
            down.Position = new Vector2(at, row);
            // The sign drawn with plus: true raises the call, so it is shut off at the top of the
            // ladder.
            down.Disabled = _asking >= Rules.MaxBid;
            down.Pressed += () => Raise(Rules.BidStep);
            _row.AddChild(down);
            at += button + gap;
            var passing = Kit.Button("pass", pass, font, Kit.Kind.Plain);
            passing.Position = new Vector2(at, row);
            passing.Pressed += () => Try(new Act(Doing.Pass, null, 0), null, passing);
            _row.AddChild(passing);
        } else if (step.Laying)
        {
            var wide = new Vector2(H * 0.34f, button);
            // The label counts the cards chosen so far against the widow size, and the button
            // stays disabled until the count matches exactly.
            _lay = Kit.Button(Words.T("lay down {0} of {1}", _layingDown.Count, Rules.WidowSize), wide, Mathf.RoundToInt(H * 0.032f), Kit.Kind.Main);
            _lay.Position = new Vector2((W - wide.X) / 2, row);
            _lay.Disabled = _layingDown.Count != Rules.WidowSize;
            _lay.Pressed += () => Try(new Act(Doing.Lay, null, 0), null, null);
            _top.AddChild(_lay);
        } else if (step.Numbers != null)
        {
            var numbers = step.Numbers;
            var size = new Vector2(H * 0.2f, button);
            // Centres n equal buttons with n-1 gaps between them. Three numbers with H=1000 and
            // W=2000 give (2000 - 600 - 32) / 2 = 684.
            var at = (W - numbers.Length * size.X - (numbers.Length - 1) * gap) / 2;
            foreach (var said in numbers)
            {
                // Signed steps show an explicit sign, so 0 and positive numbers get "+".
                var b = Kit.Button(step.Signed ? Signed(said) : Words.N(said), size, font, Kit.Kind.Plain);
                b.Position = new Vector2(at, row);
                b.Pressed += () => Try(new Act(Doing.Choose, null, said), null, b);
                _row.AddChild(b);
                at += size.X + gap;
            }
        } else if (step.Plaques != null)
        {
            var words = step.Plaques;
            var size = new Vector2(H * 0.25f, button);
            var at = (W - words.Length * size.X - (words.Length - 1) * gap) / 2;
            foreach (var word in words)
            {
                // The first plaque is drawn as the main button. The test compares text, so a later
                // plaque with the same word is styled the same.
                var keep = word == words[0];
                var b = Kit.Button(word, size, Mathf.RoundToInt(H * 0.032f), keep ? Kit.Kind.Main : Kit.Kind.Plain);
                b.Position = new Vector2(at, row);
                b.Pressed += () =>
                {
                    // Presses are dropped while _resting is set, so a plaque cannot step the
                    // lesson forward during a pause.
                    if (!_resting)
                    {
                        Advance();
                    }
                };
                _row.AddChild(b);
                at += size.X + gap;
            }
        }
    }
    /// <summary>
    /// The sign is picked from the value and the magnitude goes through Words.N: -3 becomes "-"
    /// followed by Words.N(3).
    /// </summary>
    private static string Signed(int number) => (number < 0 ? "-" : "+") + Words.N(Math.Abs(number));

    /// The number a call is put at, slid up or down the ladder.
    private void Raise(int by)
    {
        // Kept inside [_lowest, MaxBid]: lowering a call that already sits at _lowest leaves it
        // there.
        _asking = Mathf.Clamp(_asking + by, _lowest, Rules.MaxBid);
        Sound.Play("tap");
        // The row is rebuilt after this handler returns, and only if a step is still current, so
        // the new label and disabled states match the clamped value.
        Callable.From(() =>
        {
            if (Current is { } step)
            {
                LayRow(step);
            }
        }).CallDeferred();
    }
    /// The school's words over the table.
    private void DrawOver(CanvasItem on)
    {
        // Lesson 0 shows no school overlay at all.
        if (_lesson == 0)
        {
            return;
        }

        // Whatever the school says at the moment - or what a judgement
        // just added to it.
        if (Current is { } step)
        {
            // An aside replaces the step's own line. The "tap to go on" hint appears only when
            // there is neither an aside nor a judgement waiting on the step.
            DrawBubble(on, _aside ?? Words.T(step.Line), step.Judge == null && _aside == null);
        }
        DrawSaid(on);

        // The notes on the table itself.
        DrawLabels(on);

        // The declared amount over the table.
        DrawSum(on);

        // The declaration on the scorecard, and what the two sides have.
        DrawBoard(on);

        // What the school is on - shown over the table, not under it.
        DrawTitle(on);

        // After a judgement, what it said is put up for a moment.
        if (_banner > 0)
        {
            DrawBanner(on);
        }
    }
    /// <summary>
    /// The font is the largest that Look.Fits allows from 56% of the height within 86% of the
    /// width. The baseline is set at top + (height + ascent - descent) / 2, which centres the
    /// glyphs in the box.
    /// </summary>
    private static void DrawPlaque(CanvasItem on, Rect2 rect, string word, Color ink)
    {
        var back = new StyleBoxFlat
        {
            BgColor = new Color(0.10f, 0.06f, 0.03f, 0.88f),
            BorderColor = Look.GoldBright with { A = 0.7f },
            AntiAliasing = true,
        };
        back.SetBorderWidthAll(2);
        back.SetCornerRadiusAll(Mathf.RoundToInt(rect.Size.Y * 0.2f));
        on.DrawStyleBox(back, rect);
        var size = Look.Fits(Look.Bold, word, Mathf.RoundToInt(rect.Size.Y * 0.56f), rect.Size.X * 0.86f);
        var y = rect.Position.Y + (rect.Size.Y + Look.Bold.GetAscent(size) - Look.Bold.GetDescent(size)) / 2;
        on.DrawString(
            Look.Bold, new Vector2(rect.Position.X, y),
            word, HorizontalAlignment.Center, rect.Size.X, size,
            ink);
    }
    private void DrawSaid(CanvasItem on)
    {
        var w = H * 0.15f;
        var h = H * 0.065f;
        for (var seat = 0; seat < 4; seat++)
        {
            var said = _said[seat];
            if (said == null)
            {
                continue;
            }
            var plate = _layout.PlateDrawn(Seat(seat));
            // Seat 0's plaque goes right of its plate, seat 2's goes left, and every other seat's
            // goes centred under the plate.
            var at = seat switch
            {
                0 => new Vector2(plate.End.X + H * 0.02f, plate.GetCenter().Y - h / 2),
                2 => new Vector2(plate.Position.X - H * 0.02f - w, plate.GetCenter().Y - h / 2),
                _ => new Vector2(plate.GetCenter().X - w / 2, plate.End.Y + H * 0.02f),
            };
            DrawPlaque(on, new Rect2(at, new Vector2(w, h)), said, Tiles.Cream);
        }
    }
    private string SignLine => Words.T("bid") + " " + Words.N(_bid);
    /// <summary>
    /// A pill, its corner radius half its height, with the bid line centred across the full width.
    /// </summary>
    private void DrawSign(CanvasItem on, Vector2 size)
    {
        var back = new StyleBoxFlat
        {
            BgColor = Tiles.Plaque,
            BorderColor = Tiles.Cobalt,
            AntiAliasing = true,
        };
        back.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(size.Y * 0.07f)));
        back.SetCornerRadiusAll(Mathf.RoundToInt(size.Y * 0.5f));
        on.DrawStyleBox(back, new Rect2(Vector2.Zero, size));
        var font = Mathf.RoundToInt(size.Y * 0.58f);
        on.DrawString(Look.Bold, new Vector2(0, size.Y * 0.5f + font * 0.34f), SignLine, HorizontalAlignment.Center, size.X, font, Tiles.Ink);
    }
    private void DrawLabels(CanvasItem on)
    {
        var size = new Vector2(H * 0.095f, H * 0.05f);
        foreach (var (spot, word) in _labels)
        {
            DrawPlaque(on, new Rect2(spot - size / 2, size), word, Look.GoldBright);
        }
    }
    private void DrawSum(CanvasItem on)
    {
        if (_sum is not { } word)
        {
            return;
        }
        // While cards are spread out, the sum is drawn smaller and pushed down past the table's
        // middle, so it does not cover them.
        var shown = _spread.Count > 0;
        var size = Mathf.RoundToInt(H * (shown ? 0.09f : 0.13f));
        var y = (shown ? Middle.Y + _layout.TableAxes.Y * 0.56f : Middle.Y) + (Look.Bold.GetAscent(size) - Look.Bold.GetDescent(size)) / 2;
        var at = new Vector2(Middle.X - H * 0.4f, y);
        // The outline is drawn first so the gold fill covers its inner half.
        on.DrawStringOutline(Look.Bold, at, word, HorizontalAlignment.Center, H * 0.8f, size, Mathf.RoundToInt(H * 0.014f), new Color(0.1f, 0.06f, 0.03f, 0.85f));
        on.DrawString(Look.Bold, at, word, HorizontalAlignment.Center, H * 0.8f, size, Look.GoldBright);
    }
    private void DrawBoard(CanvasItem on)
    {
        if (_board is not { } now)
        {
            return;
        }
        var third = new Vector2(H * 0.3f, H * 0.2f);
        // Three columns, each a third wide, make a box centred on Middle, so it starts one and a
        // half column widths to the left.
        var at = new Vector2(Middle.X - third.X * 1.5f, Middle.Y - third.Y / 2);
        var back = new StyleBoxFlat
        {
            BgColor = new Color(0.10f, 0.06f, 0.03f, 0.88f),
            BorderColor = Look.GoldBright with { A = 0.6f },
            AntiAliasing = true,
        };
        back.SetBorderWidthAll(2);
        back.SetCornerRadiusAll(12);
        on.DrawStyleBox(back, new Rect2(at, third * new Vector2(3, 1)));
        foreach (var (label, value) in new[] { ("bid", now.Bid), ("us", now.Us), ("them", now.Them) })
        {
            var caption = Mathf.RoundToInt(H * 0.036f);
            var number = Mathf.RoundToInt(H * 0.085f);
            on.DrawString(Look.Serif, new Vector2(at.X, at.Y + caption * 1.3f), Words.T(label),
                HorizontalAlignment.Center, third.X, caption, Tiles.Cream);
            on.DrawString(Look.Bold, new Vector2(at.X, at.Y + caption * 1.3f + number * 1.15f), Words.N(value),
                HorizontalAlignment.Center, third.X, number, Look.GoldBright);
            at.X += third.X;
        }
    }
    private void DrawTitle(CanvasItem on)
    {
        var size = H * 0.011f;
        var start = _title.Position.X + size;
        var clear = _layout.Plate(2).Position.X - size * 2 - start;
        // Dot spacing shares the room up to plate 2 across the gaps, kept between 2.2 and 3 radii.
        // With H=1000 the radius is 11 and the spacing stays in [24.2, 33].
        var deal = Mathf.Clamp(clear / (ShelemSchool.Lessons.Length - 1), size * 2.2f, size * 3f);
        var y = _title.Position.Y + H * 0.062f;
        for (var at = 1; at <= ShelemSchool.Lessons.Length; at++)
        {
            var spot = new Vector2(start + (at - 1) * deal, y);
            // Finished lessons are filled gold, and the current lesson gets a thicker ring.
            on.DrawCircle(spot, size, ShelemSchool.Done(at) ? Tiles.Gold : new Color(0, 0, 0, 0.3f), true, -1f, true);
            on.DrawArc(spot, size, 0, Mathf.Tau, 20, OnTable, at == _lesson ? 2.5f : 1f, true);
        }
    }
    /// A line held on the screen after a judgement - big enough to be
    /// read, fading out rather than cutting off.
    private void DrawBanner(CanvasItem on)
    {
        // Opacity is full while _banner is 0.4 or more and falls linearly after that; _banner =
        // 0.2 gives 0.5.
        var a = (float)Mathf.Clamp(_banner / 0.4, 0, 1);
        var wide = new Vector2(Mathf.Min(W * 0.7f, H * 1.1f), H * 0.2f);
        var at = Middle - wide / 2;
        // The transform moves the panel, which draws from the origin. It is reset before the
        // strings, because their positions are already absolute.
        on.DrawSetTransform(at);
        Tiles.DrawPanel(on, wide);
        on.DrawSetTransform(Vector2.Zero);
        on.DrawString(
            Look.Serif, new Vector2(at.X, at.Y + wide.Y * 0.3f),
            Words.T("The school"), HorizontalAlignment.Center,
            wide.X, Mathf.RoundToInt(H * 0.028f), new Color(Tiles.InkSoft, a));
        on.DrawString(
            Look.Bold, new Vector2(at.X, at.Y + wide.Y * 0.68f),
            _title.Text, HorizontalAlignment.Center,
            wide.X, Mathf.RoundToInt(H * 0.052f), new Color(Tiles.Cobalt, a));
    }
    /// The speech: who is talking, then what is said.
    private void DrawBubble(CanvasItem on, string text, bool waits)
    {
        var plate = _layout.Plate(2);
        // The tail runs from a point inside the box's left edge to plate 2's right side. It is
        // painted before the box, so the box hides its base.
        var (box, font) = BubbleBox(text, waits);
        var tail = new Vector2(plate.End.X - font * 0.2f, plate.Position.Y + plate.Size.Y * 0.35f);
        var end = new Vector2(box.Position.X + font, box.Position.Y + font * 1.4f);
        on.DrawColoredPolygon(new[] { end + new Vector2(0, -font * 0.55f), end + new Vector2(0, font * 0.55f), tail }, Tiles.Plaque);
        var back = new StyleBoxFlat
        {
            BgColor = Tiles.Plaque,
            BorderColor = _aside != null ? Tiles.RankRed : Tiles.Cobalt,
            ShadowColor = new Color(0, 0, 0, 0.35f),
            ShadowSize = 10,
            ShadowOffset = new Vector2(0, 4),
            AntiAliasing = true,
        };
        back.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(font * 0.12f)));
        back.SetCornerRadiusAll(Mathf.RoundToInt(font * 0.5f));
        on.DrawStyleBox(back, box);
        var inner = font * 0.8f;
        var line = box.Position.Y + inner;
        on.DrawString(
            Look.Bold, new Vector2(box.Position.X + inner, line + font * 0.8f),
            Words.T(School.Speaker), Words.Along(HorizontalAlignment.Left), box.Size.X - inner * 2, Mathf.RoundToInt(font * 0.8f), Tiles.RedInk);
        // The speaker's name sits on the first line, and the text starts 1.1 font heights lower.
        line += font * 1.1f;
        ShelemVoice.Of.DrawSaid(
            on, Look.Serif, new Vector2(box.Position.X + inner, line + font * 0.9f),
            text, Words.Along(HorizontalAlignment.Left), box.Size.X - inner * 2, font, Tiles.Ink);
        if (waits)
        {
            on.DrawString(
                Look.Serif, new Vector2(box.Position.X, box.End.Y - font * 0.5f),
                Words.T("tap to go on"), Words.Along(HorizontalAlignment.Right), box.Size.X - inner, Mathf.RoundToInt(font * 0.7f), Tiles.InkSoft);
        }
    }
    private (Rect2 Box, int Font) BubbleBox(string text, bool waits)
    {
        var font = Mathf.RoundToInt(H * 0.03f);
        var plate = _layout.Plate(2);
        var spy = plate.Position.Y;
        var tail = plate.End.X + font * 1.2f;
        // The width is the space right of the tail start, less the safe margin and one font, and
        // never more than 0.95 H.
        var w = Mathf.Min(W - _layout.Safe - font - tail, H * 0.95f);
        // Height is measured at the wrap width the text is drawn with, the box width minus 0.8
        // font padding on each side.
        var body = Look.Serif.GetMultilineStringSize(text, HorizontalAlignment.Left, w - font * 1.6f, font).Y;
        // 2.9 font heights cover padding and the speaker line, with 1.1 more when the hint line is
        // shown.
        var tall = body + font * 2.9f + (waits ? font * 1.1f : 0);
        // At the top of the screen where it is narrow, otherwise level
        // with the plate.
        var y = _layout.Narrow ? H * 0.025f : Mathf.Max(H * 0.025f, spy);
        return (new Rect2(tail, y, w, tall), font);
    }
}
