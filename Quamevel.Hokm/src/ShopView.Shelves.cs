/*
 * Builds the bazaar's shelves on ShopView: chests, faces, flourishes, weekly and limited card
 * backs, tables, other goods and coin bundles. Each shelf reads its offers from the WiredTable,
 * draws a heading, and then either shows a centred Note when nothing is for sale or lays out a
 * grid of cards through Cards or Rows, with a pill button placed at each card's foot by Foot. The
 * purchases written here take two taps. The first tap stores a key in _arming and rebuilds, so the
 * pill reads "tap to pay". The second tap clears _arming, sets _paying to that key plus a test run
 * on later hearings that reports when the purchase has landed, and then calls the wire, or the
 * sample path when _sample is set. State that must outlive a rebuild is kept in fields such as
 * _arming, _paying, _rows and _showing, because Build lays the controls out again from scratch.
 */
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Godot;

namespace Quamevel.Hokm
{
    public partial class ShopView : Control
    {
        /// <summary>Sets a pill at the foot of a card, centred, lifted by whole pills
        /// when more than one is stacked there.</summary>
        private void Foot(Control card, Button pill, int up = 0)
        {
            // The pill sits 5% of the card's height above its bottom edge, and each step of up
            // raises it by a further 1.2 pill heights. For example, on a 200×300 card with a
            // 40-high pill, up=0 puts its top at y=245 and up=1 at y=197; x centres it across the
            // card's width.
            var size = card.Size;
            float tall = pill.Size.Y;
            pill.Position = new Vector2((size.X - pill.Size.X) / 2f, size.Y - size.Y * 0.05f - tall - up * (tall * 1.2f));
            card.AddChild(pill);
        }

        // ---- chests  -------------------------------------------------------

        private void ShelfChests(WiredTable wire)
        {
            // Every chest is passed on to the tile builder, but only the ones sold for money get a
            // tile of their own.
            var all = Kiosk.Laid(wire.Chests);
            var sold = all.Where(c => c.ForMoney).ToArray();
            float top = Heading(Words.T("every chest says what is inside"), Words.T("tap a chest for the odds"));
            // When nothing is sold, a note takes the place of the grid and no cards are built.
            if (sold.Length == 0) { Note("no chests are sold just now", top); return; }
            Cards(sold.Length, top, new ChestShelf { sold = sold, all = all, view = this, wire = wire }.Tile);
        }

        // ---- faces  --------------------------------------------------------

        private static string FaceArmed(string face) { return "face:" + face; }

        private void ShelfFaces(WiredTable wire)
        {
            // Goes on only when the daily three exist and hold at least one face; the pattern
            // binds them to three.
            if (wire.Three is not { Faces: { Count: > 0 } } three)
            {
                Note("no faces are on sale just now", Heading(Words.T("three new faces every day"), null));
                return;
            }
            // When prices are mixed, no single price fits the heading, so the per-coin wording is
            // used only for a uniform price.
            float top = Heading(three.Mixed ? Words.T("three new faces every day") : Words.T("three new faces every day, each {0} coins", Words.Grouped(three.Coins)),
                Words.T("new ones in {0}", Kiosk.Soon(three.MinutesLeft)));
            // Signed-out players can still browse, but their pills are off unless the shop is in
            // sample mode.
            bool canBuy = Session.SignedIn || _sample;
            Cards(three.Faces.Count, top, (i, size) =>
            {
                string face = three.Faces[i];
                bool mine = three.IsMine(i);
                // A face counts as worn only if it is owned and it is also the session's current
                // face.
                bool worn = mine && Session.Face == face;
                float pill = PillHigh(size);
                var body = FaceArt.Fetch(face);
                var card = CardFace(size, body, 0f, (on, s) =>
                {
                    float bleed = s.X * 0.08f;
                    // The art shrinks to leave room for the pills at the foot: 2.2 pill heights
                    // when two are stacked on an owned face, one otherwise. For example, with
                    // s.Y=300 and pill=30, an owned face gets half = 276 − 66 = 210, which leaves
                    // the art rectangle 192 high.
                    float half = s.Y * 0.92f - pill * (mine ? 2.2f : 1f);
                    // Until the face's body has been brought in, null is drawn in place of the
                    // picture.
                    DrawRoundFace(on, Brought.Has(body) ? FaceArt.Of(face) : null,
                        new Rect2(bleed, s.Y * 0.06f, s.X - bleed * 2f, half - s.Y * 0.06f));
                });
                if (mine)
                {
                    // An owned face stacks two pills: "yours" lifted by one step, and the wear
                    // pill at the very foot below it.
                    Foot(card, Priced(FaceArmed(face), PillButton(new Vector2(size.X * 0.84f, pill), Pill.Mine, Words.T("yours"), false)), 1);
                    // The face already worn gets an inactive pill with no action; any other owned
                    // face can be put on, which rebuilds the shop.
                    Foot(card, PillButton(new Vector2(size.X * 0.6f, pill * 0.85f), worn ? Pill.Off : Pill.Plain,
                        Words.T(worn ? "you wear it" : "wear it"), false,
                        worn ? null : () => { FaceArt.Choose(face); Build(); }));
                    return card;
                }
                // Armed means the last first tap landed on this very face, because _arming holds
                // this face's key.
                bool armed = _arming == FaceArmed(face);
                string coins = Words.Grouped(three.PriceOf(i));
                // While a face purchase is already under way, every face's pay pill is off, so a
                // second purchase cannot start alongside it.
                bool busy = !canBuy || wire.BuyingThree;
                Foot(card, Priced(FaceArmed(face), PillButton(new Vector2(size.X * 0.84f, pill), busy ? Pill.Off : Pill.Pay,
                    armed ? Words.T("tap to pay {0} coins", coins) : coins, !armed, busy ? null : () =>
                    {
                        // The first tap only arms the pill and rebuilds, so that it now reads "tap
                        // to pay".
                        if (!armed) { _arming = FaceArmed(face); Build(); return; }
                        _arming = null;
                        // The purchase counts as settled once a later hearing shows the face in
                        // the daily three and marked as owned. A hearing with no three never
                        // settles it.
                        _paying = (FaceArmed(face), heard =>
                        {
                            if (heard.Three is not { } now) return false;
                            // The face is looked up by name in the heard list rather than at the
                            // old index i.
                            int at = now.Faces.ToList().IndexOf(face);
                            return at >= 0 && now.IsMine(at);
                        });
                        if (_sample) SampleBuyFace(wire, three, face);
                        else wire.BuyFace(face);
                        Build();
                    })));
                return card;
            });
        }

        // ---- flourishes  ---------------------------------------------------

        private static string OfferArmed(FlourishOffer offer) { return "offer:" + offer.Place; }

        /// <summary>
        /// When there are no offers, and also after the grid, the "my cards" button is still added.
        /// </summary>
        private void ShelfFlourishes(WiredTable wire)
        {
            var offers = wire.Offers;
            if (offers is not { Places: { Count: > 0 } })
            {
                Note("no flourishes are on offer just now", Heading(Words.T("three flourishes every day, each on one card"), null));
                MyCardsButton();
                return;
            }
            float top = Heading(Words.T("three flourishes every day, each on one card"), Words.T("new ones in {0}", Kiosk.Soon(offers.MinutesLeft)));
            bool canBuy = Session.SignedIn || _sample;
            Cards(offers.Places.Count, top, new FlourishShelf { offers = offers, view = this, canBuy = canBuy, wire = wire }.Tile);
            MyCardsButton();
        }

        /// <summary>
        /// Only one flourish showing can be open at a time: any earlier one is freed first, and
        /// closing one clears the field so that a later call does not free it a second time.
        /// </summary>
        private void ShowFlourish(Quamevel.Cards.Card card, string family)
        {
            _showing?.QueueFree();
            _showing = new FlourishShowing(card, family);
            _showing.Closed += () => _showing = null;
            AddChild(_showing);
        }

        /// <summary>The play mark laid over a card: the bazaar's picture when there is
        /// one, else a drawn disc with a triangle.</summary>
        public static void PlayMark(CanvasItem on, Vector2 at, float across)
        {
            // When the bazaar has a picture for "play", it is drawn; otherwise the method falls
            // back to a drawn disc with a triangle.
            var mark = Tiles.Bazaar("play");
            if (mark != null)
            {
                // The picture is drawn a little larger than across and keeps its own aspect ratio.
                // For example, across=44 gives a height of 50, with the width scaled to match.
                float tall = across / 0.88f;
                var size = new Vector2(tall * mark.GetWidth() / mark.GetHeight(), tall);
                // The tint comes from Night.Painted, with its alpha set to 0.92.
                var tint = Night.Painted;
                tint.A = 0.92f;
                on.DrawTextureRect(mark, new Rect2(at - size / 2f, size), false, tint);
                return;
            }
            // The fallback is a translucent cobalt disc with a gold rim, whose width is never
            // below 1, and a cream triangle pointing right.
            float radius = across / 2f;
            on.DrawCircle(at, radius, new Color(Tiles.DayCobalt, 0.82f), true, -1f, true);
            on.DrawArc(at, radius, 0f, Mathf.Tau, 32, Tiles.Gold, Mathf.Max(1f, radius * 0.1f), true);
            float arm = radius * 0.45f;
            on.DrawColoredPolygon(new[] { at + new Vector2(-arm * 0.7f, -arm), at + new Vector2(arm * 1.1f, 0f), at + new Vector2(-arm * 0.7f, arm) }, Tiles.Cream);
        }

        // ---- backs  --------------------------------------------------------

        private static string BackArmed(BackOffer offer) { return "back:" + offer.Place; }

        private void ShelfBackOffers(WiredTable wire)
        {
            string description = Words.T("three card backs every week, drawn for you");
            // Each source is kept only when it holds at least one entry; otherwise it becomes
            // null, so the checks below have only null to test.
            var offers = wire.BackOffers is { Places: { Count: > 0 } } weekly ? weekly : null;
            var limited = wire.Limited is { Count: > 0 } numbered ? numbered : null;
            if (offers == null && limited == null)
            {
                Note("no card backs are on sale just now", Heading(description, Words.T("when you are hakem, everyone sees your card back")));
                return;
            }
            // Without weekly offers there is no refresh time to show, so the hakem line stands in
            // as the subtitle.
            float top = Heading(description, offers == null ? Words.T("when you are hakem, everyone sees your card back") : Words.T("new ones in {0}", Kiosk.Soon(offers.MinutesLeft)));
            bool canBuy = Session.SignedIn || _sample;
            // The weekly tile builder is made even when offers is null. Rows is then given a
            // weekly count of 0, so the builder is never called.
            System.Func<int, Vector2, Control> week = new BackShelf { view = this, wire = wire, limited = limited, canBuy = canBuy, offers = offers }.Tile;
            if (limited != null)
            {
                // When limited cards exist, the weekly backs and the limited ones share one
                // scrolling area instead of the plain grid.
                Rows(top, offers?.Places.Count ?? 0, week, limited.Count, (i, size) => LimitedCard(wire, limited[i], size, canBuy));
                return;
            }
            // This point is reached only when limited is null, and since both were not null,
            // offers must be non-null here.
            Cards(offers.Places.Count, top, week);
        }

        /// <summary>The weekly backs above the limited ones, under their own heading,
        /// in one scrolling area that keeps its place when the same shelf is built
        /// again.</summary>
        private void Rows(float top, int weekly, System.Func<int, Vector2, Control> week, int numbered, System.Func<int, Vector2, Control> limited)
        {
            // The card width is the smaller of 70% of the area's height and a fifth of the usable
            // width after four gaps. The height is then 1.4 times the width, capped at the area's
            // height.
            var panel = Panel;
            float across = panel.Size.X - H * 0.12f;
            float bottom = CardsBottom - top;
            float gap = H * 0.035f;
            float wide = Mathf.Min(bottom * 0.7f, (across - gap * 4) / 5f);
            float tall = Mathf.Min(bottom, wide * 1.4f);
            float header = H * 0.085f;
            float width = panel.Size.X - H * 0.06f;
            var scroll = new ScrollContainer
            {
                Position = new Vector2(panel.Position.X + H * 0.02f, top),
                Size = new Vector2(panel.Size.X - H * 0.04f, bottom),
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            };
            // The board's height adds up the weekly block and its gap (when there is a weekly
            // block), the header, and the limited block. For example, 7 limited cards make 2 rows,
            // so that block is 2·tall + gap.
            float inside = (weekly > 0 ? week_height(weekly) + gap : 0f) + header + week_height(numbered);
            var board = new Control { CustomMinimumSize = new Vector2(width, inside), MouseFilter = MouseFilterEnum.Pass };
            scroll.AddChild(board);
            AddChild(scroll);
            // The old scroll position is carried over only when the same shelf is built again and
            // the earlier container is still a live instance; otherwise it starts at the top.
            int back = _rowsShelf == _shelf && _rows != null && GodotObject.IsInstanceValid(_rows) ? _rows.ScrollVertical : 0;
            int said = System.Array.IndexOf(Launch.Said, "--bazaar-scroll");
            // A "--bazaar-scroll" launch argument followed by a whole number overrides the
            // position. A missing or non-numeric value is ignored.
            if (said >= 0 && said + 1 < Launch.Said.Length && int.TryParse(Launch.Said[said + 1], out int point)) back = point;
            _rows = scroll;
            _rowsShelf = _shelf;
            // The position is set deferred, so it is applied after this build finishes rather than
            // on a container that was only just created.
            Callable.From(() => scroll.ScrollVertical = back).CallDeferred();
            float at = 0f;
            if (weekly > 0) { Row(board, weekly, at, wide, tall, gap, width, week); at += week_height(weekly) + gap; }
            // H is copied into a local so that the paint lambda captures a plain value.
            float h = H;
            board.AddChild(new Drawn
            {
                Position = new Vector2(0f, at), Size = new Vector2(width, header), MouseFilter = MouseFilterEnum.Ignore,
                Paint = (on, size) => on.DrawString(Look.Bold, new Vector2(0f, size.Y * 0.62f + h * 0.0255f * 0.36f),
                    Words.T("a new card every day"), HorizontalAlignment.Center, size.X, Mathf.RoundToInt(h * 0.0255f), Tiles.Cobalt),
            });
            at += header;
            Row(board, numbered, at, wide, tall, gap, width, limited);
            // week_height uses rows = ceil(count/5). For example, 5 cards give 1 row, with height
            // tall, and 6 cards give 2 rows, with height 2·tall + gap.
            float week_height(int count) { int rows = (count + 4) / 5; return rows * tall + (rows - 1) * gap; }
        }

        /// <summary>
        /// Lays out up to five cards per row, centring each row on its own. This means a short last
        /// row sits in the middle rather than at the left.
        /// </summary>
        private static void Row(Control into, int many, float y, float wide, float tall, float gap, float room, System.Func<int, Vector2, Control> make)
        {
            for (int i = 0; i < many; i++)
            {
                int row = i / 5;
                int shown = System.Math.Min(5, many - row * 5);
                // For example, with 7 cards the second row shows 2, so its first card starts at
                // (room − (2·wide + gap)) / 2.
                float first = (room - (wide * shown + gap * (shown - 1))) / 2f;
                // In right-to-left languages, seats within a row are counted from the right.
                int seat = Words.Rtl ? shown - 1 - i % 5 : i % 5;
                var card = make(i, new Vector2(wide, tall));
                card.Position = new Vector2(first + seat * (wide + gap), y + row * (tall + gap));
                into.AddChild(card);
            }
        }

        /// <summary>The paid limited cards, each saying how many of its edition are
        /// left and what it costs.</summary>
        private Control LimitedCard(WiredTable wire, LimitedOffer offer, Vector2 size, bool canBuy)
        {
            string back = offer.Back;
            // A nonzero Mine is the owned copy's edition number, which the owned pill prints as
            // "No."; zero means not owned.
            bool mine = offer.Mine != 0;
            // Only an unowned card can be gone. It is gone once no copies of its edition are left.
            bool gone = !mine && offer.Left <= 0;
            float pill = PillHigh(size);
            var body = Backs.Fetch(back);
            var card = CardFace(size, body, 0.46f, (on, s) =>
            {
                var showing = Brought.Has(body) ? Backs.Picture(back) : null;
                float bleed = s.X * 0.08f;
                if (showing != null)
                {
                    // A back is fitted into its room, not stretched.
                    var room = new Rect2(bleed, s.Y * 0.06f, s.X - bleed * 2, s.Y * 0.46f);
                    // The picture is scaled by the smaller ratio so that it fits whole. For
                    // example, a 320×200 picture in a 160×138 room scales by 0.5 to 160×100 and is
                    // centred 19 down.
                    float fit = Mathf.Min(room.Size.X / showing.GetWidth(), room.Size.Y / showing.GetHeight());
                    var drawn = new Vector2(showing.GetWidth(), showing.GetHeight()) * fit;
                    var at = new Rect2(room.Position + (room.Size - drawn) / 2f, drawn);
                    on.DrawTextureRect(showing, at, false);
                    // Its mark and its name, over the picture.
                    BackPlates.Engrave(on, back, offer.Mine, at);
                }
                // The text size is the smaller of a screen-based size and a card-based size, so
                // the text stays inside small cards.
                int kind = Mathf.RoundToInt(Mathf.Min(H * 0.032f, s.Y * 0.065f));
                string name = Words.T(Backs.Called(back));
                PatoqView.Write(on, Look.Bold, name, Look.Fits(Look.Bold, name, kind, s.X * 0.88f), Tiles.Cobalt, s.X * 0.06f, s.X * 0.88f, s.Y * 0.58f + kind * 0.5f, HorizontalAlignment.Center);
                int small = Mathf.RoundToInt(kind * 0.8f);
                PatoqView.Write(on, Look.Bold, Words.T("limited"), small, LimitedColour, s.X * 0.06f, s.X * 0.88f, s.Y * 0.58f + kind * 1.75f, HorizontalAlignment.Center);
                // An owned card skips the count of copies left.
                if (mine) return;
                string left = gone ? Words.T("All {0} gone", offer.Edition)
                    : Words.T("{0} of {1} left", offer.Left, offer.Edition);
                PatoqView.Write(on, Look.Serif, left, small, gone ? Tiles.InkSoft : Tiles.Ink, s.X * 0.06f, s.X * 0.88f, s.Y * 0.58f + kind * 2.85f, HorizontalAlignment.Center);
            });
            // The back page is attached only when the back is known locally.
            if (Backs.Has(back)) BackPage.On(card, back, offer.Mine);
            if (mine)
            {
                Foot(card, Priced(LimitedArmed(offer), PillButton(new Vector2(size.X * 0.84f, pill), Pill.Mine,
                    Words.T("Yours, No. {0}", offer.Mine), false)));
                return card;
            }
            // A sold-out card gets no pill at all.
            if (gone) return card;
            bool armed = _arming == LimitedArmed(offer);
            string coins = Words.Grouped(offer.Coins);
            // A limited purchase in flight disables every limited card's pill, not just the one
            // being bought.
            bool busy = !canBuy || wire.BuyingLimited != null;
            Foot(card, Priced(LimitedArmed(offer), PillButton(new Vector2(size.X * 0.84f, pill), busy ? Pill.Off : Pill.Pay,
                armed ? Words.T("tap to pay {0} coins", coins) : coins, !armed, busy ? null : () =>
                {
                    // The first tap arms and rebuilds; the second tap pays.
                    if (!armed) { _arming = LimitedArmed(offer); Build(); return; }
                    _arming = null;
                    // Settled once the last hearing shows this back as held.
                    _paying = (LimitedArmed(offer), heard => heard.Limited is { } now
                        && now.Any(each => each.Back == back && each.Mine != 0));
                    // Sample mode buys locally; otherwise the wire is asked. The shop then
                    // rebuilds.
                    if (_sample) SampleBuyLimited(wire, offer);
                    else wire.BuyLimited(offer);
                    Build();
                })));
            return card;
        }

        /// <summary>Every limited card needs its own key, so the buttons tell them
        /// apart as the cards do.</summary>
        private static string LimitedArmed(LimitedOffer offer) { return "limited:" + offer.Back; }

        // ---- tables  -------------------------------------------------------

        private static string TableArmed(TableOffer offer) { return "table:" + offer.Place; }

        private void ShelfTableOffers(WiredTable wire)
        {
            var offer = wire.TableOffers;
            string description = Words.T("three tables every week, drawn for you");
            // The pattern binds the places list; without at least one place, a note is shown
            // instead of the grid.
            if (offer is not { Places: { Count: > 0 } places }) { Note("no tables are on sale just now", Heading(description, Words.T("when you are hakem, everyone plays on your table"))); return; }
            float top = Heading(description, Words.T("new ones in {0}", Kiosk.Soon(offer.MinutesLeft)));
            bool canBuy = Session.SignedIn || _sample;
            // Each card is laid by the table shelf's own cards, which buy and wear through the wire.
            Cards(places.Count, top, new TableCards { offers = offer, shop = this, wire = wire, canBuy = canBuy }.Card);
        }

        /// <summary>The largest 16:10 part of a room, centred in it.</summary>
        internal static Rect2 TableRoom(Rect2 room)
        {
            // The size is cut on whichever axis is too long for 16:10. For example, a 400×200 room
            // gives 320×200 centred 40 in, and a 200×200 room gives 200×125.
            var fit = room.Size.X / room.Size.Y > 1.6f ? new Vector2(room.Size.Y * 1.6f, room.Size.Y) : new Vector2(room.Size.X, room.Size.X / 1.6f);
            return new Rect2(room.GetCenter() - fit / 2f, fit);
        }

        // ---- cards the player has  -----------------------------------------

        /// <summary>The bazaar's way back into the same cards, kept to one button at
        /// the right of the buy row; it vanishes once nothing is owned nor for sample.</summary>
        private void MyCardsButton()
        {
            // The button is skipped when no flourish is owned, unless the shop is a sample.
            if (Flourishes.Owned.Count == 0 && !_sample) return;
            var pill = PillButton(new Vector2(H * 0.18f, H * 0.05f), Pill.Plain, Words.T("my cards"), false,
                () => EmitSignal(SignalName.MyCards));
            // The button is right-aligned to the panel, just below the card area.
            pill.Position = new Vector2(Panel.End.X - H * 0.04f - pill.Size.X, CardsBottom + H * 0.008f);
            AddChild(pill);
        }

        /// <summary>The colour a rarity wears where it is printed.</summary>
        internal static Color RarityColour(string rarity) => rarity switch
        {
            "rare" => Tiles.Cobalt,
            "epic" => Night.Pick(new Color("7a2e8c"), new Color("c79be6")),
            "legendary" => WrittenGold,
            "limited" => LimitedColour,
            _ => Tiles.InkSoft,
        };

        private void ShelfGoods(WiredTable wire, string shelf)
        {
            // Only goods that are both sold and belong to this shelf are shown.
            var goods = wire.Goods.Where(good => Sells(wire, good) && OnShelf(good, shelf)).ToArray();
            // The heading depends on the shelf; only the throws and modern shelves get the
            // pack-of-ten subtitle.
            float top = Heading(Words.T(shelf == "backs" ? "when you are hakem, everyone sees your card back" : shelf == "throws" ? "throw one across the table: nobody sees who threw it" : "the modern ones: nobody sees who threw these either"),
                shelf == "throws" || shelf == "modern" ? Words.T("ten in a pack, one used each throw at the house's tables") : null);
            if (goods.Length == 0) { Note(shelf == "backs" ? "no card backs are on sale just now" : "nothing here is on sale just now", top); return; }
            bool canBuy = Session.SignedIn || _sample;
            Cards(goods.Length, top, (i, size) =>
            {
                var good = goods[i];
                float pill = PillHigh(size);
                // Only throwables have a stock item whose count can be shown; for every other
                // kind, thing stays null.
                string thing = good.Kind == "throwables" ? ThrowLines.ThingOf(good.Id) : null;
                var card = CardFace(size, Good(good.Id, good.Kind), 0.5f, (on, s) =>
                {
                    int kind = Mathf.RoundToInt(Mathf.Min(H * 0.032f, s.Y * 0.065f));
                    PatoqView.Write(on, Look.Bold, Words.T(good.Name), kind, Tiles.Cobalt, s.X * 0.06f, s.X * 0.88f, s.Y * 0.63f + kind * 0.5f, HorizontalAlignment.Center);
                    // How many of a stocked thing the player already has.
                    if (thing != null && canBuy)
                    {
                        int small = Mathf.RoundToInt(kind * 0.8f);
                        int held = Session.StockOf(thing);
                        PatoqView.Write(on, Look.Serif, held > 0 ? Words.T("you have {0}", held) : Words.T("you have none yet"),
                            small, held > 0 ? Tiles.Ink : Tiles.InkSoft, s.X * 0.06f, s.X * 0.88f, s.Y * 0.63f + kind * 1.9f, HorizontalAlignment.Center);
                    }
                });
                // A good that names a known back design gets the same back page as the back cards,
                // with 0 passed as its owned number.
                string design = Backs.Of(good.Id);
                if (design != null && Backs.Has(design)) BackPage.On(card, design, 0);
                // Goods already kept show a "yours" pill and cannot be bought again.
                if (good.Kept)
                {
                    Foot(card, Priced(good.Id, PillButton(new Vector2(size.X * 0.84f, pill), Pill.Mine, Words.T("yours"), false)));
                    return card;
                }
                bool armed = _arming == good.Id;
                // A good not sold for coins gets an inactive pill that shows its own price text.
                bool busy = !canBuy || !good.ForCoins;
                // For example, an unarmed coin good shows its coin count, and after the first tap
                // it shows "tap to pay N coins".
                string coins = !good.ForCoins ? good.Price : armed ? Words.T("tap to pay {0} coins", Words.N(good.Coins)) : Words.N(good.Coins);
                Foot(card, Priced(good.Id, PillButton(new Vector2(size.X * 0.84f, pill), busy ? Pill.Off : Pill.Pay, coins, good.ForCoins && !armed,
                    busy ? null : () =>
                    {
                        if (!armed) { _arming = good.Id; Build(); return; }
                        _arming = null;
                        // Settled once the house names it as the last thing got, or
                        // once the stock of its throw goes up.
                        int had = thing == null ? 0 : Session.StockOf(thing);
                        // In sample mode, LastGot is not consulted, so only a rise in the throw's
                        // stock settles the purchase.
                        _paying = (good.Id, heard => (!_sample && heard.LastGot == good.Id)
                            || (thing != null && Session.StockOf(thing) > had));
                        if (_sample) SampleBuyGood(wire, good);
                        else wire.BuyGood(good.Id);
                    })));
                return card;
            });
        }

        // ---- coins  --------------------------------------------------------

        private void ShelfCoins(WiredTable wire)
        {
            // The bundles are sorted by coins in ascending order, so bundles[0] is the smallest,
            // which BonusOver measures against.
            var bundles = wire.Goods.Where(g => g.Kind == "bundle").OrderBy(g => g.Coins).ToArray();
            // Only the first store is used; with no store, every pill is off and has no action.
            string store = wire.Stores.FirstOrDefault();
            float top = Heading(Words.T(store == "pretend" ? "pretend money: coins seat you at tables and buy faces, backs and throws" : "coins seat you at tables and buy faces, backs and throws"), null);
            if (bundles.Length == 0) { Note("no coins are sold just now", top); return; }
            Cards(bundles.Length, top, (i, size) =>
            {
                var bundle = bundles[i];
                // The art index spreads the bundles over 1 to 5, and a lone bundle gets 3. For
                // example, 3 bundles get 1, 3 and 5; 4 bundles get 1, 2, 4 and 5.
                int mark = bundles.Length <= 1 ? 3 : 1 + Mathf.RoundToInt(i * 4f / (bundles.Length - 1));
                float pill = PillHigh(size);
                // The smallest bundle compares with itself, which gives 0, so it never shows a
                // bonus tag.
                int bonus = BonusOver(bundles[0], bundle);
                var card = CardFace(size, Shelved($"coins-{mark}"), 0.42f, (on, s) =>
                {
                    int kind = Mathf.RoundToInt(Mathf.Min(H * 0.05f, s.X * 0.17f));
                    on.DrawString(Look.Bold, new Vector2(0f, s.Y * 0.62f + kind * 0.36f),
                        Words.Grouped(bundle.Coins), HorizontalAlignment.Center, s.X, kind, Tiles.Cobalt);
                    // The gold "+N%" tag is drawn only for a positive bonus.
                    if (bonus <= 0) return;
                    string note = "+" + Words.N(bonus) + "%";
                    int small = Mathf.RoundToInt(kind * 0.5f);
                    // The tag's width is the text's width plus 1.2 text heights of padding.
                    float width = Look.Bold.GetStringSize(note, HorizontalAlignment.Left, -1f, small).X + small * 1.2f;
                    var tag = new StyleBoxFlat { BgColor = Tiles.Gold, BorderColor = WrittenGold, AntiAliasing = true };
                    tag.SetBorderWidthAll(1);
                    tag.SetCornerRadiusAll(Mathf.RoundToInt(small * 0.7f));
                    var at = new Rect2((s.X - width) / 2f, s.Y * 0.62f + kind * 0.75f, width, small * 1.5f);
                    on.DrawStyleBox(tag, at);
                    on.DrawString(Look.Bold, new Vector2(at.Position.X, at.Position.Y + at.Size.Y / 2f + small * 0.36f), note,
                        HorizontalAlignment.Center, width, small, Tiles.Ink);
                });
                // A pill can be armed only when there is a store to pay through.
                bool armed = _arming == bundle.Id && store != null;
                string coins = armed ? Words.T("tap to pay {0}", bundle.Price) : bundle.Price;
                Foot(card, Priced(bundle.Id, PillButton(new Vector2(size.X * 0.86f, pill), store == null ? Pill.Off : Pill.Pay, coins, false,
                    store == null ? null : () =>
                    {
                        if (!armed) { _arming = bundle.Id; Build(); return; }
                        _arming = null;
                        // The coins arrive through the purse the house sends, so the
                        // purchase is settled once the purse grows.
                        long held = Session.Purse.GetValueOrDefault();
                        _paying = (bundle.Id, _ => Session.Purse.GetValueOrDefault() > held);
                        // The payment goes to the store named above; sample mode has no separate
                        // path here.
                        wire.PayFor(bundle.Id, store);
                    })));
                return card;
            });
        }

        /// <summary>The "+N%" more coins per cent a bundle gives over the smallest
        /// one, to the nearest five.</summary>
        private static int BonusOver(Sold smallest, Sold bundle)
        {
            // A zero or negative price in cents, or a smallest bundle with no coins, gives no
            // bonus rather than a division by zero.
            if (smallest.Cents <= 0 || bundle.Cents <= 0 || smallest.Coins <= 0) return 0;
            // This compares coins per cent. For example, if the smallest bundle is 100 coins for
            // 100 cents and this one is 500 coins for 400 cents, the ratio is 1.25/1 − 1 = 0.25.
            double ratio = (double)bundle.Coins / bundle.Cents / ((double)smallest.Coins / smallest.Cents) - 1d;
            // The ratio is scaled by MarketEvery, rounded half away from zero, and then multiplied
            // by five.
            return (int)System.Math.Round(ratio * MarketEvery, System.MidpointRounding.AwayFromZero) * 5;
        }

        private void Note(string english, float top)
        {
            var panel = Panel;
            // The note is a single line of text, centred vertically between the heading's bottom
            // and the bottom of the card area.
            AddChild(Look.Text(english, new Rect2(panel.Position.X, top + (CardsBottom - top) / 2f - H * 0.025f, panel.Size.X, H * 0.05f), Mathf.RoundToInt(H * 0.03f), Tiles.InkSoft, HorizontalAlignment.Center));
        }

        /// <summary>The shared purse mark, for any header that wants the same one as
        /// the bazaar's.</summary>
        internal static void DrawPurse(CanvasItem on, Vector2 s, long? coins) => Kit.DrawPurse(on, s, coins);

        /// <summary>The round coin beside a price: the designed one when there is
        /// one, else a drawn one.</summary>
        internal static void DrawCoinMark(CanvasItem on, Vector2 centre, float tall)
        {
            // The designed coin is drawn when Tiles.DrawCoin reports success; otherwise a cobalt
            // coin is drawn slightly smaller.
            if (!Tiles.DrawCoin(on, centre, tall * 0.85f, 1f)) Look.DrawCoin(on, centre, tall * 0.8f, Tiles.Cobalt);
        }
    }
}
