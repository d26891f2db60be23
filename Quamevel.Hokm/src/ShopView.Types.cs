/*
 * Nested helper classes of ShopView that each carry the values a tile builder, pill painter or
 * button callback needs, so their methods can be handed to the view as delegates. The throne,
 * flourish and back shelves build one card per index and share a two-tap payment path. The first
 * tap stores the offer's armed key in view._arming and rebuilds. The second clears it, stores in
 * view._paying that key with a test that reads a later WiredTable state for the same place now
 * bought, buys through the sample path or the wire, and rebuilds. Most changes end in
 * view.Build(), which redraws the shop from the view's fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public partial class ShopView : Control
{
    /// <summary>Lands a sample purchase of a limited back: one fewer left, the next
    /// number his, the coins off the purse, and the news heard as if from the room.</summary>
    private sealed partial class LimitedSale
    {
        /// <summary>
        /// The offer being bought; it is matched to its entry in SampleLimited by Back alone.
        /// </summary>
        public LimitedOffer offer;
        public WiredTable wire;

        /// <summary>
        /// Returns without any change when the back is not in SampleLimited or none are left, so no
        /// coins are taken for a sold-out back.
        /// </summary>
        internal void Land()
        {
            int at = SampleLimited.FindIndex(each => each.Back == offer.Back);
            if (at < 0 || SampleLimited[at].Left <= 0) return;
            LimitedOffer held = SampleLimited[at];
            // Editions are numbered in order of sale: with Edition 100 and Left 37, this buyer
            // gets number 100 - 37 + 1 = 64.
            int mine = held.Edition - held.Left + 1;
            // SampleLimited[at].Left is the same value as held.Left here, so Left drops by exactly
            // one.
            held = held with { Left = SampleLimited[at].Left - 1, Mine = mine };
            // The with expression builds a new record, so it has to be written back into the list
            // for the change to stick.
            SampleLimited[at] = held;
            // A missing purse counts as 0 and the result is clamped, so the purse never goes below
            // zero even if the price is larger.
            Session.Purse = Math.Max(0L, Session.Purse.GetValueOrDefault() - offer.Coins);
            // The purchase news is heard before the refreshed offers list, which carries the
            // lowered Left.
            wire.Overhear(BackLines.LimitedGot(offer.Back, mine));
            wire.Overhear(BackLines.LimitedOffers(SampleLimited));
        }
    }

    /// <summary>Presses a pill by its key, if it is still there and not disabled.</summary>
    private sealed class PillTap
    {
        public ShopView view;
        public string key;

        internal void Press()
        {
            // The pill is looked up by key on every call, and a freed or disabled pill is skipped,
            // so a press after a rebuild never touches a destroyed button.
            if (view._pills.TryGetValue(key, out Button pill) && GodotObject.IsInstanceValid(pill) && !pill.Disabled)
                pill.EmitSignal(BaseButton.SignalName.Pressed);
        }

        /// <summary>Presses now and once more a tenth of a second later.</summary>
        internal void PressAgain()
        {
            Press();
            // Press repeats the key lookup, so the second press reaches whichever pill holds the
            // key once the first press's effects have run.
            view.GetTree().CreateTimer(0.1).Timeout += Press;
        }
    }

    /// <summary>The market's row of filters: the search box and the toggle pills,
    /// laid out from the row's start in the reading direction.</summary>
    private sealed class MarketBar
    {
        /// <summary>
        /// Pill height. gap is the space between pills, x and top place the row, room is its width
        /// and at is the running offset from the row's start.
        /// </summary>
        public float high;
        public float gap;
        public ShopView view;
        public float x;
        public float room;
        public float at;
        public float top;
        public Func<string, float> measure;

        /// <summary>
        /// One pill's advance along the row: its width for this height plus the gap after it.
        /// </summary>
        internal float Measure(string word) => PillWidth(word, high) + gap;

        internal void Searched(string typed)
        {
            // A submitted search is trimmed and typing ends, while Searching keeps the raw text
            // and leaves typing on.
            view._marketFind = typed.Trim();
            view._marketTyping = false;
            view.Build();
        }

        internal void Searching(string typed)
        {
            view._marketFind = typed;
            view._marketTyping = true;
            view.Build();
        }

        /// <summary>
        /// The width is measured on the shown word, after translation, so pills fit the language on
        /// screen.
        /// </summary>
        internal void Toggle(string english, bool on, Action press, bool translate = true)
        {
            string word = translate ? Words.T(english) : english;
            float wide = PillWidth(word, high);
            Button pill = view.PillButton(new Vector2(wide, high), on ? Pill.Pay : Pill.Plain, word, false, () =>
            {
                // After the pill's own action, typing ends and any armed price is disarmed, so a
                // filter change also drops a pending "tap to pay".
                press();
                view._marketTyping = false;
                view._arming = null;
                view.Build();
            });
            // In right-to-left layouts the offset is mirrored from the far end: with x 0, room
            // 500, at 120 and wide 80, the pill sits at 120 left-to-right and at 300
            // right-to-left.
            pill.Position = new Vector2(Words.Rtl ? x + room - at - wide : x + at, top);
            view.AddChild(pill);
            // Advances the running offset so the next Toggle lands after this pill.
            at += wide + gap;
        }

        /// <summary>
        /// The flip methods change only the flag; the rebuild comes from the Toggle handler that
        /// calls them.
        /// </summary>
        internal void FlipNumbered() => view._marketNumbered = !view._marketNumbered;

        internal void FlipMine() => view._marketMine = !view._marketMine;

        internal void FlipCheap() => view._marketCheap = !view._marketCheap;
    }

    /// <summary>Picks one kind of thing in the market.</summary>
    private sealed class KindChoice
    {
        public string key;
        public MarketBar bar;

        /// <summary>
        /// Sets the kind without rebuilding, so it depends on a caller such as Toggle's handler to
        /// call Build.
        /// </summary>
        internal void Choose() => bar.view._marketKind = key;
    }

    /// <summary>The thrones on offer, one card each: the throne, its name and rarity,
    /// and a pill to pay for it or, once his, to wear it.</summary>
    private sealed class ThroneShelf
    {
        public ThroneOffers offers;
        public ShopView view;
        public WiredTable wire;
        public bool canBuy;

        /// <summary>
        /// Builds the card for offers.Places[i] at the given size; the returned control already
        /// carries its footer pills.
        /// </summary>
        internal Control Tile(int i, Vector2 size)
        {
            ThroneOffer offer = offers.Places[i];
            string set = ThroneSet(offer);
            string name = Thrones.Called(set);
            // A bought throne gets two footer pills, so its art takes 34% of the height instead of
            // 50% and the name moves up from 63% to 44%.
            float share = offer.Bought ? 0.34f : 0.5f;
            float nameAt = offer.Bought ? 0.44f : 0.63f;
            float pill = view.PillHigh(size);
            Fetch brings = Thrones.Fetch(set, false);
            Drawn face = CardFace(size, brings, share, (on, s) =>
            {
                float side = s.X * 0.08f;
                // The art sits inside 8% side margins, starts 5% down and is two points taller
                // than the art share.
                var art = new Rect2(side, s.Y * 0.05f, s.X - side * 2f, s.Y * (share + 0.02f));
                // The picture is drawn only once the fetch has arrived; before that the card shows
                // just its text.
                if (Brought.Has(brings) && Thrones.Throne(set, false) is { } piece)
                    MyPage.Fit(on, piece.Picture, art.GetCenter(), art.Size.X, art.Size.Y, false, null);
                // The name size is the smaller of 3.2% of the view height and 6.5% of the card
                // height, so it scales with both.
                int big = Mathf.RoundToInt(Mathf.Min(view.H * 0.032f, s.Y * 0.065f));
                string called = Words.T(name);
                PatoqView.Write(on, Look.Bold, called, Look.Fits(Look.Bold, called, big, s.X * 0.88f), Tiles.Cobalt,
                    s.X * 0.06f, s.X * 0.88f, s.Y * nameAt + big * 0.5f, HorizontalAlignment.Center, false);
                int small = Mathf.RoundToInt(big * 0.8f);
                // Rarity is written at four fifths of the name size, 1.9 name-sizes below the
                // name's line.
                PatoqView.Write(on, Look.Bold, Words.T(offer.Rarity), small, RarityColour(offer.Rarity),
                    s.X * 0.06f, s.X * 0.88f, s.Y * nameAt + big * 1.9f, HorizontalAlignment.Center, false);
            });
            if (offer.Bought)
            {
                // The worn throne gets a disabled "worn" pill with no action; any other bought
                // throne offers "wear it".
                bool worn = set == Thrones.Mine;
                view.Foot(face, view.Priced(ThroneArmed(offer), view.PillButton(new Vector2(size.X * 0.84f, pill), Pill.Mine, Words.T("yours"), false, null)), 1);
                view.Foot(face, view.PillButton(new Vector2(size.X * 0.6f, pill * 0.85f), worn ? Pill.Off : Pill.Plain,
                    Words.T(worn ? "worn" : "wear it"), false, worn ? null : () =>
                    {
                        wire.WearThrone(set);
                        view.Build();
                    }), 0);
                return face;
            }
            bool armed = view._arming == ThroneArmed(offer);
            string price = Words.Grouped(offer.Coins);
            // The price pill is off when buying is not allowed or a throne purchase is already in
            // progress, and an off pill gets no action.
            bool off = !canBuy || wire.BuyingThrone;
            view.Foot(face, view.Priced(ThroneArmed(offer), view.PillButton(new Vector2(size.X * 0.84f, pill), off ? Pill.Off : Pill.Pay,
                armed ? Words.T("tap to pay {0} coins", price) : price, !armed, off ? null : () =>
                {
                    // The first tap only arms this offer and relabels the pill, so coins are never
                    // spent on a single tap.
                    if (!armed)
                    {
                        view._arming = ThroneArmed(offer);
                        view.Build();
                        return;
                    }
                    view._arming = null;
                    // Records which offer is being paid for and how to tell it went through: a
                    // later ThroneOffers with the same place and throne marked bought.
                    view._paying = (ThroneArmed(offer), (WiredTable heard) =>
                        heard.ThroneOffers is { } now
                        && now.Places.Any(each => each.Place == offer.Place && each.Throne == offer.Throne && each.Bought));
                    // In sample mode the purchase is simulated locally instead of being sent over
                    // the wire.
                    if (view._sample)
                        view.SampleBuyThrone(wire, offers, offer);
                    else
                        wire.BuyThrone(offer);
                    view.Build();
                })), 0);
            return face;
        }
    }

    /// <summary>Paints a pill: the kit's art where there is one, else a rounded box,
    /// then a tick before the words for what is his, a coin for a price, or the words.</summary>
    private sealed class PillPaint
    {
        public Pill kind;
        public string text;
        public bool coins;

        /// <summary>
        /// Paints a pill of size s onto the given canvas item.
        /// </summary>
        internal void Paint(CanvasItem on, Vector2 s)
        {
            // Only Pay pills use the main button art; every other kind uses the plain art.
            Texture2D art = Tiles.Kit(kind != Pill.Pay ? "button-plain" : "button-main");
            if (art != null)
            {
                var box = new KitBox { Texture = art };
                // Off pills are drawn at 55% opacity so they read as disabled.
                box.Tint = kind != Pill.Off ? Colors.White : new Color(1f, 1f, 1f, 0.55f);
                box.Draw(on.GetCanvasItem(), new Rect2(Vector2.Zero, s));
            }
            else
            {
                // Fallback when the kit has no art: a flat box filled by pill kind.
                var box = new StyleBoxFlat();
                box.BgColor = kind switch
                {
                    Pill.Pay => Tiles.DayCobalt,
                    Pill.Mine => Tiles.Gold,
                    _ => Tiles.Plaque,
                };
                // The gold border is darkened by 25% for Mine, half transparent for Off, and
                // otherwise left as is.
                box.BorderColor = kind != Pill.Off
                    ? Tiles.Gold.Darkened(kind != Pill.Mine ? 0f : 0.25f)
                    : Tiles.Gold with { A = 0.5f };
                box.AntiAliasing = true;
                // The border is 5% of the height but never thinner than 2 pixels.
                box.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(s.Y * 0.05f)));
                // A corner radius of half the height turns the ends into full semicircles.
                box.SetCornerRadiusAll(Mathf.RoundToInt(s.Y / 2f));
                on.DrawStyleBox(box, new Rect2(Vector2.Zero, s));
            }
            Color ink = kind switch
            {
                Pill.Pay => Kit.OnNavy,
                Pill.Mine => Kit.PaperInk,
                Pill.Off => Tiles.InkSoft with { A = 0.7f },
                _ => Kit.PaperInk,
            };
            // The text size is 42% of the pill height.
            int size = Mathf.RoundToInt(s.Y * 0.42f);
            if (kind == Pill.Mine)
            {
                float wide = Look.Bold.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X;
                float tick = size * 0.9f;
                // The tick, a gap of 0.35 size and the text are centred as one group: with a width
                // of 200, size 20, tick 18 and text 60 wide, the group is 85 wide and starts at
                // 57.5.
                float x = s.X / 2f - (tick + size * 0.35f + wide) / 2f;
                float y = s.Y / 2f;
                on.DrawPolyline(new[]
                {
                    new Vector2(x, y),
                    new Vector2(x + tick * 0.35f, y + tick * 0.35f),
                    new Vector2(x + tick, y - tick * 0.4f),
                }, ink, Mathf.Max(2f, size * 0.16f), true);
                // The baseline sits 0.36 size below the middle, which centres the glyphs
                // vertically.
                on.DrawString(Look.Bold, new Vector2(x + tick + size * 0.35f, y + size * 0.36f), text, HorizontalAlignment.Left, -1f, size, ink);
                return;
            }
            if (coins)
            {
                // The coin mark's diameter is 62% of the height, and mark, gap and text are
                // centred together.
                float mark = s.Y * 0.62f;
                float wide = Look.Bold.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X;
                float x = (s.X - mark - size * 0.3f - wide) / 2f;
                DrawCoinMark(on, new Vector2(x + mark / 2f, s.Y / 2f), mark);
                on.DrawString(Look.Bold, new Vector2(x + mark + size * 0.3f, s.Y / 2f + size * 0.36f), text, HorizontalAlignment.Left, -1f, size, ink);
                return;
            }
            // Plain text is centred in the pill with an inset of 30% of the height on each side.
            PatoqView.Write(on, Look.Bold, text, size, ink, s.Y * 0.3f, s.X - s.Y * 0.6f, s.Y / 2f + size * 0.36f, HorizontalAlignment.Center, false);
        }
    }

    /// <summary>The chests on sale, each a plate with its art, its name, the coins it
    /// can hold and the first of its contents; pressing one looks inside.</summary>
    private sealed class ChestShelf
    {
        /// <summary>
        /// The chests shown, one per tile; all is searched by id for each chest's art.
        /// </summary>
        public Boxed[] sold;
        public Boxed[] all;
        public ShopView view;
        public WiredTable wire;

        internal Control Tile(int i, Vector2 size)
        {
            Boxed chest = sold[i];
            Late art = Shelved(Kiosk.ArtOf(all, chest.Id));
            // Only the first two contents are kept for the card.
            string[] inside = chest.Contents().Take(2).ToArray();
            float pill = view.PillHigh(size);
            Button plate = Plate(size, (on, s) =>
            {
                DrawCard(on, s);
                float side = s.X * 0.1f;
                if (art.Now is { } picture)
                    DrawFitted(on, picture, new Rect2(side, s.Y * 0.06f, s.X - side * 2f, s.Y * 0.4f));
                int big = Mathf.RoundToInt(Mathf.Min(view.H * 0.036f, s.Y * 0.07f));
                float y = s.Y * 0.52f + big * 0.5f;
                PatoqView.Write(on, Look.Bold, Words.T(chest.Name), big, Tiles.Cobalt, side * 0.6f, s.X - side * 1.2f, y, HorizontalAlignment.Center, false);
                int small = Mathf.RoundToInt(Mathf.Min(view.H * 0.024f, s.Y * 0.047f));
                y += big * 1.1f;
                PatoqView.Write(on, Look.Serif, Words.T("{0} to {1} coins", Words.Grouped(chest.Least), Words.Grouped(chest.Most)),
                    small, Tiles.Ink, side * 0.6f, s.X - side * 1.2f, y, HorizontalAlignment.Center, false);
                foreach (string line in inside)
                {
                    y += small * 1.45f;
                    // Stops before a contents line would run into the footer pill and the bottom
                    // margin, so a short card shows fewer lines.
                    if (y > s.Y - s.Y * 0.05f - pill - small * 0.4f) break;
                    PatoqView.Write(on, Look.Serif, line, small, Tiles.InkSoft, side * 0.6f, s.X - side * 1.2f, y, HorizontalAlignment.Center, false);
                }
            });
            // Both the plate and its price pill open the chest's inside view through this one
            // handler.
            void Inspect()
            {
                view._looking = chest.Id;
                view.Build();
            }
            Brought.For(plate, art.Fetch);
            // Every chest is disabled while a chest is opening, either on the wire or in the view.
            plate.Disabled = wire.Opening || view._opening != null;
            plate.TooltipText = chest.Odds();
            plate.Pressed += Inspect;
            view.Foot(plate, view.PillButton(new Vector2(size.X * 0.8f, pill), plate.Disabled ? Pill.Off : Pill.Pay, chest.Price, false,
                plate.Disabled ? null : Inspect), 0);
            // The plate is registered by id as well as in the list.
            view._chestButtons.Add(plate);
            view._chestAt[chest.Id] = plate;
            return plate;
        }
    }

    /// <summary>The flourishes on offer, each shown on the card it plays on; tapping
    /// the card plays it, and a pill pays for it or, once his, leads to his cards.</summary>
    private sealed class FlourishShelf
    {
        public FlourishOffers offers;
        public ShopView view;
        public bool canBuy;
        public WiredTable wire;
        public Action after;

        /// <summary>
        /// Builds the card for offers.Places[i]: a drawn face, an invisible button over the card to
        /// preview the flourish, and footer pills.
        /// </summary>
        internal Control Tile(int i, Vector2 size)
        {
            FlourishOffer offer = offers.Places[i];
            (string, string)? parts = Flourishes.Parts(offer.Flourish);
            float pill = view.PillHigh(size);
            var face = new Drawn { Size = size, CustomMinimumSize = size, MouseFilter = Control.MouseFilterEnum.Ignore };
            // Without parts the fetch is made for an empty name.
            Fetch brings = FlourishArt.Fetch(parts?.Item1 ?? string.Empty, Moment.Win);
            Brought.For(face, brings);
            face.Paint = (on, s) =>
            {
                DrawCard(on, s);
                float side = s.X * 0.05f;
                int rarity = Mathf.RoundToInt(Mathf.Max(10f, s.Y * 0.045f));
                PatoqView.Write(on, Look.Bold, Words.T(offer.Rarity), rarity, RarityColour(offer.Rarity), side, s.X - side * 2f, s.Y * 0.07f, HorizontalAlignment.Center, false);
                Quamevel.Cards.Card card = default;
                // If there are no parts or the card text does not parse, the card shows only its
                // rarity.
                if (parts is not { } part || !Quamevel.Cards.Card.TryParse(part.Item2, out card)) return;
                // As on the other shelves, a bought offer shrinks the card area from 44% to 34% to
                // make room for its two pills.
                float tall = offer.Bought ? 0.34f : 0.44f;
                FlourishCard.Draw(on, new Rect2(s.X * 0.18f, s.Y * 0.12f, s.X * 0.64f, s.Y * tall), card,
                    Brought.Has(brings) ? part.Item1 : string.Empty, "win", false);
                PlayMark(on, new Vector2(s.X * 0.5f, s.Y * (0.12f + tall) - s.X * 0.1f), s.X * 0.12f);
                int text = Mathf.RoundToInt(Mathf.Max(10f, s.Y * 0.04f));
                float y = s.Y * (tall + 0.2f);
                PatoqView.Write(on, Look.Serif, Words.T("{0} on {1}", Words.T(FlourishCard.Name(part.Item1)), Words.Card(card)),
                    text, Tiles.Ink, side, s.X - side * 2f, y, HorizontalAlignment.Center, false);
                PatoqView.Write(on, Look.Serif, Words.T("when it takes the trick, and on the cards it beats"),
                    text, Tiles.InkSoft, side, s.X - side * 2f, y + text * 1.3f, HorizontalAlignment.Center, false);
            };
            Quamevel.Cards.Card shown = default;
            if (parts is { } seen && Quamevel.Cards.Card.TryParse(seen.Item2, out shown))
            {
                float tall = offer.Bought ? 0.34f : 0.44f;
                // An invisible button over the drawn card; all five style boxes are emptied so
                // only the painted face shows while it still takes taps.
                var play = new Button
                {
                    Flat = true,
                    FocusMode = Control.FocusModeEnum.None,
                    MouseDefaultCursorShape = Control.CursorShape.PointingHand,
                    Position = new Vector2(size.X * 0.18f, size.Y * 0.12f),
                    Size = new Vector2(size.X * 0.64f, size.Y * tall),
                };
                foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
                    play.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
                play.Pressed += () => view.ShowFlourish(shown, seen.Item1);
                face.AddChild(play);
                int flag = Array.IndexOf(Launch.Said, "--offer-play");
                // With "--offer-play N" on the command line, tile N plays its flourish once;
                // _offerPlayed stops later rebuilds from playing it again, and a missing or
                // non-numeric N does nothing.
                if (!_offerPlayed && flag >= 0 && int.TryParse(Launch.Said.ElementAtOrDefault(flag + 1), out int place) && place == i)
                {
                    _offerPlayed = true;
                    // Deferred so the preview starts after the current build finishes.
                    Callable.From(() => view.ShowFlourish(shown, seen.Item1)).CallDeferred();
                }
            }
            // A bought flourish shows "yours" and a pill that leads to his cards.
            if (offer.Bought)
            {
                view.Foot(face, view.Priced(OfferArmed(offer), view.PillButton(new Vector2(size.X * 0.84f, pill), Pill.Mine, Words.T("yours"), false, null)), 1);
                view.Foot(face, view.PillButton(new Vector2(size.X * 0.6f, pill * 0.85f), Pill.Plain, Words.T("my cards"), false, OpenMyCards), 0);
                return face;
            }
            bool armed = view._arming == OfferArmed(offer);
            string price = Words.Grouped(offer.Coins);
            // Off when buying is not allowed or a flourish purchase is in progress; the
            // arm-then-pay taps below work as on the throne shelf.
            bool off = !canBuy || wire.BuyingOffer;
            view.Foot(face, view.Priced(OfferArmed(offer), view.PillButton(new Vector2(size.X * 0.84f, pill), off ? Pill.Off : Pill.Pay,
                armed ? Words.T("tap to pay {0} coins", price) : price, !armed, off ? null : () =>
                {
                    if (!armed)
                    {
                        view._arming = OfferArmed(offer);
                        view.Build();
                        return;
                    }
                    view._arming = null;
                    // Payment counts as landed once a later Offers has this place and flourish
                    // marked bought.
                    view._paying = (OfferArmed(offer), (WiredTable heard) =>
                        heard.Offers is { } now
                        && now.Places.Any(each => each.Place == offer.Place && each.Flourish == offer.Flourish && each.Bought));
                    if (view._sample)
                        view.SampleBuyOffer(wire, offers, offer);
                    else
                        wire.BuyOffer(offer);
                    view.Build();
                })), 0);
            return face;
        }

        /// <summary>
        /// Raises the view's MyCards signal and leaves navigation to whoever handles it.
        /// </summary>
        internal void OpenMyCards() => view.EmitSignal(SignalName.MyCards);
    }

    /// <summary>The backs on offer, limited ones and the day's, each a card with its
    /// name and rarity and a pill to pay for it or, once his, to wear it.</summary>
    private sealed class BackShelf
    {
        public ShopView view;
        public WiredTable wire;
        public IReadOnlyList<LimitedOffer> limited;
        public bool canBuy;
        public BackOffers offers;

        /// <summary>
        /// Limited backs are drawn by the view's own LimitedCard, with the same permission to buy.
        /// </summary>
        internal Control LimitedTile(int i, Vector2 size) => view.LimitedCard(wire, limited[i], size, canBuy);

        internal Control Tile(int i, Vector2 size)
        {
            BackOffer offer = offers.Places[i];
            // An unknown back becomes an empty name, and BackPage is then attached only if
            // Backs.Has accepts it.
            string back = Backs.Of(offer.Back) ?? string.Empty;
            string name = Backs.Called(back);
            // Same layout split as the thrones: bought cards keep 34% for art and raise the name
            // to 44%.
            float share = offer.Bought ? 0.34f : 0.5f;
            float nameAt = offer.Bought ? 0.44f : 0.63f;
            float pill = view.PillHigh(size);
            Drawn face = CardFace(size, Good(offer.Back, "back"), share, (on, s) =>
            {
                int big = Mathf.RoundToInt(Mathf.Min(view.H * 0.032f, s.Y * 0.065f));
                string called = Words.T(name);
                PatoqView.Write(on, Look.Bold, called, Look.Fits(Look.Bold, called, big, s.X * 0.88f), Tiles.Cobalt,
                    s.X * 0.06f, s.X * 0.88f, s.Y * nameAt + big * 0.5f, HorizontalAlignment.Center, false);
                int small = Mathf.RoundToInt(big * 0.8f);
                PatoqView.Write(on, Look.Bold, Words.T(offer.Rarity), small, RarityColour(offer.Rarity),
                    s.X * 0.06f, s.X * 0.88f, s.Y * nameAt + big * 1.9f, HorizontalAlignment.Center, false);
            });
            if (Backs.Has(back)) BackPage.On(face, back, 0);
            if (offer.Bought)
            {
                // The worn back gets a disabled "worn" pill; any other bought back can be worn
                // with one tap.
                bool worn = back == Backs.Mine;
                view.Foot(face, view.Priced(BackArmed(offer), view.PillButton(new Vector2(size.X * 0.84f, pill), Pill.Mine, Words.T("yours"), false, null)), 1);
                view.Foot(face, view.PillButton(new Vector2(size.X * 0.6f, pill * 0.85f), worn ? Pill.Off : Pill.Plain,
                    Words.T(worn ? "worn" : "wear it"), false, worn ? null : () =>
                    {
                        wire.WearBack(back);
                        view.Build();
                    }), 0);
                return face;
            }
            bool armed = view._arming == BackArmed(offer);
            string price = Words.Grouped(offer.Coins);
            // Off when buying is not allowed or a back purchase is in progress.
            bool off = !canBuy || wire.BuyingBack;
            view.Foot(face, view.Priced(BackArmed(offer), view.PillButton(new Vector2(size.X * 0.84f, pill), off ? Pill.Off : Pill.Pay,
                armed ? Words.T("tap to pay {0} coins", price) : price, !armed, off ? null : () =>
                {
                    // First tap arms, second tap pays, as on the other shelves.
                    if (!armed)
                    {
                        view._arming = BackArmed(offer);
                        view.Build();
                        return;
                    }
                    view._arming = null;
                    // Payment counts as landed once a later BackOffers has this place and back
                    // marked bought.
                    view._paying = (BackArmed(offer), (WiredTable heard) =>
                        heard.BackOffers is { } now
                        && now.Places.Any(each => each.Place == offer.Place && each.Back == offer.Back && each.Bought));
                    if (view._sample)
                        view.SampleBuyBack(wire, offers, offer);
                    else
                        wire.BuyBack(offer);
                    view.Build();
                })), 0);
            return face;
        }
    }

    /// <summary>The grid of cards five to a row, and the scroll it was left at.</summary>
    private sealed partial class GridFit
    {
        /// <summary>
        /// Tile height and gap; scrolled is the saved vertical scroll for scroll.
        /// </summary>
        public float tall;
        public float gap;
        public ScrollContainer scroll;
        public int scrolled;
        public float h;

        /// <summary>
        /// Rows are rounded up with integer division, and the last gap is dropped: 7 cards make (7
        /// + 4) / 5 = 2 rows, so 2 × (tall + gap) − gap; no cards give 0.
        /// </summary>
        internal float Height(int many) => many > 0 ? (many + 5 - 1) / 5 * (tall + gap) - gap : 0f;

        internal void Restore()
        {
            // Skipped if the scroll container has been freed.
            if (GodotObject.IsInstanceValid(scroll))
                scroll.ScrollVertical = scrolled;
        }
    }
}
