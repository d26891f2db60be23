using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;

namespace Quamevel.Hokm
{
    public partial class ShopView
    {
        private void BuildCard(WiredTable wire, Boxed chest)
        {
            Boxed[] goods = Kiosk.Laid(wire.Chests);
            string store = wire.Stores.FirstOrDefault();
            var menu = new Drawn
            {
                Position = Kit.Whole(this, Size).Position,
                Size = Kit.Whole(this, Size).Size,
                MouseFilter = MouseFilterEnum.Stop,
                Paint = (on, size) => on.DrawRect(new Rect2(Vector2.Zero, size), new Color(0.03f, 0.06f, 0.04f, 0.55f)),
            };
            menu.GuiInput += (inputEvent) =>
            {
                // Only a left click on the dimmed backdrop closes the card; the event is marked
                // handled so the click does not reach whatever lies under it.
                if (inputEvent is InputEventMouseButton press && press.Pressed && press.ButtonIndex == MouseButton.Left)
                {
                    GetViewport().SetInputAsHandled();
                    _looking = null;
                    Build();
                }
            };
            AddChild(menu);

            IReadOnlyList<(string thing, decimal falls)> inside = chest.Inside();
            // Goods at 100 or more are listed under "always inside", with the coin range on top;
            // goods below 100 go under "maybe inside", with their odds.
            string[] always = inside.Where(thing => thing.falls >= 100)
                .Select(thing => thing.thing).Prepend(Words.T("{0} to {1} coins", Words.Grouped(chest.Least), Words.Grouped(chest.Most))).ToArray();
            (string thing, decimal falls)[] maybe = inside.Where(thing => thing.falls < 100).ToArray();
            IReadOnlyList<string> promises = chest.Promises();

            float width = Mathf.Min(Panel.Size.X * 0.78f, H * 1.3f);
            float pad = H * 0.045f;
            float artSide = width * 0.36f;
            float text = width - artSide - pad * 2.6f;
            int nameSize = Mathf.RoundToInt(H * 0.05f), heading = Mathf.RoundToInt(H * 0.021f);
            int body = Mathf.RoundToInt(H * 0.029f), small = Mathf.RoundToInt(H * 0.022f);
            float line = body * 1.55f;
            float gap = H * 0.022f;
            float pillHeight = H * 0.07f;
            // The promises can run to several lines each — measure them first and size the card against them.
            // The sheet paints the card from these, and measures the promises just as it paints them.
            var sheet = new ChestSheet
            {
                shop = this, chest = chest, store = store, always = always, maybe = maybe, promises = promises, h = H,
                text = text, pad = pad, nameSize = nameSize, heading = heading, body = body, small = small, line = line, gap = gap,
            };
            float promiseHeight = Enumerable.Sum(promises, (string promise) => sheet.PromiseHigh(promise));
            // The card's height adds up the same rows the paint step walks through, in the same
            // order; a row added to one has to be added to the other, or the text runs past the
            // card or leaves a gap.
            float height = pad + nameSize * 1.5f + heading * 1.9f + always.Length * line + (maybe.Length > 0 ? gap + heading * 1.9f + maybe.Length * line : 0)
                + (promises.Count > 0 ? gap + promiseHeight : 0) + gap * 1.4f + pillHeight + pad;
            // The card is never shorter than the art plus its padding, even with few lines of
            // text.
            height = Mathf.Max(height, artSide + pad * 2);
            // The card sits a little above the panel's centre but never higher than 12% of the
            // height from the top.
            Vector2 at = new Vector2(Panel.Position.X + (Panel.Size.X - width) / 2f, Mathf.Max(H * 0.12f, Panel.Position.Y + (Panel.Size.Y - height) / 2f - H * 0.04f));

            bool rtl = Words.Rtl;
            HorizontalAlignment lead = Words.Along(HorizontalAlignment.Left);
            // In right-to-left the art moves to the right edge and the text starts at the left
            // padding.
            Rect2 artAt = new(rtl ? width - pad - artSide : pad, pad, artSide, height - pad * 2 - pillHeight - gap);
            float textLeft = rtl ? pad : pad + artSide + pad * 0.6f;
            Texture2D art = Tiles.Bazaar(Kiosk.ArtOf(goods, chest.Id));
            (sheet.rtl, sheet.lead, sheet.artAt, sheet.textLeft, sheet.art) = (rtl, lead, artAt, textLeft, art);
            Drawn card = new Drawn { Size = new Vector2(width, height), Position = at, MouseFilter = MouseFilterEnum.Stop, Paint = sheet.Draw };
            AddChild(card);

            float pillTop = height - pad - pillHeight;
            Button mine = PillButton(new Vector2(H * 0.24f, pillHeight), Pill.Plain, Words.T("not now"), false, sheet.Close);
            // The pay bar is at most 44% of the height and leaves room on the row for the "not
            // now" pill and a gap.
            float bar = Mathf.Min(H * 0.44f, width - pad * 2 - mine.Size.X - gap);
            /// One bar, two idioms: mirror the whole row first, then let every button lay itself along
            /// it. The tail sits past the bar's far end: after it, or before it when mirrored.
            float start = rtl ? width - pad - bar : pad;
            // "not now" goes past the bar's far end: right of it in left-to-right, left of it when
            // mirrored.
            mine.Position = new Vector2(rtl ? start - gap - mine.Size.X : start + bar + gap, pillTop);
            card.AddChild(mine);
            Button buy;
            // A held chest, or no store to buy through, shows a disabled pill with no action.
            if (chest.Held || store == null)
            {
                buy = PillButton(new Vector2(bar, pillHeight), Pill.Off, Words.T(chest.Held ? "on sale soon" : "buying opens when the store does"), false, null);
            }
            else if (!Session.SignedIn && !_sample)
            {
                buy = PillButton(new Vector2(bar, pillHeight), Pill.Pay, Words.T("sign in"), false, sheet.SignIn);
            }
            else
            {
                // While an opening is running, the pill shows as busy and has no action, matching
                // the guard in Buy.
                bool busy = wire.Opening || _opening != null;
                buy = PillButton(new Vector2(bar, pillHeight), busy ? Pill.Off : Pill.Pay, Words.T("tap to pay {0}", chest.Price), false, busy ? null : sheet.BuyNow);
                _payButton = buy;
            }
            buy.Position = new Vector2(start, pillTop);
            card.AddChild(buy);
        }

        /// What a chest held, in the player's own words: its name, the coins, and every good that
        /// isn't withheld.
        private static string Held(WiredTable wire, Spilled spill)
        {
            // The chest's display name is used only when a chest with that id exists and its id is
            // not empty; otherwise the raw id from the spill is shown.
            string chest = wire.Chests.FirstOrDefault(c => c.Id == spill.Chest) is Boxed box && box.Id?.Length > 0 ? box.Name : spill.Chest;
            string[] goods = spill.Goods.Where(id => !Withheld(wire, id)).ToArray();
            // When every good is withheld or there are none, only the coins are named.
            string fell = goods.Length == 0 ? Words.T("{0} coins", spill.Coins) : Words.T("{0} coins and {1}", spill.Coins, string.Join(", ", goods.Select(id => Words.T(NameFor(wire, id)))));
            return Words.T("the {0} held {1}", chest, fell);
        }

        private static void DrawFitted(CanvasItem on, Texture2D art, Rect2 into)
        {
            // The art is scaled by the smaller of the two ratios, so it fits whole inside the
            // rectangle and keeps its shape; a 200x100 picture in a 100x100 space scales by 0.5 to
            // 100x50, centred with 25 above and below.
            float scale = Mathf.Min(into.Size.X / art.GetWidth(), into.Size.Y / art.GetHeight());
            Vector2 size = new Vector2(art.GetWidth(), art.GetHeight()) * scale;
            on.DrawTextureRect(art, new Rect2(into.Position + (into.Size - size) / 2f, size), false);
        }

        /// The wallet keeps the picture a purchase held, as written — every good card shows it. Its
        /// kind tells which set it comes from; held in a wallet that predates the kind, one of the
        /// sets still names it.
        internal static Texture2D GoodArt(string id, string kind)
        {
            // A back bought reads as the back it is.
            string back = Backs.Of(id);
            // The checks run from most specific to least; an earlier match wins even when a later
            // set would also name the id.
            if (back != null && Backs.Picture(back) is Texture2D bought) return bought;
            if (kind == "table" || Tables.Of(id) != null) return Tiles.Bazaar("goods/table");
            string throne = ThroneLines.Short(id);
            if (throne != null) return Thrones.Throne(throne, false)?.Picture;
            // The part after the last dot names the picture; an id with no dot is used whole.
            int thing = id.LastIndexOf('.');
            if (Tiles.Bazaar("goods/" + (thing < 0 ? id : id[(thing + 1)..])) is Texture2D good) return good;
            if (kind == "throwables" || (kind == null && id.StartsWith("hokm.throw.", StringComparison.Ordinal)))
            {
                string throwable = ThrowLines.ThingOf(id);
                if (throwable != null) return Tiles.Bazaar("goods/" + throwable) ?? Throwables.Art(throwable, "face");
            }
            // Only for a wallet entry with no kind, the first of the tray labels found anywhere in
            // the id chooses the picture.
            if (kind == null) foreach (string label in Tray.FirstFour)
                if (id.Contains(label, StringComparison.OrdinalIgnoreCase)) return Tiles.Bazaar("goods/" + label);
            return kind == "face" || FaceArt.IsWorld(id) ? FaceArt.Of(id) : kind switch
            {
                "part" => Tiles.Bazaar("goods/faces"),
                "back" => Tiles.Bazaar("goods/back"),
                _ => null,
            };
        }

        /// A card's button: invisible apart from what it paints — the card is the button's whole
        /// body, not a Button with a card square stuck over it. Hover brightens it a little.
        private static Button Plate(Vector2 size, Action<CanvasItem, Vector2> paint)
        {
            var button = new PlateButton { CustomMinimumSize = size, Size = size, Paint = paint };
            var empty = new StyleBoxEmpty();
            // Every state gets the empty style box, so no button frame ever shows over the card's
            // own painting.
            foreach (string box in new[] { "normal", "hover", "pressed", "focus", "disabled" }) button.AddThemeStyleboxOverride(box, empty);
            button.MouseDefaultCursorShape = CursorShape.PointingHand;
            button.MouseEntered += () => button.Modulate = new Color(1.1f, 1.1f, 1.1f, 1f);
            button.MouseExited += () => button.Modulate = Colors.White;
            return button;
        }

        private Rect2 StoodAt(string id)
        {
            // Where the chest's button is gone or was never laid, the opening starts from a square
            // 0.18 of the height, centred on the panel.
            return _chestAt.TryGetValue(id, out Button chest) && GodotObject.IsInstanceValid(chest) ? chest.GetGlobalRect() : new Rect2(Panel.GetCenter() - new Vector2(H * 0.09f, H * 0.09f), new Vector2(H * 0.18f, H * 0.18f));
        }

        private void Buy(Boxed chest, string store)
        {
            WiredTable wire = Wire;
            // A second purchase is refused while the wire is opening a chest or an opening
            // animation is still playing.
            if (wire == null || wire.Opening || _opening != null) return;
            // The balance is read before the purchase is sent, so the opening can count the coins
            // up from it.
            long before = Session.Purse ?? 0;
            if (_sample)
            {
                SampleOpen(wire, chest);
            }
            else if (!wire.BuyChest(chest.Id, store))
            {
                Build();
                return;
            }
            Opened(wire, chest.Id, before, StoodAt(chest.Id), wire.BoughtWatched);
        }

        private void Replay(WiredTable wire, Unwatched chest)
        {
            // The balance before a replayed chest is worked back from the current one, floored at
            // zero: a purse of 300 and a chest of 500 coins gives 0, not -200.
            long before = Math.Max(0, (Session.Purse ?? 0) - chest.Coins);
            string reference = chest.Reference;
            Opened(wire, chest.Chest, before, StoodAt(chest.Chest), () => wire.Watched(reference));
            // Opened runs before wire.Replay, so the opening already exists when the replayed
            // spill arrives.
            wire.Replay(chest);
        }

        private void Opened(WiredTable wire, string id, long before, Rect2 from, Action watched)
        {
            Dictionary<string, (string, string)> arts = Kiosk.Arts(wire.Chests);
            // A chest with no art entry falls back to the first kiosk art.
            string art = arts.TryGetValue(id, out (string, string) card) ? card.Item1 : Kiosk.Art[0];
            _opening = new ChestOpening(wire, art, arts, before, PurseRect, from) { Size = Size };
            _opening.Done += () =>
            {
                // _opening is cleared before Build, because the card's pay pill reads it to choose
                // between busy and payable.
                _opening = null;
                // The chest is only marked as watched when a spill actually came back; an opening
                // that ends with no spill leaves it unwatched.
                if (wire.LastSpill != null) watched();
                Build();
            };
            AddChild(_opening);
        }

        /// Puts the kiosk into sample mode and hands back the scripted wire it runs on.
        private WiredTable Sample()
        {
            _sample = true;
            return SampleWire();
        }

        private void SampleBuyFace(WiredTable wire, DayThree three, string face)
        {
            // The timer keeps running while the tree is paused.
            GetTree().CreateTimer(0.4, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += () =>
            {
                /// Coins first, then the lines a real purchase would bring.
                Session.Purse = Math.Max(0, (Session.Purse ?? 0) - three.PriceOf(three.Faces.ToList().IndexOf(face)));
                wire.Overhear(Lines.Got(face));
                // A face counts as owned afterwards if it was already owned or it is the one just
                // bought.
                IEnumerable<string> got = three.Faces.Where((each, at) => three.IsMine(at) || each == face);
                wire.Overhear(Lines.Three(three.Coins, three.MinutesLeft, three.Faces.ToArray(), got, three.Prices));
            };
        }

        private static string SampleOffersLine(IEnumerable<int> bought) => FlourishLines.Offers(245, SampleOffers.Select(offer => (offer.Rarity, offer.Kind, offer.Price, bought.Contains(offer.Rarity), offer.Name)));

        /// Like <see cref="SampleBuyFace"/>: coins off, the good announced, and the offers sent
        /// again with this place bought.
        private void SampleBuyOffer(WiredTable wire, FlourishOffers offers, FlourishOffer offer)
        {
            GetTree().CreateTimer(0.4, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += () =>
            {
                Session.Purse = Math.Max(0, (Session.Purse ?? 0) - offer.Coins);
                wire.Overhear(Lines.Got(offer.Flourish));
                wire.Overhear(SampleOffersLine(offers.Places.Where(each => each.Bought || each.Place == offer.Place).Select(each => each.Place)));
            };
        }

        private static string SampleBacksLine(IEnumerable<int> bought) => BackLines.Offers(6005, SampleBacks.Select(offer => (offer.Rarity, offer.Kind, offer.Price, bought.Contains(offer.Rarity), offer.Name)));

        private void SampleBuyBack(WiredTable wire, BackOffers offers, BackOffer offer)
        {
            GetTree().CreateTimer(0.4, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += () =>
            {
                Session.Purse = Math.Max(0, (Session.Purse ?? 0) - offer.Coins);
                wire.Overhear(Lines.Got(offer.Back));
                wire.Overhear(SampleBacksLine(offers.Places.Where(each => each.Bought || each.Place == offer.Place).Select(each => each.Place)));
            };
        }

        private void SampleBuyLimited(WiredTable wire, LimitedOffer offer)
        {
            // The sale lands as the other sample purchases do, after a short wait: one fewer left,
            // the next number his, the coins off, and the news overheard.
            GetTree().CreateTimer(0.4, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += new LimitedSale { offer = offer, wire = wire }.Land;
        }

        private static string SampleTablesLine(IEnumerable<int> bought) => TableLines.Offers(6005, SampleTables.Select(offer => (offer.Rarity, offer.Kind, offer.Price, bought.Contains(offer.Rarity), offer.Name)));

        private void SampleBuyTable(WiredTable wire, TableOffers offers, TableOffer offer)
        {
            GetTree().CreateTimer(0.4, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += () =>
            {
                Session.Purse = Math.Max(0, (Session.Purse ?? 0) - offer.Coins);
                wire.Overhear(Lines.Got(offer.Table));
                wire.Overhear(SampleTablesLine(offers.Places.Where(each => each.Bought || each.Place == offer.Place).Select(each => each.Place)));
            };
        }

        /// The sample answer to buying a good off the shelves.
        private void SampleBuyGood(WiredTable wire, Sold good)
        {
            // The shop is rebuilt at once, before the sample answer lands 0.4 seconds later.
            Build();
            GetTree().CreateTimer(0.4, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += () =>
            {
                wire.Overhear(Lines.Got(good.Id));
                /// And the balance a real answer would carry: sample mode has no server, so the
                /// purchase pays what it cost.
                Session.Purse = Math.Max(0, (Session.Purse ?? 0) - good.Coins);
                /// And the stock a real sale would report: ten more of the thing bought.
                if (ThrowLines.ThingOf(good.Id) is string thing) wire.Overhear(ThrowLines.Stock(thing, Session.StockOf(thing) + 10));
            };
        }

        /// For testing from the command line: <c>--bazaar-buy key</c> presses that good's pill half a
        /// second after the shelves are laid, and again to pay once the first tap has armed it.
        private void BuyFromTheCommandLine()
        {
            string[] commandLine = Launch.Said;
            int at = Array.IndexOf(commandLine, "--bazaar-buy");
            // Presses the good at most once per view, however often the shelves are rebuilt; the
            // flag is set only once a matching pill exists, so a rebuild can still catch a key
            // that was not yet laid.
            if (_boughtFromTheCommandLine || at < 0) return;
            string key = commandLine.ElementAtOrDefault(at + 1);
            if (key == null || !_pills.ContainsKey(key)) return;
            _boughtFromTheCommandLine = true;
            // The pill is looked up again at each press, since a rebuild in between may have
            // replaced or freed the one seen earlier.
            GetTree().CreateTimer(0.5, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += new PillTap { view = this, key = key }.PressAgain;
        }

        internal static WiredTable SampleWire()
        {
            // The wire's connection task never completes, so nothing ever reaches a server; every
            // line it holds is fed in through Overhear.
            var wire = new WiredTable(new TaskCompletionSource<Cord>().Task, "sample", HokmRules.Standard, null);
            // A starting balance is set only when there is none yet, so repeated sample wires keep
            // whatever was spent.
            Session.Purse ??= 737;
            wire.Overhear(Lines.Kiosk(15, 3, 2, 300));
            /// The three tiers a real kiosk lists, with what each holds and promises.
            wire.Overhear(Lines.Box("tin", 500, 600, 1500, "face:30:1,back:3:1,given:50-200,price:99:chest.099", "Saddlebag"));
            wire.Overhear(Lines.Box("box", 2000, 1800, 4500, "back:100:1,face:100:2,table:10:1,rise:15/25,price:299:chest.299", "King's chest"));
            wire.Overhear(Lines.Box("casket", 5000, 5000, 11000, "back:100:1:rare,face:100:5,back:5:1:epic,back:1:1:legendary,table:25:1:rare,promise:10:epic,promise:30:legendary,rise:15/50,price:699:chest.699", "Crown's casket"));
            /// The coin bundles.
            foreach ((long price, int stones) in new[] { (1000L, 100), (5500L, 500), (12000L, 1000), (30000L, 2000), (80000L, 5000) })
                wire.Overhear(Lines.Sale($"coins.{price}", "bundle", price, stones, false, $"{price} coins"));
            foreach ((string id, long price, bool festival, string hospitality) in new[] { ("carpet.heris", 1500L, true, "Heris"), ("sky.stars", 1500L, false, "The stars"), ("japan.koi", 4000L, false, "Koi"), ("andalus.lions", 4000L, false, "The Court of the Lions"), ("china.pearl", 10000L, false, "The dragons' pearl"), ("crafts.gol-o-bolbol", 10000L, false, "The rose and the nightingale") })
                wire.Overhear(Lines.Sale("back." + id, "back", price, 0, festival, hospitality));
            foreach (Tables.Table table in Tables.All.Where(one => one.Rarity != "limited"))
            {
                // Table prices follow rarity: epic 20000, rare 8000, anything else 3000.
                long price = table.Rarity switch { "epic" => 20000, "rare" => 8000, _ => 3000 };
                wire.Overhear(Lines.Sale("table." + table.Name, "table", price, 0, table.Name == "carpet", table.Called));
            }
            foreach ((_, _, long price, string id) in SampleThrones)
                wire.Overhear(Lines.Sale(id, "throne", price, 0, false, Thrones.Called(id["throne.".Length..])));
            foreach ((string throwable, string price) in SamplePacks)
                wire.Overhear(Lines.Sale(ThrowLines.GoodOf(throwable), "throwables", Throwables.IsModern(throwable) ? 400 : Throwables.FlightOf(throwable) == Flight.Shower ? 300 : 200, 0, throwable == "slipper", price));
            /// A sample stock of the throwables.
            foreach ((string label, int grains) in new[] { ("slipper", 12), ("tea", 3), ("ladle", 10), ("soda", 7), ("egg", 4) }) Session.StockSaid(label, grains);
            /// A few faces on the shelves.
            foreach (string absentIran in new[] { "iran-02", "eastasia-05", "africa-01", "latam-04", "oceania-07" })
                wire.Overhear(Lines.Sale(absentIran, "face", 0L, 0, absentIran == "iran-02" || absentIran == "eastasia-05", absentIran));
            // Each of these launch flags changes a single part of the sample shelves, so one state
            // can be tested at a time.
            if (!Launch.Said.Contains("--no-three"))
            {
                if (Launch.Said.Contains("--three-rare"))
                    wire.Overhear(Lines.Three(300, 245, new[] { "predators-06", "legend-iran-01", "garden-02" }, Array.Empty<string>(), new long[] { 300, 900, 300 }));
                else
                    wire.Overhear(Lines.Three(300, 245, SampleThree, Launch.Said.Contains("--three-bought") ? [SampleThree[1]] : Array.Empty<string>(), null));
            }
            wire.Overhear(SampleBacksLine(Launch.Said.Contains("--back-offer-bought") ? [1] : Array.Empty<int>()));
            if (!Launch.Said.Contains("--no-limited")) wire.Overhear(BackLines.LimitedOffers(SampleLimited));
            wire.Overhear(SampleTablesLine(Launch.Said.Contains("--table-offer-bought") ? [1] : Array.Empty<int>()));
            wire.Overhear(SampleThronesLine(Launch.Said.Contains("--throne-offer-bought") ? [1] : Array.Empty<int>()));
            wire.Overhear(SampleOffersLine(Launch.Said.Contains("--offer-bought") ? [1] : Array.Empty<int>()));
            /// A store to buy through, unless told there is none.
            wire.Overhear(Lines.Stores(Launch.Said.Contains("--no-store") ? Array.Empty<string>() : ["pretend"]));
            SampleMarketLines(wire);
            return wire;
        }

        private void OpenFromTheCommandLine()
        {
            string[] commandLine = Launch.Said;
            int at = Array.IndexOf(commandLine, "--open-chest");
            // Opens the chest at a zero-based index given after --open-chest, once per view, only
            // if the index parses and is below the number of chest buttons; a missing or
            // non-numeric index does nothing.
            if (_openedFromTheCommandLine || at < 0 || !int.TryParse(commandLine.ElementAtOrDefault(at + 1), out int index) || index >= _chestButtons.Count) return;
            _openedFromTheCommandLine = true;
            GetTree().CreateTimer(0.5, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += () =>
            {
                // The count is checked again because the shelves can be rebuilt during the half
                // second, leaving fewer buttons or freed ones.
                if (index < _chestButtons.Count && GodotObject.IsInstanceValid(_chestButtons[index])) _chestButtons[index].EmitSignal(BaseButton.SignalName.Pressed);
                // The pay button is pressed a second after the chest, so the chest's card has time
                // to be built and to set _payButton; if the card showed no payable button,
                // _payButton may be missing or already freed.
                GetTree().CreateTimer(1, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += () =>
                {
                    if (_payButton != null && GodotObject.IsInstanceValid(_payButton)) _payButton.EmitSignal(BaseButton.SignalName.Pressed);
                };
            };
        }

        private void SampleOpen(WiredTable wire, Boxed chest) => SampleOpen(GetTree(), wire, chest);
    }
}
