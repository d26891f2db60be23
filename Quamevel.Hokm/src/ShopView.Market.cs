/*
 * Draws the shop's player-to-player auction pages into the panel on each Build: the auction list
 * with its search row, a locked screen, the seller's own wares, and one picture's story.
 * ShelfAuctions is the entry point and picks one page from the fields _selling, _reading and
 * _arming, which the buttons set before calling Build again. Bids, listings and take-backs go to
 * the WiredTable; when _sample is set, matching lines are fed through Overhear instead, as if the
 * house had sent them. Any button that spends or gives up something arms on the first tap and acts
 * on the second.
 */
using Godot;
using Quamevel.Hokm.Net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace Quamevel.Hokm;

public partial class ShopView
{
    /// <summary>
    /// Opens a chest and reports what spilled from it. When the chest being opened is the free one
    /// and the launch arguments carry "--turn-into N", the N-th laid chest is reported in its
    /// place, provided N parses and is below the laid count; otherwise the chest passed in is used.
    /// </summary>
    internal static void SampleOpen(SceneTree tree, WiredTable wire, Boxed chest)
    {
        var a = Launch.Said;
        var demo = Array.IndexOf(a, "--turn-into");
        var laid = Kiosk.Laid(wire.Chests);
        // True only when a free chest exists and it is this very chest, compared by Id.
        var free = Kiosk.Free(wire.Chests) is { } f && f.Id == chest.Id;
        var came = free && demo >= 0 && int.TryParse(a.ElementAtOrDefault(demo + 1), out var to) && to < laid.Length
            ? laid[to] : chest;
        // The purse change and the spill report wait 1.1 seconds, and both run together inside the
        // timer callback.
        tree.CreateTimer(1.1).Timeout += () =>
        {
            // The coins are the midpoint of the chest's range, for example a Least of 100 and a
            // Most of 300 give 200.
            var value = (came.Least + came.Most) / 2;
            Session.Purse = Session.Purse.GetValueOrDefault() + value;
            var things = new[] { "hokm.back.simorgh", "hokm.throw.tea" };
            // Each flag is prepended in turn, so with all three set the order is flourish, table,
            // back, then the two fixed goods.
            if (a.Contains("--spill-back")) things = things.Prepend("back.japan.koi").ToArray();
            if (a.Contains("--spill-table")) things = things.Prepend("table.garden").ToArray();
            if (a.Contains("--spill-flourish")) things = things.Prepend("flourish.dragon@QH").ToArray();
            // The count of chests still waiting drops by one when the free chest was used, and is
            // held at zero so it never goes negative.
            wire.Overhear(Lines.Spilled(came.Id, value, Math.Max(0, wire.ChestsWaiting - (free ? 1 : 0)), things));
        };
    }

    /// <summary>Players sell to players, by auction.</summary>
    void ShelfAuctions(WiredTable wire)
    {
        // The market is asked again only outside _sample, and only when it has never been asked or
        // the last ask was more than 20 seconds ago. Typing in the finder also resets
        // _marketAsked, which pushes the next ask back.
        var now = Time.GetTicksMsec();
        // reading the hall does not count: only a tap does, so a rank rising later shows at once
        if (!_sample && (_marketAsked == 0 || now - _marketAsked > 20_000)) { _marketAsked = now; wire.AskMarket(); }
        if (AuctionsShut(wire)) { ShelfShut(wire); return; }
        if (_selling) { ShelfWares(wire); return; }
        // This runs once per view. With "--market-story", it opens the first numbered auction's
        // story straight away.
        if (!_storyFlagTaken && _sample && Launch.Said.Contains("--market-story") && wire.Auctions is { Count: > 0 })
            _reading = wire.Auctions.First(static each => each.No > 0);
        // Set even when the flag is absent, so a later Build never forces the story open again
        // after the player goes back.
        _storyFlagTaken = true;
        if (_reading is { } story) { ShelfStory(wire, story); return; }
        var open = wire.Auctions ?? Array.Empty<AuctionSaid>();
        var top = Heading(Words.T("players sell to players, by auction"),
            wire.MarketNews ?? Words.T("a bid's coins are held until somebody bids higher · tap a picture for its story"));
        // Finder draws the search row under the heading and returns the y at which the cards may
        // start.
        top = Finder(top, open.Count);
        var found = Found(open);
        // Card 0 is always the sell card, so auction i sits at card i + 1. For example, with three
        // found auctions, four cards are drawn.
        Cards(found.Count + 1, top, (i, size) => i == 0
            ? SellCard(wire, size) : AuctionCard(wire, found[i - 1], size));
    }

    /// <summary>Shut until the auctions have been heard of and the player, signed in, stands at the
    /// market's rank or above.</summary>
    bool AuctionsShut(WiredTable wire)
    {
        // When _sample is set, the lock shows only when "--market-shut" is passed, whatever the
        // rank or sign-in.
        if (_sample) return Launch.Said.Contains("--market-shut");
        // Not yet heard from the house (Auctions is null), signed out, or ranked below MarketRank:
        // any one of these keeps the market locked.
        return wire.Auctions is null || !Session.SignedIn
            || MarketRankOfMine(wire) < wire.MarketRank;
    }

    /// <summary>
    /// The table's rank is preferred over the session's. The step is mapped through LadderLines to
    /// its first item, and a missing rank counts as 0.
    /// </summary>
    static int MarketRankOfMine(WiredTable wire)
        => (wire.Rank ?? Session.Rank)?.Step is { } step ? Quamevel.Hokm.Net.LadderLines.Of(step).Item1 : 0;

    void ShelfShut(WiredTable wire)
    {
        // Clearing these means that when the lock lifts, the next Build lands on the auction list
        // rather than a stale sell page or story.
        _selling = false;
        _reading = null;
        // Both indexes are clamped into RankMark.Names, so a rank outside the table's range shows
        // the nearest name instead of failing.
        var needs = Words.T(RankMark.Names[Math.Clamp(wire.MarketRank, 0, RankMark.Names.Length - 1)]);
        // With _sample set, the player is shown as one rank below the market's, so the "you are"
        // line has something to say.
        var holds = Words.T(RankMark.Names[Math.Clamp(_sample
            ? wire.MarketRank - 1 : MarketRankOfMine(wire), 0, RankMark.Names.Length - 1)]);
        // The subtitle is dropped while auctions have not been heard of. It names both ranks for a
        // signed-in player, and otherwise only asks for sign-in.
        var bottom = Heading(Words.T("the auctions are locked"), wire.Auctions is null && !_sample ? null
            : (Session.SignedIn || _sample) ? Words.T("they open at {0}: you are {1} now", needs, holds)
            : Words.T("they open at {0}, for whoever has signed in", needs));
        var panel = Panel;
        var bodkin = H * 0.075f;
        // The overlay covers the panel but ignores the mouse. The lock is centred across, and
        // halfway down between the heading's bottom and the panel's foot, in panel-local
        // coordinates.
        AddChild(new Drawn
        {
            Position = panel.Position,
            Size = panel.Size,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            // a lock, not a paragraph of method: the one word above it already says what it is
            Paint = (on, s) => DoorView.DrawLock(on, new(s.X / 2, (bottom - panel.Position.Y + s.Y) / 2), bodkin),
        });
    }

    /// <summary>
    /// Keeps the auctions that pass every active filter at once: kind, numbered only (No above 0),
    /// and mine only (Mine not '-').
    /// </summary>
    List<AuctionSaid> Found(IReadOnlyList<AuctionSaid> all)
    {
        // Runs of spaces give no empty words, so a blank box filters nothing.
        var words = _marketFind.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Each typed word must appear somewhere, ignoring case, in the displayed name, seller or
        // good key. For example, "koi kaveh" keeps only an auction that matches both.
        var seen = all.Where(auction =>
            (_marketKind.Length == 0 || KindOf(auction.Good) == _marketKind)
            && !(_marketNumbered && auction.No <= 0)
            && !(_marketMine && auction.Mine == '-')
            && (words.Length == 0 || words.All(word =>
                $"{WiredTable.Named(auction.Good, auction.No)} {auction.Seller} {auction.Good}"
                    .Contains(word, StringComparison.OrdinalIgnoreCase))));
        // cheapest means the coins, ending first means the time
        var ordered = _marketCheap
            ? seen.OrderBy(static auction => auction.Next).ThenBy(static auction => auction.Ends)
            : seen.OrderBy(static auction => auction.Ends);
        return ordered.ToList();
    }

    /// <summary>The search row: a box to find by name and chips for the kinds and the order; returns where
    /// the cards may start.</summary>
    float Finder(float top, int many)
    {
        var panel = Panel;
        var gap = H * 0.01f;
        var width = Panel.Size.X - H * 0.12f;
        // The chip labels, in drawing order: one per market kind, then numbered, mine, and the
        // order chip, whose label shows the current order.
        var all = MarketKinds.Select(kind => Words.T(kind.Item2))
            .Concat(new[] { Words.T("numbered"), Words.T("mine"), Words.T(_marketCheap ? "cheapest first" : "ending first") }).ToArray();
        var high = Kit.Tall(H) * 0.8f;
        var x = panel.Position.X + H * 0.06f;
        var room = panel.Size.X - H * 0.12f;
        var bar = new MarketBar { view = this, gap = gap, x = x, room = room, top = top };
        // Shrinks the row height until the box and every chip fit on one line, for at most six
        // passes. Each pass cuts by the overflow ratio but never below 0.7: needing 1250 in 1000
        // scales by 0.8, while needing 2000 scales only by 0.7.
        for (int guard = 0; guard < 6; guard++)
        {
            // The box takes a fifth of the width, plus four gaps, plus every chip at this height.
            bar.high = high;
            float needed = width * 0.2f + gap * 4 + all.Sum(bar.Measure);
            if (needed <= width) break;
            high *= Math.Max(0.7f, width / needed);
        }
        bar.high = high;
        // The field's text size follows the final row height, at 42% of it.
        var teeth = Godot.Mathf.RoundToInt(high * 0.42f);
        var finder = Kit.Field(Words.T("find by name"), H, teeth);
        finder.Text = _marketFind;
        finder.Size = new(room * 0.2f, high);
        // In right-to-left languages the box sits at the right end of the row.
        finder.Position = new(Words.Rtl ? x + room - finder.Size.X : x, top);
        finder.TextSubmitted += bar.Searched;
        // Filtering on every keystroke is only wired where there is no virtual keyboard. Elsewhere
        // the list changes only when the text is submitted.
        if (!DisplayServer.HasFeature(DisplayServer.Feature.VirtualKeyboard))
        {
            finder.TextChanged += typed => { _marketAsked = Time.GetTicksMsec(); bar.Searching(typed); };
        }
        AddChild(finder);
        // Each Build makes a new field, so focus and the caret are put back at the end of the text
        // while the player is typing.
        if (_marketTyping) { finder.GrabFocus(); finder.CaretColumn = finder.Text.Length; }
        // The chips follow the box along the row; each press rebuilds the list.
        bar.at = room * 0.2f + gap * 2;
        foreach (var (key, label) in MarketKinds)
            bar.Toggle(label, _marketKind == key, new KindChoice { key = key, bar = bar }.Choose);
        // Two extra gaps separate the kind chips from the three filter and order chips.
        bar.at += gap * 2;
        bar.Toggle("numbered", _marketNumbered, bar.FlipNumbered);
        bar.Toggle("mine", _marketMine, bar.FlipMine);
        bar.Toggle(_marketCheap ? "cheapest first" : "ending first", _marketCheap, bar.FlipCheap);
        // Cards start one row height plus 2% of H below the row's top.
        return top + high + H * 0.02f;
    }

    /// <summary>The part before the dot: what a good is, whatever its number.</summary>
    static string KindOf(string good) => good.Split('.')[0];

    /// <summary>
    /// Builds the key held in _arming, for example "market:bid:42". There is a single field, so
    /// arming one button disarms every other.
    /// </summary>
    static string Armed(string what, long id) => $"market:{what}:{id}";

    /// <summary>
    /// The first card of the list. It counts the player's sellable wares and opens the sell page.
    /// </summary>
    Control SellCard(WiredTable wire, Vector2 size)
    {
        var mine = wire.Wares?.Count ?? 0;
        var pill = PillHigh(size);
        var card = CardFace(size, Shelved("goods/back"), 0.5f, (on, s) =>
        {
            var about = Godot.Mathf.RoundToInt(Godot.Mathf.Min(H * 0.032f, s.Y * 0.065f));
            var bold = Words.T("sell something of yours");
            PatoqView.Write(on, Look.Bold, bold, Look.Fits(Look.Bold, bold, about, s.X * 0.88f),
                Tiles.Cobalt, s.X * 0.06f, s.X * 0.88f, s.Y * 0.63f + about * 0.5f, HorizontalAlignment.Center);
            var lines = Godot.Mathf.RoundToInt(about * 0.72f);
            // Signed out (and _sample unset) takes precedence over the count. Zero wares reads as
            // nothing sellable.
            var said = !Session.SignedIn && !_sample ? Words.T("sign in first")
                : mine == 0 ? Words.T("nothing of yours can be sold just now")
                : Words.T("{0} things of yours can be sold", mine);
            PatoqView.Write(on, Look.Serif, said, Look.Fits(Look.Serif, said, lines, s.X * 0.88f),
                Tiles.InkSoft, s.X * 0.06f, s.X * 0.88f, s.Y * 0.71f + lines * 0.5f, HorizontalAlignment.Center);
        });
        // The button is off with no wares. Otherwise it switches to the wares page and drops any
        // half-made confirmation.
        Foot(card, PillButton(new(size.X * 0.84f, pill), mine == 0 ? Pill.Off : Pill.Plain,
            Words.T("choose"), false, mine == 0 ? null : () => { _selling = true; _arming = null; Build(); }), 0);
        return card;
    }

    Control AuctionCard(WiredTable wire, AuctionSaid auction, Vector2 size)
    {
        var pill = PillHigh(size);
        // Whole minutes left, rounded down and never below zero: 150 seconds left shows as 2, and
        // a past end shows as 0.
        var left = Math.Max(0, (int)((auction.Ends - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 60));
        var card = CardFace(size, Good(auction.Good, KindOf(auction.Good)), 0.5f, (on, s) =>
        {
            var about = Godot.Mathf.RoundToInt(Godot.Mathf.Min(H * 0.032f, s.Y * 0.065f));
            var name = WiredTable.Named(auction.Good, auction.No);
            PatoqView.Write(on, Look.Bold, name, Look.Fits(Look.Bold, name, about, s.X * 0.88f),
                auction.No > 0 ? LimitedColour : Tiles.Cobalt, s.X * 0.06f, s.X * 0.88f, s.Y * 0.61f + about * 0.5f, HorizontalAlignment.Center);
            var lines = Godot.Mathf.RoundToInt(about * 0.74f);
            var going = auction.Top > 0
                ? Words.T("highest bid {0}, {1} bids", Words.Grouped(auction.Top), auction.Bids)
                : Words.T("starts at {0}, no bid yet", Words.Grouped(auction.Start));
            PatoqView.Write(on, Look.Serif, going, Look.Fits(Look.Serif, going, lines, s.X * 0.9f),
                Tiles.Ink, s.X * 0.05f, s.X * 0.9f, s.Y * 0.68f + lines * 0.5f, HorizontalAlignment.Center);
            var ending = Words.T("ends in {0}", Kiosk.Soon(left));
            PatoqView.Write(on, Look.Serif, ending, Look.Fits(Look.Serif, ending, lines, s.X * 0.9f),
                Tiles.InkSoft, s.X * 0.05f, s.X * 0.9f, s.Y * 0.74f + lines * 0.5f, HorizontalAlignment.Center);
        });
        // A flat, invisible button over the top 58% of the card, the picture, so tapping the image
        // opens its story. The empty hover and pressed styles keep it from drawing anything.
        var picture = new Button { Flat = true, Position = Vector2.Zero, Size = new(size.X, size.Y * 0.58f), FocusMode = Control.FocusModeEnum.None };
        picture.AddThemeStyleboxOverride("hover", new StyleBoxEmpty());
        picture.AddThemeStyleboxOverride("pressed", new StyleBoxEmpty());
        // The story page is shown at once with "asking the house" until a reply for this auction's
        // Id arrives. With _sample set, the tales are fed in right away.
        picture.Pressed += () => { _reading = auction; _arming = null; if (_sample) SampleStory(wire, auction); else wire.AskStory(auction.Id); Build(); };
        card.AddChild(picture);
        var pillSize = new Vector2(size.X * 0.84f, pill);
        // 's' marks the player's own listing. It can be taken back only while nobody has bid, and
        // with a bid it shows a disabled pill.
        if (auction.Mine == 's')
        {
            if (auction.Bids > 0) { Foot(card, PillButton(pillSize, Pill.Mine, Words.T("being bid on"), false, null), 0); return card; }
            // The first tap arms this listing's take-back and relabels the pill. Only a second tap
            // on the same armed key sends Unsell.
            var taking = _arming == Armed("back", auction.Id);
            Foot(card, PillButton(pillSize, wire.MarketBusy ? Pill.Off : Pill.Plain,
                taking ? Words.T("tap again") : Words.T("take it back"), false,
                wire.MarketBusy ? null : () =>
                {
                    if (!taking)
                    {
                        _arming = Armed("back", auction.Id);
                        Build();
                        return;
                    }
                    _arming = null;
                    if (_sample) SampleMarket(wire, Quamevel.Hokm.Net.MarketLines.Unsold(auction.Id, auction.Good, auction.No));
                    else wire.Unsell(auction.Id);
                    Build();
                }), 0);
            return card;
        }
        if (auction.Mine == 'b')
        {
            // the coins are already held, this one will not fail: nothing to arm, nothing to confirm
            Foot(card, PillButton(pillSize, Pill.Mine, Words.T("leading"), false, null), 0);
            return card;
        }
        // Any other mark is someone else's auction, and the player can bid on it.
        var armed = _arming == Armed("bid", auction.Id);
        var offer = Words.Grouped(auction.Next);
        // Bidding needs sign-in (or _sample), a market that is not busy, and a purse that is
        // either unknown or holds at least the next bid.
        var afford = (Session.SignedIn || _sample) && !wire.MarketBusy && (Session.Purse is not { } reis || reis >= auction.Next);
        Foot(card, Priced(Armed("bid", auction.Id), PillButton(pillSize, afford ? Pill.Plain : Pill.Off,
            armed ? Words.T("tap: bid {0}", offer) : Words.T("bid {0}", offer), !armed,
            !afford ? null : () =>
            {
                if (!armed) { _arming = Armed("bid", auction.Id); Build(); return; }
                _arming = null;
                // With _sample set, the purse drops by the bid and the auction comes back led by
                // the player. The next bid rises by 5%, rounded up, at least 1 and capped at the
                // ceiling: 1000 gives 1050, and 10 gives 11.
                if (_sample) SampleMarket(wire, Lines.Purse(Session.Purse.GetValueOrDefault() - auction.Next),
                    Quamevel.Hokm.Net.MarketLines.Auction(auction with { Top = auction.Next, Bids = auction.Bids + 1, Mine = 'b',
                        Next = Math.Min(auction.Ceiling, auction.Next + Math.Max(1, (auction.Next * 5 + 99) / 100)) }));
                else wire.Offer(auction.Id, auction.Next);
                Build();
            })), 0);
        return card;
    }

    /// <summary>One day of a picture's life, the way it will say it.</summary>
    static string TaleSaid(MarketTale tale) => tale.What switch
    {
        "got" => Words.T("{0} got it: {1}", tale.Name, Words.T(tale.Detail switch { "bought" => "bought on the shelf", "chest" => "out of a chest", "cup" => "won at a tournament", "guide" => "a gift of Sorush", "auction" => "bought at an auction", _ => "given" })),
        "listed" => Words.T("{0} put it up for auction", tale.Name),
        "sold" => Words.T("sold to {0} for {1}", tale.Name, long.TryParse(tale.Detail, out var reis) ? Words.Grouped(reis) : tale.Detail),
        "returned" => Words.T("it went back to {0}", tale.Name),
        _ => Words.T("it left {0}", tale.Name),
    };

    /// <summary>Where a picture has been: one dated line for each hand it passed through, the latest
    /// last.</summary>
    void ShelfStory(WiredTable wire, AuctionSaid auction)
    {
        // A story is used only when it belongs to this auction's Id, so one fetched for an earlier
        // picture is never shown here.
        var found = wire.StoryOf == auction.Id ? wire.Story : null;
        var panel = Panel;
        var top = Heading(Words.T("the story of {0}", WiredTable.Named(auction.Good, auction.No)),
            found is null ? Words.T("asking the house") : found.Count == 0 ? Words.T("nothing is written of it yet")
            : Words.T("every hand it has passed through"));
        var line = H * 0.052f;
        var teeth = Godot.Mathf.RoundToInt(H * 0.028f);
        var width = panel.Size.X * 0.8f;
        var x = panel.Position.X + (panel.Size.X - width) / 2;
        // As many lines as fit between the heading and the back button, which takes 1.3 pill
        // heights, and always at least one.
        var showing = Math.Max(1, (int)((CardsBottom - top - Kit.Tall(H) * 1.3f) / line));
        // Keeps only the latest tales when they overflow, so the newest is the last line, and the
        // one drawn in the darker ink.
        var dated = (found ?? Array.Empty<MarketTale>()).TakeLast(showing).ToArray();
        for (var i = 0; i < dated.Length; i++)
        {
            var on = dated[i];
            // the days, written the way this place writes them, and the lesser marks sit back in it
            var day = Words.Digits(on.When.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            var coin = Words.T("{0} · {1}", day, TaleSaid(on));
            // Each line is sized to fit the width on its own, so a long tale shrinks without
            // changing the others.
            AddChild(Look.Text(coin,
                new Rect2(x, top + i * line, width, line), Look.Fits(Look.Serif, coin, teeth, width),
                i == dated.Length - 1 ? Tiles.Ink : Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Center));
        }
        var tall = Kit.Tall(H) * 0.9f;
        var home = PillButton(new(H * 0.3f, tall), Pill.Plain, Words.T("go back"), false, () => { _reading = null; Build(); });
        home.Position = new(panel.Position.X + (panel.Size.X - home.Size.X) / 2, CardsBottom - tall);
        AddChild(home);
    }

    /// <summary>
    /// Feeds a four-tale history for the chosen auction: got 40 days ago (from a tournament if
    /// numbered, else a chest), listed, sold a day later, then listed by the current seller an hour
    /// ago. The count line is fed before the tales.
    /// </summary>
    static void SampleStory(WiredTable wire, AuctionSaid auction)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        SampleMarket(wire, Quamevel.Hokm.Net.MarketLines.Tales(auction.Id, 4),
            Quamevel.Hokm.Net.MarketLines.Tale(auction.Id, now - 40 * 86_400, "got", auction.No > 0 ? "cup" : "chest", "Kaveh"),
            Quamevel.Hokm.Net.MarketLines.Tale(auction.Id, now - 12 * 86_400, "listed", "-", "Kaveh"),
            Quamevel.Hokm.Net.MarketLines.Tale(auction.Id, now - 11 * 86_400, "sold", "84000", auction.Seller),
            Quamevel.Hokm.Net.MarketLines.Tale(auction.Id, now - 3600, "listed", "-", auction.Seller));
    }

    /// <summary>What a ware may start at: from its floor, each step half as much again, rounded down to two
    /// digits the way a hand writes coins, until its ceiling.</summary>
    static List<long> Starts(MarketWare ware)
    {
        // Keeps the two leading digits and zeroes the rest: 1234 becomes 1200, and 99 stays 99.
        static long Round(long coins) { var step = 1L; while (coins / step >= 100) step *= 10; return coins / step * step; }
        var starts = new List<long> { ware.Floor };
        // From a floor of 1000, each step is half as much again plus one, then rounded: 1501 gives
        // 1500, then 2200, 3300, 4900, until the ceiling caps the last step. A floor at or above
        // the ceiling leaves a single start.
        while (starts[^1] < ware.Ceiling)
        {
            var up = Math.Min(ware.Ceiling, Round(starts[^1] * 3 / 2 + 1));
            // When rounding would not climb past the last start, the ladder jumps to the ceiling,
            // so the loop always ends.
            if (up <= starts[^1]) up = ware.Ceiling;
            starts.Add(up);
        }
        return starts;
    }

    /// <summary>
    /// The sell page: card 0 leads back to the auction list, and each ware follows at index i + 1.
    /// </summary>
    void ShelfWares(WiredTable wire)
    {
        var ours = wire.Wares ?? Array.Empty<MarketWare>();
        var top = Heading(Words.T("what do you put up?"), wire.MarketNews ?? Words.T(
            "the house keeps it until the auction is over: you may take it back while nobody has bid"));
        Cards(ours.Count + 1, top, (i, size) => i == 0 ? BackToAuctions(size) : WareCard(wire, ours[i - 1], size));
    }

    Control BackToAuctions(Vector2 size)
    {
        var plain = PillHigh(size);
        var card = CardFace(size, Shelved("goods/back"), 0.5f, (on, s) =>
        {
            var about = Godot.Mathf.RoundToInt(Godot.Mathf.Min(H * 0.032f, s.Y * 0.065f));
            var said = Words.T("the auctions");
            PatoqView.Write(on, Look.Bold, said, Look.Fits(Look.Bold, said, about, s.X * 0.88f),
                Tiles.Cobalt, s.X * 0.06f, s.X * 0.88f, s.Y * 0.63f + about * 0.5f, HorizontalAlignment.Center);
        });
        // Leaving the sell page also disarms any pending sell, so coming back needs two taps
        // again.
        Foot(card, PillButton(new(size.X * 0.84f, plain), Pill.Plain, Words.T("go back"), false, () =>
        { _selling = false; _arming = null; Build(); }), 0);
        return card;
    }

    Control WareCard(WiredTable wire, MarketWare ware, Vector2 size)
    {
        var ladder = Starts(ware);
        // The chosen rung is remembered per copy and defaults to the floor. It is clamped so a
        // shorter ladder never indexes past its end.
        var step = Math.Clamp(_startStep.GetValueOrDefault(ware.Copy), 0, ladder.Count - 1);
        var start = ladder[step];
        var pill = PillHigh(size);
        var card = CardFace(size, Good(ware.Good, KindOf(ware.Good)), 0.36f, (on, s) =>
        {
            var about = Godot.Mathf.RoundToInt(Godot.Mathf.Min(H * 0.032f, s.Y * 0.065f));
            var name = WiredTable.Named(ware.Good, ware.No);
            PatoqView.Write(on, Look.Bold, name, Look.Fits(Look.Bold, name, about, s.X * 0.88f),
                ware.No > 0 ? LimitedColour : Tiles.Cobalt, s.X * 0.06f, s.X * 0.88f, s.Y * 0.455f + about * 0.5f, HorizontalAlignment.Center);
            var lines = Godot.Mathf.RoundToInt(about * 0.72f);
            var reach = Words.T("it may go for up to {0}", Words.Grouped(ware.Ceiling));
            PatoqView.Write(on, Look.Serif, reach, Look.Fits(Look.Serif, reach, lines, s.X * 0.9f),
                Tiles.InkSoft, s.X * 0.05f, s.X * 0.9f, s.Y * 0.525f + lines * 0.5f, HorizontalAlignment.Center);
        });
        var less = new Vector2(size.X * 0.4f, pill);
        // The lower and higher pills sit above the foot pill, with a gap of 1.2 pill heights
        // between them.
        var notch = size.Y - size.Y * 0.05f - pill - pill * 1.2f;
        // Each step change disarms the pending sell, so the confirming tap always shows the price
        // being confirmed.
        var down = PillButton(less, step == 0 ? Pill.Off : Pill.Plain, Words.T("lower"), false, step == 0 ? null : () => { _startStep[ware.Copy] = step - 1; _arming = null; Build(); });
        var up = PillButton(less, step >= ladder.Count - 1 ? Pill.Off : Pill.Plain, Words.T("higher"), false, step >= ladder.Count - 1 ? null : () => { _startStep[ware.Copy] = step + 1; _arming = null; Build(); });
        // Right-to-left swaps the two pills, keeping "lower" on the reading side's start.
        down.Position = new(Words.Rtl ? size.X * 0.52f : size.X * 0.08f, notch);
        up.Position = new(Words.Rtl ? size.X * 0.08f : size.X * 0.52f, notch);
        card.AddChild(down);
        card.AddChild(up);
        var armed = _arming == Armed("sell", ware.Copy);
        var startTag = Words.Grouped(start);
        Foot(card, PillButton(new(size.X * 0.84f, pill), wire.MarketBusy ? Pill.Off : Pill.Plain,
            armed ? Words.T("tap: from {0}", startTag) : Words.T("start at {0}", startTag), !armed,
            wire.MarketBusy ? null : () =>
            {
                if (!armed) { _arming = Armed("sell", ware.Copy); Build(); return; }
                _arming = null;
                // Confirming leaves the sell page, so the next Build shows the auction list with
                // the new listing.
                _selling = false;
                // With _sample set, the listing is fed in as the player's own ('s'), opening at
                // the chosen start with no bids and ending one day from now, under the id 900 plus
                // the copy.
                if (_sample) SampleMarket(wire,
                    Quamevel.Hokm.Net.MarketLines.Auction(new(900 + ware.Copy, ware.Good, ware.No, start,
                        0, start, ware.Ceiling, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 86400, 0, 's', "me")));
                else wire.Sell(ware.Copy, start);
                Build();
            }), 0);
        return card;
    }

    /// <summary>
    /// Passes each line to Overhear in the given order, so a count line sent first is seen before
    /// the lines it counts.
    /// </summary>
    static void SampleMarket(WiredTable wire, params string[] lines)
    { foreach (var said in lines) wire.Overhear(said); }
}
