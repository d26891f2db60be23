/*
 * Handles the player's input on the shelem table and draws a few small parts of it: the row of
 * call buttons, card taps, drags and throws, seat marks, the table sign, and the rules, rounds and
 * leave prompts. Taps and throws first check that the card is in the shown hand (_mine) and in V's
 * legal sets. Then they either gather widow cards in _layingDown, lift a card, or pass it on
 * through TryPlay or LayEarly. MakeCall sends the gathered cards and the chosen call to _table
 * once _calling is set. Leaving tries LiveTables.StepAway first and calls _table.Leave only when
 * the game is won or stepping away fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Shelem.Core;
using Godot;

namespace Quamevel.Hokm {

    public partial class ShelemView : Control {

        /// <summary>The four calls laid out in a row under the status line, hokm drawn as the main one.</summary>
        private void LayCalls() {
            // QueueFree defers deletion to the end of the frame, so calling this again clears the
            // old buttons before the new ones are drawn.
            foreach (var child in _calls.GetChildren(false)) child.QueueFree();
            _calls.Visible = true;
            Vector2 size = new(H * 0.25f, H * 0.085f);
            float gap = H * 0.016f;
            float y = _status.Position.Y + _status.Size.Y + H * 0.008f;
            // Centres four buttons and three gaps; with Size.X 1600 and H 1000, buttons are 250
            // wide with gaps of 16, so the row is 1048 wide and starts at x = 276.
            float x = (Size.X - size.X * 4 - gap * 3) / 2;
            int font = Mathf.RoundToInt(H * 0.032f);
            (Call call, string label)[] calls = { (Quamevel.Shelem.Core.Call.Hokm, "hokm"), (Quamevel.Shelem.Core.Call.Saras, "saras"), (Quamevel.Shelem.Core.Call.Naras, "naras"), (Quamevel.Shelem.Core.Call.TakNaras, "tak naras") };
            foreach ((Call call, string label) in calls) {
                var button = Kit.Button(label, size, font, call == Quamevel.Shelem.Core.Call.Hokm ? Kit.Kind.Main : Kit.Kind.Plain);
                button.Position = new Vector2(x, y);
                // Each button's handler keeps its own call.
                Call said = call;
                button.Pressed += () => MakeCall(said);
                _calls.AddChild(button);
                x += size.X + gap;
            }
        }

        private void MakeCall(Call call) {
            // Presses count only while it is this player's laying and the calling phase is open.
            if (!MyLaying || !_calling) return;
            // Sends every card picked in _layingDown, in the order tapped, with the call.
            _table.Lay(_layingDown.ToArray(), call);
        }

        private void OnTapped(int ordinal) {
            Card card = Card.FromOrdinal(ordinal);
            // Taps on cards not in this player's shown hand are ignored.
            if (!_mine.TryGetValue(card, out CardSlot slot)) return;
            // Before calling, a tap toggles a card: a picked card is unpicked first. A new card is
            // added only while fewer than WidowSize are picked; with a WidowSize of 4 and four
            // picked, a fifth tap shakes instead.
            if (MyLaying && !_calling) {
                if (_layingDown.Remove(card)) {
                    Sound.Play("tap");
                    Settle(0.12);
                } else if (_layingDown.Count < _table.Rules.WidowSize) {
                    _layingDown.Add(card);
                    Sound.Play("lift");
                    Settle(0.12);
                } else Shake(slot);
                return;
            }
            // On this player's turn, PickRun may take the tap, and then nothing else happens.
            if (MyTurn && PickRun(card)) return;
            // Out of turn, a tap counts only if early play is allowed, and it is then checked
            // against EarlyLegal instead of Legal.
            bool early = !MyTurn && MayEarly;
            if (!MyTurn && !early) return;
            if (!(early ? V.EarlyLegal : V.Legal).Contains(card)) { Shake(slot); return; }
            // A first tap only lifts a card; tapping the lifted card again plays it with no
            // velocity.
            if (_lifted == card) {
                if (early) LayEarly(slot, Vector2.Zero);
                else TryPlay(card, Vector2.Zero);
                return;
            }
            _lifted = card;
            Sound.Play("lift");
            Settle(0.15);
        }

        private void OnPickedUp(int ordinal) {
            // Picking up does not check legality; that is judged when the card is thrown.
            if (!MyTurn && !MayEarly) return;
            _lifted = Card.FromOrdinal(ordinal);
            Settle(0.12);
        }

        private void OnThrown(int ordinal, Vector2 carry, Vector2 velocity) {
            Card card = Card.FromOrdinal(ordinal);
            if (!_mine.TryGetValue(card, out CardSlot slot)) return;
            bool early = !MyTurn && MayEarly && V.EarlyLegal.Contains(card);
            bool legal = early || (MyTurn && V.Legal.Contains(card));
            // Screen Y grows downward, so negative values mean upward. Example: carry.Y of -20
            // with velocity (950, 0) has length 950 > 900 and -20 < -15, so it counts as flung.
            bool flung = carry.Y < -60 || velocity.Y < -650 || (velocity.Length() > 900 && carry.Y < -15);
            // An unflung or illegal card goes home; only a card that was flung illegally also
            // shakes.
            if (!legal || !flung) {
                slot.FlyHome();
                if (!legal && flung) Shake(slot);
                return;
            }
            if (early) LayEarly(slot, velocity);
            else TryPlay(card, velocity);
        }

        private void TryPlay(Card card, Vector2 velocity) {
            if (!_mine.TryGetValue(card, out CardSlot slot)) return;
            // Legality is rechecked here because a tap can also lead to this call.
            if (!V.Legal.Contains(card)) { slot.FlyHome(); Shake(slot); return; }
            // Hides the last trick and ends run picking before the card flies, then tells the
            // table.
            HideLast();
            _runPicking = false;
            Fly(slot, velocity);
            _table.Play(card);
        }

        /// <summary>A seat's last word beside the name; once a call is shown only the declarer's stays.
        /// The high bidder's is drawn in gold.</summary>
        private void DrawMark(CanvasItem on, Vector2 size, int seat) {
            // A seat with no word draws nothing.
            if (_said[seat] == null || (_shownCall.HasValue && seat != _shownDeclarer)) return;
            var rect = new Rect2(Vector2.Zero, size);
            bool high = seat == V.HighBidder;
            on.DrawStyleBox(new StyleBoxFlat { BgColor = new Color(0.10f, 0.06f, 0.03f, high ? 0.9f : 0.62f), BorderColor = high ? Look.GoldBright : new Color(1, 1, 1, 0.15f), CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10, CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10, BorderWidthBottom = 2, BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2 }, rect);
            // The font size starts at 56% of the mark's height and must fit in 86% of its width.
            int font = Look.Fits(Look.Bold, _said[seat], Mathf.RoundToInt(size.Y * 0.56f), size.X * 0.86f);
            // Centres the glyphs vertically; with height 40, ascent 20 and descent 6 the baseline
            // is at 27.
            float baseline = (size.Y + Look.Bold.GetAscent(font) - Look.Bold.GetDescent(font)) / 2;
            on.DrawString(Look.Bold, new Vector2(0, baseline), _said[seat], HorizontalAlignment.Center, size.X, font, high ? Look.GoldBright : Tiles.Cream);
        }

        /// <summary>
        /// Saras, Naras and TakNaras map across; Hokm and null both become Hokm.
        /// </summary>
        private static Hokm.Core.Call RoundOf(Call? call) => call switch {
            Quamevel.Shelem.Core.Call.Saras => Hokm.Core.Call.Saras,
            Quamevel.Shelem.Core.Call.Naras => Hokm.Core.Call.Naras,
            Quamevel.Shelem.Core.Call.TakNaras => Hokm.Core.Call.TakNaras,
            _ => Hokm.Core.Call.Hokm,
        };

        /// <summary>The table's sign.</summary>
        private string SignLine =>
            _table.Rules.Jokers ? Words.T("to {0} · with jokers", Words.N(_table.GameTo)) : Words.T("to {0}", Words.N(_table.GameTo));

        private void DrawSign(CanvasItem on, Vector2 size) {
            var pill = new StyleBoxFlat { BgColor = Tiles.Plaque, BorderColor = Tiles.Cobalt, AntiAliasing = true };
            // The border is at least 1 pixel, and a corner radius of half the height gives the
            // pill its round ends.
            pill.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(size.Y * 0.07f)));
            pill.SetCornerRadiusAll(Mathf.RoundToInt(size.Y * 0.5f));
            on.DrawStyleBox(pill, new Rect2(Vector2.Zero, size));
            int fontSize = Mathf.RoundToInt(size.Y * 0.58f);
            on.DrawString(Look.Bold, new Vector2(0, size.Y * 0.5f + fontSize * 0.34f), SignLine, HorizontalAlignment.Center, size.X, fontSize, Tiles.Ink);
        }

        private void OfferTheJokersLesson() {
            // The flag is set before the choice is shown, so the offer counts as made whichever
            // answer is picked.
            Session.ShelemJokersTold = true;
            _top.AddChild(new Choice("Not met the jokers yet? Lesson ten teaches them.", School.Speaker,
                ("lesson ten", ToTheJokersLesson), ("not now", () => { })) { Kinds = new[] { Kit.Kind.Main, Kit.Kind.Plain } });
        }

        private void ToTheJokersLesson() {
            // Leaves the same way as ToTheDoor before switching scenes.
            if (_table.Winner.HasValue || !LiveTables.StepAway(_table)) _table.Leave();
            // Set before the scene change so the school opens at lesson ten.
            ShelemSchoolView.Opening = 10;
            GetTree().ChangeSceneToFile("res://scenes/ShelemSchool.tscn");
        }

        /// <summary>
        /// Always returns true after starting WayOut.
        /// </summary>
        private bool StepBack() { WayOut(); return true; }

        /// <summary>How points are counted: the values of the cards, the jokers when the deck has them,
        /// tricks, the bid and all twelve.</summary>
        private void OpenRules() {
            ShelemRules rules = _table.Rules;
            var rows = new List<RulesSheet.Row> {
                new(null, Words.T("Ace"), Words.T("{0} points", rules.AcePoints)),
                new(null, Words.N(10), Words.T("{0} points", rules.TenPoints)),
                new(null, Words.N(5), Words.T("{0} points", rules.FivePoints)),
            };
            // The joker rows appear only when the table's rules use jokers.
            if (rules.Jokers) {
                rows.Add(new(null, Words.T("red joker"), Words.T("{0} points, the highest hokm", rules.RedJokerPoints)));
                rows.Add(new(null, Words.T("black joker"), Words.T("{0} points, over the ace of hokm", rules.BlackJokerPoints)));
            }
            rows.Add(new(null, Words.T("tricks"), Words.T("{0} points each", rules.TrickPoints)));
            rows.Add(new(null, Words.T("bid"), Words.T("short of the bid loses it, twice if the others made more")));
            rows.Add(new(null, Words.T("all twelve"), Words.T("{0} points", rules.SweepPays)));
            // A game to one round gets its own footer.
            AddChild(new RulesSheet(Words.T("How points are counted"), rows.ToArray(),
                _table.GameTo == 1 ? Words.T("one round decides it") : Words.T("first side to {0} takes the game", _table.GameTo)));
        }

        /// <summary>The rounds played so far, taken from a wired table when there is one.</summary>
        private void OpenRounds() {
            // Closes _told before the rounds sheet opens.
            _told.Close();
            var wired = _table as ShelemWired;
            // A wired table supplies its own rounds; otherwise the locally kept _rounds are shown.
            AddChild(new ShelemRounds(wired != null ? wired.Rounds : _rounds, _table.MyTeam, _table.NameOf, _table.GameTo));
        }

        private void WayOut() {
            // A finished game leaves at once, without asking.
            if (_table.Winner.HasValue) { ToTheDoor(); return; }
            _top.AddChild(new Choice("Leave this game?",
                _table.Online ? "the house plays your chair to the end" : "a game of shelem against the bots is not kept",
                ("stay", () => { }), ("leave", ToTheDoor)) { Kinds = new[] { Kit.Kind.Main, Kit.Kind.Danger } });
        }

        private void ToTheDoor() {
            // The table is left directly if the game is won, or if LiveTables cannot take it over.
            if (_table.Winner.HasValue || !LiveTables.StepAway(_table)) _table.Leave();
            GetTree().ChangeSceneToFile("res://scenes/Door.tscn");
        }
    }
}
