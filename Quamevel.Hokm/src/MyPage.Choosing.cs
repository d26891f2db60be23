/*
 * Builds the chooser sections of the page: a grid of tiles for picking a throne, card pack or
 * face, a shelf of badges, and a list of past games. AddChoice makes each tile through Choice and
 * lays the tiles in a scrolling grid, then scrolls it after layout to the first new row or the
 * worn row; a pick that changes something redraws the page through Build. AddBadges fits as many
 * badges as it can above a "see them all" button, and OpenBadge routes taps through sign-in and
 * the sash request. Past games flow through the LayGames overloads, which show the first _shown
 * entries and put the list back at _scrolled. State shared across rebuilds includes _freshOf,
 * _fresh, _facesOf, _shown, _scrolled, _games, _badge and _glowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Cards;

namespace Quamevel.Hokm;

public partial class MyPage : Control
{
    /// <summary>
    /// Lays out one look chooser inside room: a back pill and a heading in the top bar, optional
    /// notes pinned to the bottom, kind pills for faces, and a scrolling grid of tiles. A "throne"
    /// or "pack" value picks those lists; any other value lays out faces.
    /// </summary>
    private void AddChoice(Rect2 room, string what)
    {
        // What is new in this look is taken once, when the look is opened.
        if (_freshOf != what)
        {
            // The new list is copied before Session.LooksSeen is called, so the new marks survive
            // every Build of this same look and are only fetched again when a different look is
            // opened.
            _freshOf = what;
            _fresh = [.. Session.NewLooksOf(what)];
            Session.LooksSeen(what, null);
        }
        // The top bar is 6.5% of the height; the back pill is centred in it vertically and the
        // heading fills it.
        var bar = H * 0.065f;
        var back = Pill("my look", Kind.Plain, () => Choose(null), 0, false, close: "back");
        back.Position = new Vector2(
            room.Position.X + Along(room.Size.X, 0, back.Size.X),
            room.Position.Y + (bar - back.Size.Y) / 2);
        AddChild(back);
        var word = what switch
        {
            "throne" => "choose a throne",
            "pack" => "choose a card pack",
            _ => "choose a face",
        };
        var heading = Look.Text(word,
            new Rect2(room.Position, new Vector2(room.Size.X, bar)), Body,
            Tiles.Cobalt, HorizontalAlignment.Center, VerticalAlignment.Center, Look.Bold);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(heading);

        string[] notes = what switch
        {
            "throne" => ["the table wears it in the rounds where you are hakem",
                         "out of the king's chest and the crown's casket"],
            "pack" => ["the table is dealt in it when you are the hakem"],
            _ => [],
        };
        var tiny = Mathf.RoundToInt(H * 0.022f);
        // The bottom strip reserved for the notes is one line of tiny * 1.35 per note plus a 1%
        // gap. For example, H = 1000 gives tiny = 22, so one note reserves 22 * 1.35 + 10 = 39.7
        // px.
        var under = notes.Length * tiny * 1.35f + H * 0.01f;
        for (var at = 0; at < notes.Length; at++)
        {
            // Each note's top is the reserved strip's top plus the 1% gap plus its own line
            // offset, so the notes stack downward inside the strip.
            var note = Look.Text(notes[at],
                new Rect2(room.Position.X, room.End.Y - under + H * 0.01f + at * tiny * 1.35f,
                    room.Size.X, tiny * 1.35f), tiny, Tiles.InkSoft,
                HorizontalAlignment.Center, VerticalAlignment.Center);
            note.HorizontalAlignment = HorizontalAlignment.Center;
            // Wrapping is turned off so each note stays on a single line, and Look.Fit is given
            // the full room width for it.
            note.AutowrapMode = TextServer.AutowrapMode.Off;
            Look.Fit(note, Look.Serif, tiny, room.Size.X);
            AddChild(note);
        }
        // piles is the top of everything below the heading; the kind pills and the scroll area
        // both start here.
        var piles = room.Position.Y + bar + H * 0.012f;

        // Faces can be narrowed to one kind.
        if (what == "face" && Tiles.On)
        {
            string[] kinds = ["all", "women", "men", "animals", "legends"];
            // Each pill is at most 0.2 H wide and shrinks to share the width. With H = 1000 and a
            // 1200 px room, (1200 - 40) / 5 = 232, so size = 200, and first = (1200 - 1000 - 48) /
            // 2 = 76 centres the row.
            var size = Mathf.Min(H * 0.2f, (room.Size.X - H * 0.04f) / kinds.Length);
            var spacing = H * 0.012f;
            var first = (room.Size.X - kinds.Length * size - (kinds.Length - 1) * spacing) / 2;
            for (var at = 0; at < kinds.Length; at++)
            {
                var kind = kinds[at];
                // kind is declared inside the loop, so each closure keeps its own value. A tap
                // stores it in _facesOf and rebuilds, and the matching pill is drawn as Main.
                var pill = Pill(kind, kind == _facesOf ? Kind.Main : Kind.Plain,
                    () => { _facesOf = kind; Build(); }, size, false);
                pill.Position = new Vector2(room.Position.X + Along(room.Size.X,
                    first + at * (size + spacing), size), piles);
                AddChild(pill);
            }
            // When the pills are shown, the grid starts one pill height plus a gap lower.
            piles += Kit.Tall(H) + H * 0.016f;
        }

        // The scroll area runs from piles down to the notes strip; horizontal scrolling is off, so
        // the grid only moves vertically.
        var picked = new ScrollContainer
        {
            Position = new Vector2(room.Position.X, piles),
            Size = new Vector2(room.Size.X, room.End.Y - under - piles),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        AddChild(picked);
        // The grid is narrowed by 2.5% of H, which leaves room beside the tiles inside the scroll
        // area.
        var wide = room.Size.X - H * 0.025f;

        // One tile per choice, with whether it is the one worn.
        var laid = new List<(Vector2 box, Button control, bool mine)>();
        switch (what)
        {
            case "throne":
                foreach (var throne in Thrones.Here)
                {
                    // folder is copied into a local so the drawing and press lambdas keep this
                    // throne's folder.
                    var held = Thrones.Owns(throne.Folder);
                    var folder = throne.Folder;
                    var box = new Vector2(H * 0.19f, H * 0.208f);
                    // A throne not held is drawn greyed, with a lock on its window.
                    laid.Add((box, Choice(box, throne.Name,
                        throne.Rarity, throne.Folder == Thrones.Mine, held,
                        (on, window) =>
                        {
                            // If Thrones.Throne returns null, the tile's window is left empty.
                            var piece = Thrones.Throne(folder, false);
                            if (piece is null)
                                return;
                            var drawn = Fit(on, piece.Picture, window.GetCenter(),
                                window.Size.X, window.Size.Y, false,
                                held ? Colors.White : new Color(.5f, .5f, .5f, .6f));
                            // A held throne needs only its picture; only unheld ones go on to get
                            // the lock.
                            if (held)
                                return;
                            // scale maps the picture's own pixels to its drawn size, so the lock
                            // sits on the picture's window region and is 34% of that window's
                            // drawn width.
                            var scale = drawn.Size.X / piece.Picture.GetWidth();
                            DrawLock(on, drawn.Position + piece.Window.GetCenter() * scale,
                                piece.Window.Size.X * scale * .34f);
                        },
                        () => { Thrones.Choose(folder); Build(); },
                        Thrones.Fetch(folder, false), true, held ? Thrones.Numbered(folder) : null,
                        _fresh.Contains(folder)), throne.Folder == Thrones.Mine));
                }
                break;
            case "pack":
                // Only owned decks are listed, so every pack tile is passed as held.
                foreach (var deck in Decks.Owned())
                {
                    var box = new Vector2(H * 0.19f, H * 0.3f);
                    var pick = this.Choice(box, DeckName(deck), string.Empty,
                        deck == Decks.Mine, true,
                        (on, window) =>
                        {
                            // Each pack is previewed by its King of Hearts face; if CardArt.Face
                            // returns null, nothing is drawn.
                            var card = CardArt.Face(new Card(Suit.Hearts, Rank.King), PackOf(deck));
                            if (card is not null)
                                Fit(on, card, window.GetCenter(),
                                    window.Size.X, window.Size.Y, true);
                        },
                        () =>
                        {
                            // At a table (Wire not null) the deck is worn through WearDeck;
                            // otherwise Decks.Choose sets it locally. Tapping the worn deck does
                            // nothing.
                            if (deck == Decks.Mine)
                                return;
                            var table = Wire;
                            if (table is not null)
                                table.WearDeck(deck);
                            else
                                Decks.Choose(deck);
                            Build();
                        }, default, true, string.Empty);
                    // A deck with a non-empty name also gets a BackPage action that opens its gift
                    // page under the "good:deck." key.
                    if (deck.Length > 0)
                        BackPage.On(pick, () => GiftPage.Open(this, "good:deck." + deck, Wire));
                    laid.Add((box, pick, deck == Decks.Mine));
                }
                break;
            default:
                foreach (var head in FaceArt.Here)
                {
                    // Faces are filtered through Shown only when Tiles.On is set, which is the
                    // same condition that shows the kind pills.
                    if (Tiles.On && !Shown(head))
                        continue;
                    var box = new Vector2(H * 0.15f, H * 0.16f);
                    laid.Add((box, Choice(box, string.Empty, string.Empty,
                        head == FaceArt.Mine, true,
                        (on, window) =>
                        {
                            // outer is chosen so that the ring, drawn at outer * 1.08 - 1, fits in
                            // half the window's shorter side. For example, a 120×100 window gives
                            // outer = 50 / 1.08 ≈ 46.3, so the ring is about 49 px.
                            var outer = Mathf.Min(window.Size.X, window.Size.Y) / 2 / 1.08f;
                            // The worn face is ringed in DayCobalt and the others in Gold; the
                            // same colour is handed to DrawFaceRim.
                            var ring = head == FaceArt.Mine ? Tiles.DayCobalt : Tiles.Gold;
                            on.DrawCircle(window.GetCenter(), outer * 1.08f - 1f, ring, true, -1f, true);
                            var port = FaceArt.Of(head);
                            if (port != null)
                                Tiles.DrawInOval(on, port, window.GetCenter(),
                                    new Vector2(outer, outer));
                            Tiles.DrawFaceRim(on, window.GetCenter(), outer, outer * 1.08f - 1f, ring);
                        },
                        () => { FaceArt.Choose(head); Build(); },
                        FaceArt.Fetch(head), false, null,
                        _fresh.Contains(head)), head == FaceArt.Mine));
                }
                break;
        }

        // With no tiles, the empty scroll area stays and no grid is built.
        if (laid.Count == 0)
            return;

        var gap = H * 0.014f;
        var one = laid[0].box;
        // All tiles in one look share a box, so the first one sets the grid. Tiles per row is at
        // least 1; with wide = 775, a 150 px face box and a 14 px gap, (775 + 14) / (150 + 14) =
        // 4.8 gives 4 per row, so 10 faces make (10 + 3) / 4 = 3 rows.
        var per = Mathf.Max(1, Mathf.FloorToInt((wide + gap) / (one.X + gap)));
        var rows = (laid.Count + per - 1) / per;
        var pitch = one.Y + gap;

        // width is the number of columns actually filled, so a short list is centred; for 4 faces
        // the left margin is (775 - 600 - 42) / 2 = 66.5.
        var width = Mathf.Min(per, laid.Count);
        var left = (wide - width * one.X - (width - 1) * gap) / 2;

        // The list opens a row above the first new one, or else above the one worn.
        var grid = new Control { CustomMinimumSize = new Vector2(wide, rows * pitch) };
        picked.AddChild(grid);
        // mine ends at the last worn row, and new_ keeps the first row holding a tile marked
        // NewHere; both stay -1 when there is none.
        var mine = -1;
        var new_ = -1;
        for (var each = 0; each < laid.Count; each++)
        {
            var column = each % per;
            var row = each / per;
            laid[each].control.Position = new Vector2(
                Along(wide, left + column * (one.X + gap), one.X), row * pitch);
            grid.AddChild(laid[each].control);
            if (laid[each].mine)
                mine = row;
            if (new_ < 0 && laid[each].control.HasMeta(NewHere))
                new_ = row;
        }
        // The target is one row above the chosen row, clamped at 0; a new tile wins over the worn
        // one. With neither, max(0, -2) gives 0. For example, new_ = 3 with a 174 px pitch scrolls
        // to 348.
        var show = Mathf.RoundToInt(Mathf.Max(0, (new_ >= 0 ? new_ : mine) - 1) * pitch);
        // The scroll is set through a deferred call, after the grid has been added and laid out,
        // and it is skipped if a rebuild has freed the container in the meantime.
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(picked))
                picked.ScrollVertical = show;
        }).CallDeferred();
    }

    /// <summary>
    /// A tile to choose by: its picture, name and rarity. A tap chooses it
    /// while it is held and not already worn.
    /// </summary>
    private Button Choice(Vector2 size, string name, string rarity,
        bool mine, bool held, Action<CanvasItem, Rect2> picture, Action press,
        Fetch what = default, bool framed = true, string? under = null,
        bool fresh = false)
    {
        var control = Bare(size);
        // The worn tile is never marked new, so it gets neither NewHere nor the new badge; its
        // corner carries the worn mark instead.
        fresh &= !mine;
        if (fresh)
            control.SetMeta(NewHere, true);
        if (!held)
            Pointer.Still(control);
        var face = new Brought
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Size = size,
            What = what,
            Paint = (on, at) =>
            {
                // The tile is a card; the worn one is ringed in gold and carries the worn mark.
                var card = new Rect2(Vector2.Zero, at).Grow(-1f);
                Kit.DrawCard(on, card, H, mine);
                if (mine && framed)
                    on.DrawStyleBox(Look.Ring(Tiles.Gold, Mathf.Max(2f, H * 0.004f), H * 0.018f, 0f), card);
                var nameSize = Mathf.RoundToInt(H * 0.022f);
                var underSize = Mathf.RoundToInt(H * 0.018f);
                // under replaces the rarity line when given; whether under is null also decides
                // the colour of that line below.
                var below = under ?? rarity;
                // Height is reserved for each text line present. With H = 1000, a name (22 * 1.3 =
                // 28.6) and a rarity (18 * 1.3 = 23.4) on a 190×208 box leave a picture window of
                // 166×132 after the 12 px inset.
                var words = (name.Length > 0 ? nameSize * 1.3f : 0f) + (below.Length > 0 ? underSize * 1.3f : 0f);
                var inset = H * 0.012f;
                picture(on, new Rect2(inset, inset, at.X - inset * 2f, at.Y - inset * 2f - words));
                // The text is written from the bottom up: the rarity or count line first, then the
                // name above it.
                var line = at.Y - inset;
                if (below.Length > 0)
                {
                    // A number held is written plainly; a rarity in its own colour.
                    var colour = under is null ? ShopView.RarityColour(rarity) : Tiles.InkSoft;
                    PatoqView.Write(on, Look.Serif, Words.T(below), underSize, colour, inset, at.X - inset * 2f, line - underSize * 0.3f, HorizontalAlignment.Center, false);
                    line -= underSize * 1.3f;
                }
                // The name's size comes from Look.Fits for the inner width, and it is written in
                // softer ink when the item is not held.
                if (name.Length > 0)
                    PatoqView.Write(on, Look.Bold, name, Look.Fits(Look.Bold, name, nameSize, at.X - inset * 2f), held ? Tiles.Ink : Tiles.InkSoft, inset, at.X - inset * 2f, line - nameSize * 0.3f, HorizontalAlignment.Center, false);
                // The mark's corner is mirrored for right-to-left text: 19.2 px in from the left
                // edge instead of the right.
                var corner = new Vector2(Words.Rtl ? H * 0.012f * 1.6f : at.X - H * 0.012f * 1.6f, H * 0.012f * 1.6f);
                if (mine)
                    Kit.DrawWorn(on, corner, H * 0.018f);
                else if (fresh)
                    DrawNew(on, corner, H * 0.011f);
            },
        };
        control.AddChild(face);
        // Only a held, unworn tile reacts to a press, so tapping a locked or already worn tile
        // does nothing.
        if (held && !mine)
            control.Pressed += press;
        return control;
    }

    /// <summary>
    /// The badges the account has, the worn ones first, and a button to all
    /// of them. With none there is one sample badge in the middle.
    /// </summary>
    private void AddBadges(Rect2 room)
    {
        // Badges need an account, so a guest sees a sign-in prompt instead.
        if (!Session.SignedIn)
        {
            AddGuest(room, "badges are kept on your account: sign in first");
            return;
        }

        // Without a connection, the worn seals from Session are listed with no value and no chest.
        var sash = Wire?.Sash;
        var bold = Mathf.RoundToInt(H * 0.04f);
        var collect = Pill("see them all", Kind.Main, () => EmitSignal(SignalName.MyBadges), H * 0.4f, true);

        var seals = new List<(string id, int step, long? value, bool chest)>();
        if (sash is null)
            seals.AddRange(Session.SealsWorn.Select(seal =>
                (seal.Name, seal.No, (long?)null, false)));
        else
        {
            // Badges at step 0 are left out, and the chest flag is set when ChestToTake finds a
            // chest for the chests already asked.
            var wears = sash.Wears.Select(badge => badge.Id).ToList();
            var asked = Session.BadgeChestsAsked;
            // Worn badges come first in worn order; unworn ones give IndexOf -1 and are sorted after
            // them, then by kept, step and last step.
            seals.AddRange(sash.Badges
                .Where(badge => badge.Step > 0)
                .OrderBy(badge => wears.IndexOf(badge.Id) is var place && place >= 0 ? place : int.MaxValue)
                .ThenByDescending(badge => badge.Capped)
                .ThenByDescending(badge => badge.Step)
                .ThenByDescending(badge => badge.Steps.Length == 0 ? 0 : badge.Steps[^1])
                .Select(badge => (badge.Id, badge.Step, (long?)badge.Value,
                    sash.ChestToTake(badge.Id, asked) != null)));
        }

        var title = room.Position.Y + H * 0.03f;
        // With no badges, the sample badge is sized 0.15 H in radius and opens the same list as
        // the button.
        if (seals.Count == 0)
        {
            // Nothing in it: one sample badge in the middle, a line under it.
            var r = H * 0.15f;
            var control = Bare(new Vector2(r * 2, r * 2));
            control.Position = new Vector2(room.Position.X + room.Size.X / 2 - r,
                title);
            control.TooltipText = Words.T("see them all");
            var sample = new Drawn
            {
                MouseFilter = MouseFilterEnum.Ignore,
                Size = control.Size,
                Paint = (on, size) => BadgeArt.Draw(on, size / 2, r, string.Empty, 0),
            };
            control.AddChild(sample);
            control.Pressed += () => EmitSignal(SignalName.MyBadges);
            AddChild(control);

            var note = new Drawn
            {
                Position = new Vector2(room.Position.X, title + r * 2),
                Size = new Vector2(room.Size.X, bold * 2f),
                MouseFilter = MouseFilterEnum.Ignore,
                Paint = (on, size) => on.DrawString(Look.Serif, new Vector2(0, bold * 1.3f),
                    Words.T("your winnings are kept here, and put on"),
                    HorizontalAlignment.Center, size.X, bold, Tiles.InkSoft),
            };
            AddChild(note);

            collect.Position = new Vector2(
                room.Position.X + (room.Size.X - collect.Size.X) / 2,
                title + r * 2 + bold * 2f + H * 0.05f);
            AddChild(collect);
            return;
        }

        // The biggest badge that lets all of them stand in their rows, no
        // smaller than a finger can still tap.
        var named = Mathf.RoundToInt(H * (seals.Count <= 3 ? .03f : .023f));
        var label = named * 1.6f;
        var gap = H * .014f;
        var space = H * .035f;
        // Each badge's cell is 2.4 radii wide. Below, diameter holds the radius the badges are
        // drawn with.
        const float plaque = 2.4f;
        title = room.Position.Y + H * .02f;
        var respect = H * .062f;
        // cap is the largest radius allowed: bigger for one badge, then for up to three.
        var cap = H * (seals.Count == 1 ? .15f : seals.Count <= 3 ? .115f : .1f);
        // The radius that lets this many rows, each a badge, its name and a gap, stand above the
        // button.
        float Tall(int count) => ((room.End.Y - title - space - collect.Size.Y) / count - label - gap) / 2;

        var rows = 1;
        // Rows grow up to 3 while one more row still leaves a radius of at least respect. In the
        // example, Tall(2) ≈ 100.8 passes, but Tall(3) ≈ 58.8 is below 62, so rows = 2.
        for (; rows < 3 && Tall(rows + 1) >= respect; rows++)
        {
        }

        var wide = 1;
        var diameter = 0f;
        // Each row count up to rows is tried, taking the smallest of cap, the height limit and the
        // width per column; more rows win only if they grow the radius by over half a pixel. For 5
        // badges on 800 px with cap 100, one row gives 800 / 12 ≈ 66.7 and two rows give min(100,
        // 100.8, 111) = 100, so wide = 2 and there are 3 columns.
        for (var want = 1; want <= rows; want++)
        {
            var per = Mathf.Min(cap, Mathf.Min(Tall(want),
                room.Size.X / (Mathf.CeilToInt((float)seals.Count / want) * plaque)));
            if (per <= diameter + .5f)
                continue;
            diameter = per;
            wide = want;
        }
        var columns = Mathf.CeilToInt((float)seals.Count / wide);
        // If even the best fit is below the tap size, all rows are used and as many columns as the
        // width allows at that size; the radius then grows back to what those columns leave room
        // for.
        if (diameter < respect)      // too small to tap: fewer, bigger badges
        {
            wide = rows;
            diameter = Mathf.Min(respect, Tall(wide));
            columns = Mathf.Max(1, (int)Math.Floor(room.Size.X / (diameter * plaque)));
            diameter = Mathf.Max(diameter, Mathf.Min(Tall(wide), room.Size.X / (columns * plaque)));
        }

        var cell = diameter * 2 + label + gap;
        // Badges beyond rows × columns are not drawn here; the see-them-all button reaches the
        // rest.
        var counted = Math.Min(seals.Count, wide * columns);
        for (var at = 0; at < counted; at++)
        {
            var badge = seals[at].id;
            var step = seals[at].step;
            var value = seals[at].value;
            var chest = seals[at].chest;
            var worn = sash is not null && sash.IsWorn(badge);
            // whose is the row and on is the count in that row, so a short last row is centred on
            // its own. With 5 badges in 3 columns, the second row has 2.
            var whose = at / columns;
            var on = Math.Min(columns, counted - whose * columns);
            var along = at % columns;
            var r = diameter;
            var left = room.Position.X + room.Size.X / 2 - r * plaque * (on - 1) / 2;
            var control = Bare(new Vector2(r * plaque, r * 2 + label));
            // In right-to-left text, each row's order is mirrored.
            control.Position = new Vector2(left + r * plaque * (Words.Rtl ? on - 1 - along : along) - r * plaque / 2,
                title + whose * cell);
            control.TooltipText = BadgeArt.Name(badge);
            var face = new Brought
            {
                MouseFilter = MouseFilterEnum.Ignore,
                Size = control.Size,
                What = BadgeArt.Fetch(badge, step),
                Paint = (on, size) =>
                {
                    // The badge is centred at the top of its control, and its name is written
                    // below the circle.
                    var c = new Vector2(size.X / 2, r);
                    var under = BadgeArt.Name(badge);
                    if (chest)
                        BadgeArt.DrawChestGlow(on, c, r);
                    BadgeArt.Draw(on, c, r, badge, step, value);
                    PatoqView.Write(on, Look.Bold, under, named, Tiles.Ink, 0, size.X, r * 2 + label * 0.7f, HorizontalAlignment.Center, false);
                    var shown = r + 1f;
                    // A badge with a chest gets a faint gold ring just outside it, and a worn
                    // badge gets a thicker cobalt ring further out.
                    if (chest)
                        on.DrawArc(c, shown, 0, Mathf.Tau, 48,
                            new Color(Tiles.Gold.R, Tiles.Gold.G, Tiles.Gold.B, .45f), 2, true);
                    if (worn)
                        on.DrawArc(c, r + 2.5f, 0, Mathf.Tau, 48, Tiles.Cobalt, 3, true);
                },
            };
            control.AddChild(face);
            // Faces with a chest to take are collected in _glowing.
            if (chest)
                _glowing.Add(face);
            // Hovering lifts the picture by 0.6% of H, and leaving puts it back.
            control.MouseEntered += () => face.Position = new Vector2(0, -H * 0.006f);
            control.MouseExited += () => face.Position = Vector2.Zero;
            control.Pressed += () => OpenBadge(badge);
            AddChild(control);
        }
        // plates is the bottom of the last row drawn. The button sits space below it, but never
        // below the room.
        var plates = title + (Mathf.CeilToInt((float)counted / columns) - 1) * cell
                + diameter * 2 + label;
        collect.Position = new Vector2(
            room.Position.X + (room.Size.X - collect.Size.X) / 2,
            Mathf.Min(plates + space, room.End.Y - collect.Size.Y));
        AddChild(collect);
    }

    /// <summary>
    /// Opens the badge named, or the one worn when no name is given.
    /// </summary>
    private void OpenBadge() => OpenBadge(null);

    /// <summary>
    /// Signing in comes first. With no name and no worn seal, the full badge list opens instead.
    /// Otherwise the badge is stored in _badge, the sash is asked for over the connection (or
    /// through AskedTheHouse without one), and the page rebuilds.
    /// </summary>
    private void OpenBadge(string? badge)
    {
        if (!Session.SignedIn)
        {
            EmitSignal(SignalName.SignIn);
            return;
        }
        var its = badge ?? Session.SealWorn?.Name;
        if (its is null)
        {
            EmitSignal(SignalName.MyBadges);
            return;
        }
        _badge = its;
        if (Wire is null)
            EmitSignal(SignalName.AskedTheHouse);
        else
            Wire.AskSash();
        Build();
    }

    /// <summary>
    /// Centres a grey hint in the upper part of the room, with a sign-in pill below it.
    /// </summary>
    private void AddGuest(Rect2 room, string why)
    {
        var hint = Look.Text(why,
            new Rect2(room.Position.X + room.Size.X * .1f, room.Position.Y + H * .1f,
                room.Size.X * .8f, H * .12f), Body,
            Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Center);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(hint);
        var sign = Pill("sign in", Kind.Main, () => EmitSignal(SignalName.SignIn), H * 0.34f, true);
        sign.Position = new Vector2(room.Position.X + (room.Size.X - sign.Size.X) / 2,
            room.Position.Y + H * 0.26f);
        AddChild(sign);
    }

    private void AddMyGames(Rect2 room)
    {
        // When the door game maps to a card game, only its games are counted; otherwise every past
        // game is. A null count, including when there is no connection, shows the waiting note.
        var onThis = Wire?.CardGameOf(Session.DoorGame);
        var count = onThis is null ? Wire?.Behind?.Count : Wire?.BehindAt(onThis)?.Count;
        if (count is null)
        {
            AddWaiting(room, "asking the house for your games");
            return;
        }
        if (count > 0)
        {
            if (onThis is null)
                LayGames(room, Wire!.Behind!);
            else
                LayOtherGames(room, Wire!.BehindAt(onThis), onThis);
            return;
        }
        var hint = Look.Text("no online game behind you yet: coin tables, your circles' tables and tournament tables are written here",
            new Rect2(room.Position.X + room.Size.X * .1f, room.Position.Y + H * .1f,
                room.Size.X * .8f, H * .12f), Body,
            Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Center);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(hint);
    }

    /// <summary>
    /// The past games in one column; a sitter opens when signed in or on the
    /// sample page.
    /// </summary>
    private void LayGames(Rect2 room, IEnumerable<PastGame> games)
    {
        // The list is copied only when it cannot already be indexed, because the row builder reads
        // it by position.
        var all = games as IReadOnlyList<PastGame> ?? games.ToArray();
        // A sitter can be opened only when signed in or on the sample page, and only for a
        // positive account; otherwise the row gets null and the sitter is not opened.
        LayGames(room, all.Count, (at, wide) => LadderView.Played(all[at], wide, H,
            sitter => (Session.SignedIn || _sample) && sitter.Account > 0
                ? () => OpenPlayed(sitter) : null));
    }

    private void LayOtherGames(Rect2 room, IReadOnlyList<GameBehind> games, string game) =>
        LayGames(room, games.Count, (at, wide) => LadderView.Played(games[at], game, wide, H,
            sitter => (Session.SignedIn || _sample) && sitter.Account > 0
                ? () => OpenPlayed(sitter, game) : null));

    /// <summary>
    /// The games in a scrolling column, as many as are shown so far, with a
    /// button for more below them.
    /// </summary>
    private void LayGames(Rect2 room, int count, Func<int, float, Control> lay)
    {
        var all = Enumerable.Range(0, count).ToList();

        var scroll = new ScrollContainer
        {
            Position = room.Position, Size = room.Size,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        var wide = room.Size.X - H * .025f;
        var column = new VBoxContainer { CustomMinimumSize = new Vector2(wide, 0) };
        column.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * .014f));
        column.LayoutDirection = Words.Rtl ? LayoutDirectionEnum.Rtl : LayoutDirectionEnum.Ltr;

        // Only the first _shown games are built; the more pill appears only while some are left.
        var laid = Math.Min(_shown, all.Count);
        for (var at = 0; at < laid; at++)
            column.AddChild(lay(all[at], wide));
        if (laid < all.Count)
        {
            var foot = new CenterContainer
            {
                CustomMinimumSize = new Vector2(wide, H * .085f),
                MouseFilter = MouseFilterEnum.Pass,
            };
            // ButtonDown comes before the press, so from records _shown when the button goes down,
            // and the press widens the list by GamesAtATime from there.
            var from = 0;
            var more = Pill("more games", Kind.Plain, () =>
            {
                _shown = from + GamesAtATime;
                Build();
            }, 0, false);
            more.CustomMinimumSize = more.Size;
            more.MouseFilter = MouseFilterEnum.Pass;
            more.ButtonDown += () => { from = _shown; };
            foot.AddChild(more);
            column.AddChild(foot);
        }
        scroll.AddChild(column);
        AddChild(scroll);
        // The scroll area is kept in _games, and its last offset, _scrolled, is put back after
        // layout, skipped if the container is already freed.
        _games = scroll;
        var to = _scrolled;
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(scroll))
                return;
            scroll.ScrollVertical = to;
        }).CallDeferred();
    }

    // The games of one group, under a head that names or counts them.
    private void AddGames(Rect2 room, IReadOnlyList<PastGame> behind,
        (string label, string lead, Func<PastGame, int> count) group)
    {
        // Only games where the group counts something are listed. The "games" group is headed by
        // the count of every game behind, and the others by their lead and the summed count;
        // AddGamesHead hands back the room left below the head.
        var played = behind.Where(game => group.count(game) > 0).ToArray();
        AddGamesHead(room, group.label == "games"
            ? Words.T("your last {0} online games", behind.Count)
            : Words.T(group.lead) + " · " + Words.Grouped(played.Sum(group.count)), out var rest);
        LayGames(rest, played);
    }
}
