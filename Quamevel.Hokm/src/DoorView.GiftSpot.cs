/*
 * Shows the chests a player can open as clickable, pulsing buttons: house gifts first, then badge
 * chests, then three slots for free chests, with a caption that names the most pressing of them.
 * `_Ready` builds the view once, and `_Process` calls `Refresh` every two seconds. `Refresh` reads
 * the current counts, turns them into a set of cached strings, and calls `Build` only when one of
 * those strings changes. `Build` throws away every child node and redraws the background, glow,
 * floor shadows, chest buttons and caption from scratch. Clicks go to the `Open`, `OpenBadge` and
 * `OpenGiven` callbacks unless `Busy` reports true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using static Quamevel.Hokm.Look;

namespace Quamevel.Hokm;

public partial class DoorView : Control
{
    /// <summary>The chests that are waiting: a gift from the house, a badge's
    /// chest, or the free ones, each served up where it can be taken.</summary>
    private partial class GiftSpot : Control
    {
        /// <summary>
        /// Reads the launch argument that follows `--free-chests-coming` as a comma list with blank
        /// entries dropped. Returns null when the flag is absent, and an empty list when nothing
        /// follows it.
        /// </summary>
        private static IReadOnlyList<string> PretendedComing
        {
            get
            {
                string[] said = Launch.Said;
                // `IndexOf` returns -1 when the flag is missing, which the check below turns into
                // null.
                int at = Array.IndexOf(said, "--free-chests-coming");

                // `ElementAtOrDefault` gives null when the flag is the last argument, and the `??`
                // turns that into an empty string so `Split` still runs.
                return at < 0
                    ? null
                    : (said.ElementAtOrDefault(at + 1) ?? string.Empty)
                        .Split(',', StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Stands in for the session's free-chest state when `--free-chests N` is passed. For
        /// example, `--free-chests 5` gives (3, 0) and `--free-chests 1` gives (1, 240). A missing
        /// or non-integer value gives null, so `Refresh` falls back to `Session.FreeChestsKept`.
        /// </summary>
        private static (int free, int seconds)? Pretended
        {
            get
            {
                string[] said = Launch.Said;
                int at = Array.IndexOf(said, "--free-chests");

                if (at < 0
                    || !int.TryParse(said.ElementAtOrDefault(at + 1), out int waiting))
                {
                    return null;
                }

                // Keeps the count inside the three slots that `Build` draws.
                waiting = Math.Clamp(waiting, 0, 3);

                // Sets a 240 countdown only while a slot is still empty; with all three full there
                // is nothing to wait for.
                return (waiting, waiting < 3 ? 240 : 0);
            }
        }

        /// <summary>
        /// `--badge-chests N` keeps the first N of three fixed badge/step pairs, with N clamped to
        /// 0..3. For example, 2 keeps ("court", 3) and ("hakem-kot", 4). A missing or unparsable N
        /// gives null.
        /// </summary>
        private static IReadOnlyList<(string badge, int step)> PretendedBadges
        {
            get
            {
                string[] said = Launch.Said;
                int at = Array.IndexOf(said, "--badge-chests");

                if (at < 0
                    || !int.TryParse(said.ElementAtOrDefault(at + 1), out int waiting))
                {
                    return null;
                }

                // A negative N clamps to 0 and gives an empty array rather than null.
                return new[] { ("court", 3), ("hakem-kot", 4), ("victor", 3) }
                    .Take(Math.Clamp(waiting, 0, 3))
                    .ToArray();
            }
        }

        /// <summary>
        /// `--given-chests a,b,…` builds pretend house gifts from the listed art names. Any name
        /// not in `Kiosk.Art` is skipped.
        /// </summary>
        private static IReadOnlyList<(long sent, string art)>
            PretendedGiven
        {
            get
            {
                string[] said = Launch.Said;
                int at = Array.IndexOf(said, "--given-chests");

                if (at < 0)
                {
                    return null;
                }

                // The filter runs before `Select`, so the `sent` values count 1, 2, … over the
                // names that were kept. With `x,bad,y`, where both `x` and `y` are valid, the
                // result is (1,x),(2,y).
                return (said.ElementAtOrDefault(at + 1) ?? string.Empty)
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Where(art => Kiosk.Art.Contains(art))
                    .Select((art, n) => ((long)(n + 1), art))
                    .ToArray();
            }
        }

        /// <summary>
        /// Draws the vault backdrop in nine-slice fashion. The top slice and bottom rail keep their
        /// proportions, the centre stretches, and the side columns repeat a 66-unit strip so they
        /// fill the wall height exactly.
        /// </summary>
        private void DrawTheVault(CanvasItem on, Texture2D vault, Vector2 s)
        {
            // `xs` scales the art's layout units to screen pixels, and `at` scales them to texture
            // pixels. This keeps the region maths independent of the texture's real resolution.
            float xs = s.X / VaultWide, at = vault.GetWidth() / VaultWide;

            // Maps a source rectangle given in layout units to texture pixels and stretches it
            // over `where` on screen.
            void Lay(Rect2 where, float x, float y, float wide, float high) =>
                on.DrawTextureRectRegion(vault, where,
                    new Rect2(x * at, y * at,
                        wide * at, high * at));

            // `walls` is the height left between the top slice and the 135-unit bottom rail, which
            // the centre and the sides must fill.
            float rail = 135f * xs, walls = s.Y - SliceTop * xs - rail;

            Lay(new Rect2(0f, 0f, s.X, SliceTop * xs),
                0f, 0f, VaultWide, SliceTop);
            Lay(new Rect2(0f, s.Y - rail, s.X, rail),
                0f, SliceFoot, VaultWide, 135f);
            // The centre is one 66-unit strip stretched over the whole inner area.
            Lay(new Rect2(VaultSide * xs, SliceTop * xs,
                    s.X - VaultSide * xs * 2f, walls),
                VaultSide, SliceTop, VaultWide - 2 * VaultSide, 66f);

            // Rounds to the nearest whole number of side strips, with at least one, then stretches
            // each strip to `walls / rungs` so they meet without a gap. For example, walls 200 at
            // `xs` 1 gives round(3.03) = 3 rungs of about 66.7 each.
            int rungs = Mathf.Max(1, Mathf.RoundToInt(walls / (66f * xs)));
            float each = walls / rungs;

            for (int n = 0; n < rungs; n++)
            {
                float y = SliceTop * xs + n * each;

                Lay(new Rect2(0f, y, VaultSide * xs, each),
                    0f, SliceTop, VaultSide, 66f);
                Lay(new Rect2(s.X - VaultSide * xs, y, VaultSide * xs, each),
                    VaultWide - VaultSide, SliceTop, VaultSide, 66f);
            }

            // The shelf beam spans the inner width between the side columns. Its 35% black shadow
            // is drawn first so the beam covers the shadow's top edge.
            Rect2 beam = new(VaultSide * xs, ShelfAt, s.X - VaultSide * xs * 2f, FloorHigh * xs);

            // the shadow first, just below the beam.
            on.DrawRect(
                new Rect2(beam.Position + new Vector2(0f, beam.Size.Y), beam.Size.X, 6f * xs),
                new Color(0, 0, 0, 0.35f), true);
            Lay(beam, VaultSide, FloorTop, VaultWide - 2 * VaultSide, FloorHigh);
        }

        /// <summary>
        /// Polls for changes rather than waiting for events. The cost stays low because `Refresh`
        /// skips `Build` when nothing visible has changed.
        /// </summary>
        public override void _Process(double delta)
        {
            _since += delta;

            if (_since < 2d)
            {
                return;
            }

            // Resetting to 0 drops any time past the two seconds, so the ticks stay two or more
            // seconds apart.
            _since = 0;
            Refresh();
        }
        public override void _Ready()
        {
            // The spot itself lets clicks through. Only the chest buttons added by `Build` react
            // to the mouse.
            MouseFilter = MouseFilterEnum.Ignore;
            Refresh();
        }

        /// <summary>
        /// Gathers the current state, derives a caption, and rebuilds only if the state differs
        /// from what the view last drew.
        /// </summary>
        private void Refresh()
        {
            (int free, int seconds)? kept = Pretended ?? Session.FreeChestsKept;
            // With no pretend and no session value, `known` is false and the tuple falls back to
            // (0, 0). `Build` then draws no free-chest slots at all.
            bool known = kept.HasValue;
            var (waiting, minutes) = kept ?? default;
            IReadOnlyList<(string badge, int step)> asked = Asked;
            IReadOnlyList<(long sent, string art)> given = Given;

            // Compares against the `Lead` this spot was laid out with. When they differ, it raises
            // `Stale` and stops, without touching the caches or children.
            if (LeadNow != Lead)
            {
                // The lead has moved: this spot is stale.
                Stale?.Invoke();
                return;
            }

            // Picks one caption in priority order: house gifts, then badge chests, then free
            // chests waiting, then a countdown, then "on its way". The caption is empty only when
            // nothing is known and nothing is asked or given.
            string said = given.Count > 0
                ? given.Count == 1
                    ? Words.T("a gift from the house is waiting")
                    : Words.T("{0} gifts from the house are waiting",
                        Words.N(given.Count))
                : asked.Count > 0
                    ? asked.Count == 1
                        ? Words.T("a badge's chest is waiting")
                        : Words.T("{0} badge chests are waiting", Words.N(asked.Count))
                    : !known
                        ? string.Empty
                        : waiting > 0
                            ? Words.T(waiting == 1
                                    ? "{0} free chest waiting"
                                    : "{0} free chests waiting", waiting)
                            : minutes > 0
                                ? Words.T("the next free chest is {0} away", Kiosk.Soon(minutes))
                                : Words.T("the next free chest is on its way");
            // These strings form a signature of what is on screen. Lists are joined with `+` over
            // the tuples' text form, so a change in any entry changes the signature.
            string
                soon = minutes > 0 ? Kiosk.Soon(minutes) : string.Empty,
                badges = string.Join('+', asked),
                gifts = string.Join('+', given),
                returns = string.Join('+', Coming.Take(waiting));

            // An unchanged signature means no rebuild. This avoids freeing and recreating the
            // buttons every two seconds, which would also restart their pulse tweens.
            if (waiting == _waiting
                && said == _said
                && soon == _soon
                && badges == _badges
                && gifts == _given
                && returns == _coming)
            {
                return;
            }

            // The caches are stored before `Build`. `_waiting` in particular is what the free
            // chest's click handler checks later.
            _coming = returns;
            _given = gifts;
            _waiting = waiting;
            _soon = soon;
            _said = said;
            _badges = badges;
            Build(known, waiting, minutes, said, asked, given);
        }

        /// <summary>
        /// Rebuilds every child from scratch. The drawing order is backdrop, glow, gift chest,
        /// badge chest, free-chest slots, then caption. Later children draw over earlier ones.
        /// </summary>
        private void Build(
            bool known,
            int waiting,
            int minutes,
            string said,
            IReadOnlyList<(string badge, int step)> asked,
            IReadOnlyList<(long sent, string art)> given)
        {
            // `QueueFree` defers deletion to the end of the frame, so the old children still exist
            // while the new ones are added.
            foreach (Node old in GetChildren())
            {
                old.QueueFree();
            }

            // Leaves the spot empty when there is neither a known free-chest state nor any badge
            // chest or gift.
            if (!known && asked.Count == 0 && given.Count == 0)
            {
                return;
            }

            // `any` means something can be claimed right now. It brightens the backdrop, adds the
            // glow, and switches the caption to bold with stronger colours.
            bool any = waiting > 0 || asked.Count > 0 || given.Count > 0;
            // The house gift takes slot 0, so a badge chest moves to slot 1 when a gift is
            // present.
            int place = given.Count > 0 ? 1 : 0;
            // `dim` is the shared tin art for free chests. It is null when not painted, which
            // makes `Full` and `Empty` draw the vector chest instead.
            Texture2D dim = Painted ? Tiles.Bazaar("tin") : null;
            IReadOnlyList<string> coming = Coming;
            Texture2D vault = DoorPicture("res://assets/door/lantern/vault.png");

            // The vault art is used only in the side-by-side layout and only if the texture
            // loaded. Otherwise that layout falls back to a rounded card.
            if (Beside && vault != null)
            {
                AddChild(new Drawn
                {
                    Size = Size,
                    MouseFilter = MouseFilterEnum.Ignore,
                    Paint = (on, s) => DrawTheVault(on, vault, s),
                });
            }
            else if (Beside)
            {
                StyleBoxFlat sheet = new();

                sheet.BgColor = Kit.CardPaper with { A = any ? 0.85f : 0.55f };
                sheet.BorderColor = Kit.Navy with { A = any ? 0.4f : 0.2f };
                sheet.AntiAliasing = true;
                // `band` and `sheet` are the same object, so the border and radius set here apply
                // to the colours set above. The border is 2% of the height (at least 1px) and the
                // corners 18%.
                StyleBoxFlat band = sheet;

                band.SetBorderWidthAll(Mathf.Max(1,
                    Mathf.RoundToInt(Size.Y * 0.02f)));
                band.SetCornerRadiusAll(Mathf.RoundToInt(
                    Size.Y * 0.18f));
                AddChild(new Drawn
                {
                    Size = Size,
                    MouseFilter = MouseFilterEnum.Ignore,
                    Paint = (on, s) => on.DrawStyleBox(band, new Rect2(Vector2.Zero, s)),
                });
            }
            // The glow is 1.6 times the chest size and centred on slot 0. For a 100×100 chest, the
            // position is `At(0)` + (50,50) − (80,80), which is `At(0)` − (30,30).
            if (any)
            {
                // Something is waiting → a warm glow behind the chest, so the
                // player knows where to look.
                AddChild(new Glow
                {
                    Size = Chest * 1.6f,
                    Position = At(0) + Chest / 2f - Chest * 0.8f,
                    MouseFilter = MouseFilterEnum.Ignore,
                });
            }
            // Each button gets its floor shadow added first, so the shadow draws underneath. The
            // shadow starts 78% down the chest's height.
            if (given.Count > 0)
            {
                AddChild(new Drawn
                {
                    Position = At(0) + new Vector2(0f, Chest.Y * 0.78f),
                    Size = new Vector2(Chest.X, Chest.Y * SunEdge),
                    MouseFilter = MouseFilterEnum.Ignore,
                    Paint = (on, s) => DrawPlace(on, s, Painted, true),
                });
                AddChild(FromTheHouse(given));
            }
            // Uses `place` so the badge chest sits beside the gift rather than on top of it.
            if (asked.Count > 0)
            {
                AddChild(new Drawn
                {
                    Position = At(place) + new Vector2(0f, Chest.Y * 0.78f),
                    Size = new Vector2(Chest.X, Chest.Y * SunEdge),
                    MouseFilter = MouseFilterEnum.Ignore,
                    Paint = (on, s) => DrawPlace(on, s, Painted, true),
                });
                AddChild(Honoured(asked, place));
            }
            // Always three slots when the state is known, starting at slot `Lead`. For example,
            // with `waiting` 1, slot 0 is a clickable chest, slot 1 shows the countdown, and slot
            // 2 is a faded empty seat.
            for (int n = 0; known && n < 3; n++)
            {
                bool full = n < waiting;
                AddChild(new Drawn
                {
                    Position = At(Lead + n) + new Vector2(0f, Chest.Y * 0.78f),
                    Size = new Vector2(Chest.X, Chest.Y * SunEdge),
                    MouseFilter = MouseFilterEnum.Ignore,
                    Paint = (on, s) => DrawPlace(on, s, Painted, full),
                });
                // A chest coming back with its own art shows it instead of the tin.
                Texture2D own =
                    Painted && n < coming.Count && coming[n] != Kiosk.Art[0]
                        ? Tiles.Bazaar(coming[n])
                        : null;

                // Only the chest's own art is bottom-fitted; the tin stretches to fill the slot.
                // Only the very first slot, and only when `Lead` is 0, gets the pulse. Only the
                // first empty seat (`n == waiting`) receives the countdown value.
                AddChild(full
                    ? Full(Lead + n, own ?? dim, n == 0 && Lead == 0,
                        fitted: own != null)
                    : Empty(Lead + n, dim, n == waiting ? minutes : 0));
            }

            // Three caption layouts: centred along the bottom (`WordsUnder`), to the right of the
            // row of chests (`Beside`), or below slot 0.
            Rect2 place2 = WordsUnder
                ? new Rect2((Size.X - CaptionWide) / 2f,
                    Size.Y - WordsHigh,
                    CaptionWide, WordsHigh * 0.8f)
                : Beside
                    ? new Rect2(At(0).X + Chest.X * Across + Chest.X * Gap * 1.2f,
                        At(0).Y - Chest.Y * Gap,
                        CaptionWide, Chest.Y * 1.2f)
                    : new Rect2(At(0).X, At(0).Y + Chest.Y + Caption * SunEdge,
                        CaptionWide, Caption * 2.8f);
            Font face = any ? Look.Bold : Serif;
            // In the side layout, `Look.Fits` picks the font size from `face`, `said`, `Caption`
            // and `CaptionWide`. The other layouts use `Caption` as is.
            int size = Beside
                ? Look.Fits(face, said, Caption, CaptionWide)
                : Caption;
            Label label = Look.Text(
                said,
                place2,
                size,
                WordsUnder
                    ? any ? Kit.EnamelNavy : new Color(0.33f, 0.24f, PassPlaqueHigh)
                    : Painted ? any ? Tiles.Cobalt : Tiles.InkSoft : new Color(Look.Cream, any ? 1f : 0.82f)
                , align: HorizontalAlignment.Left,
                valign: Beside ? VerticalAlignment.Center : VerticalAlignment.Top,
                font: face
            );

            // Set after `Look.Text`, which was handed Left, so the bottom layout ends up centred.
            label.HorizontalAlignment =
                WordsUnder ? HorizontalAlignment.Center : HorizontalAlignment.Left;

            // Measures the caption on one line at the chosen size. Wrapping is turned on only in
            // the side layout, and only when the text is still wider than `CaptionWide`.
            bool wraps =
                Beside
                && !WordsUnder
                && face.GetStringSize(said, HorizontalAlignment.Left, -1, size)
                .X
                    > CaptionWide;

            if (wraps)
            {
                label.AutowrapMode = TextServer.AutowrapMode.WordSmart;

                // When the spot is taller than 2.6 text sizes, the wrapped label spans the full
                // height from the top. Its centred vertical alignment then places the lines in the
                // middle of the spot.
                if (Painted && Size.Y > size * 2.6f)
                {
                    label.Position = new Vector2(place2.Position.X, 0f);
                    label.Size = new Vector2(CaptionWide, Size.Y);
                }
            }

            // Painted labels are added as they are; otherwise the label goes through `Look.Haloed`
            // with 5.
            AddChild(Painted ? label : Look.Haloed(label, 5));
        }
        /// <summary>
        /// Builds the clickable free chest for slot `place`. `art` is null for the vector chest,
        /// and `fitted` chooses bottom-fitting over stretching.
        /// </summary>
        private Button Full(int place, Texture2D art, bool first, bool fitted = false)
        {
            // Without art it draws the lit vector chest; fitted art goes through `Stand`; any
            // other art is stretched over the whole button.
            Button chest = Bare(Chest, (on, s) =>
            {
                if (art == null)
                {
                    DrawChest(on, s, true);
                    return;
                }

                if (fitted)
                {
                    Stand(on, s, art);
                    return;
                }

                on.DrawTextureRect(art, new Rect2(Vector2.Zero, s), false);
            }
            );

            chest.Position = At(place);
            // The pivot sits at the bottom centre, so the pulse and any scaling grow the chest up
            // from its base.
            chest.PivotOffset = new Vector2(Chest.X / 2f, Chest.Y);
            chest.MouseDefaultCursorShape = CursorShape.PointingHand;
            chest.MouseEntered += () => chest.Modulate = new Color(1.12f, 1.12f, 1.12f);
            chest.MouseExited += () => chest.Modulate = Colors.White;
            // Checks the cached `_waiting` at click time rather than the build-time count. A null
            // `Busy` counts as not busy.
            chest.Pressed += () =>
            {
                if (_waiting <= 0 || Busy?.Invoke() == true) return;

                Open?.Invoke();
            };

            // The tween loops forever: 0.9s up to 103% and 0.9s back, a 1.8-second sine breath.
            if (first)
            {
                Tween pulse = chest.CreateTween().SetLoops();

                pulse.TweenProperty(chest, "scale", new Vector2(1.03f, 1.03f), 0.9)
                    .SetTrans(Tween.TransitionType.Sine);
                pulse.TweenProperty(chest, "scale", Vector2.One, 0.9)
                    .SetTrans(Tween.TransitionType.Sine);
            }

            return chest;
        }

        /// <summary>The art fitted to the spot, bottom-aligned so the chests'
        /// bottoms share a line.</summary>
        private static void Stand(CanvasItem on, Vector2 s, Texture2D art)
        {
            // Uniform fit with the smaller ratio, centred across, bottom flush. For example, a
            // 200×100 art in a 100×80 spot gives scale 0.5, so it is drawn 100×50 at (0,30).
            float scale = Mathf.Min(s.X / art.GetWidth(), s.Y / art.GetHeight());
            Vector2 wide = art.GetSize() * scale;

            on.DrawTextureRect(art,
                new Rect2((s.X - wide.X) / 2f, s.Y - wide.Y, wide.X, wide.Y), false);
        }

        /// <summary>
        /// Builds the badge-chest button. Only the first entry picks the art and crest; the rest
        /// add only to the count badge.
        /// </summary>
        private Button Honoured(IReadOnlyList<(string badge, int step)> asked, int place)
        {
            (string badge, int step) = asked[0];
            // The art name comes from the badge's step through `BadgeChestArt`.
            Texture2D art = Painted ? Tiles.Bazaar(BadgeChestArt(step)) : null;
            int many = asked.Count;

            Button chest = Bare(Chest, (on, s) =>
            {
                if (art != null) Stand(on, s, art);
                else DrawChest(on, s, true);

                // The crest is 27% of the chest height and set 0.7 of its size in from the side
                // edge.
                float token = s.Y * 0.27f;
                bool rtl = Words.Rtl;
                // The crest on the lid, at the end the writing runs to, so it
                // mirrors with the text.
                BadgeArt.Draw(on,
                    new Vector2(rtl ? token * 0.7f : s.X - token * 0.7f, token * 0.8f),
                    token, badge, step);

                // A count disc appears only for two or more badge chests.
                if (many > 1)
                {
                    DrawMany(on, s, many);
                }
            });

            chest.Position = At(place);
            chest.PivotOffset = new Vector2(Chest.X / 2f, Chest.Y);
            chest.MouseDefaultCursorShape = CursorShape.PointingHand;
            chest.MouseEntered += () => chest.Modulate = new Color(1.12f, 1.12f, 1.12f);
            chest.MouseExited += () => chest.Modulate = Colors.White;

            chest.Pressed += () =>
            {
                if (Busy?.Invoke() == true) return;

                OpenBadge?.Invoke();
            };

            Tween pulse = chest.CreateTween().SetLoops();

            pulse.TweenProperty(chest, "scale", new Vector2(1.03f, 1.03f), 0.9)
                .SetTrans(Tween.TransitionType.Sine);
            pulse.TweenProperty(chest, "scale", Vector2.One, 0.9)
                .SetTrans(Tween.TransitionType.Sine);
            return chest;
        }

        /// <summary>
        /// Draws the count disc in the bottom corner opposite the crest: left for left-to-right
        /// text, right for right-to-left.
        /// </summary>
        private static void DrawMany(CanvasItem on, Vector2 s, int many)
        {
            // The numeral size is 20% of the height but never below 11. For example, a 40-high
            // chest still gets 11, not 8.
            int size = Mathf.RoundToInt(Mathf.Max(11f, s.Y * 0.2f));
            Vector2 pos = new Vector2(
                Words.Rtl ? s.X - size * 0.7f : size * 0.7f,
                s.Y - size * 0.75f);

            // Night disc, cream numeral.
            on.DrawCircle(pos, size * 0.72f, Look.Night, true, -1f, true);
            // The text box is `size * 2` wide and starts `size` left of the centre, so the centred
            // numeral sits on the disc. The 0.36 drop lowers the baseline so the digits look
            // vertically centred.
            on.DrawString(Bold,
                new Vector2(pos.X - size, pos.Y + size * 0.36f), Words.N(many),
                HorizontalAlignment.Center, size * 2,
                size, Cream);
        }

        /// <summary>The chest a gift from the house is waiting in.</summary>
        private Button FromTheHouse(IReadOnlyList<(long sent, string art)> given)
        {
            // The art and the click target come from the first gift only; any further gifts show
            // up only as the count disc.
            Texture2D art = Painted ? Tiles.Bazaar(given[0].art) : null;
            int many = given.Count;

            Button chest = Bare(Chest, (on, s) =>
            {
                if (art != null) Stand(on, s, art);
                else DrawChest(on, s, true);

                if (many > 1)
                {
                    DrawMany(on, s, many);
                }
            });

            // Always slot 0, matching the `place` shift that pushes the badge chest to slot 1.
            chest.Position = At(0);
            chest.PivotOffset = new Vector2(Chest.X / 2f, Chest.Y);
            chest.MouseDefaultCursorShape = CursorShape.PointingHand;
            chest.MouseEntered += () => chest.Modulate = new Color(1.12f, 1.12f, 1.12f);
            chest.MouseExited += () => chest.Modulate = Colors.White;
            chest.Pressed += () =>
            {
                if (Busy?.Invoke() == true) return;

                OpenGiven?.Invoke();
            };

            Tween pulse = chest.CreateTween().SetLoops();

            pulse.TweenProperty(chest, "scale", new Vector2(1.03f, 1.03f), 0.9)
                .SetTrans(Tween.TransitionType.Sine);
            pulse.TweenProperty(chest, "scale", Vector2.One, 0.9)
                .SetTrans(Tween.TransitionType.Sine);

            return chest;
        }

        /// <summary>The seat whose chest is still to come back.</summary>
        private Control Empty(int place, Texture2D art, int next)
        {
            // An empty seat is not a button and ignores the mouse. It shows a faded chest and, for
            // the first empty seat only, the countdown.
            Color ink = Painted ? Tiles.InkSoft : Cream;
            string soon = next > 0 ? Kiosk.Soon(next) : null;
            // Sized from `Chest` rather than the drawn size, using the same 20%-or-11 rule as the
            // count disc.
            int size = Mathf.RoundToInt(Mathf.Max(11f, Chest.Y * 0.2f));

            return new Drawn
            {
                Position = At(place),
                Size = Chest,
                MouseFilter = MouseFilterEnum.Ignore,
                Paint = (on, s) =>
                {
                    // Art is tinted with the ink colour at 22% opacity; the vector fallback is
                    // drawn unlit at 24%.
                    if (art != null)
                    {
                        on.DrawTextureRect(art, new Rect2(Vector2.Zero, s), false,
                            new Color(ink, 0.22f));
                    }
                    else
                    {
                        DrawChest(on, s, false, 0.24f);
                    }

                    if (soon == null)
                    {
                        return;
                    }

                    // Places the baseline a little below the middle of the seat so the countdown
                    // reads centred.
                    float at = s.Y * 0.55f + size * 0.36f;

                    // Without paint, the text is stamped four times, offset 2px up, down, left and
                    // right in dark, to outline the cream text over any backdrop.
                    if (!Painted)
                    {
                        foreach (Vector2 off in new[]
                        {
                            new Vector2(-1, 0), new Vector2(1, 0),
                            new Vector2(0, -1), new Vector2(0, 1),
                        })
                        {
                            on.DrawString(
                                Bold,
                                new Vector2(0, at) + off * 2f,
                                soon,
                                HorizontalAlignment.Center,
                                s.X,
                                size,
                                new Color(Look.Night, 0.8f)
                            );
                        }
                    }

                    on.DrawString(
                        Bold,
                        new Vector2(0, at),
                        soon,
                        HorizontalAlignment.Center,
                        s.X,
                        size,
                        Painted ? Tiles.Cobalt : Cream
                    );
                }
            };
        }
        private static void DrawPlace(
            CanvasItem on,
            Vector2 s,
            bool painted,
            bool full
        )
        {
            // The shadow is darker under a full chest than under an empty seat in both the painted
            // and the plain palette.
            Color shadow = painted
                ? new Color(Tiles.Ink, full ? 0.16f : Gap)
                : new Color(Look.Night, full ? 0.5f : 0.35f);

            // Moves the origin to the centre and squashes Y by s.Y/s.X. The circle of radius
            // 0.48·s.X becomes an ellipse 96% of the width and 96% of the height.
            on.DrawSetTransform(new Vector2(s.X / 2, s.Y / 2), 0, new Vector2(1, s.Y / s.X));
            on.DrawCircle(Vector2.Zero, s.X * 0.48f, shadow, true, -1f, true);
            // Resets the transform so later drawing on the same canvas item is not squashed.
            on.DrawSetTransform(Vector2.Zero);
        }
        /// <summary>A filled plate, its top corners rounded by <paramref name="top"/> and its bottom ones by <paramref name="bottom"/>.</summary>
        private static StyleBoxFlat Plate(Color fill, float top, float bottom)
        {
            // Radii are rounded to whole pixels, since the style box stores integer corner radii.
            var plate = new StyleBoxFlat { BgColor = fill, AntiAliasing = true };
            plate.CornerRadiusTopLeft = plate.CornerRadiusTopRight = Mathf.RoundToInt(top);
            plate.CornerRadiusBottomLeft = plate.CornerRadiusBottomRight = Mathf.RoundToInt(bottom);
            return plate;
        }

        /// <summary>
        /// Draws the vector chest in layers: a dark backing, the body, the lid, an iron band over
        /// the seam, two straps, and the lock. `alpha` fades every layer, and `lit` swaps the iron
        /// to the brighter gold.
        /// </summary>
        private static void DrawChest(CanvasItem on, Vector2 s, bool lit, float alpha = 1f)
        {
            Color shade = new Color(Look.Night, 0.55f * alpha);
            Color wood = new Color(new Color("5a2e17"), alpha);
            Color face = new Color(new Color("74401f"), alpha);
            Color iron = new Color(lit ? GoldBright : Gold, alpha);

            // The body runs from 44% to 96% of the height; the lid is 36% tall and overlaps the
            // body's top.
            Rect2 bottom = new(s.X * 0.04f, s.Y * 0.44f, s.X * 0.92f, s.Y * 0.52f);
            Rect2 lid = new(s.X * 0.04f, s.Y * Gap, s.X * 0.92f, s.Y * 0.36f);

            // The backing covers lid and body together and grows by at least 1.5px, leaving a dark
            // rim around the chest.
            on.DrawStyleBox(Plate(shade, s.X * Gap, s.X * Gap),
                new Rect2(lid.Position,
                        new Vector2(
                            lid.Size.X,
                            bottom.End.Y - lid.Position.Y))
                    .Grow(Mathf.Max(1.5f, s.X * 0.025f)));
            on.DrawStyleBox(Plate(wood, s.X * 0.04f, s.X * 0.04f),
                bottom);
            on.DrawStyleBox(Plate(face, s.X * SunEdge, s.X * 0.02f), lid);
            // The band is centred on the body's top edge, 3% above and 3% below it, so it hides
            // the seam.
            on.DrawRect(
                new Rect2(
                    bottom.Position.X,
                    bottom.Position.Y - s.Y * 0.03f,
                    bottom.Size.X,
                    s.Y * 0.06f),
                iron);

            // The straps sit at 20% and 72% of the width and run from just under the lid's top to
            // the bottom of the body, at 90% of the iron's opacity.
            foreach (float at in new[] { 0.2f, 0.72f })
            {
                on.DrawRect(
                    new Rect2(
                        s.X * at,
                        lid.Position.Y + s.Y * 0.03f,
                        s.X * Edge,
                        bottom.End.Y
                        - lid.Position.Y
                        - s.Y * 0.03f),
                    iron with { A = 0.9f * alpha });
            }

            // The lock plate straddles the lid and body.
            on.DrawRect(new Rect2(
                    s.X * 0.43f, s.Y * 0.38f,
                    s.X * PassPlaqueHigh, s.Y * 0.2f),
                iron);
            // A small wood-coloured dot at the centre punches the keyhole into the plate.
            on.DrawCircle(
                new Vector2(s.X * 0.5f, s.Y * 0.5f),
                s.X * 0.025f,
                wood,
                true,
                -1f,
                true
            );
        }
    }
}
