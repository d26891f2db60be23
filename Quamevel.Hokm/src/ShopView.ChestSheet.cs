/*
 * Nested helpers of the shop that draw the "Limited" banner, the row of table design cards and the
 * sheet that opens over a chest, and that handle their taps. Buying a table takes two taps. The
 * first tap stores the offer's key in the shop's _arming field and rebuilds the shop. The second
 * tap clears _arming and puts the key and an arrival test in _paying, then buys through the sample
 * path or the wire. The chest sheet draws from top to bottom, carrying a Pen whose y advances by
 * each heading, line and promise it writes; closing or buying from it clears the shop's _looking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// <summary>The cupboard: every chest with its arrangement and its art, bought for server coins.</summary>
public partial class ShopView : Control
{
    /// <summary>The look of a price pill.</summary>
    private enum Pill
    {
        /// <summary>
        /// Going by their use below, Pay is a price that can be tapped, Mine marks a design already
        /// owned, Plain is the wear action and Off is a pill with no action.
        /// </summary>
        Pay = 0,
        Mine = 1,
        Plain = 2,
        Off = 3,
        /// <summary>A card's face alone, to be tapped.</summary>
        Tap = 4,
        /// <summary>A card's face under the words.</summary>
        DrawFace = 5,
        /// <summary>Dealt already: the door no longer.</summary>
        Loaded = 6,
        /// <summary>Worn already.</summary>
        Worn = 7,
    }

    /// <summary>The "Limited" heading with its gold rules and the line about numbered copies.</summary>
    private sealed partial class LimitedBanner
    {
        /// <summary>The screen height the banner's type is sized by.</summary>
        public float h;

        internal void Draw(CanvasItem on, Vector2 s)
        {
            // Type scales with screen height: with h = 1000, size is 30 and small is 21.
            int size = Mathf.RoundToInt(h * 0.03f);
            int small = Mathf.RoundToInt(h * 0.021f);
            string word = Words.T("Limited");
            // The word's width is capped at half the banner, so the gap between the rules never
            // spreads past that.
            float wide = Mathf.Min(s.X * 0.5f, Look.Bold.GetStringSize(word, HorizontalAlignment.Left, -1f, size).X);
            float y = s.Y * 0.42f;
            float middle = s.X / 2f;
            // Each rule runs from 0.8 of the type size outside the word out to 22% of the width
            // from the middle. With s.X = 1000, wide = 120 and size = 30, the left rule runs from
            // 416 to 280.
            var rules = new[]
            {
                (middle - wide / 2f - size * 0.8f, middle - s.X * 0.22f),
                (middle + wide / 2f + size * 0.8f, middle + s.X * 0.22f),
            };
            foreach (var (from, to) in rules)
            {
                // A rule spanning less than the type size is not drawn.
                if (Mathf.Abs(to - from) >= size)
                    on.DrawLine(new Vector2(from, y - size * 0.34f), new Vector2(to, y - size * 0.34f), WrittenGold, Mathf.Max(1.2f, size * 0.06f), true);
            }
            PatoqView.Write(on, Look.Bold, word, size, LimitedColour, middle - s.X * 0.25f, s.X * 0.5f, y, HorizontalAlignment.Center, false);
            // The subtitle sits just over one type size below the heading, centred in the middle
            // 72% of the width.
            PatoqView.Write(on, Look.Serif, Words.T("a hundred numbered copies of each, the number engraved on every card"), small, Tiles.InkSoft, middle - s.X * 0.36f, s.X * 0.72f, y + size * 1.05f, HorizontalAlignment.Center, false);
        }
    }

    /// <summary>The row of table designs on offer.</summary>
    private sealed class TableCards
    {
        public TableOffers offers;
        public ShopView shop;
        public WiredTable wire;
        public bool canBuy;

        /// <summary>
        /// Builds the card for offer i. A bought design gets an owned pill and a wear pill; an
        /// unbought one gets a single price pill.
        /// </summary>
        internal Control Card(int i, Vector2 size)
        {
            var card = new TableCard { cards = this, offer = offers.Places[i] };
            // A table the offer names but Tables does not resolve falls back to "tile".
            card.table = Tables.Of(card.offer.Table) ?? "tile";
            card.name = Tables.Called(card.table);
            // Bought cards carry two pills, so their art takes 34% of the height instead of 50%
            // and the name moves up from 63% to 44%.
            card.share = card.offer.Bought ? 0.34f : 0.5f;
            card.nameAt = card.offer.Bought ? 0.44f : 0.63f;
            float pillHigh = shop.PillHigh(size);
            card.brings = Tables.Fetch(card.table);
            Drawn face = CardFace(size, card.brings, card.share, card.DrawFace);
            if (card.offer.Bought)
            {
                bool worn = card.table == Tables.Mine;
                shop.Foot(face, shop.Priced(TableArmed(card.offer), shop.PillButton(new Vector2(size.X * 0.84f, pillHigh), Pill.Mine, Words.T("yours"), false, null)), 1);
                // The pill for the design already worn gets no action, so tapping it does nothing.
                shop.Foot(face, shop.PillButton(new Vector2(size.X * 0.6f, pillHigh * 0.85f), worn ? Pill.Off : Pill.Plain, Words.T(worn ? "worn" : "wear it"), false, worn ? null : new Action(card.Wear)), 0);
                return face;
            }
            // Only the offer whose key matches the shop's _arming is armed, so arming one card
            // disarms any other.
            card.armed = shop._arming == TableArmed(card.offer);
            string price = Words.Grouped(card.offer.Coins);
            // The price pill is inert while buying is not allowed or while a table purchase is
            // still in flight.
            bool off = !canBuy || wire.BuyingTable;
            // Once armed, the label changes from the bare grouped price to asking for a second tap
            // to pay it.
            shop.Foot(face, shop.Priced(TableArmed(card.offer), shop.PillButton(new Vector2(size.X * 0.84f, pillHigh), off ? Pill.Off : Pill.Pay, card.armed ? Words.T("tap to pay {0} coins", new object[] { price }) : price, !card.armed, off ? null : new Action(card.Pay))), 0);
            return face;
        }
    }

    /// <summary>One table design card.</summary>
    private sealed class TableCard
    {
        public Fetch brings;
        public string table;
        public float share;
        public string name;
        public float nameAt;
        public TableOffer offer;
        public bool armed;
        public TableCards cards;

        internal void DrawFace(CanvasItem on, Vector2 s)
        {
            float margin = s.X * 0.08f;
            // The art is drawn only once its fetch has arrived; until then only the name and
            // rarity show.
            if (Brought.Has(brings))
                Tables.DrawSmall(on, table, TableRoom(new Rect2(margin, s.Y * 0.06f, s.X - margin * 2f, s.Y * share)), false, null, null, 0);
            // Type size is the smaller of 3.2% of screen height and 6.5% of card height, so short
            // cards don't overflow.
            int size = Mathf.RoundToInt(Mathf.Min(cards.shop.H * 0.032f, s.Y * 0.065f));
            string called = Words.T(name);
            PatoqView.Write(on, Look.Bold, called, Look.Fits(Look.Bold, called, size, s.X * 0.88f), Tiles.Cobalt, s.X * 0.06f, s.X * 0.88f, s.Y * nameAt + size * 0.5f, HorizontalAlignment.Center, false);
            int raritySize = Mathf.RoundToInt(size * 0.8f);
            // Rarity sits under the name at 80% of its size, coloured by rarity.
            PatoqView.Write(on, Look.Bold, Words.T(offer.Rarity), raritySize, RarityColour(offer.Rarity), s.X * 0.06f, s.X * 0.88f, s.Y * nameAt + size * 1.9f, HorizontalAlignment.Center, false);
        }

        internal void Wear()
        {
            cards.wire.WearTable(table);
            cards.shop.Build();
        }

        internal void Pay()
        {
            // First tap only arms this offer and redraws; nothing is spent.
            if (!armed)
            {
                cards.shop._arming = TableArmed(offer);
                cards.shop.Build();
                return;
            }
            cards.shop._arming = null;
            // The shop keeps this key with Arrived so it can tell when a later table state shows
            // the purchase.
            cards.shop._paying = (TableArmed(offer), new Func<WiredTable, bool>(Arrived));
            if (cards.shop._sample)
                cards.shop.SampleBuyTable(cards.wire, cards.offers, offer);
            else
                cards.wire.BuyTable(offer);
            cards.shop.Build();
        }

        internal bool Arrived(WiredTable heard)
        {
            TableOffers heardOffers = heard.TableOffers;
            // A state that has no offers yet cannot confirm the purchase.
            if (heardOffers == null)
                return false;
            return heardOffers.Places.Any(IsBoughtHere);
        }

        /// <summary>
        /// An offer counts as arrived only if the same place holds the same table and is marked
        /// bought.
        /// </summary>
        internal bool IsBoughtHere(TableOffer each) =>
            each.Place == offer.Place && each.Table == offer.Table && each.Bought;
    }

    /// <summary>The sheet that opens over a chest: its art, what is always and maybe inside, and its promises.</summary>
    private sealed class ChestSheet
    {
        public ShopView shop;
        public float text;
        public int small;
        public float h;
        public Rect2 artAt;
        public Texture2D art;
        public float pad;
        public int nameSize;
        public Boxed chest;
        public float textLeft;
        public HorizontalAlignment lead;
        public int heading;
        public string[] always;
        public float line;
        public int body;
        public (string, decimal)[] maybe;
        public float gap;
        public bool rtl;
        public IReadOnlyList<string> promises;
        public string store;

        internal void Dismiss(InputEvent input)
        {
            // Only a mouse button press closes the sheet; releases and motion are ignored.
            if (input is not InputEventMouseButton { Pressed: true })
                return;
            shop._looking = null;
            shop.Build();
        }

        /// <summary>
        /// Matches the height that Draw advances for each promise: the wrapped height plus 0.3 of
        /// the small size.
        /// </summary>
        internal float PromiseHigh(string said) =>
            Look.Serif.GetMultilineStringSize(said, HorizontalAlignment.Left, text, small).Y + small * 0.3f;

        internal void Draw(CanvasItem on, Vector2 s)
        {
            var pen = new Pen { on = on };
            Kit.DrawPanel(pen.on, new Rect2(Vector2.Zero, s), h, 0.11f);
            Vector2 middle = artAt.GetCenter();
            float reach = Mathf.Min(artAt.Size.X, artAt.Size.Y) * 0.55f;
            // Six translucent gold discs shrink toward the centre. The inner area is covered by
            // all six, so the halo deepens toward the middle.
            for (int ring = 6; ring >= 1; ring--)
            {
                Color halo = Tiles.Gold;
                halo.A = 0.07f;
                pen.on.DrawCircle(middle, reach * ring / 6f, halo, true, -1f, true);
            }
            if (art != null)
                DrawFitted(pen.on, art, artAt.Grow(-artAt.Size.X * 0.06f));
            // Text y is a baseline, so the first line starts a full name height below the padding.
            pen.y = pad + nameSize;
            PatoqView.Write(pen.on, Look.Bold, Words.T(chest.Name), nameSize, Tiles.Cobalt, textLeft, text, pen.y, lead, false);
            pen.y += nameSize * 0.5f;
            Heading("always inside", ref pen);
            foreach (string thing in always)
            {
                pen.y += line;
                PatoqView.Write(pen.on, Look.Serif, thing, body, Tiles.Ink, textLeft, text, pen.y, lead, false);
            }
            if (maybe.Length != 0)
            {
                pen.y += gap;
                Heading("maybe inside", ref pen);
                foreach (var (thing, chance) in maybe)
                {
                    pen.y += line;
                    string odds = Words.Point(chance) + "%";
                    float oddsWide = Look.Bold.GetStringSize(odds, HorizontalAlignment.Left, -1f, body).X;
                    // Right to left, the item is pushed right by the odds' width plus one body
                    // size, leaving room for the odds on its left.
                    PatoqView.Write(pen.on, Look.Serif, thing, body, Tiles.Ink, rtl ? textLeft + oddsWide + body : textLeft, text - oddsWide - body, pen.y, lead, false);
                    float thingWide = Mathf.Min(text - oddsWide - body, Look.Serif.GetStringSize(thing, HorizontalAlignment.Left, -1f, body).X);
                    // The odds follow the item's measured width, capped at its column. Left to
                    // right with textLeft 20, thingWide 150 and body 20, they land at 20 + 150 +
                    // 12 = 182.
                    float oddsAt = rtl ? textLeft + text - thingWide - body * 0.6f - oddsWide : textLeft + thingWide + body * 0.6f;
                    pen.on.DrawString(Look.Bold, new Vector2(oddsAt, pen.y), odds, HorizontalAlignment.Left, -1f, body, WrittenGold);
                }
            }
            if (promises.Count > 0)
            {
                pen.y += gap;
                foreach (string promise in promises)
                {
                    float tall = Look.Serif.GetMultilineStringSize(promise, HorizontalAlignment.Left, text, small).Y;
                    // Promises wrap, so they go through a TextParagraph that can take the sheet's
                    // reading direction.
                    var paragraph = new TextParagraph { Width = text, Alignment = lead };
                    paragraph.Direction = rtl ? TextServer.Direction.Rtl : TextServer.Direction.Ltr;
                    paragraph.AddString(promise, Look.Serif, small);
                    paragraph.Draw(pen.on.GetCanvasItem(), new Vector2(textLeft, pen.y + small * 0.2f), Tiles.InkSoft);
                    // Advances by the same amount PromiseHigh reports.
                    pen.y += tall + small * 0.3f;
                }
            }
        }

        internal void Heading(string english, ref Pen pen)
        {
            // Leaves 1.6 heading sizes above each heading and 0.3 below it, before the first
            // item's line step.
            pen.y += heading * 1.6f;
            PatoqView.Write(pen.on, Look.Bold, Words.T(english), heading, Tiles.InkSoft, textLeft, text, pen.y, lead, false);
            pen.y += heading * 0.3f;
        }

        internal void Close()
        {
            shop._looking = null;
            shop.Build();
        }

        internal void SignIn()
        {
            shop.EmitSignal(SignalName.SignIn);
        }

        internal void BuyNow()
        {
            // Closes the sheet before handing the chest and its store to the shop's Buy.
            shop._looking = null;
            shop.Buy(chest, store);
        }
    }

    /// <summary>Where the chest sheet is writing, and on what.</summary>
    private struct Pen
    {
        /// <summary>
        /// Pen is a struct, so Heading takes it by ref; a copy would lose the y it adds.
        /// </summary>
        public float y;
        public CanvasItem on;
    }
}
