using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>
/// The kiosk: chests, coin bundles and the shelves of goods, laid out on a card
/// over a dim. Where tiles are on, it builds and draws the bazaar instead.
/// </summary>
public partial class ShopView : Control
{
    public WiredTable Wire
    {
        get => _wire;
        // Setting -1 forces the next _Process to rebuild even when the new wire reports the same
        // version as the old one.
        set { _wire = value; _drawn = -1; }
    }

    /// <summary>
    /// The view claims every point, so together with MouseFilter.Stop any tap anywhere on the
    /// screen, the dim included, is caught here and never reaches the controls behind it.
    /// </summary>
    public override bool _HasPoint(Vector2 point) => true;

    public override void _Ready()
    {
        Kit.Seat(this, true);
        GoBack.On(this, () => { EmitSignal(SignalName.Closed); return true; });
        MouseFilter = MouseFilterEnum.Stop;
        // A resize changes the card and margin, and tile positions are fixed when built, so the
        // layout has to be rebuilt.
        Resized += () => _drawn = -1;
        // The sample wire is set before OpenShop, so the sample data goes through the same path as
        // live data.
        if (Launch.Said.Contains("--bazaar-sample")) Wire = Sample();
        Wire?.OpenShop();
    }

    public override void _Process(double delta)
    {
        // The layout is rebuilt only when the shop version changes, never on every frame.
        if (Wire == null || Wire.ShopVersion == _drawn) return;
        _drawn = Wire.ShopVersion;
        Build();
    }

    public override void _ExitTree()
    {
        Backs.LetGo();
        Thrones.LetGo();
        base._ExitTree();
    }

    // ---------------------------------------------------------------- sample

    /// <summary>
    /// Auctions, a purse and wares in the shapes the server's lines carry, for
    /// gallery shots that need no server.
    /// </summary>
    internal static void SampleMarketLines(WiredTable wire)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        wire.Overhear(MarketLines.Auctions(7, 2));
        wire.Overhear(MarketLines.Auction(new AuctionSaid(7, "back.limited.shamseh", 3,
            100_000, 105_000, 110_250, 500_000, now + 4 * 3600, 2, '-', "Mina")));
        wire.Overhear(MarketLines.Auction(new AuctionSaid(8, "back.carpet.heris", 0,
            500, 0, 500, 3_000, now + 9 * 3600, 0, '-', "Kaveh")));
        wire.Overhear(MarketLines.Auction(new AuctionSaid(9, "back.africa.kente", 0,
            1_000, 1_050, 1_103, 8_000, now + 19 * 3600, 3, 'b', "Sara")));
        // The player's own sale.
        wire.Overhear(MarketLines.Auction(new AuctionSaid(10, "back.africa.nile", 0,
            400, 0, 400, 1_500, now + 23 * 3600, 0, 's', "me")));
        wire.Overhear(MarketLines.Auction(new AuctionSaid(11, "table.garden", 0,
            6_000, 0, 6_000, 20_000, now + 2 * 3600, 0, '-', "Reza")));
        wire.Overhear(MarketLines.Auction(new AuctionSaid(12, "back.limited.tavus", 41,
            80_000, 92_000, 96_600, 500_000, now + 6 * 3600, 4, '-', "Gordafarid")));
        wire.Overhear(MarketLines.Auction(new AuctionSaid(13, "back.africa.bogolan", 0,
            200, 0, 200, 1_500, now + 12 * 3600, 0, '-', "Arash")));
        // A richer purse, only when asked for.
        if (Launch.Said.Contains("--market-rich")) wire.Overhear(Lines.Purse(250_000));
        // The wares already held.
        wire.Overhear(MarketLines.Wares(3));
        wire.Overhear(MarketLines.Ware(41, "back.limited.tavus", 9, 5_000, 500_000));
        wire.Overhear(MarketLines.Ware(42, "back.africa.bogolan", 0, 150, 3_000));
        wire.Overhear(MarketLines.Ware(43, "back.africa.ndebele", 0, 1_000, 10_000));
        // The story strip, only when asked for; it follows the first numbered auction.
        if (Launch.Said.Contains("--market-story"))
        {
            var reel = wire.Auctions;
            // Only auctions with a number above zero are used for the story. First throws if every
            // listed auction is numbered zero or below.
            if (reel is { Count: > 0 }) SampleStory(wire, reel.First(each => each.No > 0));
        }
        // An outbid notice on the kente, only when asked for.
        if (Launch.Said.Contains("--market-news"))
        {
            wire.Overhear(MarketLines.Outbid(9, "back.africa.kente", 0, 1_200));
        }
    }

    // ----------------------------------------------------------------- view

    /// <summary>
    /// The armed name for a throne place: 'throne:' and the place.
    /// </summary>
    private static string ThroneArmed(ThroneOffer offer) => "throne:" + offer.Place;

    // A throne's short name, or its id where it has none.
    private static string ThroneSet(ThroneOffer offer) => ThroneLines.Short(offer.Throne) ?? offer.Throne;

    // The thrones on offer, one card each; tap once to arm, again to pay, and wear one once his.
    private void ShelfThroneOffers(WiredTable wire)
    {
        string title = Words.T("three thrones every week, drawn for you");
        var offers = wire.ThroneOffers;
        if (offers is not { Places: { Count: > 0 } })
        {
            Note("no thrones are on sale just now", Heading(title, Words.T("when you are hakem, everyone sees your throne")));
            return;
        }
        float top = Heading(title, Words.T("new ones in {0}", Kiosk.Soon(offers.MinutesLeft)));
        bool canBuy = Session.SignedIn || _sample;  // login precedes all shopping
        // Each card is laid by the throne shelf's own cards, which buy and wear through the wire.
        Cards(offers.Places.Count, top, new ThroneShelf { offers = offers, view = this, wire = wire, canBuy = canBuy }.Tile);
    }

    // The sample's throne offers, with the places in 'bought' marked as bought.
    private static string SampleThronesLine(IEnumerable<int> bought)
        => ThroneLines.Offers(6005, SampleThrones.Select(offer =>
            (offer.Item1, offer.Item2, offer.Item3, bought.Contains(offer.Item1), offer.Item4)));

    // A sample purchase: after a short wait, the purse pays, the throne is got and
    // the offers come back with its place bought.
    private void SampleBuyThrone(WiredTable wire, ThroneOffers offers, ThroneOffer offer)
    {
        GetTree().CreateTimer(0.4).Timeout += () =>
        {
            // The sample purse is clamped at zero so a price above the balance never shows a
            // negative purse.
            Session.Purse = Math.Max(0L, Session.Purse.GetValueOrDefault() - offer.Coins);
            wire.Overhear(Lines.Got(offer.Throne));
            // The new offers line keeps every place already bought and adds this one, so earlier
            // sample purchases stay marked.
            wire.Overhear(SampleThronesLine(offers.Places
                .Where(each => each.Bought || each.Place == offer.Place)
                .Select(each => each.Place)));
        };
    }

    public override void _Draw()
    {
        // With tiles on, the bazaar draws itself, so the kiosk dim and the card are skipped.
        if (Tiles.On) { DrawBazaar(); return; }
        DrawRect(new Rect2(Vector2.Zero, Size), new Godot.Color(0f, 0f, 0f, 0.72f));
        Rect2 card = Card;
        DrawStyleBox(Look.Plate(false, 16), card);
        DrawStyleBox(Look.Ring(Look.Gold, 1.5f, 16, 0), card.Grow(-8));
        Look.DrawCaps(this, Tiles.On ? "the bazaar" : "the kiosk", new Godot.Vector2(card.Position.X + 30, card.Position.Y + 44), 20, Look.GoldBright);
        if (Session.Purse is { } purse)
        {
            string text = purse.ToString();
            float width = Look.Serif.GetStringSize(text, fontSize: 20).X;
            float right = card.Position.X + card.Size.X - 30;
            Look.DrawCoin(this, new Godot.Vector2(right - width - 20, card.Position.Y + 36), 22);
            DrawString(Look.Serif, new Godot.Vector2(right - width, card.Position.Y + 44), text, fontSize: 20, modulate: Look.GoldBright);
        }
        var rule = new Godot.Vector2(card.Position.X + 30, card.Position.Y + 62);
        var ruleEnd = new Godot.Vector2(card.Position.X + card.Size.X - 30, card.Position.Y + 62);
        var tick = Look.Gold; tick.A = 0.35f;
        DrawLine(rule, ruleEnd, tick, 1);
    }

    // The kiosk is a centered card over a dim; its margin shrinks on a narrow window.
    private Rect2 Card => new(Margin, Margin * 0.75f, Size.X - Margin * 2, Size.Y - Margin * 1.5f);
    /// <summary>
    /// Below 900 wide the margin is 16 in place of 40. The card's top margin is three quarters of
    /// it, for example 30 when the margin is 40.
    /// </summary>
    private float Margin => Size.X < 900 ? 16 : 40;
    private void Build()
    {
        // The opening and showing children survive a rebuild, so an animation that is already
        // running isn't cut off. Every other child is rebuilt from scratch.
        foreach (var child in GetChildren())
            if (child != _opening && child != _showing) child.QueueFree();
        QueueRedraw();
        if (Tiles.On) { BuildBazaar(); return; }
        Rect2 card = Card;
        var wire = Wire;
        if (wire == null) return;
        float x = card.Position.X + 24, width = card.Size.X - 48;
        // Until the shop opens, only a status line and the back button are shown. A reported
        // trouble comes first, then an unreached house, then the waiting text.
        if (!wire.ShopOpen)
        {
            AddChild(Look.Text(wire.ShopTrouble ?? (wire.Unreached ? "the house did not answer" : Tiles.On ? "opening the bazaar…" : "opening the kiosk…"), new Rect2(x, card.Position.Y + 150, width, 30), 18, Look.BoneDim, HorizontalAlignment.Center));
            AddBack(card); return;
        }
        float y = card.Position.Y + 82;
        if (!Session.SignedIn)
        {
            AddChild(Look.Text("the free chest is yours either way. signing in is what keeps what you buy, on this phone and the next one.",
                new Rect2(x, y, width - 130, 40), 14, Look.BoneDim));
            Godot.Button go = Look.Ivory("sign in", 16);
            go.Size = new Godot.Vector2(110, 38); go.Position = new Godot.Vector2(x + width - 110, y - 6);
            go.Pressed += () => EmitSignal(SignalName.SignIn);
            AddChild(go);
            y += 44;
        }
        Heading(this, "the counter", x, y); y += 22;
        // Chests for money are listed only while money sales are open. Otherwise the list is empty
        // and no "no chests" note is shown.
        var chests = wire.MoneyOpen ? Kiosk.Laid(wire.Chests).Where(c => c.ForMoney).ToArray() : Array.Empty<Boxed>();
        string store = wire.Stores.FirstOrDefault();
        // The first opening not yet watched replays now; otherwise a last spill marks the bought ones watched.
        if (wire.ShopHeard && !wire.Opening && wire.Unwatched.Count > 0)
        {
            var next = wire.Unwatched[0];
            wire.Replay(next);
            wire.Watched(next.Reference);
        }
        else if (wire.LastSpill.HasValue) wire.BoughtWatched();
        // One card per chest, side by side, as tall as the longest odds need.
        if (chests.Length > 0)
        {
            // Tiles are at most 300 wide and share the width less 16 between each pair; for
            // example a width of 700 with three chests gives min(300, (700 - 32) / 3) = 222.
            float tile = Math.Min(300, (width - (chests.Length - 1) * 16) / chests.Length);
            // Every chest card takes the height of the tallest wrapped odds text, so a row of
            // cards lines up. The 32 matches the 16-pixel inset on each side where the odds are
            // drawn.
            float wanted = chests.Max(c => Look.Serif.GetMultilineStringSize(Words.T(c.Odds()), width: tile - 32, fontSize: 13).Y);
            float high = 102 + wanted;
            for (int i = 0; i < chests.Length; i++) AddChild(Chest(chests[i], store, wire, new Godot.Vector2(x + i * (tile + 16), y), tile, high));
            y += high + 10;
        }
        else if (wire.MoneyOpen) { AddChild(Look.Text("no chests are sold just now", new Rect2(x, y, width, 24), 15, Look.BoneDim)); y += 28; }
        // The "store" hint appears only when there are chests to buy and no store to pay through.
        string hint = chests.Length > 0 && store == null ? "buying opens when the store does" : "free chests wait for you at the door";
        AddChild(Look.Text(hint, new Rect2(x, y, width, 24), 14, Look.BoneDim)); y += 26;
        if (wire.ShopTrouble is { } trouble) AddChild(Look.Text(trouble, new Rect2(x, y, width, 24), 15, new Godot.Color("e8a33d")));
        else if (wire.LastSpill is { } spilled) AddChild(Look.Text(Held(wire, spilled), new Rect2(x, y, width, 24), 15, Look.GoldBright));
        else if (wire.LastGot is { } got && !Withheld(wire, got)) AddChild(Look.Text(Words.T("{0} is yours", NameFor(wire, got)), new Rect2(x, y, width, 24), 15, Look.GoldBright));
        var bundles = wire.Goods.Where(g => g.Kind == "bundle").ToArray();
        // Coin bundles are shown only when a store exists to charge for them.
        if (bundles.Length > 0 && store != null)
        {
            y += 30; Heading(this, store == "pretend" ? "coins  ·  pretend money" : "coins", x, y); y += 20;
            y = Grid(bundles.Length, x, y, width, 132, 66, (i, at, w) => AddChild(Bundle(bundles[i], store, wire, at, w)));
        }
        y += 24; Heading(this, "the shelves", x, y); y += 20;
        var goods = wire.Goods.Where(g => g.Kind != "bundle" && Sells(wire, g)).ToArray();
        if (goods.Length == 0) AddChild(Look.Text("nothing on the shelves yet", new Rect2(x, y + 16, width, 24), 15, Look.BoneDim));
        else Grid(goods.Length, x, y, width, 168, 82, (i, at, w) => AddChild(Good(goods[i], wire, at, w)));
        AddBack(card);
    }

    // A row of tiles, wrapped to the width the card leaves: one row while that fits,
    // more below it. Returns whatever y comes next.
    private static float Grid(int many, float left, float top, float width, float tile, float high, Action<int, Godot.Vector2, float> put)
    {
        // The count across always stays at least 1, so a width narrower than one tile still gives
        // a single column instead of dividing by zero. For example a width of 600 with tiles of
        // 168 gives (612 / 180) = 3 across.
        int across = Math.Max(1, (int)((width + 12) / (tile + 12)));
        // The tiles are shrunk to fill the width exactly and are never widened past the asked
        // size. In the same example, min(168, (600 - 24) / 3) = 168.
        float actual = Math.Min(tile, (width - (across - 1) * 12) / across);
        for (int i = 0; i < many; i++) put(i, new Godot.Vector2(left + (i % across) * (actual + 12), top + (i / across) * (high + 12)), actual);
        // This is a ceiling division: 7 tiles at 3 across makes 3 rows. With zero tiles it yields
        // 1 row, so the caller still moves down by one row height.
        int rows = (many - 1) / across + 1;
        return top + rows * (high + 12);
    }

    // A chest card: its name, its coin range, its odds and its price. Tap once to
    // arm, again to pay.
    private Godot.Button Chest(Boxed chest, string store, WiredTable wire, Godot.Vector2 at, float width, float high)
    {
        // A chest can't stay armed without a store, because paying needs one.
        bool armed = _arming == chest.Id && store != null;
        string odds = Words.T(chest.Odds());
        Godot.Button button = Look.Plated(new Godot.Vector2(width, high), (on, size) =>
        {
            on.DrawString(Look.Bold, new Godot.Vector2(16, 26), chest.Name, fontSize: 18, modulate: Look.Bone);
            on.DrawString(Look.Serif, new Godot.Vector2(16, 48), Words.T("{0} to {1} coins", chest.Least, chest.Most), fontSize: 13, modulate: Look.BoneDim);
            on.DrawMultilineString(Look.Serif, new Godot.Vector2(16, 70), odds, width: size.X - 32, fontSize: 13, modulate: Look.BoneDim);
            if (armed) Look.DrawCaps(on, Words.T("tap to pay {0}", chest.Price), new Godot.Vector2(16, size.Y - 18), 12, Look.GoldBright);
            else on.DrawString(Look.Serif, new Godot.Vector2(16, size.Y - 18),
                chest.Held ? Words.T("{0}, on sale soon", chest.Price) : chest.Price, fontSize: 16, modulate: Look.GoldBright);
        });
        // Buying is blocked while an opening is playing, with no store, or while the chest is held
        // back.
        button.Position = at; button.Disabled = wire.Opening || store == null || chest.Held;
        button.Pressed += () =>
        {
            // The arm is cleared before the purchase is sent, so a second tap can't pay twice.
            if (armed) { _arming = null; if (!wire.BuyChest(chest.Id, store)) Build(); }
            else { _arming = chest.Id; Build(); }
        };
        return button;
    }

    private Godot.Button Bundle(Sold bundle, string store, WiredTable wire, Godot.Vector2 at, float width)
    {
        bool armed = _arming == bundle.Id;
        Godot.Button button = Look.Plated(new Godot.Vector2(width, 66), (on, _) =>
        {
            Look.DrawCoin(on, new Godot.Vector2(22, 26), 20);
            on.DrawString(Look.Serif, new Godot.Vector2(38, 32), bundle.Coins.ToString(), fontSize: 18, modulate: Look.Bone);
            if (armed) Look.DrawCaps(on, Words.T("tap to pay {0}", bundle.Price), new Godot.Vector2(14, 54), 10, Look.GoldBright);
            else on.DrawString(Look.Serif, new Godot.Vector2(14, 54), bundle.Price, fontSize: 15, modulate: Look.GoldBright);
        });
        button.Position = at;
        // Unlike chests, a bundle payment never rebuilds on its own. The view is redrawn by the
        // next shop version.
        button.Pressed += () => { if (armed) { _arming = null; wire.PayFor(bundle.Id, store); } else { _arming = bundle.Id; Build(); } };
        return button;
    }

    // A shelf good: bought with coins in one tap; one already owned reads as yours.
    private Godot.Button Good(Sold good, WiredTable wire, Godot.Vector2 at, float width)
    {
        Godot.Button button = Look.Plated(new Godot.Vector2(width, 82), (on, size) =>
        {
            PatoqView.Write(on, Look.Serif, good.Name, 16, good.Mine ? Look.BoneDim : Look.Bone, 14, size.X - 28, 28, HorizontalAlignment.Left, false);
            Look.DrawCaps(on, good.Kind, new Godot.Vector2(14, 48), 10, Look.BoneDim);
            if (good.Mine) Look.DrawCaps(on, "yours", new Godot.Vector2(14, 70), 11, Look.GoldBright);
            else if (good.ForCoins)
            {
                Look.DrawCoin(on, new Godot.Vector2(22, 64), 18);
                on.DrawString(Look.Serif, new Godot.Vector2(36, 70), good.Coins.ToString(), fontSize: 16, modulate: Look.GoldBright);
            }
            else on.DrawString(Look.Serif, new Godot.Vector2(14, 70), good.Price, fontSize: 16, modulate: Look.GoldBright);
        });
        button.Position = at;
        // Only goods priced in coins can be bought here. Owned goods and goods that carry just a
        // price are disabled.
        button.Disabled = good.Mine || !good.ForCoins;
        button.Pressed += () => wire.BuyGood(good.Id);
        return button;
    }

    private void AddBack(Rect2 card)
    {
        Godot.Button back = Look.Ghost("back");
        back.Size = new Godot.Vector2(120, 44);
        back.Position = new Godot.Vector2(card.Position.X + card.Size.X - 24 - 120, card.Position.Y + card.Size.Y - 58);
        back.Pressed += () => EmitSignal(SignalName.Closed);
        AddChild(back);
    }

    private static void Heading(Godot.Control on, string caps, float x, float y)
        => on.AddChild(Look.Text(Words.Capitals ? Words.Upper(Words.T(caps)) : Words.T(caps), new Rect2(x, y, 300, 20), 11, Look.BoneDim));

    // A good's name from the current list; ids the list never named keep the last
    // part of the id.
    private static string NameFor(WiredTable wire, string id)
    {
        // The name comes from the current goods list, so the first good with a matching id wins.
        foreach (var good in wire.Goods) if (good.Id == id) return good.Name;
        return NameOf(id);
    }

    private static string NameOf(string id)
    {
        int dot = id.LastIndexOf('.');
        // For example "back.carpet.heris" becomes "heris". An id with no dot is kept whole.
        return dot >= 0 ? id[(dot + 1)..] : id;
    }
}
