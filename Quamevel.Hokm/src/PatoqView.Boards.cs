/*
 * Builds the lower parts of a circle's screen by appending controls to a caller-supplied column:
 * the coin and cup leaderboards (a podium for up to three leaders, then one line per remaining
 * row), the titles grid with the last night's card, and the people section with invite sharing,
 * members and leaving. Board data arrives as objects that are null until the house has answered,
 * and each builder then shows a waiting label instead of rows. Most controls are Drawn nodes whose
 * Paint lambda lays text out in fractions of the view height H and of their own size. They mirror
 * x positions when Words.Rtl is set. MyStrip chooses which board the player's own highlighted
 * strip (AddMine) reports, going by the _board field.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>A circle's screen: its boards, its titles and its people.</summary>
public partial class PatoqView : Control
{
    /// <summary>The money circle's board: a podium for the first three, the rest below.</summary>
    private void AddCoins(VBoxContainer column, CircleCoinsSaid? coins, float wide) {
        // The explanatory caption is added before the null and empty checks, so it shows in all
        // three states: waiting, empty and filled.
        column.AddChild(Label("each member's farr from the coin tables, and their place in the world", Small, Tiles.InkSoft, Look.Serif, wide));
        if (coins == null) {
            column.AddChild(Label("asking the house about your circle", Small, Tiles.InkSoft, Look.Serif, wide));
            return;
        }
        if (coins.Rows.Count == 0) {
            column.AddChild(Label("nobody in this circle has played at a coin table yet", Small, Tiles.InkSoft, Look.Serif, wide));
            return;
        }
        // Rows are taken in the order received, so the first three become the podium; with fewer
        // than three rows the podium arrays are simply shorter.
        CircleCoinRow[] podium = coins.Rows.Take(3).ToArray();
        column.AddChild(Podium(
            podium.Select(one => one.Handle).ToArray(),
            podium.Select(one => RankMark.Name(one.Step)).ToArray(),
            podium.Select(one => Words.T("{0} farr", one.Farr)).ToArray(),
            podium.Select(one => one.Handle == Session.Name).ToArray(),
            wide,
            podium.Select(one => one.Account).ToArray()));
        // Skipping by the podium's actual length means a row is never drawn twice, even when only
        // one or two rows exist.
        foreach (var one in coins.Rows.Skip(podium.Length)) {
            // Here the detail is world standing when the row carries one, or else games and wins.
            // The rank name is the shown value, with farr under it, and the step draws a rank
            // mark.
            column.AddChild(BoardLine(one.Place, one.Account, one.Handle, one.World is int world ? Words.T("{0} in the world · {1} games", world, one.Games) : Words.T("{0} games · {1} won", one.Games, one.Won), RankMark.Name(one.Step), Words.T("{0} farr", one.Farr), one.Step, wide));
        }
    }

    /// <summary>The circle's cups board: a podium of the tournament's top rows, the rest below.</summary>
    private void AddCups(VBoxContainer column, CircleCupsSaid? cups, float wide) {
        column.AddChild(Label("titles first, then finals, then the nearest to a final. every tournament counts", Small, Tiles.InkSoft, Look.Serif, wide));
        if (cups == null) {
            column.AddChild(Label("asking the house about your circle", Small, Tiles.InkSoft, Look.Serif, wide));
            return;
        }
        if (cups.Rows.Count == 0) {
            column.AddChild(Label("nobody in this circle has played a tournament yet", Small, Tiles.InkSoft, Look.Serif, wide));
            return;
        }
        // Unlike the coin board, cup lines carry no rank mark and no second value; Best is shown
        // and Played is the detail.
        CircleCupRow[] podium = cups.Rows.Take(3).ToArray();
        column.AddChild(Podium(
            podium.Select(one => one.Handle).ToArray(),
            podium.Select(Best).ToArray(),
            podium.Select(Played).ToArray(),
            podium.Select(one => one.Handle == Session.Name).ToArray(),
            wide,
            podium.Select(one => one.Account).ToArray()));
        foreach (var one in cups.Rows.Skip(podium.Length)) {
            // Passing null for both under and step makes BoardLine center the shown value
            // vertically and skip the mark.
            column.AddChild(BoardLine(one.Place, one.Account, one.Handle, Played(one), Best(one), null, null, wide));
        }
    }

    /// <summary>How far a cups circle's player has come: titles won, or the furthest round reached.</summary>
    private static string Best(CircleCupRow row) {
        // Titles win over rounds: any player with at least one title is described by the title
        // count alone, and Best is never consulted.
        if (row.Won > 0) return row.Won == 1 ? Words.T("one title") : Words.T("{0} titles", row.Won);
        // Best counts rounds back from the final: 0 is the final, 1 the semi, 2 the quarter. Any
        // higher value is written as a round of 4 shifted left by that value.
        return row.Best switch {
            0 => Words.T("the final"),
            1 => Words.T("the semi-final"),
            2 => Words.T("the quarter-final"),
            var step => Words.T("the round of {0}", 4 << step),
        };
    }

    /// <summary>How many tournaments this player played here, and the finals beside it.</summary>
    private static string Played(CircleCupRow row) => row.Finals == 1 ? Words.T("{0} played · one final", row.Played) : Words.T("{0} played · {1} finals", row.Played, row.Finals);

    /// <summary>One line of a circle's board: the place as a coin, the rank mark where there is one,
    /// the name and detail, and the shown value at the far end. A line with an account opens that
    /// player's card on a tap.</summary>
    private Control BoardLine(int place, long account, string name, string detail, string shown, string? under, int? step, float wide) {
        // Ownership is decided by comparing the handle with the session name, not by account, so
        // the highlight follows the displayed name.
        bool mine = name == Session.Name;
        float h = H;
        // Pass lets the enclosing scroll area still receive the same mouse events, so a board can
        // be dragged through its lines.
        var line = new Drawn { CustomMinimumSize = new Vector2(wide, H * 0.064f), MouseFilter = MouseFilterEnum.Pass };
        if (account > 0) {
            line.MouseDefaultCursorShape = CursorShape.PointingHand;
            // The press position is captured per line; a release only opens the card when it lands
            // within H*0.015 of the press, so a drag that scrolls the board is not taken as a tap.
            Vector2? down = null;
            line.GuiInput += input => {
                if (input is InputEventMouseButton press && press.ButtonIndex == MouseButton.Left && press.Pressed) down = press.Position;
                else if (input is InputEventMouseButton lift && lift.ButtonIndex == MouseButton.Left && !lift.Pressed) {
                    if (down != null && down.Value.DistanceTo(lift.Position) < H * 0.015f) ShowTheirCard(account, name);
                    // Clearing after every release means a release without a recorded press, such
                    // as one that began off this line, never opens a card.
                    down = null;
                }
            };
        }
        line.Paint = (on, size) => {
            // At turns a left-to-right offset into the mirrored one: for a 500-wide line, At(20,
            // 72) gives 20 normally and 500-20-72 = 408 in right-to-left.
            float At(float from, float span) => Words.Rtl ? size.X - from - span : from;
            Kit.DrawCard(on, new Rect2(Vector2.Zero, size).Grow(-2), h, mine);
            HorizontalAlignment toward = Words.Along(HorizontalAlignment.Left);
            // The value column is aligned to the far edge of the reading direction, so it flips
            // opposite to the name's alignment.
            HorizontalAlignment farr = Words.Rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            float label = size.Y * 0.5f + Small * 0.36f;
            float coin = size.Y * 0.36f;
            DrawCoin(on, new Vector2(At(size.Y * 0.2f, coin * 2f) + coin, size.Y / 2f), coin, place, Words.N(place));
            // reached is the running x where text may start. For a 100-high line the coin radius
            // is 36 and spans 20 to 92, so reached is 20+72+25 = 117.
            float reached = size.Y * 0.2f + coin * 2f + size.Y * 0.25f;
            if (step is int at) {
                float mark = size.Y * 0.28f;
                RankMark.Draw(on, new Vector2(At(reached - size.Y * 0.05f, mark * 2f) + mark, size.Y / 2f), mark, at, false, false);
                // With a mark of radius 28 drawn from 112, reached grows by 56+15 to 188, pushing
                // the name and detail further along.
                reached += mark * 2f + size.Y * 0.15f;
            }
            Write(on, mine ? Look.Bold : Look.Serif, name, Small, mine ? Tiles.Cobalt : Tiles.Ink, At(reached, size.X * 0.3f), size.X * 0.3f, label, toward, true);
            Write(on, Look.Serif, detail, Mathf.RoundToInt(h * 0.02f), Tiles.InkSoft, At(reached + size.X * 0.31f, size.X * 0.24f), size.X * 0.24f, label, toward, false);
            float part = size.X * 0.2f;
            // The value occupies the last fifth of the width, ending 0.4 of the height in from the
            // far edge.
            float reach = At(size.X - size.Y * 0.4f - part, part);
            if (under == null) {
                int trormol = Mathf.RoundToInt(h * 0.026f);
                Write(on, Look.Bold, shown, trormol, Tiles.Cobalt, reach, part, size.Y * 0.5f + trormol * 0.36f, farr, false);
            } else {
                // With a second value, the shown value rises to 0.42 of the height and the under
                // value sits at 0.8, stacking the two in the same column.
                Write(on, Look.Bold, shown, Mathf.RoundToInt(h * 0.022f), Tiles.Cobalt, reach, part, size.Y * 0.42f, farr, false);
                WriteFarr(on, Look.Serif, under, Mathf.RoundToInt(h * 0.018f), Tiles.InkSoft, reach, part, size.Y * 0.8f, farr);
            }
        };
        return line;
    }

    /// <summary>My place on the board being read - the place, the detail and the shown value; null
    /// where the board isn't said or I'm not on it.</summary>
    private (string Place, string Detail, string Shown)? MyStrip(WiredTable wire, CircleSaid circle, BoardSaid? board) {
        // The board kind comes from the view's _board field; "coins" and "cups" read the wire's
        // circle boards, and anything else reads the passed board through Mine and Current.
        switch (_board) {
            case "coins": {
                    CircleCoinsSaid? coins = wire.CircleCoins;
                    // A loaded board for a different circle id is treated like no board, so a
                    // strip is never built from another circle's rows.
                    if (coins == null || coins.Id != circle.Id) return null;
                    // The loop returns on the first row whose handle matches the session name;
                    // falling out of it means the player has no row on this board.
                    foreach (var mine in from one in coins.Rows where one.Handle == Session.Name select one)
                        return (Words.T("your place: {0}", mine.Place), Words.T("{0} farr", mine.Farr), RankMark.Name(mine.Step));
                    // A player missing from a loaded board still gets a strip, with empty detail
                    // and value, rather than null.
                    return (Words.T("no place yet: a coin game gives you one"), "", "");
                }
            case "cups": {
                    CircleCupsSaid? cups = wire.CircleCups;
                    if (cups == null || cups.Id != circle.Id) return null;
                    foreach (var mine in from one in cups.Rows where one.Handle == Session.Name select one)
                        return (Words.T("your place: {0}", mine.Place), Played(mine), Best(mine));
                    return (Words.T("you have not played a tournament yet"), "", "");
                }
            default: {
                    // Mine yields a pair whose second item is the place, when there is one, and
                    // whose first item feeds Current's detail and shown value; an unplaced player
                    // still gets a strip.
                    if (board != null && Mine(board, Current) is { } mine) return (mine.Item2 is int my ? Words.T("your place: {0}", my) : Words.T("you are not ranked here yet"), Current.Detail(mine.Item1), Current.Shown(mine.Item1));
                    return null;
                }
        }
    }

    /// <summary>My own line on the board, in one highlighted strip: place, detail and what counts now.</summary>
    private void AddMine(string said, string detail, string shown, Rect2 where) {
        float h = H;
        // The strip is added to the view itself at an explicit rectangle, not to a column, and
        // ignores the mouse so taps reach the controls beneath it.
        var line = new Drawn { Position = where.Position, Size = where.Size, MouseFilter = MouseFilterEnum.Ignore };
        line.Paint = (on, size) => {
            float At(float from, float span) => Words.Rtl ? size.X - from - span : from;
            // The shadow size is kept to at least 2 pixels so it stays visible on short screens
            // where h*0.006 would round lower.
            var box = new StyleBoxFlat { BgColor = Kit.Navy, ShadowColor = new Color(0, 0, 0, 0.2f), ShadowSize = Mathf.Max(2, Mathf.RoundToInt(h * 0.006f)), ShadowOffset = new Vector2(0, h * 0.003f), AntiAliasing = true };
            box.SetCornerRadiusAll(Mathf.RoundToInt(h * 0.018f));
            on.DrawStyleBox(box, new Rect2(Vector2.Zero, size));
            HorizontalAlignment toward = Words.Along(HorizontalAlignment.Left);
            HorizontalAlignment farr = Words.Rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            float label = size.Y * 0.5f + Small * 0.36f;
            float reach = size.Y * 0.4f;
            Write(on, Look.Bold, said, Small, Kit.OnNavy, At(reach, size.X * 0.4f), size.X * 0.4f, label, toward, false);
            Write(on, Look.Serif, detail, Mathf.RoundToInt(h * 0.021f), new Color(Kit.OnNavy, 0.8f), At(reach + size.X * 0.42f, size.X * 0.28f), size.X * 0.28f, label, toward, false);
            int trormol = Mathf.RoundToInt(h * 0.032f);
            float part = size.X * 0.16f;
            // The value's width is 16% of the strip, placed so it ends the same 0.4-height inset
            // from the far edge as the text starts from the near one.
            Write(on, Look.Bold, shown, trormol, Kit.OnNavy, At(size.X - reach - part, part), part, size.Y * 0.5f + trormol * 0.36f, farr, false);
        };
        AddChild(line);
    }

    /// <summary>The circle's titles, two to a row, and the last night played.</summary>
    private void AddTitles(VBoxContainer column, BoardSaid? board, CircleSaid circle, float wide) {
        if (board == null) {
            column.AddChild(Label("asking the house about your circle", Small, Tiles.InkSoft, Look.Serif, wide));
            return;
        }
        int gap = Mathf.RoundToInt(H * 0.015f);
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", gap);
        grid.AddThemeConstantOverride("v_separation", gap);
        // Each card's width splits the column minus one gap between the two columns, so two cards
        // and the gap fill wide exactly.
        var card = new Vector2((wide - gap) / 2f, H * 0.14f);
        foreach (string kind in TitleKinds) {
            // FirstOrDefault on the title pairs yields a default pair when a kind is missing, so
            // its holders come out null and the card shows no holder.
            string[]? who = board.Titles.FirstOrDefault(title => title.Item1 == kind).Item2;
            // Several holders, as for a pair, are joined by the translated " and "; an empty list
            // counts the same as none.
            string? holder = who != null && who.Length > 0 ? string.Join(Words.T(" and "), who.Select(board.NameOf)) : null;
            grid.AddChild(TitleCard(Words.T(TitleOf(kind)), holder, TitleWhy(kind, who, board), card));
        }
        column.AddChild(grid);
        column.AddChild(Label(circle.BotTitles ? "a bot may hold a title" : "only people hold titles", Small, Tiles.InkSoft, Look.Serif, wide));
        column.AddChild(Label("the last night", Body, Tiles.Cobalt, Look.Bold, wide));
        // The night is a tuple: a string whose dashes become slashes before its digits are
        // localized, a game count, the winner, and the most-kotted player.
        if (board.Night is not { } night) {
            column.AddChild(Label("no night has been played here yet", Small, Tiles.InkSoft, Look.Serif, wide));
            return;
        }
        var lines = new List<string> {
            Words.T("{0} · {1} games", Words.Digits(night.Item1.Replace('-', '/')), night.Item2),
            Words.T("the night's winner: {0}", board.NameOf(night.Item3)),
        };
        // A most-kotted value of "-" means there is none, and that line is left off the card.
        if (night.Item4 != "-") lines.Add(Words.T("the night's most kotted: {0}", board.NameOf(night.Item4)));
        column.AddChild(NightCard(lines, wide));
    }

    /// <summary>A title's name, by its kind.</summary>
    private static string TitleOf(string kind) => kind switch {
        "shah" => "king of the circle",
        "kotkhor" => "most kotted",
        "pair" => "best pair",
        _ => "master hakem",
    };

    /// <summary>Why the holder holds a title, from the holder's row on the board.</summary>
    private static string TitleWhy(string kind, string[]? who, BoardSaid board) {
        // Nobody holding the title, whether the list is null or empty, ends here before any row
        // lookup.
        if (who == null || who.Length <= 0) return Words.T("nobody holds it yet");
        // Only the first holder's row is looked up, so a shared title is explained from one
        // holder's figures.
        PatoqRow row = board.Rows.FirstOrDefault(each => each.Who == who[0]);
        return kind switch {
            "shah" => Words.T("first on the score, with {0}", Points(row)),
            "kotkhor" => Words.T("kotted {0}, a shah-kot counting two", Kotted(row)),
            "pair" => Words.T("won the most games together"),
            _ => Words.T("held {0} rounds as hakem", row.HakemHeld),
        };
    }

    /// <summary>One title's card: its name, who holds it, and why.</summary>
    private Control TitleCard(string title, string? holder, string why, Vector2 size) {
        float h = H;
        return new Drawn {
            CustomMinimumSize = size,
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, s) => {
                Kit.DrawCard(on, new Rect2(Vector2.Zero, s).Grow(-2), h, false);
                float pad = s.Y * 0.12f;
                Write(on, Look.Serif, title, Small, Tiles.InkSoft, pad, s.X - pad * 2f, s.Y * 0.3f, HorizontalAlignment.Center, false);
                // A card with no holder shows a dash in the soft ink instead of the cobalt used
                // for a name.
                Write(on, Look.Bold, holder ?? "-", Body, holder == null ? Tiles.InkSoft : Tiles.Cobalt, pad, s.X - pad * 2f, s.Y * 0.6f, HorizontalAlignment.Center, false);
                Write(on, Look.Serif, why, Mathf.RoundToInt(h * 0.02f), Tiles.InkSoft, pad, s.X - pad * 2f, s.Y * 0.85f, HorizontalAlignment.Center, false);
            },
        };
    }

    /// <summary>The last night's card, its first line in bold.</summary>
    private Control NightCard(List<string> lines, float wide) {
        float h = H;
        // Height grows by 0.045H per line: three lines give 0.165H, and the last line, at
        // 0.05+0.045*2 = 0.14H, still fits inside.
        float tall = H * (0.03f + 0.045f * lines.Count);
        return new Drawn {
            CustomMinimumSize = new Vector2(wide, tall),
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, s) => {
                Kit.DrawCard(on, new Rect2(Vector2.Zero, s).Grow(-2), h, false);
                float pad = h * 0.03f;
                for (int i = 0; i < lines.Count; i++) {
                    // Lines are placed by the view height h, not by the card's own height, so the
                    // spacing matches the height computed above.
                    Write(on, i == 0 ? Look.Bold : Look.Serif, lines[i], Small, i == 0 ? Tiles.Cobalt : Tiles.Ink, pad, s.X - pad * 2f, h * (0.05f + 0.045f * i), Words.Along(HorizontalAlignment.Left), false);
                }
            },
        };
    }

    /// <summary>The circle's people: sharing the invite, the members, and leaving the circle.</summary>
    private void AddPeople(VBoxContainer column, WiredTable wire, CircleSaid circle, BoardSaid? board, bool owner, bool sets, float wide) {
        // The invite code is shown in the text, and the same code is handed to each share button
        // below.
        column.AddChild(Label(Words.T("send the code {0}, or the link, to whoever should come", circle.Code), Small, Tiles.InkSoft, Look.Serif, wide));
        HBoxContainer share = Row();
        share.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.02f));
        float icon = H * 0.068f;
        // The two share buttons differ only in the link prefix handed to Send with the circle's
        // code.
        share.AddChild(IconButton("whatsapp", "send on WhatsApp", icon, () => Send("https://wa.me/?text=", circle.Code)));
        share.AddChild(IconButton("telegram", "Telegram", icon, () => Send("https://t.me/share/url?url=", circle.Code)));
        share.AddChild(IconButton("copy", "copy the invite", icon, () => Copy(circle.Code)));
        column.AddChild(share);
        // A thin spacer separates the share row from the members heading.
        column.AddChild(new Control { CustomMinimumSize = new Vector2(0, H * 0.005f) });
        column.AddChild(Label("who is in it", Body, Tiles.Cobalt, Look.Bold, wide));
        foreach (MemberSaid member in circle.Members) {
            // Owner and sets are passed through to each member row, with the wire and board it may
            // need.
            column.AddChild(MemberRow(wire, circle, board, member, owner, sets, wide));
        }
        column.AddChild(new Control { CustomMinimumSize = new Vector2(0, H * 0.02f) });
        HBoxContainer leave = Row();
        // Leaving sends the circle's id through the wire; the wire's PatoqAsked value is passed to
        // the button with it.
        leave.AddChild(Simple("leave the circle", Kind.Danger, () => wire.QuitPatoq(circle.Id), 0f, "leave", wire.PatoqAsked, false, true));
        column.AddChild(leave);
    }
}
