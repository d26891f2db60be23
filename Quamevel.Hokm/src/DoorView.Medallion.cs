/*
 * Part of the door screen: fixed tables of refusal messages, labels, game titles and invite
 * styling, plus the handlers that start a solo game against bots. Each solo start releases the
 * door with LetGo, leaves the deal in the target view's Next field, cancels _listening and then
 * loads that game's scene. Shelem asks two questions in turn, length and then jokers, before it
 * deals. Medallion draws one suit's king inside a round frame and rebuilds its shaded print only
 * when the worn back or the card pack changes. GiftSpot works out where each chest sits, with
 * given and badge chests placed ahead of the ordinary ones.
 */
using System;
using System.Collections.Generic;
using Quamevel.Cards;
using Godot;
using Quamevel.Accounts.Contract;

namespace Quamevel.Hokm;

public partial class DoorView : Control
{
    /// Says in plain words why an erase didn't happen, which is no concern of the server's.
    public static readonly string[] EraseRefusals =
    {
        "this account is being erased: sign in again to keep it",
        "there is no account here to erase",
        "that account is gone already",
        "nobody has arrived on this device yet",
        "a code is already on its way, give it a minute",
        "that code has been used, ask for another",
        "that code has run out, ask for another",
        "ask for a code first",
    };

    private static readonly string[] AmongMyRank =
    {
        "among Footmen", "among Horsemen", "among Champions", "among Generals", "among Viziers", "among Kings",
    };

    private static readonly (int Rounds, string Title, string Play)[] Lengths =
    {
        (0, "cards", "crown"),
        (5, "half", "glass"),
        (3, "glass", "glass"),
    };

    /// The four in the order the door shows them.
    private static readonly DoorGame[] Games =
    {
        new DoorGame("hokm", "Hokm", "ONE KING. THREE SONS. FOUR SUITS."),
        new DoorGame("pasur", "Pasur", "FOUR CARDS. ONE FLOOR. ELEVEN TO TAKE."),
        new DoorGame("khabis", "Haft Khabis", "SEVEN CARDS. ONE PILE. FIRST ONE OUT."),
        new DoorGame("shelem", "Shelem", "TWELVE CARDS. ONE BID. ALL OR NOTHING."),
    };

    /// <summary>
    /// Static, so one dictionary is shared by every DoorView.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> DoorPictures = new Dictionary<string, Texture2D>();

    private static readonly int[] InviteSteps = { 1, 3, 10, 25 };

    private static readonly Color[] InviteMetals =
        { Kit.OnNavy, new Color("c98a52"), new Color("d5dbe2"), new Color("f0c24a"), new Color("ffd75e") };

    /// <summary>
    /// Has five entries, as InviteMetals does, which is one more than InviteSteps.
    /// </summary>
    private static readonly float[] InviteDisc = { 0.975f, 0.975f, 0.975f, 0.979f, 0.957f };

    private void FlipNight() => Night.Flip(this);

    internal static string PartnerMiddleLabel(bool on) =>
        on ? "partner's middle  ·  on" : "partner's middle  ·  off";

    /// <summary>
    /// The deal is stored in PasurView.Next before the scene changes, so it is already there when
    /// Pasur.tscn loads.
    /// </summary>
    private void DealPasur(PasurSolo.Level level)
    {
        LetGo();
        PasurView.Next = PasurSolo.Deal(level);
        _listening.Cancel();
        GetTree().ChangeSceneToFile("res://scenes/Pasur.tscn");
    }

    /// <summary>
    /// Follows the same order as DealPasur: LetGo first, then the deal, then _listening is
    /// cancelled, then the scene change.
    /// </summary>
    private void DealKhabis(int players, KhabisSolo.Level level)
    {
        LetGo();
        KhabisView.Next = KhabisSolo.Deal(players, level);
        _listening.Cancel();
        GetTree().ChangeSceneToFile("res://scenes/Khabis.tscn");
    }

    private void AskKhabisLevel(int players)
    {
        // Kinds pairs with the options by index, so "hard" is styled as the main choice.
        AddChild(new Choice("Haft khabis against the bots", "how hard should they play?", new (string, Action)[]
        {
            ("easy", () => DealKhabis(players, KhabisSolo.Level.Easy)),
            ("hard", () => DealKhabis(players, KhabisSolo.Level.Hard)),
        }) { Kinds = new[] { Kit.Kind.Plain, Kit.Kind.Main } });
    }

    private void DealShelem(ShelemSolo.Level level, int gameTo, bool jokers)
    {
        // The joker choice is saved before dealing, so the next AskShelemJokers highlights it.
        Session.ShelemJokers = jokers;
        LetGo();
        ShelemView.Next = ShelemSolo.Deal(gameTo, level, false, null, jokers);
        _listening.Cancel();
        GetTree().ChangeSceneToFile("res://scenes/Shelem.tscn");
    }

    private void AskShelemJokers(ShelemSolo.Level level, int gameTo)
    {
        bool jokers = Session.ShelemJokers;
        // The last joker choice is styled Main and the other Plain. For example, if ShelemJokers
        // is true, Kinds becomes {Plain, Main} and "with jokers" stands out.
        AddChild(new Choice("Shelem against the bots", "with the two jokers in the pack?", new (string, Action)[]
        {
            ("without jokers", () => DealShelem(level, gameTo, false)),
            ("with jokers", () => DealShelem(level, gameTo, true)),
        }) { Kinds = new[] { jokers ? Kit.Kind.Plain : Kit.Kind.Main, jokers ? Kit.Kind.Main : Kit.Kind.Plain } });
    }

    private void AskShelemLength(ShelemSolo.Level level)
    {
        // First of the two Shelem questions. Either answer carries the target score, 200 or 505,
        // on to AskShelemJokers.
        AddChild(new Choice("Shelem against the bots", "how long a game?", new (string, Action)[]
        {
            (Words.T("to {0}", Words.N(200)), () => AskShelemJokers(level, 200)),
            (Words.T("to {0}", Words.N(505)), () => AskShelemJokers(level, 505)),
        }) { Kinds = new[] { Kit.Kind.Main, Kit.Kind.Plain } });
    }

    private void PlayHokmAlone()
    {
        LetGo();
        Session.Source = Keeper.Alone(null);
        Walk();
    }

    private static void DrawBand(CanvasItem on, float from, float to, Color left, Color right)
    {
        // Fills a thin strip from x=from to x=to between y 8.2 and 9.6. Both left vertices get the
        // left colour and both right vertices the right colour, so the colour blends across the
        // strip.
        on.DrawPolygon(
            new[] { new Vector2(from, 8.2f), new Vector2(to, 8.2f), new Vector2(to, 9.6f), new Vector2(from, 9.6f) },
            new[] { left, right, right, left });
    }

    private partial class Medallion : Button
    {
        /// <summary>
        /// Half the width of the round cut, measured in the king texture's UV space.
        /// </summary>
        private const float Reach = 0.31f;
        /// <summary>
        /// UV point on the king picture that becomes the centre of the round cut.
        /// </summary>
        private static readonly Vector2 Head = new Vector2(0.53f, 0.3f);

        public Suit Suit { get; init; }

        /// <summary>The pack the king is drawn from.</summary>
        private static string Pack => CardArt.Houses;

        /// <summary>This suit's king, drawn from the chosen pack alone.</summary>
        private Texture2D King => CardArt.Face(new Quamevel.Cards.Card(Suit, Rank.King), Pack);

        /// <summary>The circular window in this medallion's own space — the section's centre and its
        /// width are scaled by the medallion's width, which is all the control knows about its size.</summary>
        private (Vector2 Centre, float Radius) Window()
        {
            Texture2D frame = Tiles.Piece("round-frame");
            float wide = Size.X;
            // The height follows the frame's aspect ratio and falls back to a square if the frame
            // is missing. For example, width 200 with a 400×440 frame gives height 220 and radius
            // 74.
            float high = frame == null ? wide : wide * frame.GetHeight() / frame.GetWidth();
            return (Tiles.RoundWindowCentre * new Vector2(wide, high), wide * 0.37f);
        }

        private static (Vector2[] Points, Vector2[] Uvs) Cut(Texture2D king, Vector2 centre, float radius, float share = 1f)
        {
            // The circle is approximated by a 64-sided polygon.
            Vector2[] points = new Vector2[64], uvs = new Vector2[64];
            float portrait = (float)king.GetWidth() / king.GetHeight();
            // Multiplying the vertical UV extent by width/height makes the cut round in texture
            // pixels, not just in UV units. share shrinks the screen radius and the UV radius
            // together, so a smaller share shows less of the portrait at the same scale.
            Vector2 half = new Vector2(Reach, Reach * portrait) * share;
            for (int i = 0; i < 64; i++)
            {
                float angle = Mathf.Tau * i / 64f;
                Vector2 around = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                points[i] = centre + around * radius * share;
                uvs[i] = Head + around * half;
            }
            return (points, uvs);
        }

        public override void _Process(double delta)
        {
            string worn = Backs.Worn(Backs.Mine);
            string pack = Pack;
            Texture2D king;
            // The cache key is worn back plus pack. King is only fetched when the key has changed,
            // and nothing happens while no king texture exists. _printedIn starts empty, so the
            // first frame always goes through.
            if (worn + "|" + pack == _printedIn || (king = King) == null) return;
            // If only the back changed, the print is kept and its material is dressed again. If
            // the pack changed, the print is thrown away and rebuilt.
            if (_print != null && !_printedIn.EndsWith("|" + pack, StringComparison.Ordinal))
            { _print.QueueFree(); _print = null; }
            var window = Window();
            Vector2 centre = window.Centre;
            float radius = window.Radius;
            if (_print == null)
            {
                // A UV span of Reach fills the radius, so radius/Reach is the on-screen width of
                // the whole texture. metres is that texture size in pixels.
                float metre = radius / Reach;
                Vector2 metres = new Vector2(metre, metre * king.GetHeight() / king.GetWidth());
                // Half the edge stroke plus 0.75 is kept clear, so the print stays inside the
                // window edge. For radius 74 the stroke allowance is 3.33/2+0.75≈2.42, which gives
                // a share of about 0.967.
                float stroke = Mathf.Max(1.5f, radius * 0.045f) / 2f + 0.75f;
                (Vector2[] points, Vector2[] uvs) = Cut(king, centre, radius, (radius - stroke) / radius);
                _print = new MedallionPrint
                {
                    Size = Size,
                    MouseFilter = MouseFilterEnum.Ignore,
                    Points = points,
                    Uvs = uvs,
                    Picture = king,
                    Material = Finish.Material(metres, metres.X * 0.06f, false, true),
                };
                AddChild(_print);
                // Index 0 puts the print ahead of the Drawn overlay added in _Ready, so the edge
                // and badge are still painted on top of it.
                MoveChild(_print, 0);
                Tilt.Ensure(GetTree());
            }
            if (_print.Material is ShaderMaterial material)
                Finish.Dress(material, worn, king);
            // The key is recorded only after a successful build or dress, so a frame with no king
            // is tried again later.
            _printedIn = worn + "|" + pack;
        }

        private string _printedIn = string.Empty;

        private MedallionPrint _print;

        public override void _Ready()
        {
            // Uses the Size given before the node entered the tree.
            CustomMinimumSize = Size;
            // Keeps the hover scale centred on the medallion.
            PivotOffset = Size / 2f;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            // The square's empty stylebox states replaced so nothing of the theme shows behind the face.
            var blank = new StyleBoxEmpty();
            foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
                AddThemeStyleboxOverride(state, blank);
            MouseEntered += () => Tween(1.04f);
            MouseExited += () => Tween(1f);
            // The overlay draws after this button's own _Draw, which puts DrawOver's edge and
            // badge above the frame and face.
            AddChild(new Drawn { Size = Size, MouseFilter = MouseFilterEnum.Ignore, Paint = (on, _) => DrawOver(on) });
        }

        private void Tween(float to) =>
            CreateTween().TweenProperty(this, "scale", new Vector2(to, to), 0.12);

        public override void _Draw()
        {
            Texture2D frame = Tiles.Piece("round-frame");
            float wide = Size.X;
            float high = frame == null ? wide : wide * frame.GetHeight() / frame.GetWidth();
            var window = Window();
            Vector2 centre = window.Centre; float radius = window.Radius;
            // The box background is transparent, so only the shadow shows. The corner radius of
            // 0.45 wide on a 0.9-wide square turns the shadow into a circle.
            StyleBoxFlat shadow = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0), ShadowColor = new Color(0.2f, 0.12f, 0.03f, 0.25f), ShadowSize = Mathf.RoundToInt(wide * 0.05f), ShadowOffset = new Vector2(0f, wide * 0.02f) };
            shadow.SetCornerRadiusAll(Mathf.RoundToInt(wide * 0.45f));
            DrawStyleBox(shadow, new Rect2(centre - new Vector2(wide, wide) * 0.45f, new Vector2(wide, wide) * 0.9f));
            if (frame != null) DrawTextureRect(frame, new Rect2(0, 0, wide, high), false);
            if (King is Texture2D face)
            {
                var (points, uvs) = Cut(face, centre, radius);
                // Draws the plain face at full radius. Once the print exists it is drawn over
                // this.
                DrawColoredPolygon(points, Colors.White, uvs, face);
            }
        }

        /// <summary>Its gilt mark, on the cobalt disc at its foot.</summary>
        private void DrawOver(CanvasItem on)
        {
            Texture2D frame = Tiles.Piece("round-frame");
            float wide = Size.X;
            float high = frame == null ? wide : wide * frame.GetHeight() / frame.GetWidth();
            var window = Window();
            Vector2 centre = window.Centre; float radius = window.Radius;
            Tiles.DrawWindowEdge(on, centre, new Vector2(radius, radius));
            float badge = wide * 0.15f;
            // The badge's centre sits 0.45 of its radius above the bottom edge, so it overlaps the
            // foot of the frame.
            Vector2 at = new Vector2(wide / 2f, high - badge * 0.45f);
            // The cobalt disc is drawn slightly larger than the cream disc, so only a cobalt rim
            // shows around it.
            on.DrawCircle(at, badge + wide * 0.012f, Tiles.DayCobalt, true, -1f, true);
            on.DrawCircle(at, badge, Tiles.Cream, true, -1f, true);
            on.DrawArc(at, badge * 0.86f, 0f, Mathf.Tau, 48, Tiles.Gold, Mathf.Max(1f, wide * 0.006f), true);
            if (Tiles.Mark(Suit) is Texture2D mark)
            {
                // The mark's height is 1.05 times the badge radius. Its width keeps the mark's own
                // aspect ratio.
                float hand = badge * 1.05f;
                float wideMark = hand * mark.GetWidth() / mark.GetHeight();
                on.DrawTextureRect(mark, new Rect2(at - new Vector2(wideMark, hand) / 2f, wideMark, hand), false);
            }
        }
    }

    private partial class MedallionPrint : Control
    {
        public Vector2[] Points { get; init; } = System.Array.Empty<Vector2>();
        public Vector2[] Uvs { get; init; } = System.Array.Empty<Vector2>();
        public Texture2D Picture { get; init; }

        /// <summary>
        /// Any shader set on Material applies to this polygon. That is what gives the print its
        /// finish, which the button's plain face lacks.
        /// </summary>
        public override void _Draw() => DrawColoredPolygon(Points, Colors.White, Uvs, Picture);
    }

    private sealed record DoorGame(string Key, string Word, string Motto);

    private partial class GiftSpot : Control
    {
        public const int Places = 3;
        private const float FloorTop = 327f;
        private const float FloorHigh = 29f;
        private const float Gap = 0.1f;
        private const float VaultWide = 1000f;
        private const float VaultHigh = 436f;
        private const float SliceTop = 235f;
        private const float SliceFoot = 301f;
        private const float VaultSide = 47f;

        private double _since;
        private string _soon;
        // What the spot last showed, so the poll rebuilds it only when something changed.
        private int _waiting = -1;
        private string _said;
        private string _badges;
        private string _given;
        private string _coming;

        /// <summary>
        /// Counts 3+lead chest widths plus one Gap between each neighbour. For example, lead 2
        /// gives 5 + 4×0.1 = 5.4.
        /// </summary>
        public static float AcrossOf(int lead) => 3 + lead + (3 + lead - 1) * Gap;

        public static System.Collections.Generic.IReadOnlyList<(string Game, int Wins)> Asked =>
            PretendedBadges ?? (Session.SignedIn ? Session.BadgeChestsAsked : System.Array.Empty<(string, int)>());

        public static System.Collections.Generic.IReadOnlyList<string> Coming => PretendedComing ?? Session.FreeChestsComing;

        /// <summary>
        /// Steps 4 and up use art index 2; lower steps use index 1.
        /// </summary>
        public static string BadgeChestArt(int step) => Kiosk.Art[step >= 4 ? 2 : 1];

        public static System.Collections.Generic.IReadOnlyList<(long, string)> Given =>
            PretendedGiven ?? (Session.SignedIn ? Session.GivenChests : System.Array.Empty<(long, string)>());

        /// <summary>
        /// Ranges from 0 to 2: one lead place for given chests and one for badge chests.
        /// </summary>
        public static int LeadNow => (Given.Count > 0 ? 1 : 0) + (Asked.Count > 0 ? 1 : 0);

        public int Lead { get; init; }

        private float Across => AcrossOf(Lead);

        public bool Painted { get; init; }
        public Vector2 Chest { get; init; }
        public bool Beside { get; init; }
        public bool WordsUnder { get; init; }
        public float WordsHigh { get; init; }

        public bool TwoRows { get; init; }
        public float ColGap { get; init; }
        public float RowUp { get; init; }

        public int TopFrom { get; init; }

        public float ShelfAt { get; init; }

        public Vector2 Origin { get; init; }
        public int Caption { get; init; }
        public float CaptionWide { get; init; }

        public System.Action Open { get; set; }
        public System.Action OpenBadge { get; set; }
        public System.Action OpenGiven { get; set; }
        public System.Action Stale { get; set; }
        public System.Func<bool> Busy { get; set; }

        public Rect2 ChestRect => new Rect2(GlobalPosition + At(Lead), Chest);

        /// <summary>
        /// The badge chest takes place 1 when a given chest holds place 0, and place 0 otherwise.
        /// </summary>
        public Rect2 BadgeRect => new Rect2(GlobalPosition + At(Given.Count > 0 ? 1 : 0), Chest);

        public Rect2 GivenRect => new Rect2(GlobalPosition + At(0), Chest);

        /// <summary>
        /// In a single row, places step by 1.1 chest widths. In two rows, places from Lead onward
        /// fill the lower row from column 0, and the lead places go RowUp higher, starting at
        /// column TopFrom. For example, with Lead 2 and TopFrom 1, place 0 goes to the upper row at
        /// column 1 and place 2 to the lower row at column 0.
        /// </summary>
        private Vector2 At(int place) => !TwoRows
            ? Origin + new Vector2(place * Chest.X * 1.1f, 0f)
            : Origin + (place >= Lead
                ? new Vector2((place - Lead) * (Chest.X + ColGap), 0f)
                : new Vector2((place + TopFrom) * (Chest.X + ColGap), -RowUp));
    }
}
