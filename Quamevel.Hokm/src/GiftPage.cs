/*
 * Shows a full-screen dimmed overlay that describes one gift, with its picture on the left and a
 * text panel on the right. Open parses the gift string and hands "good" gifts named "back." or
 * "table." to their own pages. Otherwise it adds one overlay to the topmost Control ancestor.
 * _Ready sizes the overlay to the viewport, calls Build and fades it in. Build recreates every
 * child from the gift string and the viewport height, and runs again after a deck tab is pressed.
 * Any mouse or key press fades the overlay out through Close.
 */
using System;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Net;
using Quamevel.Accounts.Contract;
using Card = Quamevel.Cards.Card;

namespace Quamevel.Hokm
{
    public partial class GiftPage : Control
    {
        /// <summary>
        /// Null when the parameterless constructor is used; the deck tabs then fall back to
        /// Decks.Choose.
        /// </summary>
        private readonly WiredTable _wire;
        /// <summary>
        /// Set by Close so that repeated clicks or keys don't start a second fade.
        /// </summary>
        private bool _closing;
        private readonly string _thing = string.Empty;

        public GiftPage() { }
        public GiftPage(string thing, WiredTable wire) { _thing = thing; _wire = wire; }

        public static void Open(Node from, string thing, WiredTable wire)
        {
            // Gift strings that ReadGift rejects open nothing at all.
            if (!PassLines.ReadGift(thing, out string shown, out string name))
                return;
            // Substring(5) drops the "back." prefix, so "back.x" opens BackPage with "x"; the
            // table branch below does the same with six characters.
            if (shown == "good" && name.StartsWith("back.", StringComparison.Ordinal))
            { BackPage.Open(from, name.Substring(5), 0); return; }
            if (shown == "good" && name.StartsWith("table.", StringComparison.Ordinal))
            { TablePage.Open(from, name.Substring(6), 0); return; }
            // Climbs only while the parent is a Control, so the overlay goes under the highest
            // Control ancestor, or under from itself when its parent isn't a Control.
            Node root = from; while (root.GetParent() is Control c) root = c;
            // Keeps at most one gift overlay per root; a second Open while one is showing does
            // nothing.
            if (root.GetChildren().OfType<GiftPage>().Any()) return;
            root.AddChild(new GiftPage(thing, wire) { ZIndex = 100 });
        }

        /// <summary>The kind of the gift and its description.</summary>
        private static (string, string) Said(string thing)
        {
            // Tests the kind first (coins, chest), then whether the name resolves to cards, then
            // fixed names; any unmatched name gets the "a face" text.
            PassLines.ReadGift(thing, out string kind, out string which);
            if (kind == "coins") return ("coins", "Coins for your purse, the season's gift.");
            if (kind == "chest") return ("a chest", which == "bronze" ? "A saddlebag of the bazaar's, yours to open." : which == "gold" ? "A crown's casket, yours to open." : "A king's chest, yours to open.");
            // A name that PassLines.Cards resolves is shown as a flourish, and the glyphs of Item3
            // are listed in its text.
            var cards = PassLines.Cards(which);
            if (cards.HasValue)
                return ("a flourish", global::Quamevel.Hokm.Words.T("A pumpkin that bursts over your cards at the table.") + "\n\n" + global::Quamevel.Hokm.Words.T("On these cards: {0}", DoorPass.Glyphs(cards.Value.Item3)));
            return which == "deck.divan" ? ("a card pack", "Fereydun's twelve and the four aces, painted at night for the season of the divs. When you are the hakem, the whole table is dealt in it.")
                : which == "throne.kadoo" ? ("a throne", "Carved pumpkins lit from inside, round your seat. The table sees it when you are the hakem.")
                : which == "throne.mehtab" ? ("a throne", "Birches under the full moon, round your seat. The table sees it when you are the hakem.")
                : which == "throne.marsar" ? ("a throne", "Serpents coiled round your seat, as round Zahhak's. The table sees it when you are the hakem.")
                : which == "flourish.kadoo" ? ("a flourish", "A pumpkin that bursts over your cards at the table.")
                : ("a face", "A face of Shab-e Divan, to sit behind at the table and on your card.");
        }

        public override void _Ready()
        {
            GoBack.On(this, () => { Close(); return true; });
            // Stopping the mouse keeps clicks from reaching the controls beneath and routes them
            // to _GuiInput.
            Position = Vector2.Zero; Size = GetViewportRect().Size; MouseFilter = MouseFilterEnum.Stop;
            Build();
            // Starts fully transparent, then tweens modulate to white over 0.15 seconds.
            Modulate = new Color(1f, 1f, 1f, 0f);
            CreateTween().TweenProperty(this, "modulate", Colors.White, 0.15);
        }

        private void Build()
        {
            // QueueFree defers deletion, so the old layout is only replaced at frame end when
            // Build reruns after a tab press.
            foreach (Node n in GetChildren()) n.QueueFree();
            Vector2 window = GetViewportRect().Size;
            // Every size scales from the viewport height; with a 1600x1000 window the picture is
            // 500x600, the board 800 wide, the gap 50, and x = (1600 - 500 - 50 - 800) / 2 = 125.
            float s = window.Y;
            PassLines.ReadGift(_thing, out _, out string which);
            bool pack = which == "deck.divan";
            Vector2 picture = new Vector2(s * 0.5f, s * 0.6f);
            // The taller board for the divan pack leaves room for the deck tabs at its bottom.
            Vector2 board = new Vector2(Mathf.Min(s * 0.8f, window.X * 0.5f), pack && Decks.Has("divan") ? s * 0.56f : s * 0.44f);
            float gap = s * 0.05f; float x = (window.X - picture.X - gap - board.X) / 2f;

            AddChild(new Drawn
            {
                Position = new Vector2(x, (s - picture.Y) / 2f), Size = picture,
                MouseFilter = MouseFilterEnum.Ignore,
                Paint = (on, size) =>
                {
                    // The pack shows a fan of aces; other gifts draw square art, centred
                    // vertically in the taller picture area.
                    if (pack)
                    { Fan(on, size); return; }
                    GiftArt.DrawOne(on, new Rect2(Vector2.Zero, new Vector2(size.X, size.X)) { Position = new Vector2(0f, (size.Y - size.X) / 2f) }, _thing);
                }
            });
            Drawn card = new Drawn { Size = board, Position = new Vector2(x + picture.X + gap, (s - board.Y) / 2f), MouseFilter = MouseFilterEnum.Pass, Paint = Tiles.DrawPanel };
            AddChild(card);
            float inner = board.X * 0.08f; float width = board.X - inner * 2f;
            (string, string) said = Said(_thing);
            string title = said.Item1, words = said.Item2;
            card.AddChild(Words(DoorPass.GiftName(_thing), Look.Bold, Mathf.RoundToInt(s * 0.055f), Tiles.Ink, new Vector2(inner, board.Y * 0.08f), width));
            card.AddChild(Words(global::Quamevel.Hokm.Words.T(title), Look.Serif, Mathf.RoundToInt(s * 0.028f), Tiles.InkSoft, new Vector2(inner, board.Y * 0.08f + s * 0.075f), width));
            Label text = Words(global::Quamevel.Hokm.Words.T(words), Look.Serif, Mathf.RoundToInt(s * 0.031f), Tiles.Ink, new Vector2(inner, board.Y * 0.08f + s * 0.14f), width, true);
            text.Size = new Vector2(width, s * 0.2f);
            card.AddChild(text);

            // Tabs appear only when the player owns the divan deck and Decks has it.
            if (pack && Session.OwnsDeck("divan") && Decks.Has("divan"))
            {
                Vector2 half = new Vector2((width - inner) / 2f, Kit.Tall(s));
                (string deck, string label)[] wears = { ("", "Fereydun's"), ("divan", "Shab-e Divan") };
                for (int i = 0; i < wears.Length; i++)
                {
                    (string deck, string label) = wears[i];
                    bool mine = Decks.Mine == deck;
                    Button tab = Kit.Button(label, half, Mathf.RoundToInt(s * 0.03f), mine ? Kit.Kind.Main : Kit.Kind.Plain);
                    // Both tabs sit on the board's bottom edge; tab 0 starts at inner and tab 1
                    // one tab width plus inner further right.
                    tab.Position = new Vector2(inner + i * (half.X + inner), board.Y - half.Y - inner * 0.8f);
                    // The current deck's tab has no handler; the other one wears the deck through
                    // the wire when present, then rebuilds so the highlight moves.
                    if (!mine) tab.Pressed += () => { if (_wire != null) _wire.WearDeck(deck); else Decks.Choose(deck); Build(); };
                    card.AddChild(tab);
                }
            }
        }

        private static void Fan(CanvasItem on, Vector2 size)
        { Vector2 c = new Vector2(size.X * 0.5f, size.X * 0.7f); Suit[] suits = { Suit.Hearts, Suit.Spades, Suit.Clubs, Suit.Diamonds };
            for (int i = 0; i < suits.Length; i++)
            { Texture2D face = CardArt.Face(new Card(suits[i], Rank.Ace), "divan"); if (face == null) continue;
                // (i - 1.5) runs from -1.5 to 1.5, so the four cards tilt from -0.27 to 0.27
                // radians and spread about the centre; a missing face leaves a gap.
                float a = (i - 1.5f) * 0.18f; Vector2 p = new Vector2(size.X / 2f + (i - 1.5f) * c.X * 0.32f, size.Y * 0.55f);
                on.DrawSetTransform(p, a, Vector2.One); on.DrawTextureRect(face, new Rect2(-c / 2f, c), false); }
            // Resets the transform so that later drawing on the same item is not rotated.
            on.DrawSetTransform(Vector2.Zero, 0f, Vector2.One); }

        private static Label Words(string text, Font font, int size, Color colour, Vector2 at, float width, bool wrap = false)
        {
            // Height is 1.4 times the font size; callers pass text already run through Words.T,
            // and Godot's own translation is switched off.
            Label label = new Label { Text = text, AutowrapMode = wrap ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off, Position = at, Size = new Vector2(width, size * 1.4f), MouseFilter = MouseFilterEnum.Ignore, AutoTranslateMode = AutoTranslateModeEnum.Disabled };
            label.AddThemeFontOverride("font", font); label.AddThemeFontSizeOverride("font_size", size); label.AddThemeColorOverride("font_color", colour);
            return label;
        }

        public override void _Draw() => DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.05f, 0.04f, 0.02f, 0.55f));
        /// <summary>
        /// Any mouse press closes; AcceptEvent consumes every GUI event, moves included.
        /// </summary>
        public override void _GuiInput(InputEvent @event) { if (@event is InputEventMouseButton m && m.Pressed) Close(); AcceptEvent(); }
        public override void _UnhandledKeyInput(InputEvent @event) { if (@event is InputEventKey k && k.Pressed) Close(); }

        private void Close()
        {
            if (_closing) return; _closing = true;
            Tween t = CreateTween(); t.TweenProperty(this, "modulate", new Color(1f, 1f, 1f, 0f), 0.12);
            // The node is freed only after the 0.12-second fade ends.
            t.TweenCallback(Callable.From(QueueFree));
        }
    }
}
