using System;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public partial class CupsView : Control
{
    /// <summary>
    ///     A star of eight, alternate points long, drawn over what it is laid on.
    /// </summary>
    private static void DrawSparkle(CanvasItem on, Vector2 centre, float reach, Color colour)
    {
        var points = new Vector2[8];
        for (var n = 0; n < 8; n++)
        {
            // Starts straight up and steps an eighth of a turn; even points reach the full length,
            // odd ones 0.28 of it.
            var angle = n * Mathf.Pi / 4 - Mathf.Pi / 2;
            points[n] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (n % 2 == 0 ? reach : reach * 0.28f);
        }

        on.DrawColoredPolygon(points, colour);
    }

    /// <summary>
    ///     One cup's bill as a button, dimmed until the pointer is over it; pressing it chooses the cup
    ///     unless the list was being swiped.
    /// </summary>
    private Control SideBill(CupSaid cup, Rect2 where)
    {
        var rested = new Color(0.86f, 0.86f, 0.86f);
        var bill = Bare(where);
        bill.Modulate = rested;
        bill.MouseEntered += () => bill.Modulate = Colors.White;
        bill.MouseExited += () => bill.Modulate = rested;
        bill.Pressed += () =>
        {
            // A swipe across the list also raises a press when it ends, so a swiped press does not
            // choose the cup.
            if (!_swiped) Choose(cup.Id);
        };

        var face = new Drawn { Size = where.Size, MouseFilter = MouseFilterEnum.Ignore };
        face.Paint = (on, s) => DrawSide(on, s, cup);
        bill.AddChild(face);
        // The face is kept for redrawing on each tick, since its time text changes.
        _ticking.Add(face);

        return bill;
    }

    /// <summary>
    ///     One cup's bill: its band and name, the prize, the entry fee, and when it plays or played.
    /// </summary>
    private void DrawSide(CanvasItem on, Vector2 s, CupSaid cup)
    {
        Kit.DrawPanel(on, new Rect2(Vector2.Zero, s), H, 0.11f);

        // The band across the top, and the cup's name centred under it.
        var inset = H * 0.014f;
        DrawBand(on, new Rect2(inset, inset, s.X - inset * 2, H * 0.052f), cup, Mathf.RoundToInt(H * 0.026f));
        var margin = H * 0.03f;
        var titleSize = Mathf.RoundToInt(H * 0.042f);
        Write(on, Look.Title(titleSize), cup.Shown, titleSize, Kit.PaperInk, margin, s.X - margin * 2, H * 0.14f,
            HorizontalAlignment.Center);

        // The prize itself, standing on the floor: a crown while the cup plays or once it is done, else its
        // back, its throne, its jar, or a heap of coins as high as the entry.
        var foot = new Vector2(s.X / 2, s.Y * 0.635f);
        var rise = s.Y * 0.33f;

        if (cup.State is "playing" or "done")
            DrawCrownPiece(on, foot - new Vector2(0, rise * 0.5f), Mathf.Min(s.X * 0.5f, rise),
                cup.State == "done" ? 0.6f : 1f);
        else if (cup.Prize is { } prize && Backs.Of(prize.Good) is { } skin && Backs.Picture(skin) is { } picture)
            DrawPrize(on, foot, rise * 0.86f, picture);
        else if (cup.Prize is { } thronePrize && ThronePicture(thronePrize.Good) is { } throne)
            DrawThronePrize(on, foot, rise * 0.86f, s.X * 0.7f, throne);
        else if (cup.JarPays && Tiles.Cups("jar") is { } jar)
        {
            // The jar is held to its own aspect, bounded both by 0.56 of the bill's width and by
            // the rise.
            var jarWide = Mathf.Min(s.X * 0.56f, rise * jar.GetWidth() / jar.GetHeight());
            var jarHigh = jarWide * jar.GetHeight() / jar.GetWidth();
            // The jar's foot sits 4% below the floor line, so it seems to rest on it rather than
            // float.
            on.DrawTextureRect(jar, new Rect2(foot.X - jarWide / 2, foot.Y - jarHigh * 0.96f, jarWide, jarHigh), false);
        }
        else
            DrawHeap(on, foot, Mathf.Min(s.X * 0.6f, rise * 1.25f), cup.Entry >= 200 ? 5 : cup.Entry >= 100 ? 4 : cup.Entry >= 50 ? 3 : 2, rise);

        // The entry fee, at the foot: what it costs to sit down.
        var tag = new Rect2(s.X * 0.13f, s.Y * 0.71f, s.X * 0.74f, H * 0.066f);
        var box = new StyleBoxFlat { BgColor = Kit.CardPaper, BorderColor = Kit.Edge, AntiAliasing = true };
        box.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(H * 0.003f)));
        box.SetCornerRadiusAll(Mathf.RoundToInt(tag.Size.Y / 2));
        on.DrawStyleBox(box, tag);
        Write(on, Look.Bold, Words.T("{0} to enter", cup.Entry), Mathf.RoundToInt(H * 0.032f), Kit.PaperInk,
            tag.Position.X + margin * 0.5f, tag.Size.X - margin, tag.Position.Y + tag.Size.Y * 0.68f,
            HorizontalAlignment.Center);

        // When it plays, or the day it played once it is past.
        var when = _past ? MyClock.Day(DateOnly.FromDateTime(MyClock.There(cup.Starts))) : Where(cup);
        Write(on, Look.Serif, when, Mathf.RoundToInt(H * 0.024f), Tiles.InkSoft, margin, s.X - margin * 2,
            s.Y * 0.71f + H * 0.115f, HorizontalAlignment.Center);

        // Yours is marked.
        if (cup.Mine)
            DrawSeal(on, new Vector2(Words.Rtl ? H * 0.045f : s.X - H * 0.045f, H * MiddleTop), H * 0.036f);
    }

    /// <summary>A heap of coins, up to five rows deep, standing on its foot.</summary>
    internal static void DrawHeap(CanvasItem on, Vector2 foot, float wide, int rows, float tall = float.MaxValue)
    {
        // Out-of-range rows are clamped, so zero or a negative count still draws one row.
        rows = Math.Clamp(rows, 1, 5);

        var sprite = Tiles.Cups(rows <= 2 ? "heap-1" : rows == 3 ? "heap-2" : "heap-3");
        if (sprite != null)
        {
            var one = wide * (rows <= 2 ? 0.78f : rows == 3 ? 0.88f : 1f);
            var high = one * sprite.GetHeight() / sprite.GetWidth();
            // A heap taller than allowed is shrunk as a whole, keeping its aspect.
            if (high > tall)
            {
                one *= tall / high;
                high = tall;
            }

            on.DrawTextureRect(sprite, new Rect2(foot.X - one / 2, foot.Y - high * 0.94f, one, high),
                false);
            return;
        }

        // The drawn fallback stacks at most four rows, even when five were asked.
        rows = Math.Min(rows, 4);
        // Coins are sized so the widest row plus a little margin fills the width; four rows in 100
        // gives about 23.5 each.
        var size = wide / (rows + 0.35f);
        // The shadow is a circle flattened to 28% height; the transform is reset straight after so
        // later drawing is not squashed.
        on.DrawSetTransform(foot, 0, new Vector2(1, 0.28f));
        on.DrawCircle(Vector2.Zero, wide * 0.46f, new Color(0, 0, 0, 0.10f));
        on.DrawSetTransform(Vector2.Zero);
        for (var n = 0; n < rows; n++)
        {
            var across = rows - n;
            var y = foot.Y - size * 0.5f - n * size * 0.56f;
            for (var i = 0; i < across; i++)
            {
                var point = new Vector2(foot.X + (i - (across - 1) / 2f) * size * 0.86f, y);
                if (!Tiles.DrawCoin(on, point, size, 1))
                    Look.DrawCoin(on, point, size, Tiles.Cobalt);
            }
        }
    }

    /// <summary>
    ///     A back standing on the floor in a gold frame over its shadow, with the crown above it.
    /// </summary>
    private void DrawPrize(CanvasItem on, Vector2 foot, float tall, Texture2D picture)
    {
        var bevel = tall * 0.16f;
        var upright = tall - bevel;
        // The back keeps its picture's aspect; its height is the tall less the bevel, which is
        // left for the crown above.
        var backSize = new Vector2(upright * picture.GetWidth() / picture.GetHeight(), upright);
        var backRect = new Rect2(foot.X - backSize.X / 2, foot.Y - upright, backSize.X, upright);

        var thick = Mathf.Max(2, H * 0.005f);
        on.DrawRect(new Rect2(backRect.Position + new Vector2(0, 3), backRect.Size).Grow(thick + 1),
            new Color(0, 0, 0, 0.2f));
        on.DrawRect(backRect.Grow(thick), Tiles.Gold);
        on.DrawTextureRect(picture, backRect, false);

        DrawCrownPiece(on, new Vector2(foot.X, backRect.Position.Y - bevel * 0.55f), bevel * 2.1f);
    }

    /// <summary>
    ///     The cup's throne standing on the floor, crowned the way a back is, with no frame round it.
    ///     Returns how wide it was drawn.
    /// </summary>
    private float DrawThronePrize(CanvasItem on, Vector2 foot, float tall, float widest, Texture2D throne)
    {
        var bevel = tall * 0.16f;
        var upright = tall - bevel;
        var width = upright * throne.GetWidth() / throne.GetHeight();
        // A throne too wide for its room is shrunk to fit, keeping its aspect.
        if (width > widest)
        {
            upright *= widest / width;
            width = widest;
        }

        var rect = new Rect2(foot.X - width / 2, foot.Y - upright, width, upright);
        on.DrawTextureRect(throne, rect, false);

        DrawCrownPiece(on, new Vector2(foot.X, rect.Position.Y - bevel * 0.55f), bevel * 2.1f);
        return width;
    }

    /// <summary>
    ///     A table cloth standing on the floor, crowned the way a back and the throne are. One the player
    ///     has brought is drawn small in its own look; any other is a card with the bazaar's picture of a
    ///     table. Returns how wide it was drawn.
    /// </summary>
    private float DrawTablePrize(CanvasItem on, Vector2 foot, float tall, float widest, string table)
    {
        var bevel = tall * 0.16f;
        var upright = tall - bevel;
        // Three to two, the table's own shape.
        var width = upright * 1.5f;
        if (width > widest)
        {
            upright *= widest / width;
            width = widest;
        }

        var rect = new Rect2(foot.X - width / 2, foot.Y - upright, width, upright);
        // A cloth the player already has can be drawn in its own look; any other gets the bazaar
        // picture.
        if (Brought.Has(Tables.Fetch(table)))
        {
            Tables.DrawSmall(on, table, rect);
        }
        else
        {
            Kit.DrawCard(on, rect, H, false);
            if (Tiles.Bazaar("goods/table") is { } cloth)
            {
                var safe = rect.Grow(-upright * 0.12f);
                // The picture is fitted inside a 12% inset and centred, keeping its aspect.
                var f = Mathf.Min(safe.Size.X / cloth.GetWidth(), safe.Size.Y / cloth.GetHeight());
                var art = new Vector2(cloth.GetWidth(), cloth.GetHeight()) * f;
                on.DrawTextureRect(cloth, new Rect2(safe.Position + (safe.Size - art) / 2, art), false);
            }
        }

        DrawCrownPiece(on, new Vector2(foot.X, rect.Position.Y - bevel * 0.55f), bevel * 2.1f);
        return width;
    }

    /// <summary>
    ///     A ticket standing on the floor: a cream card, a gold border, and a star in the middle, since
    ///     what is behind it is a seat at a table and not a prize.
    /// </summary>
    private void DrawTicket(CanvasItem on, Vector2 foot, float tall)
    {
        var size = new Vector2(tall * 1.5f, tall * 0.72f);
        var rect = new Rect2(foot.X - size.X / 2, foot.Y - size.Y - tall * 0.08f, size.X, size.Y);

        var card = new StyleBoxFlat { BgColor = Tiles.Cream, BorderColor = Tiles.Gold, AntiAliasing = true };
        card.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(H * 0.004f)));
        card.SetCornerRadiusAll(Mathf.RoundToInt(size.Y * 0.16f));
        on.DrawStyleBox(card, rect);

        // The star, and a row of short gold marks down each side.
        var mid = rect.Position + rect.Size / 2;
        DrawStar(on, mid, size.Y * 0.3f, size.Y * 0.14f, Kit.EnamelCrimson);
        for (var n = 0; n < 5; n++)
        {
            var y = rect.Position.Y + size.Y * (0.14f + n * 0.18f);
            on.DrawLine(new Vector2(rect.Position.X + size.X * 0.2f, y),
                new Vector2(rect.Position.X + size.X * 0.2f, y + size.Y * 0.09f), Tiles.Gold,
                Mathf.Max(1, H * 0.002f));
            on.DrawLine(new Vector2(rect.End.X - size.X * 0.2f, y),
                new Vector2(rect.End.X - size.X * 0.2f, y + size.Y * 0.09f), Tiles.Gold,
                Mathf.Max(1, H * 0.002f));
        }
    }

    /// <summary>
    ///     What stands on each step of the podium: for a night, its first three shares of the whole table;
    ///     for a tournament, what the runner-up, the champion and the semi-finalists take, in coins, tickets
    ///     to another cup, badges, or the cup's own prize.
    /// </summary>
    private (Step? Silver, Step Gold, Step? Bronze) Steps(CupSaid cup)
    {
        var back = cup.Prize is { } owned && Backs.Of(owned.Good) is { } skin ? Backs.Picture(skin) : null;
        var cloth = cup.Prize is { } laid ? Tables.Of(laid.Good) : null;
        var throne = cup.Prize is { } thrones && ThronePicture(thrones.Good) != null;
        // A back is chosen over a cloth, and a cloth over a throne, when a prize could be read
        // more than one way.
        var thing = back != null ? Thing.Back : cloth != null ? Thing.Table : throne ? Thing.Throne : Thing.Coins;

        if (cup.IsNight)
        {
            // A night shares the whole table: every entry once eight have entered, else the cap's worth.
            var picked = cup.Entered >= 8 ? cup.Entered : cup.Cap;
            // The entry is widened to long before multiplying so a large entry times many players
            // cannot overflow an int.
            var whole = (long)cup.Entry * picked;
            var shares = NightPay.Shares(picked);
            var first = Drr(0, "the first", 5, whole, shares);

            // One place's share of the night, the jar's part included.
            Step Drr(int place, string who, int heap, long pot, System.Collections.Generic.IReadOnlyList<int> paid) =>
                new(Words.N(pot * paid[place] / 100 + cup.JarTo(paid[place])), Words.T(who), Thing.Coins, heap);

            // The first share carries the night's own prize, a back or a cloth, where it has one.
            if (back != null) first = first with { Thing = Thing.Back, Good = cup.Prize!.Good };
            else if (cloth != null) first = first with { Thing = Thing.Table, Good = cup.Prize!.Good };

            return (shares.Count > 1 ? Drr(1, "the second", 3, whole, shares) : null, first,
                shares.Count > 2 ? Drr(2, "the third", 2, whole, shares) : null);
        }

        // A cup not yet played has no plays counted, so it is shown at its cap, as if every seat
        // were taken.
        var plays = cup.Plays > 0 ? cup.Plays : cup.Cap;
        // Widened to long for the same reason; the percentage steps below multiply this pool again
        // before dividing by 100.
        var pool = (long)cup.Entry * plays;
        var podium = cup.Cap >= 8 ? (Step?)new Step(Words.T("Crowned"), Words.T("the champions' badge"), Thing.Crowned) : null;
        var edge = cup.Cap >= 8 ? (Step?)new Step(Words.T("Finalist"), Words.T("the final table's badge"), Thing.Finalist) : null;

        var bought = cup.Tickets;
        if (bought != null)
        {
            var other = Wire?.Cups.FirstOrDefault(c => c.Id == bought.For);
            var about = other?.Shown ?? Words.T("another tournament");
            // With the other cup unknown or free to enter, no coin split can be worked out, so the
            // champion's step shows only the tickets.
            if (other == null || other.Entry <= 0)
                return (null, new Step(Words.N(bought.Count), Words.T("tickets to {0}", about), Thing.Ticket), podium);

            // Five percent comes off the pool twice over; each pair of tickets then takes two of the other
            // cup's entries, and what is left is split between the two champions.
            var left = pool - pool * 5 / 100 - pool * 5 / 100;
            // Each pair of tickets costs two of the other cup's entries, so at most half the
            // bought count can pass, and no more than the remaining pool covers; for a pool of
            // 1600 with 90% left (1440) and an entry of 100, 1440 / 200 gives 7 pairs.
            var passed = (int)Math.Min(bought.Count / 2, left / (other.Entry * 2L));
            // What the ticket pairs do not use is halved between the two champions; 1440 less 7
            // pairs of 200 leaves 40, so 20 each.
            var there = (left - (long)passed * 2 * other.Entry) / 2;
            // Without any ticket pair passed, the whole remainder goes to the champions and the
            // runner-up slot falls back to the finalist's badge.
            if (passed == 0)
                return (edge, new Step(Words.N(there), Words.T("each champion"), Thing.Coins, 5), podium);
            return (there > 0 ? new Step(Words.N(there), Words.T("each champion"), Thing.Coins) : edge,
                new Step(Words.N(passed * 2), Words.T("tickets to {0}", about), Thing.Ticket), podium);
        }

        // The champion's share of the pool and of the jar, and the cup's prize with it where it has one.
        var gold = new Step(Words.N(pool * cup.Champion / 100 + cup.JarTo(cup.Champion)),
            Words.T(Pasur || Khabis ? "the champion" : "each champion"),
            cup.JarPays ? Thing.Jar : Thing.Coins, 5);
        var days = cup.Prize?.Numbers ?? [];
        if (cup.Prize is { } prize)
        {
            gold = gold with
            {
                Small = Words.T("each champion, and {0} No. {1} or No. {2}",
                    PrizeName(prize.Good), days[0], days[1]),
                Thing = thing,
                Good = prize.Good
            };
        }

        // The runner-up's share, or the finalist's badge; a cloth prize goes to the runner-up as well.
        var silver = cup.RunnerUp > 0
            ? new Step(Words.N(pool * cup.RunnerUp / 100 + cup.JarTo(cup.RunnerUp)), Words.T("each runner-up"), Thing.Coins)
            : edge;
        if (cup.Prize is { Table: true } held)
        {
            // With no runner-up share the step is made fresh, naming only the prize numbers;
            // either way it then takes the prize's thing and good.
            silver = (cup.RunnerUp > 0
                    ? silver!.Value with
                    {
                        Small = Words.T("each runner-up, and {0} No. {1} or No. {2}",
                            PrizeName(held.Good), days[2], days[3])
                    }
                    : new Step(Words.T("No. {0} or No. {1}", days[2], days[3]),
                        Words.T("each runner-up: {0}", PrizeName(held.Good)), thing, 3, held.Good)) with
                {
                    Thing = thing,
                    Good = held.Good
                };
        }

        // The semi-finalists' share, or the champions' badge.
        var bronze = cup.Semi > 0
            ? new Step(Words.N(pool * cup.Semi / 100 + cup.JarTo(cup.Semi)), Words.T("each semi-finalist"),
                Thing.Coins, 2)
            : podium;
        return (silver, gold, bronze);
    }

    /// <summary>
    ///     The podium: the champion's step in the middle, the runner-up's to its left and the
    ///     semi-finalists' to its right, each with what it wins standing on it. Where all three are there
    ///     and the podium's art is at hand, the steps are laid on the art's own faces.
    /// </summary>
    private void DrawPodium(CanvasItem on, Rect2 room, CupSaid cup)
    {
        var (silver, gold, bronze) = Steps(cup);
        var wide = Mathf.Min(room.Size.X, H * 0.8f);
        var left = room.Position.X + (room.Size.X - wide) / 2;
        var floor = room.End.Y;
        var clear = silver == null && bronze == null;

        // The middle step is the wider when it stands alone.
        var goldHigh = wide * (clear ? 0.5f : 0.4f);
        // Both side steps share what the middle leaves; with 0.4 of the width in the middle, each
        // side gets 0.3.
        var sideWide = (wide - goldHigh) / 2;
        var goldRise = H * 0.118f;
        var sideRise = H * 0.088f;

        var stage = new Rect2(left + (wide - goldHigh) / 2, floor - goldRise, goldHigh, goldRise);
        var mouth = H * 0.013f;
        // The rays' centre sits above the middle step by part of the headroom, bounded by what the
        // room has left over the step.
        var brow = new Vector2(stage.Position.X + goldHigh / 2, stage.Position.Y - Mathf.Min(room.Size.Y - goldRise, H * 0.2f + Extra * 0.6f) * 0.42f);

        // Rays fan out above the middle step, a fixed fourteen of them, alternately long and short.
        for (var w = 0; w < 14; w++)
        {
            // Fourteen rays spread over a half turn in thirteen gaps, so the first points left and
            // the last points right, both level.
            var angle = -Mathf.Pi + w * Mathf.Pi / 13;
            var headed = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            on.DrawLine(brow + headed * H * 0.105f, brow + headed * H * (w % 2 == 0 ? 0.138f : 0.124f),
                Tiles.Gold with { A = BandFrom }, Mathf.Max(1.5f, H * 0.003f), true);
        }

        // And a scatter of sparkles, a fixed handful.
        foreach (var (dx, dy, size) in new[]
                 {
                     (-0.36f, -0.2f, 0.016f), (0.37f, -0.17f, 0.014f), (-0.44f, -0.06f, 0.01f),
                     (0.46f, -0.04f, 0.011f), (-0.27f, -0.29f, 0.009f), (0.29f, -0.3f, 0.01f)
                 })
            DrawSparkle(on, new Vector2(brow.X + wide * dx, floor + H * dy), H * size, Tiles.Gold);

        // The art is used only when all three steps are filled; otherwise the plates are drawn by
        // hand.
        if (silver != null && bronze is { } third && Tiles.Cups("podium") is { } podiumArt)
        {
            // The art's own three pedestals, grown through its plain band as far as the words over each
            // step need. Its faces are fractions of its width and height, so one art serves every board.
            wide = Mathf.Min(wide, H * 0.72f);
            left = room.Position.X + (room.Size.X - wide) / 2;

            var high = wide * podiumArt.GetHeight() / podiumArt.GetWidth();
            // The extra height is the tallest of the three word blocks, capped at six hundredths
            // of H, so the art never grows past that.
            var goldShown = Mathf.Min(H * 0.06f, Mathf.Max(WordsOver(silver.Value, Bare(0.008f, 0.309f, SideFace), false),
                Mathf.Max(WordsOver(third, Bare(0.691f, 0.992f, SideFace), false),
                    WordsOver(gold, Bare(0.309f, 0.691f, MiddleFace), true))));

            // The face size without growth, used only to measure the words before the final rect
            // is known.
            Rect2 Bare(float x0, float x1, float top) =>
                new(0, 0, wide * (x1 - x0), high * (PodiumFoot - top));

            var at = new Rect2(left, floor - high - goldShown, wide, high + goldShown);

            // Faces are fractions of the art's width and height, measured down to PodiumFoot, and
            // each is then lengthened by the same growth as the art.
            Rect2 Face(float x0, float x1, float top) =>
                new(at.Position.X + wide * x0, at.Position.Y + high * top, wide * (x1 - x0),
                    high * (PodiumFoot - top) + goldShown);

            DrawPainted(on, podiumArt, at, high);

            // The art already shows the plates, so the steps lay only what stands on them.
            DrawStep(on, Face(0.008f, 0.309f, SideFace), high * 0.13f, silver.Value, false, room.Size.Y - high * 0.74f - goldShown, drawn: false, slot: 0);
            DrawStep(on, Face(0.691f, 0.992f, SideFace), high * 0.13f, third, false, room.Size.Y - high * 0.74f - goldShown, drawn: false, slot: 2);
            DrawStep(on, Face(0.309f, 0.691f, MiddleFace), high * 0.145f, gold, true, room.Size.Y - high * 0.96f - goldShown, drawn: false, slot: 1);
            return;
        }
        else
        {
            // The side plates, either side of the middle one.
            if (silver is { } r)
                DrawStep(on, new Rect2(left, floor - sideRise, sideWide, sideRise), mouth, r, false,
                    room.Size.Y - sideRise, slot: 0);
            if (bronze is { } c)
                DrawStep(on, new Rect2(left + wide - sideWide, floor - sideRise, sideWide, sideRise), mouth, c,
                    false, room.Size.Y - sideRise, slot: 2);
        }

        DrawStep(on, stage, mouth, gold, true, room.Size.Y - goldRise, slot: 1);
    }

    /// <summary>
    ///     The podium's art, drawn whole where it fits, else in three slices with its plain middle band
    ///     stretched over the height it has to grow by.
    /// </summary>
    private static void DrawPainted(CanvasItem on, Texture2D painted, Rect2 at, float high)
    {
        var grown = at.Size.Y - high;
        // Half a pixel or less of growth is not worth slicing for, so the art is drawn whole.
        if (grown <= 0.5f)
        {
            on.DrawTextureRect(painted, at, false);
            return;
        }

        var size = painted.GetSize();

        void Slice(float from, float to, float top, float tall) =>
            on.DrawTextureRectRegion(painted, new Rect2(at.Position.X, top, at.Size.X, tall),
                new Rect2(0, size.Y * from, size.X, size.Y * (to - from)));

        // The art is cut into three bands: top and bottom keep their own height, and only the
        // middle band from BandFrom to BandTo stretches by the extra height.
        Slice(0, BandFrom, at.Position.Y, high * BandFrom);
        Slice(BandFrom, BandTo, at.Position.Y + high * BandFrom, high * (BandTo - BandFrom) + grown);
        Slice(BandTo, 1, at.Position.Y + high * BandTo + grown, high * (1 - BandTo));
    }

    private void DrawStep(CanvasItem on, Rect2 face, float lip, Step step, bool middle, float headroom, bool drawn = true, int slot = -1)
    {
        // The plate is drawn only where the podium's art does not already show one: its top in dark
        // enamel edged in gold, and its front face under a thinner gold line.
        if (drawn)
        {
            var top = new[]
            {
                face.Position, new Vector2(face.Position.X + lip, face.Position.Y - lip),
                new Vector2(face.End.X - lip, face.Position.Y - lip),
                new Vector2(face.Position.X + face.Size.X, face.Position.Y)
            };
            on.DrawColoredPolygon(top, new Color("2a3d7c"));
            on.DrawPolyline(top, Tiles.Gold, Mathf.Max(1.5f, H * 0.0025f), true);

            // The forward face, its thinner gold line.
            var front = new StyleBoxFlat
            {
                BgColor = Kit.EnamelNavy, BorderColor = Tiles.Gold, AntiAliasing = true
            };
            front.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(H * 0.003f)));
            on.DrawStyleBox(front, face);
        }

        // The words on the step, then what stands on it.
        WriteStep(on, face, step, middle, drawn);

        var at = new Vector2(face.Position.X + face.Size.X / 2, face.Position.Y - lip * 0.55f);
        // What stands on a step is bounded by the room above it, less the lip, and by a cap that
        // grows with Extra.
        var headroomMax = Mathf.Min(headroom - lip, middle ? H * 0.2f + Extra * 0.6f : H * 0.125f + Extra * 0.35f);

        switch (step.Thing)
        {
            case Thing.Back when Backs.Of(step.Good) is { } skin && Backs.Picture(skin) is { } picture:
                DrawPrize(on, at, headroomMax, picture);
                // Matches the width DrawPrize works out, so the tap area covers the back as drawn.
                var widthPrize = (headroomMax - headroomMax * 0.16f) * picture.GetWidth() / picture.GetHeight();
                LayTap(slot, new Rect2(at.X - widthPrize / 2f, at.Y - headroomMax, widthPrize, headroomMax));
                break;
            case Thing.Table when Tables.Of(step.Good) is { } cloth:
                var widthCloth = DrawTablePrize(on, at, headroomMax, face.Size.X * 1.08f, cloth);
                LayTap(slot, new Rect2(at.X - widthCloth / 2f, at.Y - headroomMax, widthCloth, headroomMax));
                break;
            case Thing.Throne when ThronePicture(step.Good) is { } throne:
                DrawThronePrize(on, at, headroomMax, face.Size.X * 1.08f, throne);
                break;
            case Thing.Crowned or Thing.Finalist:
                // The champion's or the finalist's badge, standing on the plate.
                var blown = Mathf.Min(headroomMax * 0.46f, face.Size.X * 0.28f);
                BadgeArt.Draw(on, at - new Vector2(0, blown * 0.92f), blown,
                    step.Thing == Thing.Crowned ? "champion" : "finalist", 3);
                LayTap(slot, new Rect2(at.X - blown, at.Y - blown * 1.92f, blown * 2, blown * 2));
                break;
            case Thing.Ticket:
                DrawTicket(on, at, Mathf.Min(headroomMax * 0.6f, face.Size.X * 0.42f));
                break;
            case Thing.Jar when Tiles.Cups("jar") is { } jar:
                var jarWide = Mathf.Min(face.Size.X * 0.6f, headroomMax * jar.GetWidth() / jar.GetHeight());
                var jarHigh = jarWide * jar.GetHeight() / jar.GetWidth();
                // The jar is sunk a little into the plate, as the heap is below.
                on.DrawTextureRect(jar, new Rect2(at.X - jarWide / 2f, at.Y + lip * 0.3f - jarHigh * 0.96f, jarWide, jarHigh), false);
                break;
            case Thing.Nothing:
                break;
            default:
                DrawHeap(on, at + new Vector2(0, lip * 0.3f),
                    Mathf.Min(face.Size.X * 0.74f, headroomMax * (middle ? 1.45f : 1.5f)), step.Heap,
                    headroomMax);
                break;
        }
    }
}
