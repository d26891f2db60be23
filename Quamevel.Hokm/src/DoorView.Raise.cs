/*
 * Builds the door screen in stages from a fixed design canvas scaled to the window, then wires its
 * controls to the drum of games. RaiseTheDoor works out one scale and a set of anchoring helpers,
 * adds each control, and yields after each stage so whoever drives the iterator can stop between
 * them. The drum, the medallion row and the ring share one dots array and the drum's turn, and the
 * drum calls back into TurnedTo, CompleteDisc and OpenTheMedal. Ways of playing pass through
 * EnterTheGame, which refuses while a page covers the door, and engraved words go through
 * EngravedWord or Engraved into Cut.
 */
using Quamevel.HaftKhabis.Bots;
using Quamevel.HaftKhabis.Core;
using Quamevel.HaftKhabis.Net;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;
using Quamevel.Pasur.Bots;
using Quamevel.Pasur.Core;
using Quamevel.Shelem.Bots;
using Quamevel.Shelem.Core;
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using Quamevel.Cards;
using System.Linq;

namespace Quamevel.Hokm;

/// <summary>The door screen, raised a step at a time: the lantern drum of the games with its
/// arrows and medallions, the suit medallions and the motto, the niches, the ways to play,
/// the round buttons along the bottom, the cup board and the door line.</summary>
public partial class DoorView : Control
{
    /// <summary>
    /// Which panel the door is on; CompleteDisc re-lays the door only while this is Doors.
    /// </summary>
    private enum Panel { Doors, Room, Online, Settings, SignIn, Erase, Invite }

    /// <summary>
    /// Yields true after each stage, so work after a yield runs only if the caller advances that
    /// far; the command-line handling at the end needs the iterator driven to completion.
    /// </summary>
    private IEnumerable<bool> RaiseTheDoor()
    {
        // One scale fits the design into the window width less both safe margins and into the full
        // height, whichever is tighter, so nothing is stretched unevenly.
        float s = Mathf.Min((W - Safe * 2f) / DoorWide, H / DoorHigh);
        // Height left over when width limits the scale, and zero when height does; Bottom adds it
        // so lower pieces sit against the bottom edge.
        float spare = H - DoorHigh * s;
        // near centres the design across the window, while FromLeft and FromRight pin to the safe
        // margins: FromRight(DoorWide) is exactly W - Safe, and Bottom(DoorHigh) is exactly H.
        float near = (W - DoorWide * s) / 2f;
        float Middle(float x) => near + x * s;
        float FromLeft(float x) => Safe + x * s;
        float FromRight(float x) => W - Safe - (DoorWide - x) * s;
        float Top(float y) => y * s;
        float Bottom(float y) => spare + y * s;
        // The medallion row moves down by 40% of the spare height, partway between top and bottom
        // anchoring.
        float medalY = 558 * s + spare * 0.4f;
        var cream = Tiles.Cream;

        var pool = new FanusPool { Position = new Vector2(Middle(335), Top(470)), Size = new Vector2(1000, 190) * s, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(pool);
        // The drum starts on the chosen game; FindIndex gives -1 if Chosen is not among Games.
        var drum = new FanusDrum
        {
            Position = new Vector2(Middle(500), Top(-7)),
            DrumScale = s,
            Games = Games.Select(game => (Word: game.Word, Key: game.Key)).ToArray(),
            At = Array.FindIndex(Games, game => game == Chosen),
            Pool = pool,
            Turned = TurnedTo,
            Stood = CompleteDisc,
            Opened = OpenTheMedal,
        };
        AddChild(drum);
        yield return true;

        var arrow = DoorPicture("res://assets/door/lantern/arrow.png");
        var arrowSize = new Vector2(48, 79) * s;
        // way takes only -1 and 1: the left arrow at design x 485 and the right one at 1185.
        for (int way = -1; way <= 1; way += 2)
        {
            // The copy gives each handler its own direction, since the for-loop variable is one
            // variable shared by every iteration's lambda.
            int w = way;
            var hand = Bare(arrowSize * 1.3f, (c, b) => c.DrawTextureRect(arrow, new Rect2(Vector2.Zero, arrowSize), false));
            hand.Position = new Vector2(Middle(835 + w * 350), Top(342)) - hand.Size / 2f;
            // Steps from the drum's target rather than where it stands now, so quick presses add
            // up.
            hand.Pressed += () => drum.Go(drum.Target + w);
            AddChild(hand);
        }
        yield return true;

        if (LanternShown) AddChild(new PassPlaque { Position = new Vector2(FromLeft(24), Top(292)), Size = new Vector2(428, 150) * s, Open = ShowThePass, Pass = () => Launch.Said.Contains("--pass-sample") ? DoorPass.Sample() : _online?.Pass });

        int n = Games.Length;
        float disc = 96 * s;
        // The medallion row is centred on design x 835: with five games the first sits two disc
        // widths left of it and the last two right.
        float row = Middle(835) - disc * (n - 1) / 2f, across = 62 * s;
        var dots = new float[n];
        for (int i = 0; i < n; i++)
        {
            int at = i;
            var game = Games[i];
            dots[i] = row + i * disc;
            var emblem = DoorPicture($"res://assets/door/lantern/emblem-{game.Key}.png");
            var medalSize = new Vector2(disc, across * 1.3f);
            var medal = Bare(medalSize, (c, b) =>
            {
                c.DrawTextureRect(emblem, new Rect2((b.X - across) / 2, (b.Y - across) / 2, across, across), false, Warmest);
            });
            medal.Position = new Vector2(dots[i], medalY) - medalSize / 2f;
            medal.Pressed += () => drum.GoTo(at);
            AddChild(medal);
        }
        // The ring reads the same dots and height as the medallions so its rings land on them; it
        // needs the drum for its turn, and the drum gets the ring back on the next line.
        var ring = new FanusRing { Size = Size, MouseFilter = MouseFilterEnum.Ignore, Dots = dots, Y = medalY, Radius = across * 0.535f, Drum = drum };
        AddChild(ring);
        drum.Ring = ring;
        yield return true;

        var port = 444 * s;
        _title = new Drawn { Position = new Vector2(FromLeft(24), Top(6)), Size = new Vector2(port, 112 * s), MouseFilter = MouseFilterEnum.Ignore, Paint = (on, b) => DrawTheTitle(on, b) };
        AddChild(_title);
        var mark = new Vector2(108, 121) * s;
        var suits = new[] { Suit.Diamonds, Suit.Hearts, Suit.Spades, Suit.Clubs };
        for (int i = 0; i < suits.Length; i++)
        {
            var suit = suits[i];
            var medallion = new Medallion { Suit = suit, Size = mark };
            medallion.Position = new Vector2(FromLeft(24 + i * 112), Top(122));
            medallion.Pressed += () => OpenTheChapter(suit);
            AddChild(medallion);
            yield return true;
        }
        int mottoSize = Mathf.RoundToInt(27 * s);
        _motto = new Drawn { Position = new Vector2(FromLeft(24), Top(243)), Size = new Vector2(port, 40 * s), MouseFilter = MouseFilterEnum.Ignore, Paint = (on, b) => DrawTheMotto(on, b, mottoSize) };
        AddChild(_motto);

        // the two niches, the Circle and the Bazaar, side by side at the right
        var bronze = new Vector2(182, 249) * s;
        // The Bazaar's right edge sits one niche width left of design x 1648 from the right; the
        // Circle sits a further niche width plus 14 units to the left.
        float kipperTop = Top(252), kipperRight = FromRight(1648) - bronze.X;
        AddChild(Niche("Circle", "niche-circle", bronze, new Vector2(kipperRight - bronze.X - 14 * s, kipperTop), ShowThePatoqs, out var circle));
        // The badge appears only when signed in and when unread talk plus circle asks is above
        // zero.
        if (Session.SignedIn)
        {
            int waiting = Session.TalkUnread + Session.CircleAsks;
            if (waiting > 0) circle.AddChild(Badge(new Vector2(bronze.X * 0.9f, 46 * s), waiting, Kit.OnNavy, Kit.Crimson, Kit.OnNavy));
        }
        // Signed out, the Bazaar niche gets no action.
        AddChild(Niche("Bazaar", "niche-bazaar", bronze, new Vector2(kipperRight, kipperTop), Session.SignedIn ? ShowTheKiosk : null, out _));
        yield return true;

        // the first way to play, engraved on the plaque
        var hs = WaysOf();
        // The first way goes on the plaque and the rest in the row below, so WaysOf must return at
        // least one.
        var plaque = DoorPicture("res://assets/door/lantern/plaque.png");
        var gesture = new Vector2(610, 118) * s;
        var playWord = Words.T(hs[0].Item1);
        Action w0 = hs[0].Item3;
        var playGesture = Bare(gesture, (c, b) =>
        {
            // The box is divided back into design units because EngravedWord multiplies by the
            // scale again.
            EngravedWord(c, plaque, playWord, new Rect2(0, 0, b.X / s, b.Y / s), cream, 36f);
        });
        playGesture.Position = new Vector2(Middle(530), Bottom(690));
        // A way with no action is still drawn, but made quiet instead of wired.
        if (w0 == null) Quiet(playGesture);
        else playGesture.Pressed += () => EnterTheGame(w0);
        AddChild(playGesture);
        yield return true;

        // the other ways, in a row beneath
        var markHigh = 54 * s;
        int wayLetters = Mathf.RoundToInt(29 * s);
        // More than five ways narrows each slot from 190 to 165 units, and the plate is 4 units
        // narrower than its slot.
        float tileLocal = (hs.Length > 5 ? 165f : 190f) * s, tileWide = tileLocal - 4 * s;
        for (int w = 1; w < hs.Length; w++)
        {
            int at = w;
            var (say, key, act) = hs[at];
            var said = Words.T(say);
            var wayMark = Tiles.Way(key);
            var plate = Bare(new Vector2(tileWide, 92 * s), (c, b) =>
            {
                // The word takes the plate less a strip on the right where the way's mark is
                // drawn.
                if (said != null) Engraved(c, said, new Rect2(0, 0, (b.X - wayLetters) / s, b.Y / s), cream);
                if (wayMark != null) c.DrawTextureRect(wayMark, new Rect2(b.X - wayLetters, (b.Y - markHigh) / 2f, wayLetters, markHigh), false);
            });
            // The hs.Length-1 plates are centred on 835: with four ways, at - 2 gives offsets of
            // -1, 0 and 1 slots.
            plate.Position = new Vector2(Middle(835) + (at - hs.Length / 2f) * tileLocal - tileWide / 2, Bottom(812));
            if (act == null) Quiet(plate);
            else plate.Pressed += () => EnterTheGame(act);
            AddChild(plate);
            yield return true;
        }

        // the round buttons along the bottom: help, night, pairs, invite; then the music
        float side = 66 * s, step = 70 * s, bareAt = Bottom(826), left = FromLeft(24);
        // Buttons are 66 units wide on a 70-unit step, all counted from the left margin.
        var help = Kit.Round(side, true, (on, b) =>
        {
            // A wrench is drawn instead when LayRound returns false.
            if (!LayRound(on, b, "round-gear")) Look.DrawWrench(on, b / 2f, b.X * 0.46f, Kit.OnNavy);
        });
        help.MouseDefaultCursorShape = CursorShape.PointingHand;
        help.Position = new Vector2(left, bareAt);
        help.Pressed += ShowSupport;
        if (Session.SignedIn)
        {
            int askWorking = Session.HelpUnread;
            if (askWorking > 0) help.AddChild(Badge(new Vector2(side, side * 0.8f), askWorking, Kit.OnNavy, Kit.Crimson, Kit.OnNavy));
        }
        AddChild(help);
        AddNightButton(left + step, bareAt, side);
        AddPairsButton(left + step * 2, bareAt, side);
        AddInviteButton(left + step * 3, bareAt, side);
        float wantFlute = left + step * 4;
        // The music control takes the door's size and starts at the bottom of the fifth slot.
        AddChild(new DoorMusic(Size) { From = new Vector2(wantFlute, bareAt + side), Tall = side });
        yield return true;

        TileMe(FromRight(1650), Top(8), 150 * s, 10 * s);
        yield return true;

        // The cup board fills the gap between design x 1272 and 1648, capped at 520 units.
        float boardWide = Mathf.Min(FromRight(1648) - Middle(1272), 520 * s);
        _fanHome = new Rect2(Middle(835) - 200 * s, Bottom(588), 400 * s, 92 * s);
        if (Launch.Said.Contains("--door-tables")) TableTabs.Ensure(this);
        yield return true;

        float gift = 360 * s;
        TileGift(FromLeft(24), 496 * s, Bottom(816) - gift, gift);
        yield return true;

        // Height is the room between design y 512 and the bottom anchor 918, capped at 1.3 times
        // the width, and the board hangs from its bottom-right corner; its Game lambda reads the
        // three choices afresh on each call.
        float boardHigh = Mathf.Min(Bottom(918) - Top(512), boardWide * 1.3f);
        _board = new CupBoard
        {
            Position = new Vector2(FromRight(1648) - boardWide, Bottom(918) - boardHigh),
            Size = new Vector2(boardWide, boardHigh),
            Wire = () => CupWire,
            Game = () => (_pasurChosen, _khabisChosen, _shelemChosen),
            OpenAll = ShowTheCups,
            OpenOne = ShowTheCupOf,
            SignIn = SignInAtTheDoor,
        };
        AddChild(_board);
        yield return true;

        _trouble = Look.Text(string.Empty, new Rect2(Middle(330), Bottom(906), 1010 * s, 30 * s), DoorLineSize, Tiles.Cream, HorizontalAlignment.Center, VerticalAlignment.Top, Look.Bold);
        SayTheDoorLine();
        AddChild(_trouble);
        _corner = CornerState();
        Listen();

        var said0 = Array.IndexOf(Launch.Said, "--house");
        // A bare "--house" is ignored: ElementAtOrDefault gives null past the end and TryParse
        // fails. The integer is cast straight to Suit, and _houseShown stops the page opening
        // again on later raises.
        if (said0 >= 0 && !_houseShown && int.TryParse(Launch.Said.ElementAtOrDefault(said0 + 1), out var suitCode))
        {
            _houseShown = true;
            CallDeferred(Node.MethodName.AddChild, new HousePage((Suit)suitCode));
        }
        var turn = Array.IndexOf(Launch.Said, "--turn");
        // The invariant culture makes a dot decimal read the same in every locale.
        if (turn >= 0 && float.TryParse(Launch.Said.ElementAtOrDefault(turn + 1), CultureInfo.InvariantCulture, out var hold)) drum.Hold(hold);
        RoomFromTheCommandLine();
        if (!_schoolShown && Launch.Said.Contains("--school")) { _schoolShown = true; SchoolView.Open(this); }
    }

    /// <summary>The warm ivory the lantern's medallions are lit with.</summary>
    private static readonly Color Warmest = new("f6dfb4");

    /// <summary>The door's one scale: design units to the screen, as <see cref="RaiseTheDoor"/> reckons it.</summary>
    private float DoorScale => Mathf.Min((W - Safe * 2f) / DoorWide, H / DoorHigh);

    /// <summary>The drum turned to another game: it is chosen, and the title and the motto say it.</summary>
    private void TurnedTo(int at)
    {
        Choose(Games[at].Key);
        // The title may already be freed, hence the validity check.
        if (_title != null && IsInstanceValid(_title)) _title.QueueRedraw();
        SayTheMotto();
    }

    /// <summary>The drum stood on its game: the door is laid again for it, its ways, niches and board.</summary>
    private void CompleteDisc()
    {
        // Nothing is re-laid when another panel is showing or a page covers the door.
        if (_panel == Panel.Doors && !Covered) Show(Panel.Doors);
    }

    /// <summary>The game in front of the drum was opened: it is entered by its first open way.</summary>
    private void OpenTheMedal()
    {
        // Takes the first way that has an action; if none has one, nothing happens.
        var way = WaysOf().Select(way => way.Open).FirstOrDefault(open => open != null);
        if (way != null) EnterTheGame(way);
    }

    /// <summary>A suit's medallion opens that house's page.</summary>
    private void OpenTheChapter(Suit suit)
    {
        if (Covered) return;
        AddChild(new HousePage(suit));
    }

    /// <summary>A way of playing is taken from the door, unless a page lies over it.</summary>
    private void EnterTheGame(Action way)
    {
        if (Covered) return;
        way();
    }

    /// <summary>The plaque with its word cut into it: <paramref name="box"/> and <paramref name="size"/> are in design units.</summary>
    private void EngravedWord(CanvasItem on, Texture2D plaque, string word, Rect2 box, Color ink, float size)
    {
        // The current scale matches RaiseTheDoor's only while W and H are unchanged.
        float s = DoorScale;
        var rect = new Rect2(box.Position * s, box.Size * s);
        if (plaque != null) on.DrawTextureRect(plaque, rect, false);
        // The size scales with the door: 36 units at s = 0.5 passes 18 to Cut.
        Cut(on, word, rect, ink, Mathf.RoundToInt(size * s));
    }

    /// <summary>A way's word cut into its plate, as large as the plate lets it be: <paramref name="box"/> is in design units.</summary>
    private void Engraved(CanvasItem on, string word, Rect2 box, Color ink)
    {
        float s = DoorScale;
        var rect = new Rect2(box.Position * s, box.Size * s);
        // The size is 36% of the plate's pixel height, so a 92-pixel plate passes 33.
        Cut(on, word, rect, ink, Mathf.RoundToInt(rect.Size.Y * 0.36f));
    }

    /// <summary>The word centred in the rect, with a dark cut a little below it so it reads as carved.</summary>
    private static void Cut(CanvasItem on, string word, Rect2 rect, Color ink, int most)
    {
        // Look.Fits is given most and 90% of the rect width, leaving a margin at the sides.
        int size = Look.Fits(Look.Bold, word, most, rect.Size.X * 0.9f);
        var font = Look.Bold;
        // The baseline is set so the span from ascent to descent is centred vertically in the
        // rect.
        var at = new Vector2(rect.Position.X, rect.Position.Y + (rect.Size.Y + font.GetAscent(size) - font.GetDescent(size)) / 2f);
        // The shadow offset is 6% of the font size but never under one pixel: 20 gives 1.2, 10
        // gives 1.
        var cut = Mathf.Max(1f, size * 0.06f);
        // The shadow is drawn first in 45% black so the ink lands over it.
        on.DrawString(font, at + new Vector2(0, cut), word, HorizontalAlignment.Center, rect.Size.X, size, new Color(0, 0, 0, 0.45f));
        on.DrawString(font, at, word, HorizontalAlignment.Center, rect.Size.X, size, ink);
    }
}
