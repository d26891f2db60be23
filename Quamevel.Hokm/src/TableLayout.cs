using System;
using Godot;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

/// <summary>
/// Where everything sits on a table screen of a given size: the cards and piles, the four seats
/// and their plates, my fan and the backs the others hold, the trick in the middle, the round
/// buttons and boards around it, and the ring the table is drawn in.
/// </summary>
/// <remarks>
/// Everything is measured from the screen's height, so a table reads the same on a phone and on
/// a desktop window; the width only decides how far things may spread. A place is a seat seen
/// from here: 0 is mine at the foot, and the others follow round the table in the order of play,
/// 1 on my right, 2 across and 3 on my left. With <see cref="Corners"/> the four seats sit in the
/// four corners instead: 0 bottom left, 1 bottom right, 2 top right, 3 top left.
/// A layout is worked out once for a size; a screen asks for a new one when it is resized.
/// </remarks>
public sealed class TableLayout
{
    /// <summary>Fereydūn's tiles are on: the painted table, plates and buttons.</summary>
    public static bool Tiles { get; set; }
    /// <summary>The seats sit in the four corners rather than at the four sides.</summary>
    public static bool Corners { get; set; }
    /// <summary>The cloth of the hall lies on the table.</summary>
    public static bool Cloth { get; set; }
    /// <summary>The table is seen from a chair at its foot, the far side drawn narrower.</summary>
    public static bool Seated { get; set; }
    /// <summary>The rooftop's pictures stand around the table.</summary>
    public static bool Rooftop { get; set; }
    /// <summary>The other three seats are taken by drawn figures.</summary>
    public static bool People { get; set; }
    /// <summary>The corner table is watched from my own chair.</summary>
    public static bool FromChair { get; set; }
    /// <summary>How many degrees a seated view looks down the table: each flattens it by a
    /// hundredth.</summary>
    public static int Aim { get; set; } = 5;
    /// <summary>A seated view's far edge, against its near edge.</summary>
    public static float Far { get; set; } = 0.7f;

    /// <summary>In the corners the hokm plate is the one board: it keeps the score too, and the
    /// score sheet stays away.</summary>
    public static bool OneBoard => Corners;

    /// <summary>The places of my side and of the other side.</summary>
    public static readonly int[] OurSeats = { 0, 2 }, TheirSeats = { 1, 3 };

    /// <summary>A card of the plain look, where the cards keep their printed size.</summary>
    public static Vector2 SmallCard => new(46, 46 / CardShape);

    /// <summary>A card's width against its height.</summary>
    private const float CardShape = 0.7f;

    /// <summary>The sheet the table's art is measured on; its pieces are placed in its pixels.</summary>
    private static readonly Vector2 ArtSheet = new(1920, 1080);

    /// <summary>How much wider than the table its ring is drawn.</summary>
    private const float RingGrows = 1.08f;

    /// <summary>A plate's frame with its plaque under it, its width against its height.</summary>
    private const float PlateShape = 0.8f;

    /// <summary>Most tricks a pile lays in one row before it starts the next.</summary>
    private const int PileRow = 7;

    /// <summary>The screen's width.</summary>
    public float Width { get; }
    /// <summary>The screen's height, which everything is measured by.</summary>
    public float Height { get; }
    /// <summary>The notch's breadth: how far in from either side things keep.</summary>
    public float Safe { get; }
    /// <summary>The screen is short of 16:10, and the sides are crowded.</summary>
    public bool Narrow => Width < Height * 1.6f;
    /// <summary>The screen is touched rather than pointed at.</summary>
    public bool Touch { get; }

    /// <summary>A card in my hand.</summary>
    public Vector2 Card { get; }
    /// <summary>A card played to the trick.</summary>
    public Vector2 TableCard => Card * 0.82f;
    /// <summary>A card in a pile of taken tricks.</summary>
    public Vector2 PileSize => Card * 0.5f;
    /// <summary>The middle of the table.</summary>
    public Vector2 TableCentre { get; }
    /// <summary>The table's half width and half height.</summary>
    public Vector2 TableAxes { get; }
    /// <summary>The ring the table is drawn in, a little wider than the table.</summary>
    public Rect2 RingRect => new(TableCentre - RingAxes, RingAxes * 2);
    /// <summary>The ring's half width and half height.</summary>
    public Vector2 RingAxes => TableAxes * RingGrows;
    /// <summary>The width of a round button.</summary>
    public float RoundButton => Height * 0.085f;
    /// <summary>The letter size of a seat's said words.</summary>
    public int SaidSize => Mathf.Max(12, Mathf.RoundToInt(Height * 0.024f));
    /// <summary>Which places keep a pile of tricks this deal; the table marks them.</summary>
    public bool[] PilesAt { get; } = new bool[4];

    private float Margin => Height * 0.03f;
    private float Gap => Height * 0.015f;
    /// <summary>The backs the others hold.</summary>
    private Vector2 Back => Card * 0.45f;
    /// <summary>A seat's plate: its frame and the name plaque hanging from it.</summary>
    private Vector2 PlateSize => new Vector2(PlateShape, 1) * Height * (Corners ? 0.24f : 0.2f);
    /// <summary>Where the top of my fan stands, before the fan bends.</summary>
    private float HandTop => Height - Card.Y - Height * 0.025f;

    private TableLayout(Vector2 size, float safe, bool touch, bool framed, bool withPack)
    {
        Width = size.X;
        Height = size.Y;
        Safe = safe;
        Touch = touch;
        // A narrow screen has its cards made smaller so that a hand still fits between the seats.
        float tall = Mathf.Min(Height * 0.2f, Width * 0.12f);
        Card = new Vector2(tall * CardShape, tall);
        // The table fills what the top and my fan leave, and keeps clear of the seats at its sides.
        // At the sides the seat across holds the top; in the corners the top's middle is free but
        // for the hokm plate of a table in play.
        float top = Corners ? Margin + (framed ? HokmHigh + Gap : 0) : Margin + PlateSize.Y + Gap;
        float bottom = HandTop - Gap;
        float high = (bottom - top) / 2 * 0.92f;
        float side = Safe + Margin + PlateSize.X + Gap + (Corners ? 0 : Back.Y + Gap)
            + (withPack ? Card.X * 0.9f + Gap : 0);
        // The ring is drawn a little outside the table, and it is the ring that keeps clear.
        float wide = Mathf.Max(Mathf.Min(high * (Corners ? 2.6f : 2.3f), (Width / 2 - side) / RingGrows), high);
        TableCentre = new Vector2(Width / 2, (top + bottom) / 2);
        TableAxes = new Vector2(wide, high);
    }

    /// <summary>
    /// The layout for a screen: <paramref name="frame"/> keeps room for the hokm plate over the
    /// table of a game being played, <paramref name="withPack"/> for the pack lying beside the
    /// ring.
    /// </summary>
    public static TableLayout Of(Control view, bool frame = false, bool withPack = false)
    {
        Vector2 size = view.Size;
        // A screen not yet sized is as big as its window.
        if (size.X < 1 || size.Y < 1)
            size = view.GetViewportRect().Size;
        return new TableLayout(size, Notch(size.X), DisplayServer.IsTouchscreenAvailable(), frame, withPack);
    }

    /// <summary>The wider of the screen's two cut-away sides, in the screen's own measure. Only a
    /// phone's screen is cut away; elsewhere the safe area is just the desktop's.</summary>
    private static float Notch(float width)
    {
        if (!OS.HasFeature("mobile"))
            return 0;
        Vector2I screen = DisplayServer.ScreenGetSize();
        Rect2I safe = DisplayServer.GetDisplaySafeArea();
        if (screen.X <= 0 || safe.Size.X <= 0)
            return 0;
        int cut = Math.Max(safe.Position.X, screen.X - safe.End.X);
        return Math.Max(0, cut) * width / screen.X;
    }

    /// <summary>
    /// The place <paramref name="seat"/> sits at as seen from <paramref name="me"/>: how many turns
    /// after mine it plays, so the seat after me is always on my right.
    /// </summary>
    public static int PlaceFromMe(Seat seat, Seat me, TurnDirection direction)
        => (((int)seat - (int)me) * (int)direction % 4 + 4) % 4;

    /// <summary>Every other trick in a pile lies a quarter turn round, so the tricks can be told
    /// apart.</summary>
    public static bool PileTurned(int index) => index % 2 == 1;

    /// <summary>The dealer's right hand as they face the table from a side: the way the pack is
    /// shuffled and squared.</summary>
    public static Vector2 PackSideways(int place)
    {
        Vector2 out_ = SideWay(place);
        return new Vector2(out_.Y, -out_.X);
    }

    /// <summary>Where the table's art is laid in a ring of <paramref name="size"/>: its sheet
    /// centred.</summary>
    public static Vector2 TableWhere(Vector2 size) => (size - ArtSheet) / 2;

    /// <summary>Where a piece of the table's art, measured on its sheet, goes on a table laid at
    /// <paramref name="table"/>.</summary>
    public static Vector2 TableWhere(Rect2 table, Rect2 art) => table.Position + art.Position * (table.Size / ArtSheet);

    /// <summary>A place counted round the table, so 4 is 0 again.</summary>
    private static int Round4(int place) => (place % 4 + 4) % 4;

    /// <summary>From the middle out towards a place at the sides.</summary>
    private static Vector2 SideWay(int place) => Round4(place) switch
    {
        0 => Vector2.Down,
        1 => Vector2.Right,
        2 => Vector2.Up,
        _ => Vector2.Left,
    };

    /// <summary>From the middle out towards a place, at the sides or in the corners.</summary>
    private static Vector2 Outward(int place) => !Corners ? SideWay(place) : Round4(place) switch
    {
        0 => new Vector2(-1, 1).Normalized(),
        1 => new Vector2(1, 1).Normalized(),
        2 => new Vector2(1, -1).Normalized(),
        _ => new Vector2(-1, -1).Normalized(),
    };

    /// <summary>A point of the table <paramref name="reach"/> of the way from its middle to its
    /// edge, towards a place.</summary>
    private Vector2 Toward(int place, float reach) => TableCentre + Outward(place) * TableAxes * reach;

    // ── the seats ──────────────────────────────────────────────────────────────────────────

    /// <summary>The box a place's plate stands in.</summary>
    public Rect2 Plate(int place)
    {
        Vector2 size = PlateSize;
        float left = Safe + Margin, right = Width - Safe - Margin - size.X;
        float foot = Height - Margin - size.Y;
        if (Corners)
            return Round4(place) switch
            {
                0 => new Rect2(left, foot, size),
                1 => new Rect2(right, foot, size),
                2 => new Rect2(right, Margin, size),
                _ => new Rect2(left, Margin, size),
            };
        float middle = TableCentre.Y - size.Y * 0.6f;
        return Round4(place) switch
        {
            0 => new Rect2(left, foot, size),
            1 => new Rect2(right, middle, size),
            2 => new Rect2((Width - size.X) / 2, Margin, size),
            _ => new Rect2(left, middle, size),
        };
    }

    /// <summary>The plate of a seat, where the seats are set out as fixed places.</summary>
    public Rect2 Plate(Seat place) => Plate((int)place);

    /// <summary>
    /// The part of a plate's box its plate covers: the frame with its plaque as wide as the box
    /// lets it keep its shape, and in the corners the plaque grown out past the frame's sides.
    /// </summary>
    public Rect2 PlateDrawn(Rect2 plate)
    {
        float wide = Mathf.Min(plate.Size.X, plate.Size.Y * PlateShape);
        float across = Mathf.Max(wide, wide * 0.82f * (Corners ? 1.35f : 1f));
        return new Rect2(plate.GetCenter().X - across / 2, plate.Position.Y, across, wide / PlateShape);
    }

    /// <summary>A plate that measured itself, set at its place and kept on the screen.</summary>
    public Rect2 SeatPlate(int place, Vector2 size)
    {
        Vector2 at = Plate(place).GetCenter() - size / 2;
        return new Rect2(
            Mathf.Clamp(at.X, Safe + Margin, Mathf.Max(Safe + Margin, Width - Safe - Margin - size.X)),
            Mathf.Clamp(at.Y, Margin, Mathf.Max(Margin, Height - Margin - size.Y)),
            size);
    }

    /// <summary>The figure sitting behind a place's plate, its head over the plate.</summary>
    public Rect2 SeatFigure(int place)
    {
        Rect2 plate = Plate(place);
        float size = plate.Size.X * 1.6f;
        return new Rect2(plate.GetCenter().X - size / 2, plate.Position.Y - size * 0.7f, size, size);
    }

    /// <summary>
    /// Where a place's said words stand: a bubble of <paramref name="size"/> over the plate, or
    /// under it for a plate at the top; with the x its tail points from and whether the bubble
    /// hangs under the plate.
    /// </summary>
    public (Rect2 at, float tailAt, bool tailUnder) Said(int place, Vector2 size)
    {
        Rect2 plate = PlateDrawn(Plate(place));
        // The tail stands out by six tenths of a letter, as a plate draws it.
        float tail = SaidSize * 0.6f;
        bool under = plate.GetCenter().Y < TableCentre.Y;
        float x = Mathf.Clamp(plate.GetCenter().X - size.X / 2, Safe + Margin,
            Mathf.Max(Safe + Margin, Width - Safe - Margin - size.X));
        float y = under ? plate.End.Y + tail : plate.Position.Y - tail - size.Y;
        return (new Rect2(x, y, size), plate.GetCenter().X, under);
    }

    /// <summary>How far in from either side the chairs and their plates reach.</summary>
    public float BesideChairs => Safe + Margin + PlateSize.X + Gap;

    // ── the hands ──────────────────────────────────────────────────────────────────────────

    /// <summary>How wide my fan may spread, between my plate and the buttons.</summary>
    private float HandRoom
    {
        get
        {
            float side = Corners
                ? ThrowButton.End.X + Gap
                : Safe + Margin + Mathf.Max(PlateSize.X, RoundButton * 2 + Gap) + Gap;
            return Mathf.Max(Card.X, Width - side * 2);
        }
    }

    /// <summary>Card <paramref name="index"/> of my fan of <paramref name="count"/>, at the foot
    /// of the table: the fan is centred, and with tiles it bends, its ends a little lower.</summary>
    public Rect2 MyCard(int index, int count)
    {
        float step = count > 1 ? Mathf.Min(Card.X * 0.62f, (HandRoom - Card.X) / (count - 1)) : 0;
        float left = (Width - ((count - 1) * step + Card.X)) / 2;
        float off = index - (count - 1) / 2f;
        float bend = Tiles ? off * off * Height * 0.001f : 0;
        return new Rect2(left + index * step, HandTop + bend, Card);
    }

    /// <summary>How far card <paramref name="index"/> of my fan leans: none on the plain look,
    /// else a little more for each card out from the middle, the whole fan within 24°.</summary>
    public float MyCardAngle(int index, int count)
    {
        if (!Tiles || count < 2)
            return 0;
        float off = index - (count - 1) / 2f;
        return Mathf.DegToRad(off * Mathf.Min(2.5f, 24f / (count - 1)));
    }

    /// <summary>
    /// Card <paramref name="index"/> of the <paramref name="count"/> backs a place holds, beside
    /// its plate on the side of the table, the middle of the rect being the card's middle; place 0
    /// is my own fan.
    /// </summary>
    public Rect2 TheirCard(int place, int index, int count)
    {
        place = Round4(place);
        if (place == 0)
            return MyCard(index, count);
        Rect2 plate = Plate(place);
        Vector2 back = Back;
        // The backs of a side seat run down its side of the table, turned across; the others lie
        // along a row.
        bool down = !Corners && place is 1 or 3;
        float room = down ? plate.Size.Y * 1.4f : plate.Size.X;
        float step = count > 1 ? Mathf.Min(back.X * 0.28f, (room - back.X) / (count - 1)) : 0;
        float span = Mathf.Max(0, count - 1) * step;
        float off = (index - (count - 1) / 2f) * step;
        Vector2 middle = Corners
            ? place == 1
                ? new Vector2(plate.GetCenter().X + off, plate.Position.Y - Gap - back.Y / 2)
                : new Vector2(plate.GetCenter().X - off, plate.End.Y + Gap + back.Y / 2)
            : place switch
            {
                1 => new Vector2(plate.Position.X - Gap - back.Y / 2, plate.GetCenter().Y - off),
                2 => new Vector2(plate.End.X + Gap + (back.X + span) / 2 - off, plate.GetCenter().Y),
                _ => new Vector2(plate.End.X + Gap + back.Y / 2, plate.GetCenter().Y + off),
            };
        return new Rect2(middle - back / 2, back);
    }

    /// <summary>How a place's back <paramref name="index"/> leans: turned to face its seat, and
    /// fanned a little.</summary>
    public float TheirCardAngle(int place, int index, int count)
    {
        place = Round4(place);
        if (place == 0)
            return MyCardAngle(index, count);
        float facing = Corners
            ? place == 1 ? 0 : Mathf.Pi
            : place switch { 1 => -Mathf.Pi / 2, 2 => Mathf.Pi, _ => Mathf.Pi / 2 };
        float fan = count < 2 ? 0 : Mathf.DegToRad((index - (count - 1) / 2f) * Mathf.Min(3f, 30f / (count - 1)));
        return facing + fan;
    }

    /// <summary>
    /// Card <paramref name="index"/> of the <paramref name="count"/> a place has left, shown face up
    /// in the banner at the middle: a column for each of the other seats, my left, across and
    /// right, the cards stepping down it.
    /// </summary>
    public Rect2 LeftCard(int place, int index, int count, Rect2 banner)
    {
        int column = Round4(place) switch { 3 => 0, 2 => 1, _ => 2 };
        float lane = banner.Size.X / 3;
        float room = banner.Size.Y * 0.88f;
        float tall = Mathf.Min(lane * 0.72f / CardShape, room / (1 + 0.3f * Mathf.Max(0, count - 1)));
        Vector2 card = new(tall * CardShape, tall);
        float step = count > 1 ? Mathf.Min(tall * 0.3f, (room - tall) / (count - 1)) : 0;
        float top = banner.Position.Y + (banner.Size.Y - ((count - 1) * step + tall)) / 2;
        float left = banner.Position.X + lane * column + (lane - card.X) / 2;
        return new Rect2(left, top + index * step, card);
    }

    // ── the trick ──────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// The trick is laid in a row across the middle: seen from a chair the table is foreshortened,
    /// and a cross would lie crowded; so is a table too low for cards above and below one another.
    /// </summary>
    public bool TrickRow => Seated || Corners && TableAxes.Y * 2 < TableCard.Y * 2.1f;

    /// <summary>Where a place's card lies in the trick: a cross about the middle, a saltire in the
    /// corners, or left to right in the row.</summary>
    public Rect2 TrickCard(int place)
    {
        place = Round4(place);
        Vector2 card = TableCard;
        Vector2 middle;
        if (TrickRow)
        {
            int along = place switch { 3 => 0, 0 => 1, 1 => 2, _ => 3 };
            middle = TableCentre + new Vector2((along - 1.5f) * card.X * 1.08f, 0);
        }
        else if (Corners)
        {
            Vector2 way = Outward(place).Sign();
            middle = TableCentre + way * new Vector2(card.X * 0.62f, card.Y * 0.42f);
        }
        else
            middle = TableCentre + SideWay(place) * new Vector2(card.X * 1.0f, card.Y * 0.52f);
        return new Rect2(middle - card / 2, card);
    }

    /// <summary>How far the four trick cards reach together.</summary>
    public Vector2 TricksReach
    {
        get
        {
            Rect2 all = TrickCard(0);
            for (int place = 1; place < 4; place++)
                all = all.Merge(TrickCard(place));
            return all.Size;
        }
    }

    /// <summary>Where a place's card comes onto the table: a trick card's corner at the table's
    /// edge on that place's side.</summary>
    public Vector2 SeatEdge(int place) => Toward(place, 1.05f) - TableCard / 2;

    /// <summary>The middle of the card a place turns over in the draw for hakem.</summary>
    public Vector2 DrawnCard(int place) => Toward(place, 0.62f);

    /// <summary>The middle of the pack lying before a place, the dealer's.</summary>
    public Vector2 PackAt(int place) => Toward(place, 0.42f);

    /// <summary>A point kept on the table, <paramref name="margin"/> in from its edges.</summary>
    public Vector2 OnTable(Vector2 point, float margin)
        => new(Mathf.Clamp(point.X, Safe + margin, Mathf.Max(Safe + margin, Width - Safe - margin)),
            Mathf.Clamp(point.Y, margin, Mathf.Max(margin, Height - margin)));

    /// <summary>
    /// Cell <paramref name="index"/> of a pile of <paramref name="count"/> tricks kept at a place:
    /// on the table to the keeper's right, the tricks overlapping in rows of seven. Cells that
    /// <see cref="PileTurned"/> marks lie a quarter turn round about their middle.
    /// </summary>
    public Rect2 TrickPile(int place, int index, int count)
    {
        place = Round4(place);
        Vector2 card = PileSize;
        Vector2 home = Corners
            ? TableCentre + Outward(place).Sign() * TableAxes * new Vector2(0.72f, 0.3f)
            : TableCentre + (SideWay(place) + PackSideways(place)) * TableAxes * 0.6f;
        int row = index / PileRow, column = index % PileRow;
        int inRow = Mathf.Clamp(count - row * PileRow, 1, PileRow);
        float step = card.X * 0.3f;
        Vector2 middle = home + new Vector2((column - (inRow - 1) / 2f) * step, row * card.Y * 0.35f);
        return new Rect2(middle - card / 2, card);
    }

    // ── the table ──────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// A point of the flat table as it is seen from a chair at its foot: the far side narrower by
    /// <see cref="Far"/>, the whole flattened by <see cref="Aim"/>. Without <see cref="Seated"/>
    /// the table is seen from above and the point stays where it is.
    /// </summary>
    public Vector2 Tilt(Vector2 point)
    {
        if (!Seated)
            return point;
        Rect2 ring = RingRect;
        float near = ring.End.Y;
        float along = ring.Size.Y > 0 ? (point.Y - ring.Position.Y) / ring.Size.Y : 1;
        float across = Mathf.Lerp(Far, 1f, along);
        return new Vector2(
            TableCentre.X + (point.X - TableCentre.X) * across,
            near - (near - point.Y) * (1 - Aim * 0.01f));
    }

    // ── the boards and buttons ─────────────────────────────────────────────────────────────

    private float HokmHigh => Height * 0.12f;

    /// <summary>The hokm plate: beside the exit at the sides, in the top's middle in the
    /// corners.</summary>
    public Rect2 HokmPlate
    {
        get
        {
            // In the corners it keeps clear of the buttons beside the top seats, at the sides of the
            // seat across.
            float left = Safe + Height * 0.14f;
            float wide = Corners
                ? Mathf.Min(Height * 0.62f, Width - 2 * (BesideChairs + (RoundButton + Gap) * 2))
                : Mathf.Min(Height * 0.62f, Plate(2).Position.X - Gap - left);
            wide = Mathf.Max(wide, Height * 0.3f);
            return Corners
                ? new Rect2((Width - wide) / 2, Margin, wide, HokmHigh)
                : new Rect2(left, Margin, wide, HokmHigh);
        }
    }

    /// <summary>The running score, leaning in the top right corner.</summary>
    public Rect2 ScoreSheet
    {
        get
        {
            Vector2 size = new(Height * 0.2f, Height * 0.27f);
            float top = Corners ? Margin + RoundButton + Gap : Margin;
            float right = Corners ? Plate(2).Position.X - Gap : Width - Safe - Margin;
            return new Rect2(right - size.X, top, size);
        }
    }

    /// <summary>Below everything at the top of the table, where a panel may start.</summary>
    public float TopClear => Corners ? HokmPlate.End.Y : Mathf.Max(HokmPlate.End.Y, PlateDrawn(Plate(2)).End.Y);

    /// <summary>The panel the hakem names the hokm on.</summary>
    public Vector2 Chooser => new(Mathf.Min(Height * 0.8f, Width * 0.6f), Height * 0.42f);

    /// <summary>The table's line of words, over my fan.</summary>
    public Rect2 Status
    {
        get
        {
            float wide = Mathf.Min(Width * 0.5f, Height * 0.9f), high = Height * 0.05f;
            return new Rect2((Width - wide) / 2, HandTop - Gap - high, wide, high);
        }
    }

    /// <summary>My coins, down the left under the buttons there.</summary>
    public Rect2 PurseLeft
    {
        get
        {
            Rect2 over = ViewButton;
            return new Rect2(Safe + Margin, Mathf.Max(over.End.Y, ExitButton.End.Y) + Gap, Height * 0.3f, Height * 0.04f);
        }
    }

    /// <summary>My name, over my own plate.</summary>
    public Rect2 MyName
    {
        get
        {
            Rect2 plate = Plate(0);
            float high = Height * 0.045f;
            return new Rect2(plate.Position.X - Gap, plate.Position.Y - Gap - high, plate.Size.X + Gap * 2, high);
        }
    }

    private Vector2 Round => new(RoundButton, RoundButton);

    /// <summary>Leaving the table: the top left, or beside the top left seat in the corners.</summary>
    public Rect2 ExitButton => Corners
        ? new Rect2(Plate(3).End.X + Gap, Margin, Round)
        : new Rect2(Safe + Margin, Margin, Round);

    /// <summary>Where a button beside the exit goes: along its row where the row is free, else
    /// under it.</summary>
    public Vector2 FlagAt => Corners
        ? new Vector2(ExitButton.End.X + Gap, ExitButton.Position.Y)
        : new Vector2(ExitButton.Position.X, ExitButton.End.Y + Gap);

    /// <summary>The look of the table and its rules: under the exit and the flag, or in the
    /// top right corner beside the seat there.</summary>
    public Rect2 ViewButton => Corners
        ? new Rect2(Plate(2).Position.X - Gap - RoundButton, Margin, Round)
        : new Rect2(Safe + Margin, FlagAt.Y + RoundButton + Gap, Round);

    /// <summary>Saying a phrase: left of the throw in the bottom right, or beside my plate in the
    /// corners.</summary>
    public Rect2 SayButton => Corners
        ? new Rect2(Plate(0).End.X + Gap, Height - Margin - RoundButton, Round)
        : new Rect2(ThrowButton.Position.X - Gap - RoundButton, ThrowButton.Position.Y, Round);

    /// <summary>Throwing a thing: the bottom right, or beside the say button in the corners.</summary>
    public Rect2 ThrowButton => Corners
        ? new Rect2(Plate(0).End.X + Gap * 2 + RoundButton, Height - Margin - RoundButton, Round)
        : new Rect2(Width - Safe - Margin - RoundButton, Height - Margin - RoundButton, Round);

    /// <summary>Sorting my hand, over the say and throw buttons.</summary>
    public Rect2 SortButton => Corners
        ? new Rect2(SayButton.Position.X, SayButton.Position.Y - Gap - RoundButton, Round)
        : new Rect2(ThrowButton.Position.X, ThrowButton.Position.Y - Gap - RoundButton, Round);

    /// <summary>The glance at the last trick, beside the sort button.</summary>
    public Rect2 LastTrickButton => Corners
        ? new Rect2(ThrowButton.Position.X, SortButton.Position.Y, Round)
        : new Rect2(SayButton.Position.X, SortButton.Position.Y, Round);

    /// <summary>Sending piles that were moved back to their places, over the sort button.</summary>
    public Rect2 PilesHomeButton => new(SortButton.Position.X, SortButton.Position.Y - Gap - RoundButton, Round);

    /// <summary>Offering tea, beside the piles button.</summary>
    public Rect2 TeaButton => new(LastTrickButton.Position.X, PilesHomeButton.Position.Y, Round);

    /// <summary>
    /// The corner things open from on a corner table: the foot of the free side over my plate,
    /// where the tray, the phrases and the glance stand.
    /// </summary>
    public Vector2 CornerOpens => Corners
        ? new Vector2(Safe + Margin, Plate(0).Position.Y - Gap)
        : new Vector2(SayButton.Position.X, SortButton.Position.Y - Gap);

    /// <summary>The talk badge: beside the flag along the exit's row in the corners, else
    /// under the view button.</summary>
    public Vector2 TalkAt => Corners
        ? new Vector2(FlagAt.X + RoundButton + Gap, FlagAt.Y)
        : new Vector2(ViewButton.Position.X, ViewButton.End.Y + Gap);
}
