/*
 * Builds the price-choosing table view and keeps it animated while a player waits in a queue.
 * AddTable places a Drawn ring with seats, a flame row and a seal, then adds label nodes for the
 * seat name, price, pot and waiting status; WaitingWords supplies that status text. The table is
 * stored in _pricedTable and the status label in _waitingWords, so TurnTheSuns can later rewrite
 * the text and queue redraws, which advance the turning empty seats. Swiped and AddDots change
 * price by pressing the step buttons or calling StepTo. HallCard builds the selectable hall cards,
 * and TabFont sizes their labels.
 */
using System;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;
public partial class DoorView : Control
{
    /// <summary>
    /// Checked in order: the hall queue when any hall flag is set, then the online queue, then the
    /// plain count from WaitingAt. Math.Max keeps a queued hall showing at least "1 waiting" even
    /// when HallQueuedWith is 0.
    /// </summary>
    private string WaitingWords(int price)
    {
        bool hall = _pricesPasur || _pricesKhabis || _pricesShelem;
        if (hall && HallQueuedAt == price)
        {
            return HallSeated
                ? Words.T("dealing")
                : Words.T("{0} waiting", new object[] { Math.Max(1, HallQueuedWith) });
        }
        // When a hall flag is set but the hall queue is at another price, this branch is skipped
        // and the text falls through to the WaitingAt count.
        if (!hall && _online != null && _online.QueuedAt == price)
        {
            // A pending handover takes priority over the seated or waiting text. HandoverLeft is
            // rounded up, so 2.1 shows as 3.
            if (_online.HandoverAsking is { } asking)
            {
                return Words.T("asking your {0}: {1}", new object[]
                {
                    WiredTable.DeviceWords(asking.Item1, asking.Item2),
                    Words.Digits(((int)Math.Ceiling(_online.HandoverLeft)).ToString()),
                });
            }
            return _online.Seated
                ? Words.T("dealing")
                : Words.T("{0} waiting", new object[] { _online.QueuedWith });
        }
        int waiting = WaitingAt(price);
        return waiting <= 0
            ? Words.T("nobody waiting yet")
            : Words.T("{0} waiting", new object[] { waiting });
    }

    /// <summary>
    /// The Drawn table, its lock overlay and the labels all go straight onto stage. Only the table
    /// takes mouse input, which it routes to Swiped.
    /// </summary>
    private void AddTable(Control stage, Vector2 centre, Vector2 axes, int price, int[] prices, bool fits, bool poor, string place)
    {
        float seat = H * 0.052f;
        // Dearness is the price's position in prices, scaled to 0..1. With four prices and this
        // one at index 2, dearness = 2/3 and flames = 1 + round(1.33) = 2. A single price gives
        // one flame.
        float dearness = prices.Length < 2 ? 0f : (float)Array.IndexOf(prices, price) / (prices.Length - 1);
        int flames = 1 + Mathf.RoundToInt(dearness * 2f);
        // A _chosenRounds of 3 forces one flame and 5 caps it at two; any other value keeps the
        // 1–3 range.
        if (_chosenRounds == 3)
            flames = 1;
        else if (_chosenRounds == 5)
            flames = Mathf.Min(flames, 2);

        // The ellipse box is widened by one seat radius on every side so seats drawn on the ring
        // edge stay inside the control. middle is the ellipse centre in the table's own
        // coordinates.
        var bounds = new Rect2(centre - axes - new Vector2(seat, seat), (axes + new Vector2(seat, seat)) * 2f);
        var table = new Drawn { Position = bounds.Position, Size = bounds.Size, MouseFilter = MouseFilterEnum.Stop };
        Vector2 middle = centre - bounds.Position;
        table.Paint = (on, s) =>
        {
            if (place != null)
            {
                Tables.DrawRing(on, place, new Rect2(middle - axes, axes * 2f), null, null, false, 0);
            }
            else
            {
                Texture2D ring = Tiles.Piece("ring");
                if (ring != null)
                {
                    on.DrawTextureRect(ring, new Rect2(middle - axes, axes * 2f), false);
                    // The scale turns a circle of radius 0.19·axes.X into an ellipse whose
                    // vertical radius is 0.3·axes.Y. The transform is reset right after, so later
                    // drawing is unaffected.
                    on.DrawSetTransform(middle, 0f, new Vector2(1f, 0.3f * axes.Y / (0.19f * axes.X)));
                    on.DrawCircle(Vector2.Zero, axes.X * 0.19f, Kit.Paper, true, -1f, true);
                    on.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
                }
                else
                {
                    on.DrawArc(middle, axes.Y, 0f, Mathf.Tau, 64, Tiles.Cobalt, H * 0.02f, true);
                }
            }

            // Under right-to-left text the two side seats swap sides.
            float facing = Words.Rtl ? 1f : -1f;
            Vector2[] seats = _pricesKhabis
                ? KhabisSeats(middle, axes, facing)
                : _pricesPasur
                    ? new[] { middle + new Vector2(0f, -axes.Y), middle + new Vector2(0f, axes.Y) }
                    : new[]
                    {
                        middle + new Vector2(0f, -axes.Y),
                        middle + new Vector2(facing * axes.X, 0f),
                        middle + new Vector2(-facing * axes.X, 0f),
                        middle + new Vector2(0f, axes.Y),
                    };
            // The seat count is taken for _chosenPrice, not for this table's price parameter. When
            // queued there and not seated, HallQueuedWith − 1 seats are filled, clamped to
            // 0..last.
            int chosen = _chosenPrice.GetValueOrDefault();
            bool queuedHere = HallQueuedAt == chosen;
            int last = seats.Length - 1;
            // The last seat is drawn taken exactly when queuedHere. With four seats,
            // HallQueuedWith 3 and not seated, filled is 2: seats 0 and 1 are taken, seat 2 is
            // empty and seat 3 is taken.
            int filled = !queuedHere ? WaitingAt(chosen) : HallSeated ? last : Mathf.Clamp(HallQueuedWith - 1, 0, last);
            // The angle comes from the clock on each paint, so it only advances when something
            // queues a redraw, as TurnTheSuns does.
            float turned = queuedHere && !HallSeated
                ? Mathf.Tau * (float)(Time.GetTicksMsec() % SunTurnMs) / SunTurnMs
                : 0f;
            for (int i = 0; i < seats.Length; i++)
                DrawSeat(on, seats[i], seat, i < last ? i < filled : queuedHere, turned);

            // The row is centred on middle.X as a whole. Its width is the flames plus the gaps
            // between them, a fixed spacer of H·0.012 and the width of the farr word.
            float flameHigh = H * 0.036f;
            Texture2D farr = Tiles.Farr();
            // Without the farr texture, flames fall back to 0.6 of their height in width and are
            // drawn by Brush.Flame instead.
            float flameWide = farr == null ? flameHigh * 0.6f : flameHigh * farr.GetWidth() / farr.GetHeight();
            float gap = H * 0.006f;
            string farrWord = Words.T("farr");
            int farrSize = Mathf.RoundToInt(H * 0.022f);
            float farrWide = Look.Serif.GetStringSize(farrWord, HorizontalAlignment.Left, -1f, farrSize).X;
            float rowWide = flames * flameWide + (flames - 1) * gap + H * 0.012f + farrWide;
            float rowY = middle.Y + axes.Y * 0.47f;
            float rowX = middle.X - rowWide / 2f;
            for (int i = 0; i < flames; i++)
            {
                var at = new Vector2(rowX + flameWide / 2f + i * (flameWide + gap), rowY);
                if (farr != null)
                    Tiles.DrawFarr(on, at, flameHigh);
                else
                    Brush.Flame(on, at + new Vector2(0f, flameHigh / 2f), Vector2.Up, flameHigh, flameWide * 0.5f, 0f, Tiles.Gold);
            }
            // The word starts after the last flame plus the same spacer counted in rowWide, so the
            // centring holds.
            float farrX = rowX + flames * flameWide + (flames - 1) * gap + H * 0.012f;
            Color farrColour = place != null ? PatoqView.Paper with { A = 0.85f } : Tiles.InkSoft;
            PatoqView.Write(on, Look.Serif, farrWord, farrSize, farrColour, farrX, farrWide + 2f, rowY + farrSize * 0.36f, HorizontalAlignment.Center, false);

            // The seal uses the same offset as the lock overlay and the fits tag below, so these
            // three markers share one corner of the ring.
            if (fits)
                School.DrawSeal(on, middle + new Vector2(axes.X * 0.62f, -axes.Y * 0.88f), H * 0.042f);
        };
        table.GuiInput += input => Swiped(input);
        // The lock is a separate sibling that ignores the mouse. Because of that, it is not faded
        // with the table, and swipes still reach the table beneath it.
        if (poor)
            table.Modulate = new Color(1f, 1f, 1f, 0.55f);
        stage.AddChild(table);
        // TurnTheSuns redraws this stored table to animate the seats.
        _pricedTable = table;
        _queuesSeen = HallQueuesTold;
        if (poor)
        {
            stage.AddChild(new Drawn
            {
                Position = bounds.Position,
                Size = bounds.Size,
                MouseFilter = MouseFilterEnum.Ignore,
                Paint = (on, s) => DrawLock(on, middle + new Vector2(axes.X * 0.62f, -axes.Y * 0.88f), H * 0.042f),
            });
        }

        Color ink = place == null ? Tiles.Ink : PatoqView.Paper;
        int labelSize = Mathf.RoundToInt(H * 0.024f);
        float wide = axes.X * 1.3f;
        // The extra glyph spacing applies only to the seat name label.
        var spaced = new FontVariation { BaseFont = Look.Serif, SpacingGlyph = 2 };
        string seatName = place == null ? Words.T("a seat") : Words.T(Tables.Called(place));
        var nameBounds = new Rect2(centre.X - wide / 2f, centre.Y - axes.Y * 0.655f, wide, labelSize * 1.4f);
        Color nameColour = place != null ? PatoqView.Paper with { A = 0.9f } : Tiles.InkSoft;
        stage.AddChild(Look.Text(seatName, nameBounds, labelSize, nameColour, HorizontalAlignment.Center, VerticalAlignment.Top, spaced));

        int priceSize = Mathf.RoundToInt(H * 0.085f);
        Label priceLabel = Look.Text(Words.Grouped(price),
            new Rect2(centre.X - wide / 2f, centre.Y - axes.Y * 0.49f, wide, priceSize * 1.15f),
            priceSize, place == null ? Kit.PaperInk : PatoqView.Paper,
            HorizontalAlignment.Center, VerticalAlignment.Top, Look.Title(priceSize));
        if (poor)
            priceLabel.Modulate = new Color(1f, 1f, 1f, 0.55f);
        stage.AddChild(priceLabel);

        int potSize = Mathf.RoundToInt(H * 0.028f);
        // The pot shown is price × HallSeats; for example, 500 with four seats shows 2000 in
        // grouped digits.
        stage.AddChild(Look.Text(Words.T("the pot {0}", new object[] { Words.Grouped(price * HallSeats) }),
            new Rect2(centre.X - wide / 2f, centre.Y + axes.Y * 0.12f, wide, potSize * 1.4f),
            potSize, ink, HorizontalAlignment.Center, VerticalAlignment.Top, null));

        if (fits)
        {
            int tagSize = Mathf.RoundToInt(H * 0.022f);
            var tag = new Label { Text = Words.T("fits your purse"), MouseFilter = MouseFilterEnum.Ignore };
            var box = new StyleBoxFlat
            {
                BgColor = Kit.CardPaper,
                BorderColor = Kit.Navy with { A = 0.35f },
                AntiAliasing = true,
            };
            box.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(H * 0.0018f)));
            box.SetCornerRadiusAll(Mathf.RoundToInt(H * 0.008f));
            box.ContentMarginLeft = box.ContentMarginRight = H * 0.012f;
            box.ContentMarginTop = box.ContentMarginBottom = H * 0.004f;
            box.ShadowColor = new Color(0f, 0f, 0f, 0.18f);
            box.ShadowSize = 3;
            tag.AddThemeStyleboxOverride("normal", box);
            tag.AddThemeFontOverride("font", Look.Serif);
            tag.AddThemeFontSizeOverride("font_size", tagSize);
            tag.AddThemeColorOverride("font_color", Tiles.Ink);
            // The tag sits just right of and above the seal's corner and is tilted 7 degrees.
            tag.Position = centre + new Vector2(axes.X * 0.62f + H * 0.05f, -axes.Y * 0.88f - tagSize * 0.9f);
            tag.RotationDegrees = 7f;
            stage.AddChild(tag);
        }

        // Status text sits beside the ring near its edge, on the right under right-to-left text
        // and on the left otherwise. Its width is capped at H·0.26 or 90% of the distance to the
        // centre.
        float side = Words.Rtl ? 1f : -1f;
        float wordsX = centre.X + side * (axes.X - seat * 0.4f);
        float wordsWide = Mathf.Min(H * 0.26f, Mathf.Abs(wordsX - centre.X) * 0.9f);
        float wordsY = centre.Y + seat + H * 0.012f;
        // The rectangle and the alignment both grow the text away from the ring. Wrapping is
        // turned off so it stays on one line, and TurnTheSuns can rewrite it through
        // _waitingWords.
        _waitingWords = OnGround(Look.Text(WaitingWords(price),
            new Rect2(side > 0f ? wordsX : wordsX - wordsWide, wordsY, wordsWide, labelSize * 1.4f),
            labelSize, place == null ? Tiles.InkSoft : PatoqView.Paper,
            HorizontalAlignment.Left, VerticalAlignment.Top, null), place != null);
        _waitingWords.HorizontalAlignment = side > 0f ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        _waitingWords.AutowrapMode = TextServer.AutowrapMode.Off;
        stage.AddChild(_waitingWords);
    }

    /// <summary>
    /// A shadow disc is offset downward by r·Edge. Seats use a texture when one loads; otherwise
    /// they use a vector disc with a 16-point star, filled when taken and outlined (and turnable)
    /// when empty.
    /// </summary>
    private static void DrawSeat(CanvasItem on, Vector2 centre, float r, bool taken, float turned = 0f)
    {
        on.DrawCircle(centre + new Vector2(0f, r * Edge), r * 1.04f, new Color(0f, 0f, 0f, 0.18f), true, -1f, true);
        Texture2D face = taken ? Tiles.Piece("button") : Tiles.Online("seat-empty");
        if (face != null)
        {
            float wide = r * 2.08f;
            on.DrawTextureRect(face, new Rect2(centre - new Vector2(wide, wide) / 2f, new Vector2(wide, wide)), false);
            // Only empty seats turn; taken ones get a crown on top instead.
            if (!taken && turned != 0f)
                DrawSunTurned(on, face, centre, wide, turned);
            if (taken)
            {
                Texture2D crown = Tiles.Piece("crown");
                if (crown != null)
                {
                    float crownWide = r * 1.25f;
                    float crownHigh = crownWide * crown.GetHeight() / crown.GetWidth();
                    on.DrawTextureRect(crown, new Rect2(centre.X - crownWide / 2f, centre.Y - crownHigh / 2f, crownWide, crownHigh), false);
                }
            }
            // A taken seat whose crown texture is missing falls through, and the vector star is
            // drawn over its face.
            if (!taken || Tiles.Piece("crown") != null)
                return;
        }
        on.DrawCircle(centre, r, Tiles.Gold, true, -1f, true);
        on.DrawCircle(centre, r * 0.88f, taken ? Tiles.DayCobalt : Tiles.Plaque, true, -1f, true);
        Vector2[] star = Star(centre, r * 0.5f, taken ? 0f : turned);
        if (taken)
        {
            on.DrawColoredPolygon(star, Tiles.Gold);
            return;
        }
        // The first point is appended so the outline closes.
        on.DrawPolyline(star.Append(star[0]).ToArray(), Tiles.Gold with { A = 0.7f }, Mathf.Max(1f, r * 0.05f), true);
    }

    /// <summary>
    /// Redraws the centre of the seat texture rotated by turned: a 32-sided disc of radius
    /// SunShare·wide, using the matching texture coordinates around (0.5, 0.5), then a band of 32
    /// quads out to SunEdge. In that band, vertex colours fade from opaque at the inner edge to
    /// transparent at the outer edge, which blends the rotated copy into the still texture.
    /// </summary>
    private static void DrawSunTurned(CanvasItem on, Texture2D seat, Vector2 centre, float wide, float turned)
    {
        Color[] solid = { Colors.White };
        Color[] fading = { Colors.White, Colors.White, Colors.White with { A = 0f }, Colors.White with { A = 0f } };
        var middle = new Vector2(0.5f, 0.5f);
        // There are 33 directions so that ways[i + 1] exists for i = 31; entry 32 points at a full
        // turn, the same direction as entry 0.
        var ways = new Vector2[33];
        for (int i = 0; i <= 32; i++)
            ways[i] = Vector2.Right.Rotated(Mathf.Tau * i / 32f);

        // Positions are relative to centre after this transform, so the rotation turns about the
        // seat's centre. It is reset at the end.
        on.DrawSetTransform(centre, turned, Vector2.One);
        on.DrawPolygon(
            ways[..32].Select(way => way * SunShare * wide).ToArray(),
            solid,
            ways[..32].Select(way => middle + way * SunShare).ToArray(),
            seat);
        for (int i = 0; i < 32; i++)
        {
            Vector2 from = ways[i];
            Vector2 to = ways[i + 1];
            on.DrawPolygon(
                new[] { from * SunShare * wide, to * SunShare * wide, to * SunEdge * wide, from * SunEdge * wide },
                fading,
                new[] { middle + from * SunShare, middle + to * SunShare, middle + to * SunEdge, middle + from * SunEdge },
                seat);
        }
        on.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    private void TurnTheSuns()
    {
        // Runs only on the online panel while queued at some price.
        if (_panel != Panel.Online || _online?.QueuedAt == null)
            return;

        Label looking = _lookingWords;
        if (looking != null && IsInstanceValid(looking))
        {
            looking.Visible = !_online.Seated;
            looking.Text = _online.HandoverAsking.HasValue
                ? Words.T("your account is at a table on another device")
                : Words.T("looking for players");
            // The status text is rewritten only during a handover, when its countdown changes.
            // Otherwise it stays as AddTable set it.
            if (_online.HandoverAsking.HasValue)
            {
                Label waiting = _waitingWords;
                if (waiting != null && IsInstanceValid(waiting) && _chosenPrice is int price)
                    waiting.Text = WaitingWords(price);
            }
        }
        // Redrawing while unseated is what advances the seat turning angle.
        if (!_online.Seated)
        {
            Drawn table = _pricedTable;
            if (table != null && IsInstanceValid(table))
                table.QueueRedraw();
        }
    }

    /// <summary>
    /// Builds 16 points starting straight up, each π/8 further round. Even points sit at r and odd
    /// points at 0.62r, giving an eight-pointed star, and turned rotates the whole shape.
    /// </summary>
    private static Vector2[] Star(Vector2 centre, float r, float turned = 0f)
    {
        var points = new Vector2[16];
        for (int i = 0; i < 16; i++)
        {
            float angle = Mathf.Pi / 8f * i - Mathf.Pi / 2f + turned;
            points[i] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (i % 2 == 0 ? r : r * 0.62f);
        }
        return points;
    }

    private void Swiped(InputEvent input)
    {
        // A press records the start point. A left release measures against it, and _swipeFrom is
        // cleared so each press is used once; a release with no recorded press is ignored.
        if (input is not InputEventMouseButton click || click.ButtonIndex != MouseButton.Left)
            return;
        if (click.Pressed)
        {
            _swipeFrom = click.Position;
            return;
        }
        if (_swipeFrom is not Vector2 from)
            return;
        _swipeFrom = null;
        Vector2 moved = click.Position - from;
        // A swipe counts only if it moves at least H·0.06 sideways and more sideways than
        // vertically.
        if (Mathf.Abs(moved.X) < H * 0.06f || Mathf.Abs(moved.X) < Mathf.Abs(moved.Y))
            return;
        // A leftward swipe means dearer in left-to-right layouts and cheaper under right-to-left.
        // The matching child Button is found by its "step" meta, and it is pressed only if
        // enabled.
        bool dearer = (moved.X < 0f) != Words.Rtl;
        Button step = GetChildren().OfType<Button>()
            .FirstOrDefault(button => button.HasMeta("step") && button.GetMeta("step").AsBool() == dearer);
        if (step != null && !step.Disabled)
            step.EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>
    /// Adds one button per price in a row centred on centre.X, mirrored under right-to-left. All
    /// button styles are emptied so only the drawn dot shows. The chosen dot is larger, and prices
    /// that poor reports are drawn fainter.
    /// </summary>
    private void AddDots(int[] hall, int chosen, Func<int, bool> poor, Vector2 centre, bool open = true, bool light = false)
    {
        float dot = H * 0.018f;
        float stride = H * 0.05f;
        float row = hall.Length * stride;
        for (int i = 0; i < hall.Length; i++)
        {
            int price = hall[i];
            int slot = Words.Rtl ? hall.Length - 1 - i : i;
            bool on = price == chosen;
            var button = new Button
            {
                FocusMode = FocusModeEnum.None,
                Size = new Vector2(stride, stride),
                TooltipText = Words.Grouped(price),
            };
            foreach (string look in new[] { "normal", "hover", "pressed", "focus", "disabled" })
                button.AddThemeStyleboxOverride(look, new StyleBoxEmpty());
            button.Position = new Vector2(centre.X - row / 2f + slot * stride, centre.Y - stride / 2f);
            bool faded = poor(price);
            button.AddChild(new Drawn
            {
                Size = button.Size,
                MouseFilter = MouseFilterEnum.Ignore,
                Paint = (canvas, s) =>
                {
                    Color colour = light
                        ? PatoqView.Paper with { A = on ? 1f : faded ? 0.3f : 0.6f }
                        : on ? Kit.Navy : Kit.Edge with { A = faded ? 0.35f : 0.8f };
                    canvas.DrawCircle(s / 2f, dot * (on ? 0.62f : 0.5f), colour, true, -1f, true);
                },
            });
            // The chosen dot is never clickable. Other dots step toward their price with the sign
            // of the difference; for example, chosen 1000 and price 500 gives −1.
            if (!on && open)
            {
                button.MouseDefaultCursorShape = CursorShape.PointingHand;
                button.Pressed += () => StepTo(price, Math.Sign(price - chosen));
            }
            AddChild(button);
        }
    }

    /// <summary>
    /// The card's button styles are empty, so its look comes from the face child. A card is
    /// clickable only when neither on nor locked, and hovering lifts the face by 6% of the card
    /// height. A locked card is disabled, faded and overlaid with a lock.
    /// </summary>
    private Button HallCard(string name, string picture, string instead, bool on, bool locked, Vector2 size, int fontSize, Action press)
    {
        var card = new Button
        {
            CustomMinimumSize = size,
            Size = size,
            FocusMode = FocusModeEnum.None,
            TooltipText = locked ? Words.T("not enough in the purse") : name,
        };
        foreach (string look in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            card.AddThemeStyleboxOverride(look, new StyleBoxEmpty());

        var face = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = size };
        if (!on && !locked)
        {
            card.MouseDefaultCursorShape = CursorShape.PointingHand;
            card.Pressed += press;
            card.MouseEntered += () => face.Position = new Vector2(0f, -size.Y * 0.06f);
            card.MouseExited += () => face.Position = Vector2.Zero;
        }
        if (locked)
            card.Disabled = true;

        face.Paint = (canvas, s) =>
        {
            float margin = s.X * 0.05f;
            Kit.DrawTab(canvas, s, on);
            var at = new Vector2(s.X / 2f, s.Y * 0.36f);
            float reach = Mathf.Min(s.X * 0.36f, s.Y * 0.24f);
            // Pictures are tried in order: hall-picture-alone, then hall-instead-alone, then the
            // crown piece when instead is "crown". Failing those, the full hall-instead image is
            // used, and last of all a star with DrawHallPicture.
            Texture2D alone = Tiles.Online("hall-" + picture + "-alone")
                ?? Tiles.Online("hall-" + instead + "-alone")
                ?? (instead == "crown" ? Tiles.Piece("crown") : null);
            if (alone != null)
            {
                // The "alone" image keeps its aspect ratio while fitting within reach·1.7 wide by
                // reach·1.5 high.
                float scale = Mathf.Min(reach * 1.7f / alone.GetWidth(), reach * 1.5f / alone.GetHeight());
                Vector2 shown = new Vector2(alone.GetWidth(), alone.GetHeight()) * scale;
                canvas.DrawTextureRect(alone, new Rect2(at - shown / 2f, shown), false);
            }
            else
            {
                Texture2D hall = Tiles.Online("hall-" + instead);
                if (hall != null)
                {
                    float hallWide = reach * 2.12f;
                    float hallHigh = hallWide * hall.GetHeight() / hall.GetWidth();
                    canvas.DrawTextureRect(hall, new Rect2(at.X - hallWide / 2f, at.Y - hallHigh / 2f, hallWide, hallHigh), false);
                }
                else
                {
                    PatoqView.DrawStar(canvas, at, reach);
                    DrawHallPicture(canvas, instead, at, reach * 0.58f);
                }
            }
            PatoqView.Write(canvas, on ? Look.Bold : Look.Serif, name, fontSize, on ? Tiles.Cobalt : Tiles.Ink,
                margin, s.X - margin * 2f, s.Y * 0.7f, HorizontalAlignment.Center, false);
        };
        if (locked)
            face.Modulate = new Color(1f, 1f, 1f, 0.55f);
        card.AddChild(face);
        if (locked)
        {
            card.AddChild(new Drawn
            {
                Size = size,
                MouseFilter = MouseFilterEnum.Ignore,
                Paint = (canvas, s) => DrawLock(canvas, new Vector2(s.X / 2f, s.Y * 0.36f), s.X * 0.16f),
            });
        }
        return card;
    }

    /// <summary>
    /// The widest name is measured at size H·0.022, and that size is scaled so the name fills 78%
    /// of the card width. The result is clamped between H·0.016 and H·0.022. With H = 1000, widest
    /// 200 and card 150, this gives floor(12.87) = 12, which is raised to 16. Max(1, widest) avoids
    /// dividing by zero.
    /// </summary>
    private int TabFont(string[] names, float card)
    {
        float widest = names.Max(name =>
            Look.Bold.GetStringSize(name, HorizontalAlignment.Left, -1f, Mathf.RoundToInt(H * 0.022f)).X);
        return Mathf.Max(Mathf.RoundToInt(H * 0.016f),
            Mathf.Min(Mathf.RoundToInt(H * 0.022f),
                Mathf.FloorToInt(H * 0.022f * card * 0.78f / Mathf.Max(1f, widest))));
    }
}
