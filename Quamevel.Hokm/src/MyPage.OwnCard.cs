/*
 * Builds and paints the player's own card on the page. AddMe gathers sizes scaled from the page
 * height H and session data (name, motto, rank, farr and worn seals) into an OwnCard, and works
 * out the vertical lines for the name, motto and status text. It then adds a Drawn control whose
 * paint callback is DrawCard. Input comes from borderless buttons laid over the painting: AddMe
 * places the face, name and motto taps, while the foot buttons start hidden and only DrawCard
 * positions and shows them. StartEditing and the seal tap change page state and call Build, so the
 * card is made afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

public partial class MyPage : Control
{
    private enum Kind { Main, Plain, Danger, Quiet }

    private sealed partial class OwnCard
    {
        /// <summary>
        /// Paints top to bottom, advancing y: face, then the name block or the rename note, a gold
        /// rule, the rank, the farr, and finally the foot. Every coordinate is local to the card,
        /// whose size is the Drawn control's size.
        /// </summary>
        internal void DrawCard(CanvasItem on, Vector2 size)
        {
            Kit.DrawPanel(on, new Rect2(Vector2.Zero, size), h, 0.11f);
            on.DrawCircle(face, r * 1.1f, Tiles.Gold, true, -1f, true);
            if (picture != null) Tiles.DrawInOval(on, picture, face, new Vector2(r, r), 1f);
            else Tiles.DrawInitial(on, face, new Vector2(r, r), name, false);
            Tiles.DrawFaceRim(on, face, r, r * 1.1f, Tiles.Gold);
            var rim = Tiles.Ink;
            rim.A = 0.6f;
            on.DrawArc(face, r * 1.1f, 0f, Mathf.Tau, 48, rim, 1.5f, true);
            // A cobalt ring just outside the gold rim marks the face as the thing currently being
            // chosen.
            if (gvu._choosing == "face")
                on.DrawArc(face, r * 1.1f + h * 0.006f, 0f, Mathf.Tau, 48, Tiles.Cobalt, Mathf.Max(2f, h * 0.005f), true);

            if (!gvu._editing)
            {
                PatoqView.Write(on, Look.Bold, name, nameFits, Tiles.Cobalt, inset, wide, nameLine, HorizontalAlignment.Center, true);
                if (mottoShown)
                    PatoqView.Write(on, mottoFont, mottoWords, mottoSize, mottoId.Length > 0 ? Tiles.Ink : Tiles.InkSoft, inset, wide,
                        mottoLine, HorizontalAlignment.Center, false);
                PatoqView.Write(on, Look.Serif, Words.T(Session.SignedIn ? "signed in" : "a guest on this device"), small, Tiles.InkSoft,
                    inset, wide, underLine, HorizontalAlignment.Center, false);
            }
            else
            {
                string say;
                // Busy wins over trouble, and trouble over the rename hint, so a pending save
                // hides any old error.
                if (gvu._busy) say = "keeping it...";
                else if (gvu._trouble != null) say = gvu._trouble;
                else
                {
                    // Guests get null, which means unlimited changes. A signed-in player with no
                    // known count is treated as having one left, which gives the stricter "once"
                    // warning. With 3 left the text reads "you can change your name 3 more times".
                    int? namesLeft = Session.SignedIn ? Session.NamesLeft ?? 1 : null;
                    say = namesLeft == null ? "as a guest you can change it whenever you like"
                        : namesLeft == 1 ? "you can change your name once, so make it one you will keep"
                        : Words.T("you can change your name {0} more times", namesLeft);
                }

                var noteSize = Mathf.RoundToInt(h * 0.023f);
                var note = new TextParagraph { Width = wide, Alignment = HorizontalAlignment.Center };
                note.Direction = Words.Rtl ? TextServer.Direction.Rtl : TextServer.Direction.Ltr;
                note.AddString(Words.T(say), Look.Serif, noteSize);
                // The note is lifted 0.7 of its size above underLine so it sits where the status
                // line would be. It is drawn in Warning only when there is trouble and nothing is
                // in progress, matching the choice of text above.
                note.Draw(on.GetCanvasItem(), new Vector2(inset, underLine - noteSize * 0.7f),
                    gvu._trouble != null && !gvu._busy ? Warning : Tiles.InkSoft);
            }

            var y = rule;
            on.DrawRect(new Rect2(inset, y, wide, Mathf.Max(1f, h * 0.002f)), Tiles.Gold, true);
            // A small gold dot is centred on the rule's middle.
            on.DrawCircle(new Vector2(size.X / 2f, y + h * 0.001f), h * 0.006f, Tiles.Gold, true, -1f, true);
            y += loose;

            var mark = Mathf.Min(wide * 0.13f, h * 0.05f);
            var markWide = mark * 2.3f;
            // The mark is centred in a box markWide wide that starts at inset. Vertically, a
            // ranked mark is pushed down by RankMark.Over, and an unranked one by its own size.
            var markAt = new Vector2(Along(size.X, inset, markWide) + markWide / 2f, y + (ranked ? RankMark.Over(mark) : mark));
            RankMark.Draw(on, markAt, mark, ranked ? rank.Step : null, true, false);

            var textLeft = Along(size.X, inset + markWide + h * 0.015f, wide - markWide - h * 0.015f);
            var textWide = wide - markWide - h * 0.015f;
            // The order of tests matches ranked: guests, then a known step, then signed-in players
            // with no step yet.
            var rankName = !Session.SignedIn ? Words.T("a guest has no rank")
                : rank?.Step is int step ? RankMark.Name(step) : Words.T("no rank yet");
            var rankSize = Mathf.RoundToInt(h * (ranked ? 0.036f : 0.028f));
            var align = Words.Along(HorizontalAlignment.Left);
            var placed = ranked && rank.Place.HasValue;
            // With no world place to show, the name drops by 0.36 of its size so a single line
            // sits level with the mark. With a place, the name and place share the space.
            PatoqView.Write(on, Look.Bold, rankName, rankSize, Tiles.Cobalt, textLeft, textWide,
                markAt.Y + rankSize * (placed ? 0f : 0.36f), align, false);
            if (placed)
                PatoqView.Write(on, Look.Serif, Words.T("{0} in the world", rank.Place.Value), small, Tiles.InkSoft, textLeft, textWide,
                    markAt.Y + small * 1.25f, align, false);

            // The next block starts below the mark's lower extent plus the standard loose gap.
            y = markAt.Y + (ranked ? RankMark.Under(mark) : mark) + loose;
            if (ranked && farr != null)
            {
                if (road != null)
                {
                    // The bar spans the middle 92% of the width and shows how far the farr has
                    // come along the road.
                    LadderView.DrawBar(on, new Rect2(inset + wide * 0.04f, y, wide * 0.92f, h * 0.016f), road.Along(farr.Farr));
                    y += h * 0.016f;
                }

                var farrSize = Mathf.RoundToInt(h * 0.03f);
                y += farrSize * 1.25f;
                PatoqView.WriteFarr(on, Look.Bold, Words.T("{0} farr", farr.Farr), farrSize, Tiles.Ink, inset, wide, y,
                    HorizontalAlignment.Center);
                y += farrSize * 0.4f;
            }

            var foot = new List<(Action<Vector2, float> draw, string label)>();
            if (Session.HasSeal) foot.Add(((at, sr) => School.DrawSeal(on, at, sr), Words.T("Fereydun's seal")));
            if (Session.HasPasurSeal) foot.Add(((at, sr) => PasurSchool.DrawSeal(on, at, sr), Words.T("The pasur seal")));
            if (Session.HasKhabisSeal) foot.Add(((at, sr) => KhabisSchool.DrawSeal(on, at, sr), Words.T("The haft khabis seal")));
            if (Session.HasShelemSeal) foot.Add(((at, sr) => ShelemSchool.DrawSeal(on, at, sr), Words.T("The shelem seal")));
            // Seals come first in foot, so indexes below this count are seals and the rest are
            // worn badges.
            var seals = foot.Count;
            foreach (var worn in wears)
                foot.Add(((at, sr) => BadgeArt.Draw(on, at, sr, worn.Item1, worn.Item2, null), BadgeArt.Name(worn.Item1)));
            if (foot.Count == 0) return;

            // Labels are drawn beside each item only while at most one badge is worn. Otherwise
            // every item is drawn bare, centred in its equal slot.
            var labelled = wears.Count <= 1;
            var sealR = h * 0.036f;
            var row = size.Y - h * 0.035f - sealR;
            // If the foot's top line would rise above the content already drawn, the foot is
            // skipped and its buttons stay hidden as AddMe made them.
            if (row - sealR - h * 0.014f < y) return;
            var line = Tiles.Gold;
            line.A = 0.7f;
            on.DrawRect(new Rect2(inset, row - sealR - h * 0.014f, wide, Mathf.Max(1f, h * 0.002f)), line, true);
            // Slots share the width equally. For example, wide 300 with three items gives slots of
            // 100, the second starting at inset + 100.
            var each = wide / foot.Count;
            var gap = h * 0.015f;
            for (var i = 0; i < foot.Count; i++)
            {
                var from = inset + i * each;
                if (labelled)
                {
                    // The item is drawn at the slot's left edge, with the label in the space
                    // remaining to its right after the gap.
                    foot[i].draw(new Vector2(Along(size.X, from + h * 0.005f, sealR * 2f) + sealR, row), sealR);
                    var labelWide = each - sealR * 2f - gap - h * 0.01f;
                    PatoqView.Write(on, Look.Bold, foot[i].label, Mathf.RoundToInt(h * (foot.Count == 1 ? 0.026f : 0.023f)), Tiles.Ink,
                        Along(size.X, from + h * 0.005f + sealR * 2f + gap, labelWide), labelWide, row + h * 0.026f * 0.36f, align, false);
                }
                else
                {
                    foot[i].draw(new Vector2(Along(size.X, from, each) + each / 2f, row), sealR);
                }

                // Every seal slot uses the single footSeal button. Each badge slot uses its own
                // button, in the same order as wears.
                var button = i < seals ? footSeal : footBadges[i - seals];
                // The buttons are children of the page, not of the card, so the card's own
                // position is added.
                button.Position = @where.Position + new Vector2(Along(size.X, from, each), row - sealR - h * 0.006f);
                button.Size = new Vector2(each, sealR * 2f + h * 0.012f);
                button.Visible = true;
            }
        }

        internal void FacePressed()
        {
            // Tapping again while the face is being chosen clears the choice, so the tap toggles.
            gvu.Choose(gvu._choosing == "face" ? null : "face");
        }

        internal void PicturePressed()
        {
            gvu.Choose(gvu._choosing == "face" ? null : "face");
        }

        internal void StartEditing()
        {
            // Clearing the error and typed text then rebuilding makes AddMe lay out the name field
            // in place of the name.
            gvu._editing = true;
            gvu._trouble = null;
            gvu._typed = null;
            gvu.Build();
        }
    }

    /// <summary>
    /// Holds one worn badge and its card, so that each foot button opens its own badge.
    /// </summary>
    private sealed class BadgeTap
    {
        public (string, int) seal;
        public OwnCard card;

        internal void Open()
        {
            card.gvu.OpenBadge(seal.Item1);
        }
    }
}

public partial class MyPage
{
    /// <summary>What the own card is drawn from: the page, its sizes and the player's standing.</summary>
    private sealed partial class OwnCard
    {
        /// <summary>
        /// The page that owns the card; its state decides what is drawn and receives the taps.
        /// </summary>
        internal MyPage gvu;
        internal Rect2 where;
        /// <summary>
        /// Layout values in card pixels. Most are derived from h, and the *Line fields are the text
        /// lines AddMe computes.
        /// </summary>
        internal float h, r, inset, wide, nameLine, mottoLine, underLine, rule, loose;
        internal Vector2 face;
        internal Texture2D picture;
        internal string name, mottoId, mottoWords;
        internal int nameFits, mottoSize, small;
        internal bool mottoShown, ranked;
        internal Font mottoFont;
        internal RankSaid rank;
        internal FarrSaid farr;
        internal RoadSaid road;
        /// <summary>
        /// Name and number of each worn badge, in the order used for the foot slots and footBadges.
        /// </summary>
        internal IReadOnlyList<(string, int)> wears;
        internal Button footSeal;
        /// <summary>
        /// Created hidden by AddMe. DrawCard sets their place and size and shows them.
        /// </summary>
        internal List<Button> footBadges;
    }

    /// <summary>
    /// The player's own card on the shelf: the face, the name (or the field while renaming), the
    /// motto, the rank and farr, and the seals and badges worn at its foot.
    /// </summary>
    private void AddMe(Rect2 where)
    {
        var h = H;
        // Face radius is the smaller of a fifth of the width or 0.085 of h. For width 400 and h
        // 1000 that is 80, putting the face centre at (200, 120).
        var r = Mathf.Min(where.Size.X * 0.2f, h * 0.085f);
        var inset = h * 0.04f;
        var nameSize = Mathf.RoundToInt(h * 0.032f);
        var own = new OwnCard
        {
            gvu = this, where = where, h = h, r = r, inset = inset, wide = where.Size.X - inset * 2,
            face = new Vector2(where.Size.X / 2, h * 0.04f + r),
            picture = FaceArt.Of(FaceArt.Mine), name = Session.Name, nameFits = nameSize, small = Small,
            mottoId = Session.Motto ?? string.Empty, mottoShown = Session.SignedIn, mottoSize = Small,
            mottoFont = Words.Rtl ? Look.Serif : PlayerCard.Slanted,
            loose = h * 0.02f, rank = Session.Rank, farr = Session.Farr, road = Session.Road,
            wears = Session.SealsWorn.Select(worn => (worn.Name, worn.No)).ToArray(),
        };
        own.mottoWords = own.mottoId.Length > 0 ? PlayerCard.Motto(own.mottoId) : Words.T("choose a motto");
        // Ranking needs both a signed-in session and a known step.
        own.ranked = Session.SignedIn && own.rank?.Step != null;
        // The name sits below the gold ring (1.1 r) plus 1.2 name sizes. Continuing the example
        // with nameSize 32, that gives 120 + 88 + 38.4 = 246.4.
        own.nameLine = own.face.Y + r * 1.1f + nameSize * 1.2f;
        own.mottoLine = own.nameLine + Small * 1.5f;
        // Guests have no motto line, so the status text follows the name directly.
        own.underLine = (own.mottoShown ? own.mottoLine : own.nameLine) + Small * 1.5f;
        own.rule = own.underLine + Small * 1.2f;
        // The drawing ignores the mouse and leaves input to the tap buttons added after it.
        AddChild(new Drawn { Position = where.Position, Size = where.Size, MouseFilter = MouseFilterEnum.Ignore, Paint = own.DrawCard });
        // The face, and the name while it may be changed, are taps over the drawn card.
        var faceTap = Bare(new Vector2(r * 2.2f, r * 2.2f));
        // The tap is a square 2.2 r wide centred on the face, covering the outer gold ring.
        faceTap.Position = where.Position + own.face - new Vector2(r * 1.1f, r * 1.1f);
        faceTap.Pressed += own.FacePressed;
        AddChild(faceTap);
        if (_editing)
            BuildField(where, own.nameLine, nameSize, own.wide, inset);
        else if (Session.MayRename)
        {
            var nameTap = Bare(new Vector2(own.wide, nameSize * 1.6f));
            // The tap covers a band from 1.2 name sizes above the name line, 1.6 name sizes tall.
            nameTap.Position = where.Position + new Vector2(inset, own.nameLine - nameSize * 1.2f);
            nameTap.Pressed += own.StartEditing;
            AddChild(nameTap);
        }
        // The motto, or the asking for one, opens the mottos to choose from.
        if (own.mottoShown && !_editing)
        {
            var mottoTap = Bare(new Vector2(own.wide, Small * 1.4f));
            mottoTap.Position = where.Position + new Vector2(inset, own.mottoLine - Small);
            mottoTap.Pressed += ChooseMotto;
            AddChild(mottoTap);
        }
        // The foot's buttons are placed and shown by the paint, which alone knows where it fits them.
        own.footSeal = Bare(Vector2.One);
        own.footSeal.Visible = false;
        // All seals share this one button, which sets _seal and rebuilds the page.
        own.footSeal.Pressed += () => { _seal = true; Build(); };
        AddChild(own.footSeal);
        own.footBadges = new List<Button>();
        foreach (var worn in own.wears)
        {
            var tap = Bare(Vector2.One);
            tap.Visible = false;
            // Each tap gets its own BadgeTap, so it opens the badge it was made for.
            tap.Pressed += new BadgeTap { seal = worn, card = own }.Open;
            AddChild(tap);
            own.footBadges.Add(tap);
        }
    }
}
