/*
 * Builds two sub-screens of the page: a picker for what fills one numbered place on the player's
 * card, and a motto chooser. AddPlacing draws a header, a strip of kind pills and a scrolling grid
 * of the player's items of the selected kind. Picking an item calls StandHere, which sends the
 * choice through Wire, clears _placing and rebuilds. AddMottos lists a "no motto" entry when a
 * motto is worn, then open mottos, then locked ones, in two columns, and scrolls toward the worn
 * one. Every press only changes a field (_placing, _placingKind, _choosing) and calls Build, so
 * the screens are redrawn from scratch rather than updated.
 */
using System;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public partial class MyPage : Control
{
    /// <summary>
    /// Lays out the picker for place inside room, with all sizes taken as fractions of H so the
    /// layout scales with height.
    /// </summary>
    private void AddPlacing(Rect2 room, int place)
    {
        float top = H;
        // now is whatever stands at place, or null when Wire, its card or that place gives
        // nothing; null hides the empty button and leaves no item marked as current.
        var now = Wire?.MyCard?.At(place);

        float header = top * 0.065f;
        // Setting _placing to null before Build is what returns the page to the showcase.
        Button back = Pill("showcase", MyPage.Kind.Plain,
            () => { _placing = default(int?); Build(); }, 0f, false, "back");
        // Positions go through Along with the full width, the offset from the leading edge and the
        // element's own width, the same way for every element in both screens.
        back.Position = new Vector2(
            room.Position.X + Along(room.Size.X, 0f, back.Size.X),
            room.Position.Y + (header - back.Size.Y) / 2f);
        AddChild(back);
        Label hint = Look.Text("what stands here?",
            new Rect2(room.Position, new Vector2(room.Size.X, header)),
            Body, Tiles.Cobalt, HorizontalAlignment.Center, VerticalAlignment.Center, Look.Bold);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(hint);
        // Emptying is offered only when something already stands at the place.
        if (now != null)
        {
            Button empty = Pill("leave it empty", MyPage.Kind.Plain,
                () => StandHere(place, null), 0f, false, null);
            empty.Position = new Vector2(
                room.Position.X + Along(room.Size.X, room.Size.X - empty.Size.X, empty.Size.X),
                room.Position.Y + (header - empty.Size.Y) / 2f);
            AddChild(empty);
        }
        float top2 = room.Position.Y + header + top * 0.012f;
        float spacing = top * 0.014f;
        // Each kind pill is lit when it matches _placingKind; pressing one only switches the kind
        // and rebuilds.
        Button[] kinds = ShownKinds.Select(one => Pill(one.label, _placingKind == one.kind,
            () => { _placingKind = one.kind; Build(); })).ToArray();
        // The strip is centred as a whole, e.g. three 80-wide pills with spacing 10 give 260, so
        // kind_x starts at (room width - 260) / 2.
        float strip = kinds.Sum(pill => pill.Size.X) + spacing * (kinds.Length - 1);
        float kind_x = (room.Size.X - strip) / 2f;
        foreach (Button pill in kinds)
        {
            pill.Position = new Vector2(
                room.Position.X + Along(room.Size.X, kind_x, pill.Size.X), top2);
            kind_x += pill.Size.X + spacing;
            AddChild(pill);
        }
        // The list starts under the kind strip, using the first pill's height as the strip height.
        float list_top = top2 + kinds[0].Size.Y + top * 0.018f;
        ScrollContainer scroll = new()
        {
            Position = new Vector2(room.Position.X, list_top),
            Size = new Vector2(room.Size.X, room.End.Y - list_top),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        AddChild(scroll);
        float useful = room.Size.X - top * 0.025f;
        System.Collections.Generic.List<Button> shown = [];
        // Default tile size, kept by the badge and back branches; the throne and table branches
        // widen it.
        Vector2 tile = new(top * 0.175f, top * 0.208f);
        switch (_placingKind)
        {
            case "throne":
                tile = new Vector2(top * 0.19f, top * 0.208f);
                // Only thrones the player owns are listed.
                foreach (Thrones.Set @set in Thrones.Here.Where(@set => Thrones.Owns(@set.Folder)))
                {
                    string throne = @set.Folder;
                    shown.Add(Choice(tile, @set.Name, @set.Rarity, now?.Name == throne, true,
                        (on, rect) => { if (Thrones.Throne(throne, false) is { } piece) Fit(on, piece.Picture, rect.GetCenter(), rect.Size.X, rect.Size.Y); },
                        () => StandHere(place, throne),
                        Thrones.Fetch(throne, false), true, null, false));
                }
                break;
            case "table":
                tile = new Vector2(top * 0.26f, top * 0.208f);
                // "tile" is listed first as a common table, and Distinct keeps it from appearing
                // twice if it is also among the owned tables.
                foreach (string felt in new[] { "tile" }.Concat(Tables.Here
                             .Where(one => Tables.Owns(one.Name)).Select(one => one.Name)).Distinct())
                {
                    string name = Tables.Called(felt);
                    shown.Add(Choice(tile, name,
                        felt == "tile" ? "common" : Tables.RarityOf(felt),
                        now?.Name == felt, true,
                        (on, rect) => Tables.DrawSmall(on, felt, ShopView.TableRoom(rect)),
                        () => StandHere(place, felt),
                        Tables.Fetch(felt), true, null, false));
                }
                break;
            case "badge":
                // Badges come from Wire.Sash; until that is present a waiting note is shown and
                // the grid is never filled, leaving the added scroll empty.
                if (Wire?.Sash is not { } sash)
                {
                    AddWaiting(new Rect2(room.Position.X, list_top - top * 0.05f, room.Size.X, room.End.Y - list_top),
                        "asking the house for your badges");
                    return;
                }
                // Only rows with Step above zero are listed, and that step is passed on to
                // BadgeArt.Fetch.
                foreach (BadgeRow badge in sash.Badges.Where(row => row.Step > 0))
                {
                    string id = badge.Id;
                    int step = badge.Step;
                    shown.Add(Choice(tile, BadgeArt.Name(id), string.Empty, now?.Name == id, true,
                        (on, rect) => BadgeArt.Draw(on, rect.GetCenter(), rect.Size.Y * 0.42f, id, 5, 1),
                        () => StandHere(place, id),
                        BadgeArt.Fetch(id, step), true, null, false));
                }
                break;
            default:
                // Any kind not matched above falls here and lists backs, with "banner" always
                // first and rated common.
                foreach (string worn in new[] { "banner" }.Concat(Backs.Here
                             .Where(one => Backs.Owns(one.Name)).Select(one => one.Name)).Distinct())
                {
                    shown.Add(Choice(tile, Backs.Called(worn),
                        worn == "banner" ? "common" : Backs.RarityOf(worn),
                        now?.Name == worn, true,
                        (on, rect) => { if (Backs.Picture(worn) is { } art) Fit(on, art, rect.GetCenter(), rect.Size.X, rect.Size.Y, true); },
                        () => StandHere(place, worn),
                        Backs.Fetch(worn), true, null, false));
                }
                break;
        }

        // With nothing to show, a note replaces the grid and the method stops.
        if (shown.Count == 0)
        {
            Label none = Look.Text("nothing of this kind is yours yet",
                new Rect2(room.Position.X, list_top + top * 0.06f, room.Size.X, top * 0.08f),
                Body, Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Center);
            none.HorizontalAlignment = HorizontalAlignment.Center;
            AddChild(none);
            return;
        }
        // per is the number of columns that fit, never below 1, e.g. useful 500, spacing 10, tile
        // 110 gives 510 / 120 = 4. Nine items then need (9 + 3) / 4 = 3 rows, filled is 4, and
        // ease = (500 - 440 - 30) / 2 = 15 centres the full rows.
        int per = Mathf.Max(1, Mathf.FloorToInt((useful + spacing) / (tile.X + spacing)));
        int rows = (shown.Count + per - 1) / per;
        int filled = Mathf.Min(per, shown.Count);
        float ease = (useful - filled * tile.X - (filled - 1) * spacing) / 2f;
        // The canvas's minimum size is what gives the scroll container its scrollable height.
        Control canvas = new() { CustomMinimumSize = new Vector2(useful, rows * (tile.Y + spacing)) };
        scroll.AddChild(canvas);
        for (int o = 0; o < shown.Count; o++)
        {
            // Item o goes to column o % per and row o / per.
            shown[o].Position = new Vector2(
                Along(useful, ease + o % per * (tile.X + spacing), tile.X),
                o / per * (tile.Y + spacing));
            canvas.AddChild(shown[o]);
        }
    }

    /// <summary>Puts the named thing of the kind being placed at the place, or empties the place
    /// when there is no name, and goes back to the showcase.</summary>
    private void StandHere(int place, string name)
    {
        // When Wire is null nothing is sent, but the picker still closes and the page rebuilds.
        if (name is null)
            Wire?.EmptyPlace(place);
        else
            Wire?.ShowIn(place, _placingKind, name);
        _placing = null;
        Build();
    }

    /// <summary>
    /// The back pill shows the label of the current tab; First throws unless _tab is one of Tabs.
    /// </summary>
    private void AddMottos(Rect2 room)
    {
        float top = H;
        float header = top * 0.065f;
        Button back = Pill(Tabs.First(one => one.id == _tab).label, MyPage.Kind.Plain,
            () => { _choosing = null; Build(); }, 0f, false, "back");
        back.Position = new Vector2(
            room.Position.X + Along(room.Size.X, 0f, back.Size.X),
            room.Position.Y + (header - back.Size.Y) / 2f);
        AddChild(back);
        Label hint = Look.Text("your motto",
            new Rect2(room.Position, new Vector2(room.Size.X, header)),
            Body, Tiles.Cobalt, HorizontalAlignment.Center, VerticalAlignment.Center, Look.Bold);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(hint);
        float sub = Small * 1.5f;
        Label sub1 = Look.Text("one line under your name, for everybody to see",
            new Rect2(room.Position.X, room.Position.Y + header, room.Size.X, sub),
            Small, Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Center);
        sub1.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(sub1);
        float list_top = room.Position.Y + header + sub + top * 0.015f;
        // A null catalogue means the mottos are not there yet, so a waiting note is shown instead.
        System.Collections.Generic.IReadOnlyList<MottoRow> catalogue = Wire?.Mottos;
        if (catalogue == null)
        {
            AddWaiting(new Rect2(room.Position.X, list_top - top * 0.05f, room.Size.X, room.End.Y - list_top),
                "asking the house for the mottos");
            return;
        }
        // note reserves a strip at the bottom for the profile trouble message, and the scroll is
        // shortened by the same amount.
        float note = Wire.ProfileTrouble == null ? 0f : top * 0.05f;
        if (Wire.ProfileTrouble is string trouble)
        {
            Label warn = Look.Text(trouble, new Rect2(room.Position.X, room.End.Y - note,
                    room.Size.X, note), Small, Warning,
                HorizontalAlignment.Center, VerticalAlignment.Center);
            warn.HorizontalAlignment = HorizontalAlignment.Center;
            AddChild(warn);
        }
        ScrollContainer scroll = new()
        {
            Position = new Vector2(room.Position.X, list_top),
            Size = new Vector2(room.Size.X, room.End.Y - note - list_top),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        AddChild(scroll);
        // The worn motto comes from the card head, else from Session, else is empty, which leaves
        // out the "no motto" entry.
        string now = Wire.MyCard?.Head.Motto ?? Session.Motto ?? string.Empty;
        System.Collections.Generic.List<(string Id, string Badge, bool Open)> entries = [];
        // The null entry stands for "no motto"; it is open, so pressing it calls WearMotto(null).
        if (now.Length > 0) entries.Add((null, null, true));
        // Open mottos come before locked ones, each group in catalogue order.
        entries.AddRange(catalogue.Where(motto => motto.Open)
            .Select(motto => (Id: motto.Id, Badge: motto.Badge, Open: true)));
        entries.AddRange(catalogue.Where(motto => !motto.Open)
            .Select(motto => (Id: motto.Id, Badge: motto.Badge, Open: false)));
        float spacing = top * 0.014f;
        float useful = room.Size.X - top * 0.025f;
        // Two columns, each half of useful less one gap.
        Vector2 tile = new((useful - spacing) / 2f, top * 0.095f);
        Control canvas = new() { CustomMinimumSize = new Vector2(useful,
            (entries.Count + 1) / 2 * (tile.Y + spacing)) };
        scroll.AddChild(canvas);
        int mine = 0;
        for (int o = 0; o < entries.Count; o++)
        {
            (string id, string badge, bool open) = entries[o];
            // worn needs a non-null id, so the "no motto" entry is never marked as worn.
            bool worn = id != null && id == now;
            // mine keeps the row of the worn entry for the scroll at the end.
            if (worn) mine = o / 2;
            Button pill = Bare(tile);
            pill.Position = new Vector2(
                Along(useful, o % 2 * (tile.X + spacing), tile.X),
                o / 2 * (tile.Y + spacing));
            // Locked entries and the worn one get no press handler.
            if (!open | worn) Pointer.Still(pill);
            else pill.Pressed += () => { Wire?.WearMotto(id); Build(); };
            string words = id == null ? Words.T("no motto") : PlayerCard.Motto(id);
            // The "no motto" entry and right-to-left text use the serif font; other motto text
            // uses the slanted one.
            Godot.Font font = id == null || Words.Rtl ? Look.Serif : PlayerCard.Slanted;
            pill.AddChild(new Drawn
            {
                Size = tile,
                MouseFilter = MouseFilterEnum.Ignore,
                Paint = (on, size) =>
                {
                    Kit.DrawCard(on, new Rect2(Vector2.Zero, size).Grow(-1f), top, worn);
                    int pad = Mathf.RoundToInt(top * 0.03f);
                    float by = size.Y / 2f + pad * 0.36f;
                    // An open entry shows its text centred, plus a gold tick disc when worn,
                    // placed at the trailing side of the reading direction.
                    if (open)
                    {
                        PatoqView.Write(on,
                            font, words, pad, id == null ? Tiles.InkSoft : Tiles.Ink, size.Y * 0.28f,
                            size.X - size.Y * 0.28f * 2f, by, HorizontalAlignment.Center, false);
                        if (!worn) return;
                        float dot = size.Y * 0.2f;
                        Vector2 tick = new(Words.Rtl ? size.Y * 0.28f * 0.4f + dot : size.X - size.Y * 0.28f * 0.4f - dot, size.Y / 2f);
                        on.DrawCircle(tick, dot, Tiles.DayCobalt, true, -1f, true);
                        on.DrawArc(tick, dot, 0f, Mathf.Tau, 32, Tiles.Gold, Mathf.Max(1.5f, dot * 0.12f), true);
                        on.DrawPolyline(new[] { tick + new Vector2(-dot * 0.45f, 0f),
                                tick + new Vector2(-dot * 0.1f, dot * 0.36f),
                                tick + new Vector2(dot * 0.5f, -dot * 0.36f) },
                            Tiles.Gold, Mathf.Max(2f, dot * 0.2f), true);
                        return;
                    }
                    // A locked entry shows a padlock at the leading edge, the motto text, and,
                    // when a badge is named, the badge with "opens with" and its name in the last
                    // 40% of the width.
                    float padlock = size.Y * 0.3f;
                    DrawLock(on, new Vector2(Along(size.X, size.Y * 0.28f * 0.7f, padlock) + padlock / 2f, size.Y / 2f), padlock);
                    float badging = size.Y * 0.3f;
                    float right = size.X * 0.4f;
                    int body = Mathf.RoundToInt(top * 0.019f);
                    HorizontalAlignment read = Words.Along(HorizontalAlignment.Left);
                    float start = size.Y * 0.28f * 0.7f + padlock + size.Y * 0.28f * 0.5f;
                    // The text fills the gap between padlock and badge area, e.g. height 100 and
                    // width 400 give start 63.6 and width 400 - 63.6 - 160 - 8.4 = 168.
                    float width = size.X - start - right - size.Y * 0.28f * 0.3f;
                    PatoqView.Write(on,
                        font, words, Mathf.RoundToInt(top * 0.026f), Tiles.InkSoft, Along(size.X, start, width),
                        width, by, read, false);
                    if (badge == null) return;
                    float sash = size.X - right - size.Y * 0.28f * 0.3f;
                    BadgeArt.Draw(on, new Vector2(Along(size.X, sash, badging * 2f) + badging, size.Y / 2f), badging, badge, 4, null);
                    float caught = sash + badging * 2f + size.Y * 0.28f * 0.3f;
                    float ends = size.X - caught - size.Y * 0.28f * 0.4f;
                    PatoqView.Write(on,
                        Look.Serif, Words.T("opens with"), body, Tiles.InkSoft, Along(size.X, caught, ends),
                        ends, size.Y / 2f - body * 0.2f, read, false);
                    PatoqView.Write(on,
                        Look.Serif, BadgeArt.Name(badge), body, Tiles.Ink, Along(size.X, caught, ends),
                        ends, size.Y / 2f + body * 1.1f, read, false);
                }
            });
            canvas.AddChild(pill);
        }
        // The scroll target is one row above the worn row, e.g. mine 3 with a 60 row pitch gives
        // 120.
        int to = Mathf.RoundToInt(Mathf.Max(0, mine - 1) * (tile.Y + spacing));
        // The scroll is set deferred, once the new controls have been laid out; IsInstanceValid
        // skips it if a rebuild has freed the scroll container meanwhile.
        Callable.From(() => { if (GodotObject.IsInstanceValid(scroll)) scroll.ScrollVertical = to; })
            .CallDeferred();
    }

    /// <summary>
    /// Opens the motto screen, closes any place picker and calls AskTheHouse before building.
    /// </summary>
    private void ChooseMotto() { _choosing = "motto"; _placing = null; AskTheHouse(); Build(); }
}
