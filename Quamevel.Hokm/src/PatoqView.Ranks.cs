/*
 * Builds the ranking side of a circle's screen: the circle's heading with its emblem and a button
 * to open a table, the picture tabs, the board switch and the ranking boards. AddBoards lays one
 * pill per board and passes coins and cups to their own builders, and every other board to
 * AddRankings. AddRankings orders rows through Ranked, puts the first three placed rows on a
 * Podium and the rest on Standing rows. Chip and pill presses write the choice into _ranking or
 * _board and then call Fresh, and the next build reads it back through Current or the switch. A
 * podium step or a row whose player's id parses as a positive number opens that account's sheet
 * when it is tapped without dragging.
 */
namespace Quamevel.Hokm;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;

public partial class PatoqView : Control
{
    /// <summary>
    /// Falls back to the first ranking when _ranking matches no key, so Rankings must hold at least
    /// one entry.
    /// </summary>
    Ranking Current =>
        Rankings.FirstOrDefault(ranking => ranking.Key == _ranking) ?? Rankings[0];

    void AddHead(WiredTable wire, CircleSaid circle, Rect2 room)
    {
        // A room narrower than 0.45 of H counts as narrow, and the name, code and button are then
        // all sized down.
        var narrow = room.Size.X < H * 0.45f;
        var nameSize = Mathf.RoundToInt(H * (narrow ? 0.034f : 0.045f));
        var column = new VBoxContainer
        {
            Position = room.Position,
            Size = room.Size,
            Alignment = BoxContainer.AlignmentMode.Center
        };
        column.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.006f));

        var title = Label(circle.Name, nameSize, Paper, Look.Title(nameSize), room.Size.X);
        // The circle's name is shown as typed, so translation is turned off for it.
        title.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        title.AutowrapMode = TextServer.AutowrapMode.Off;
        // Wrapping is off, so Fit shrinks the title until one line fits the room's width.
        Look.Fit(title, Look.Title(nameSize), nameSize, room.Size.X);
        title.AddThemeColorOverride("font_outline_color", Kit.TitleEdge);
        title.AddThemeConstantOverride("outline_size", Mathf.Max(3, nameSize / 12));
        var codeSize = narrow ? Mathf.RoundToInt(H * 0.021f) : Small;
        // The member count and the join code are formatted into one translated line under the
        // name.
        var code = Label(Words.T("{0} in it · the code is {1}",
                circle.Members.Count, circle.Code),
            codeSize, new Color(Paper, 0.85f), Look.Serif, room.Size.X);
        code.AutowrapMode = TextServer.AutowrapMode.Off;
        Look.Fit(code, Look.Serif, codeSize, room.Size.X);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        code.HorizontalAlignment = HorizontalAlignment.Center;
        // The room's one emblem beside its own name, the name fitted to the
        // width the emblem leaves it.
        if (wire.Emblems.GetValueOrDefault(circle.Id) is { } emblem)
        {
            // The badge is 1.5 times the name size. The share left for the name is the room width
            // minus the badge and the gap, and the title is fitted again to that narrower share.
            var badge = nameSize * 1.5f;
            var gap = H * 0.012f;
            var share = room.Size.X - badge - gap;
            Look.Fit(title, Look.Title(nameSize), nameSize, share);
            // The title's minimum width is its measured text width plus 0.4 of the name size,
            // capped at the share, so the badge and name sit together as one centred pair.
            title.CustomMinimumSize = new Vector2(
                Mathf.Min(share, Look.Title(nameSize)
                    .GetStringSize(circle.Name, HorizontalAlignment.Left, -1, nameSize)
                    .X + nameSize * 0.4f), 0);
            title.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            var seal = new Drawn
            {
                MouseFilter = MouseFilterEnum.Ignore,
                CustomMinimumSize = new Vector2(badge, badge)
            };
            // The name is copied into a local so the paint closure draws the emblem with this
            // circle's name.
            var called = circle.Name;
            seal.Paint = (on, size) => Emblem.Draw(on, size / 2, size.X / 2, emblem, called);
            var stamp = Row();
            stamp.Alignment = BoxContainer.AlignmentMode.Center;
            stamp.AddThemeConstantOverride("separation", Mathf.RoundToInt(gap));
            // The row follows the reading direction, so the emblem comes before the name in both
            // left-to-right and right-to-left layouts.
            stamp.LayoutDirection = Words.Rtl
                ? Control.LayoutDirectionEnum.Rtl
                : Control.LayoutDirectionEnum.Ltr;
            stamp.AddChild(seal);
            stamp.AddChild(title);
            column.AddChild(stamp);
        }
        else
        {
            column.AddChild(title);
        }
        column.AddChild(code);

        // And the way to open a table.
        var open = Simple("open a table", Kind.Main, () => wire.HostTable(circle.Id),
                Mathf.Min(room.Size.X * (narrow ? 0.95f : 0.7f), H * 0.3f), "play",
                wire.PatoqAsked);
        open.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        column.AddChild(open);
        AddChild(column);
    }

    // One of the tabs: a card with its picture over its name, the whole card
    // the button, lifting a hair while a pointer is over it.
    Button CardTab(string key, string name, bool on, Vector2 size, int fontSize,
        string[] faces, Action press)
    {
        // The button carries no styling of its own. Every state gets an empty style box, so only
        // the drawn face shows.
        var back = new Button
        {
            CustomMinimumSize = size, Size = size, FocusMode = FocusModeEnum.None
        };
        var none = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            back.AddThemeStyleboxOverride(state, none);
        var face = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = size };
        // The tab that is already on gets no press handler, no pointer cursor and no hover lift.
        if (!on)
        {
            back.MouseDefaultCursorShape = CursorShape.PointingHand;
            back.Pressed += press;
            // Hovering lifts the face by 6% of the tab's height and leaving puts it back at zero.
            // For a 150-high tab the lift is 9 pixels.
            back.MouseEntered += () => face.Position = new Vector2(0, -size.Y * 0.06f);
            back.MouseExited += () => face.Position = Vector2.Zero;
        }
        face.Paint = (canvas, s) =>
        {
            var pad = s.X * 0.05f;
            Kit.DrawTab(canvas, s, on);
            var centre = new Vector2(s.X / 2, s.Y * 0.36f);
            // The picture radius is the smaller of 36% of the width and 24% of the height. For a
            // 100 by 150 tab that is min(36, 36) = 36.
            var r = Mathf.Min(s.X * 0.36f, s.Y * 0.24f);
            // A tab with a picture of its own shows it large; the rest sit
            // their mark on a star.
            if (key is "ranks" or "titles" || Tiles.Patoq("tab-" + key) is not null)
            {
                DrawTabPicture(canvas, key, centre, r * 0.8f, faces);
            }
            else
            {
                DrawStar(canvas, centre, r);
                // On a star the mark shrinks to 0.58 of the radius so it stays inside the star's
                // inner points at 0.8.
                DrawTabPicture(canvas, key, centre, r * 0.58f, faces);
            }
            // The active tab's name is bold and cobalt. Others are serif and ink, written across
            // the tab inside a 5% pad at 70% of its height.
            Write(canvas, on ? Look.Bold : Look.Serif, name, fontSize,
                on ? Tiles.Cobalt : Tiles.Ink, pad, s.X - pad * 2, s.Y * 0.7f,
                HorizontalAlignment.Center, false);
        };
        back.AddChild(face);
        return back;
    }

    internal static void DrawStar(CanvasItem on, Vector2 centre, float r)
    {
        // Sixteen points at eighths of a half turn, starting straight up. Even points lie on the
        // radius and odd points at 0.8 of it, giving eight shallow tips.
        var points = new Vector2[16];
        for (var i = 0; i < 16; i++)
        {
            var a = i * Mathf.Pi / 8 - Mathf.Pi / 2;
            points[i] = centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a))
                * (i % 2 == 0 ? r : r * 0.8f);
        }
        on.DrawColoredPolygon(points, Tiles.DayCobalt);
        // The first point is appended so the gold outline closes the shape. Its width grows with
        // the radius but never drops below 1.2.
        on.DrawPolyline(points.Append(points[0]).ToArray(), Tiles.Gold,
            Mathf.Max(1.2f, r * 0.04f), true);
    }

    // What stands on a tab: its own picture where one ships for the people,
    // settings and talk tabs, otherwise the wrench, the seal, two speech
    // bubbles, three figures, or the crown.
    internal static void DrawTabPicture(CanvasItem on, string key, Vector2 centre,
        float r, string[] faces = null)
    {
        // A texture is looked up only for these three keys. Any other key skips straight to the
        // drawn marks.
        var look = key is "people" or "settings" or "talk"
            ? Tiles.Patoq("tab-" + key) : null;
        if (look is not null)
        {
            // The zoom keeps the texture's aspect and fits it inside 2.1r wide by 1.9r tall. A 100
            // by 50 texture at r 20 gives min(0.42, 0.76) = 0.42, drawn 42 by 21 and centred.
            var zoom = Mathf.Min(r * 2.1f / look.GetWidth(), r * 1.9f / look.GetHeight());
            var drawn = new Vector2(look.GetWidth(), look.GetHeight()) * zoom;
            on.DrawTextureRect(look, new Rect2(centre - drawn / 2, drawn), false);
            return;
        }
        switch (key)
        {
            case "settings":
                Look.DrawWrench(on, centre, r * 1.5f, Paper);
                return;
            case "titles":
                School.DrawSeal(on, centre, r);
                return;
            case "talk":
                // Each bubble has an offset in radii, an alpha and a pose whose sign sets the way
                // its tail points. The first bubble sits up and left at 75% alpha with its tail to
                // the right, the second down and right with its tail to the left.
                var bubbles = new (float dx, float dy, float alpha, float pose)[]
                {
                    (-0.28f, -0.30f, 0.75f, 1), (0.22f, 0.18f, 1, -1)
                };
                foreach (var (dx, dy, alpha, pose) in bubbles)
                {
                    var centreF = centre + new Vector2(dx * r, dy * r);
                    var paper = new StyleBoxFlat { BgColor = new Color(Paper, alpha), AntiAliasing = true };
                    paper.SetCornerRadiusAll(Mathf.RoundToInt(r * 0.35f));
                    var two = new Vector2(r * 1.3f, r * 0.85f);
                    on.DrawStyleBox(paper, new Rect2(centreF - two / 2, two));
                    // The tail starts near the bubble's bottom edge, shifted sideways by the pose,
                    // and forms a small triangle reaching 0.3r below it.
                    var speck = centreF + new Vector2(pose * two.X * 0.22f, two.Y * 0.45f);
                    var ink = new Color(Paper, alpha);
                    on.DrawColoredPolygon(new[]
                        {
                            speck, speck + new Vector2(pose * r * 0.28f, 0), speck + new Vector2(pose * r * 0.10f, r * 0.3f)
                        },
                        ink);
                }
                return;
            case "people":
                // Three figures: two flanking ones at 0.62r either side, scaled to 0.8 and drawn
                // at 80% alpha, and a full-size opaque one in the middle.
                var four = new (float dx, float big)[] { (-0.62f, 0.8f), (0.62f, 0.8f), (0, 1) };
                foreach (var (dx, big) in four)
                {
                    var flank = centre + new Vector2(dx * r, 0);
                    var body = r * 0.30f * big;
                    var bust = r * 0.52f * big;
                    var wall = new List<Vector2>();
                    for (var step = 0; step <= 12; step++)
                    {
                        var a = Mathf.Pi + Mathf.Pi * step / 12;
                        wall.Add(flank + new Vector2(Mathf.Cos(a) * bust,
                            r * 0.72f + Mathf.Sin(a) * bust * 0.9f));
                    }
                    if (dx != 0) on.DrawColoredPolygon(wall.ToArray(), new Color(Paper, 0.8f));
                    else on.DrawColoredPolygon(wall.ToArray(), Paper);
                    // The head is a circle just above the centre, 0.30r across for the middle
                    // figure.
                    on.DrawCircle(flank + new Vector2(0, -r * 0.08f), body,
                        dx == 0 ? Paper : new Color(Paper, 0.8f), true, -1, true);
                }
                return;
        }
        // Every key not handled above, including ranks, ends here. The crown is 1.9r wide with its
        // height kept to the texture's aspect, and nothing is drawn when the crown texture is
        // missing.
        var crown = Tiles.Piece("crown");
        if (crown is not null)
        {
            var kw = r * 1.9f;
            var kh = kw * crown.GetHeight() / crown.GetWidth();
            on.DrawTextureRect(crown, new Rect2(centre.X - kw / 2, centre.Y - kh / 2, kw, kh), false);
        }
    }

    void Fresh() { _fresh = true; _drawn = -1; }

    /// <summary>Keeps what the open sheet's field holds, the new circle's name or the code, and
    /// redraws.</summary>
    void Fresh(string keep)
    {
        // Any _asking value other than "make" stores the text as the code.
        if (_asking == "make") _nameTyped = keep;
        else _codeTyped = keep;
        Fresh();
    }

    // A row's points: three for a win, one for each kot given and one off
    // for each kot taken, a shah kot counting twice either way.
    public static int Points(PatoqRow row) =>
        3 * row.Won + Kots(row) - Kotted(row);
    static int Kots(PatoqRow row) => row.KotsGiven + 2 * row.ShahKotsGiven;
    static int Kotted(PatoqRow row) => row.KotsTaken + 2 * row.ShahKotsTaken;

    // A part of a whole as a share, nothing for a whole of nothing.
    static double Share(int part, int whole) => whole == 0 ? 0 : (double)part / whole;
    /// <summary>
    /// Rounds to a whole percent: 1 of 3 is 0.333, which becomes 33 and then "33%". A whole of 0
    /// gives "0%".
    /// </summary>
    static string Percent(int part, int whole) =>
        Words.T("{0}%", Mathf.RoundToInt(Share(part, whole) * 100));
    /// <summary>
    /// Only positive numbers get a plus sign: 5 becomes "+5", -3 stays "-3" and 0 stays "0".
    /// </summary>
    static string Signed(int number) =>
        Words.Digits((number > 0 ? "+" : "") + number);

    // A board in the ranking's order: the rows the ranking places come first
    // with their places, then the rest without one.
    static List<(PatoqRow Row, int? Place)> Ranked(BoardSaid board, Ranking ranking)
    {
        IEnumerable<PatoqRow> order = board.Rows;
        // The score ranking keeps the board's own row order. Every other ranking sorts by its
        // value, highest first.
        if (ranking.Key != "score")
            order = ranking.Key is "rate" or "hakem"
                ? order.OrderByDescending(ranking.Value).ThenByDescending(row => row.Games)
                : order.OrderByDescending(ranking.Value);
        var laid = new List<(PatoqRow Row, int? Place)>();
        var place = 0;
        // Places count only the rows the ranking places. With values B 9 (unplaced), C 7 and A 5,
        // the order is B, C, A, so C gets place 1 and A place 2, and B follows last without a
        // place.
        foreach (var row in order.Where(ranking.Placed))
            laid.Add((row, ++place));
        foreach (var row in order.Where(row => !ranking.Placed(row)))
            laid.Add((row, null));
        return laid;
    }

    // Your own row on a board under a ranking, with its place if it has one,
    // or nothing when you are not on the board.
    static (PatoqRow Row, int? Place)? Mine(BoardSaid board, Ranking ranking)
    {
        // Your row is the first whose handle equals the session name.
        foreach (var each in Ranked(board, ranking))
            if (each.Row.Handle == Session.Name) return each;
        return null;
    }

    // One circle's ranking board: the ranking chips, what the ranking means,
    // the placed rows best first with the top three on a podium, then the
    // unplaced rows below.
    void AddRankings(VBoxContainer column, BoardSaid board, float wide)
    {
        // The rankings to choose from, one chip each.
        var measures = new HFlowContainer
        {
            CustomMinimumSize = new Vector2(wide, 0)
        };
        measures.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(H * 0.012f));
        measures.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(H * 0.010f));
        var chipText = Mathf.RoundToInt(H * 0.023f);
        foreach (var each in Rankings)
        {
            var key = each.Key;
            // Each chip is as wide as its translated label in bold plus 0.07 of H.
            var spec = new Vector2(
                Look.Bold.GetStringSize(Words.T(each.Chip), HorizontalAlignment.Left, -1, chipText).X
                    + H * 0.07f,
                H * 0.055f);
            measures.AddChild(Pill(Words.T(each.Chip), key == Current.Key, spec, chipText,
                () => { _ranking = key; Fresh(); }));
        }
        column.AddChild(measures);
        var ranking = Current;
        // The ranking's explanation is shown even while the board is still loading or empty.
        column.AddChild(Label(ranking.About(), Small, Tiles.InkSoft, Look.Serif, wide));
        if (board is null)
        {
            column.AddChild(Label("asking the house about your circle", Small,
                Tiles.InkSoft, Look.Serif, wide));
            return;
        }
        if (board.Rows.Count == 0)
        {
            column.AddChild(Label("nobody has played here yet. open a table", Small,
                Tiles.InkSoft, Look.Serif, wide));
            return;
        }
        var laid = Ranked(board, ranking);
        var played = laid.Where(each => each.Place is not null).ToList();
        // The podium takes up to the first three placed rows, and placed rows after those become
        // standings with their places.
        if (played.Count > 0)
            column.AddChild(Podium(played.Take(3).ToList(), ranking, board, wide));
        foreach (var (row, place) in played.Skip(3))
            column.AddChild(Standing(row, place, ranking, board, wide));
        var unranked = laid.Where(each => each.Place is null).ToList();
        if (unranked.Count == 0) return;
        // A ranking without an Unranked text gets an empty label above the unplaced rows.
        column.AddChild(Label(ranking.Unranked?.Invoke() ?? string.Empty, Small,
            Tiles.InkSoft, Look.Serif, wide));
        foreach (var (row, _) in unranked)
            column.AddChild(Standing(row, null, ranking, board, wide));
    }

    // The first three of a table on their steps.
    Control Podium(List<(PatoqRow Row, int? Place)> top, Ranking ranking, BoardSaid board, float wide) =>
        Podium(top.Select(each => board.NameOf(each.Row.Who)).ToArray(),
            top.Select(each => ranking.Shown(each.Row)).ToArray(),
            top.Select(each => ranking.Detail(each.Row)).ToArray(),
            top.Select(each => each.Row.Handle == Session.Name).ToArray(), wide,
            top.Select(each => long.TryParse(each.Row.Who, NumberStyles.None,
                CultureInfo.InvariantCulture, out var id) ? id : 0).ToArray());

    // The podium itself; a tap on a step whose player has an account opens
    // that account's sheet.
    Control Podium(string[] names, string[] shown, string[] details, bool[] mine, float wide,
        long[] accounts)
    {
        // The podium is 0.26 of H tall, split into three equal heights for the steps.
        var stand = H * 0.26f / 3;
        var podium = new Drawn
        {
            CustomMinimumSize = new Vector2(wide, H * 0.26f),
            MouseFilter = MouseFilterEnum.Ignore
        };
        podium.Paint = (canvas, size) =>
        {
            var escutcheon = size.X * 0.24f;
            var third = size.X * 0.26f;
            var first = size.X * 0.27f;
            var tops = new[] { stand * 2f, stand, 0f };
            // Steps are laid out as second, third, first by index: index 0 is the leftmost step at
            // the full height drop, index 2 stands tallest. At a width of 1000, the lefts are 115,
            // 355 and 615 with widths 240, 260 and 270, side by side and centred.
            var off = (size.X - escutcheon - third - first) / 2;
            var lefts = new[] { off, off + escutcheon, off + escutcheon + third };
            var widths = new[] { escutcheon, third, first };
            // Steps are painted from index 2 down to 0, and indexes past the number of names are
            // skipped when fewer than three rows are placed.
            for (var place = 2; place >= 0; place--)
            {
                if (place >= names.Length) continue;
                var ink = mine[place] ? Tiles.RedInk : Tiles.Cobalt;
                var shade = mine[place] ? 0.15f : 0.05f;
                // Each step gets a one-pixel edge at 18% alpha, then a fill tinted 15% for your
                // own row and 5% for everyone else's.
                canvas.DrawRect(new Rect2(lefts[place], tops[place], 1,
                    stand * (3 - place) - tops[place]), new Color(ink, 0.18f));
                canvas.DrawRect(new Rect2(lefts[place], tops[place], widths[place],
                    stand * (3 - place) - tops[place]), new Color(ink, shade));
            }
            // The base line runs at three step heights, inset on both sides by the left step's
            // offset but at least 0.006 of H.
            canvas.DrawLine(new Vector2(Mathf.Max(H * 0.006f, lefts[0]), stand * 3),
                new Vector2(size.X - Mathf.Max(H * 0.006f, lefts[0]), stand * 3),
                new Color(Tiles.Cobalt, 0.2f), Mathf.Max(1.5f, H * 0.003f));
            for (var place = 0; place < names.Length; place++)
            {
                var centre = lefts[place] + widths[place] / 2;
                // Every step is one stand tall: for index 0 that is 3 stands minus 2, for index 1
                // it is 2 minus 1, and for index 2 it is 1 minus 0.
                var tall = stand * (3 - place) - tops[place];
                var read = mine[place] ? Look.Bold : Look.Mono;
                // Name, value and detail lines sit at 34%, 66% and 92% down the step, the first
                // two at 28% of its height and the detail at 20%.
                Write(canvas, read, names[place], Mathf.RoundToInt(tall * 0.28f), mine[place] ? Tiles.RedInk : Tiles.Ink,
                    lefts[place], widths[place], tops[place] + tall * 0.34f,
                    HorizontalAlignment.Center, true);
                Write(canvas, Look.Bold, shown[place], Mathf.RoundToInt(tall * 0.28f), Tiles.Ink,
                    lefts[place], widths[place], tops[place] + tall * 0.66f,
                    HorizontalAlignment.Center, false);
                Write(canvas, Look.Mono, details[place], Mathf.RoundToInt(tall * 0.2f), Tiles.InkSoft,
                    lefts[place], widths[place], tops[place] + tall * 0.92f,
                    HorizontalAlignment.Center, false);
                // Only index 0 gets the gold fan, drawn above its step at 55% of its top.
                if (place == 0)
                    canvas.DrawColoredPolygon(new[]
                        {
                            Kit.Fan(new Vector2(centre, tops[0] * 0.55f), H * 0.1f, H * 0.06f, H * 0.015f, 0, 6),
                            new Vector2(centre - H * 0.026f, tops[0] * 0.55f),
                            new Vector2(centre + H * 0.026f, tops[0] * 0.55f)
                        }, Tiles.Gold);
                if (place == 0 && Tiles.Piece("crown") is { } crown)
                {
                    var width = H * 0.05f;
                    // The crown is 0.05 of H wide and half its natural aspect height, centred at
                    // half the step's top.
                    var rect = new Rect2(centre - width / 2,
                        tops[0] * 0.5f - width * crown.GetHeight() / crown.GetWidth() * 0.5f * 0.5f,
                        width, width * crown.GetHeight() / crown.GetWidth() * 0.5f);
                    canvas.DrawTextureRect(crown, rect, false, Colors.White);
                }
            }
        };
        podium.MouseFilter = MouseFilterEnum.Pass;
        Vector2? down = null;
        podium.GuiInput += tapped =>
        {
            // The press records where it began. A release within 0.012 of H of that point counts
            // as a tap, and anything further counts as a drag and is dropped.
            if (tapped is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } press)
            {
                down = press.GlobalPosition;
            }
            else if (tapped is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left } up)
            {
                if (down is null || (up.GlobalPosition - down.Value).Length() > H * 0.012f)
                {
                    down = null;
                    return;
                }
                for (var place = 0; place < names.Length; place++)
                {
                    if (accounts[place] <= 0) continue;
                    // The hit test rebuilds the step spans from wide using the same fractions as
                    // the paint, and compares them with the release's local X.
                    var escutcheon = wide * 0.24f;
                    var third = wide * 0.26f;
                    var first = wide * 0.27f;
                    var off = (wide - escutcheon - third - first) / 2;
                    var lefts = new[] { off, off + escutcheon, off + escutcheon + third };
                    var widths = new[] { escutcheon, third, first };
                    if (up.Position.X >= lefts[place] && up.Position.X <= lefts[place] + widths[place])
                    {
                        // The first step under the release whose account is positive opens that
                        // account's sheet, shown under that step's name.
                        var reading = accounts[place];
                        ShowTheirCard(reading, names[place]);
                        break;
                    }
                }
            }
        };
        return podium;
    }

    // One standing: the place in front where there is one, the name, the
    // value of the ranking, then the detail beside it.
    Control Standing(PatoqRow row, int? place, Ranking ranking, BoardSaid board, float wide)
    {
        var name = board.NameOf(row.Who);
        var shown = ranking.Shown(row);
        var detail = ranking.Detail(row);
        var mine = row.Handle == Session.Name;
        // H is copied into a local for the paint closure.
        var h = H;
        var card = new Drawn
        {
            CustomMinimumSize = new Vector2(wide, H * 0.064f),
            MouseFilter = MouseFilterEnum.Ignore
        };
        // A row with a numeric account opens that account's sheet on a tap.
        if (long.TryParse(row.Who, NumberStyles.None, CultureInfo.InvariantCulture, out var account)
            && account > 0)
        {
            card.MouseFilter = MouseFilterEnum.Pass;
            card.MouseDefaultCursorShape = CursorShape.PointingHand;
            Vector2? down = null;
            card.GuiInput += tapped =>
            {
                if (tapped is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } press)
                {
                    down = press.GlobalPosition;
                }
                else if (tapped is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left } up)
                {
                    // As on the podium, a release that moved more than 0.012 of H from the press
                    // clears it. Only a still release opens the sheet.
                    if (down is null || (up.GlobalPosition - down.Value).Length()
                        > H * 0.012f)
                        down = null;
                    else
                        ShowTheirCard(account, row.Handle);
                }
            };
        }
        card.Paint = (canvas, size) =>
        {
            var pad = size.X * 0.04f;
            var at = pad;
            // The place goes in a disc at the front, gold for places 1 to 3. The name then starts
            // after the disc's width plus half a pad.
            if (place is { } number)
            {
                var medal = place <= 3 ? Tiles.Gold : Tiles.InkSoft;
                canvas.DrawCircle(new Vector2(pad + h * 0.02f, size.Y / 2),
                    Mathf.Min(h * 0.026f, size.Y * 0.4f), medal);
                Write(canvas, Look.Title(Mathf.RoundToInt(size.Y * 0.42f)),
                    Words.Digits(number.ToString(CultureInfo.InvariantCulture)),
                    Mathf.RoundToInt(size.Y * 0.42f), Paper, at, h * 0.04f,
                    size.Y * 0.66f, HorizontalAlignment.Center, false);
                at += h * 0.04f + pad * 0.5f;
            }
            var read = mine ? Look.Bold : Look.Mono;
            // The name is shrunk to fit 24% of the width and written into a 26% column. Your own
            // row is bold and red.
            var nameSize = Look.Fits(read, name, Mathf.RoundToInt(size.Y * 0.42f), size.X * 0.24f);
            Write(canvas, read, name, nameSize,
                mine ? Tiles.RedInk : Tiles.Ink, at, size.X * 0.26f, size.Y * 0.66f,
                HorizontalAlignment.Left, true);
            // The ranking's value sits centred in the column from 45% to 63% of the width, and the
            // detail starts at 66% with 32% of the width.
            var shownSize = Look.Fits(Look.Bold, shown, Mathf.RoundToInt(size.Y * 0.42f), size.X * 0.18f);
            Write(canvas, Look.Bold, shown, shownSize, Tiles.Ink,
                size.X * 0.45f, size.X * 0.18f, size.Y * 0.66f,
                HorizontalAlignment.Center, false);
            Write(canvas, Look.Mono, detail, Mathf.RoundToInt(size.Y * 0.3f), Tiles.InkSoft,
                size.X * 0.66f, size.X * 0.32f, size.Y * 0.5f, HorizontalAlignment.Left);
        };
        return card;
    }

    void AddBoards(VBoxContainer column, WiredTable wire, CircleSaid circle, BoardSaid board, float wide)
    {
        // The board switch, one pill for each board.
        var sep = Mathf.RoundToInt(H * 0.012f);
        var switcher = new HBoxContainer { CustomMinimumSize = new Vector2(wide, 0) };
        switcher.AddThemeConstantOverride("separation", sep);
        var pillText = Mathf.RoundToInt(H * 0.025f);
        // Pills share the width evenly after the gaps. With wide 600, a gap of 12 and three
        // boards, each pill is (600 - 24) / 3 = 192.
        var pill = new Vector2((wide - sep * (Boards.Length - 1)) / Boards.Length,
            H * 0.06f);
        foreach (var (key, name) in Boards)
        {
            switcher.AddChild(Pill(Words.T(name), key == _board, pill, pillText, () =>
            {
                // Switching boards asks for that board's data for this circle, then rebuilds with
                // the new choice.
                _board = key;
                AskShown(circle.Id);
                Fresh();
            }));
        }
        column.AddChild(switcher);
        switch (_board)
        {
            case "coins":
                // Coin and cup data reach their boards only when their Id is this circle's.
                // Otherwise the builder gets null, so another circle's figures are never drawn
                // here.
                AddCoins(column, wire.CircleCoins is { } coins && coins.Id == circle.Id ? coins : null, wide);
                return;
            case "cups":
                AddCups(column, wire.CircleCups is { } cups && cups.Id == circle.Id ? cups : null, wide);
                return;
        }
        // Any other board key, including one not handled above, shows the rankings.
        AddRankings(column, board, wide);
    }
}
