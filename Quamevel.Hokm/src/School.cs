using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.HaftKhabis.Bots;
using Quamevel.HaftKhabis.Core;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Pasur.Bots;
using Quamevel.Pasur.Core;
using Quamevel.Shelem.Bots;
using Quamevel.Shelem.Core;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// Teaches hokm to someone who has never played a card: one idea at a time, and the game
/// only ever says what it needs for the next move.
/// </summary>
public static class School
{
    /// <summary>The grandson, as they are called around Fereydun's table.</summary>
    public const string Player = "Iraj";

    /// <summary>Fereydun himself, who plays in his own picture.</summary>
    public const string Teacher = "Fereydun";

    /// <summary>Fereydun's table, as the tile and the button to reach it both say.</summary>
    public const string Table = "turquoise";

    /// <summary>The tile's second line, the game's word for the door in.</summary>
    public const string Court = "mace";

    /// <summary>The seal picture, once it has been looked up.</summary>
    private static Texture2D _seal;

    /// <summary>Whether the seal has been looked up, since a missing one is null as well.</summary>
    private static bool _sealAsked;

    /// <summary>One button says all of these, in that order.</summary>
    public const string GoOn = "tap to go on";
    /// <summary>
    /// Again and Skip follow GoOn here because the button says them in that order.
    /// </summary>
    public const string Again = "start over";
    public const string Skip = "next lesson";

    // The words themselves, kept here next to the lessons.
    public const string Welcome = "{0}, my son, I'm going to teach you hokm. It's easier than it looks, and we'll go one small step at a time.";

    public const string Tile = "The school";
    public const string TileUnder = "Never played cards? Start here.";
    public const string Asked = "Have you ever played cards?";
    public const string TeachMe = "No, teach me";
    public const string KnowThem = "Yes, I know them";

    public const string PackSpread = "This is a pack of cards. There are fifty-two of them, and every card belongs to one of four families.";
    public const string PackSuits = "Hearts, diamonds, spades and clubs. Look at the little sign in the corner: that's how you tell a card's family. We call a family a suit.";
    public const string PackGame = "Put each card on its own family's pile.";
    public const string PackWrong = "Look at the corner again. This one is {0}.";
    public const string PackDone = "Well done! Four suits, thirteen cards in each.";

    public const string RanksLow = "In every suit the cards go up like stairs. The 2 is the smallest, then 3, then 4, all the way to 10.";
    public const string RanksCourt = "After the 10 come the picture cards: the jack, then the queen, then the king.";
    public const string RanksAce = "And above them all, the ace. It has only one sign on it, but it's the biggest card in its suit.";
    public const string RanksPick = "Which one is bigger? Tap it.";
    public const string RanksWrong = "Not that one. The {0} is bigger than the {1}.";
    public const string RanksOrder = "Now put these five in order, from the smallest to the biggest.";
    public const string RanksDone = "You know the order now. That's half of every card game there is.";

    public const string SidesChairs = "Hokm is played by four. Your place is at the bottom of the table.";
    public const string SidesPartner = "I'm sitting across from you. I'm your partner: we play together, and whatever one of us wins belongs to both of us.";
    public const string SidesThem = "Salm and Tur, the two at the sides, are a team too, and they play against us.";
    public const string SidesGame = "Which one is your partner? Tap them.";
    public const string SidesWrong = "That's {0}, and he plays against us. Your partner always sits across from you.";

    public const string TrickFirst = "Now we play. Each of us puts one card in the middle, one after the other.";
    public const string TrickAll = "When all four cards are down, the biggest one takes all four. That's called a trick.";
    public const string TrickWords = "The cards you're holding are your hand. The four in the middle are a trick.";
    public const string TrickGame = "Who takes this trick? Tap the winning card.";
    public const string TrickWrong = "The {0} is bigger than that one, so it takes the trick.";

    public const string FollowRule = "Here's the most important rule. The first card of a trick says which suit we all play.";
    public const string FollowPale = "If you have that suit, you have to play it. The cards you're not allowed to play go pale.";
    public const string FollowOther = "A card from another suit never wins the trick, however big it is. There's only one exception, and we'll get to it soon.";
    /// <summary>
    /// The {0} here and in the other lines is filled with a suit name in the plural, a card name or
    /// a count, as the sentence reads.
    /// </summary>
    public const string FollowGame = "{0} were led. Tap every card you're allowed to play.";
    public const string FollowWrong = "You've got {0}, so that one has to wait.";

    public const string HokmMagic = "Now the exception. In every game one suit is the hokm. Think of it as the magic suit.";
    public const string HokmBeats = "When you have none of the suit that was led, you can play a hokm. Even the smallest hokm beats every other card.";
    public const string HokmTwo = "If two people play a hokm, the bigger hokm wins.";
    public const string HokmOnly = "But only when you have none. While you've got the suit that was led, you still have to play it.";
    public const string HokmWho = "{0} are the hokm. Who takes this trick?";
    public const string HokmTake = "You've got no {0}. Take this trick.";
    public const string HokmWrong = "That little {0} is a hokm, so it beats the {1}.";
    public const string HokmCannot = "That one can't take it. Play a hokm.";

    public const string HakemWho = "Who decides which suit is the hokm? The Hakem.";
    public const string HakemFive = "The Hakem looks at their first five cards and makes the hokm the suit they have most of.";
    public const string HakemYou = "This time you're the Hakem. Here are your five.";
    public const string HakemGame = "Which suit will you make the hokm?";
    public const string HakemWeaker = "You've only got {0} of those. You've got more {1}.";
    public const string HakemDone = "Good. Now the Hakem plays the first card of the game.";

    public const string CountSeven = "The first side to take seven tricks wins the round.";
    public const string CountGame = "And the first side to win seven rounds wins the whole game.";
    /// <summary>
    /// CountWrong's number and CountAsk's yes or no test this rule: a kot needs the losers to have
    /// none.
    /// </summary>
    public const string CountKot = "If one side takes seven tricks and the other takes none at all, that's called a kot. A kot counts as two rounds.";
    public const string CountCrown = "If the Hakem's side loses a round, somebody else becomes the Hakem.";
    public const string CountAsk = "Is this a kot?";
    public const string Yes = "Yes";
    public const string No = "No";

    /// <summary>He is corrected with the number.</summary>
    public const string CountWrong = "Look again: they took {0}. A kot is only when they take none.";

    public const string SmallDeal = "Now a whole little game. Five cards each, and the first side to take three tricks wins.";
    public const string SmallStar = "The star shows the card I'd play if I were you. You don't have to follow it.";
    public const string SmallWon = "We won! You know hokm now.";
    public const string SmallLost = "They got this one. Shall we play another?";

    public const string SmallSeal = "Here's my seal. You've earned it. Now come and play a real game.";
    public const string Another = "another game";
    public const string RealGame = "a real game";
    public const string WordsTitle = "words we use";
    public const string Seal = "Fereydun's seal";
    public const string SealUnder = "finished the school";

    /// <summary>Whether a lesson has been finished.</summary>
    public static bool Done(int lesson) => Finished().Contains(lesson);

    /// <summary>
    /// Ticks a lesson and saves it before the grandson has looked at the next one, so putting the
    /// machine away in the middle of the school does not lose the lesson he had just finished.
    /// </summary>
    public static void Finish(int lesson)
    {
        var done = Finished();
        // Add returns false for a lesson already ticked, so the save is not written again.
        if (!done.Add(lesson)) return;
        // The numbers are sorted before they are joined, so the save always reads like "1,2,5"
        // whatever order the lessons were finished in.
        Session.SchoolDone = string.Join(',', done.Order());
    }

    /// <summary>The first lesson still to do, or 0 when every lesson is done.</summary>
    public static int Next()
    {
        // Lessons are numbered from 1, matching the titles in Lessons, because 0 is kept to mean
        // "all done".
        for (var lesson = 1; lesson <= Lessons.Length; lesson++)
            if (!Done(lesson)) return lesson;
        return 0;
    }

    /// <summary>The finished lessons, with anything in the save that is not a positive number left out.</summary>
    private static HashSet<int> Finished() => Session.SchoolDone
        .Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Select(word => int.TryParse(word, out var n) ? n : 0)
        .Where(n => n > 0)
        .ToHashSet();

    /// <summary>A fresh table for the little whole game, seeded from the clock.</summary>
    public static SoloTable SmallGame() => new(Time.GetTicksUsec(), true);

    /// <summary>
    /// This always goes back to the Door scene.
    /// </summary>
    public static void Back(SceneTree tree) => tree.ChangeSceneToFile("res://scenes/Door.tscn");

    public static readonly string[] Lessons =
    {
        "The pack",
        "Which card is bigger",
        "Four players, two sides",
        "A trick",
        "Play the suit that was led",
        "The hokm",
        "The Hakem picks the hokm",
        "Counting",
        "A little whole game",
    };

    /// <summary>Five cards each, three tricks take the hand, and one hand is the whole game.</summary>
    public static readonly HokmRules Rules = HokmRules.Standard with
    {
        DealBatches = new[] { 5 },
        TricksToWinHand = 3,
        HandsToWinGame = 1,
        FirstHakem = FirstHakemRule.Random,
    };

    /// <summary>The heads already cut out, by suit.</summary>
    private static readonly Dictionary<Suit, Texture2D> Heads = new();

    /// <summary>
    /// This order is the order KingOf tries the suits in.
    /// </summary>
    public static readonly Suit[] Kings = { Suit.Spades, Suit.Diamonds, Suit.Hearts, Suit.Clubs };

    /// <summary>
    /// For example, Suit.Hearts gives "king-hearts"; KingOf accepts only exactly this form.
    /// </summary>
    public static string KingName(Suit suit) => "king-" + suit.ToString().ToLowerInvariant();

    public static Suit? KingOf(string face)
    {
        foreach (var suit in Kings)
            if (face == KingName(suit)) return suit;
        // Any other face, including a king name in a different letter case, gives null.
        return null;
    }

    /// <summary>
    /// Only the face of the card. The edition's own King is cut off at the shoulders, which on a card
    /// proves the art is there and in the picture is a man without a head.
    /// </summary>
    public static Texture2D KingFace(Suit suit)
    {
        // TryGetValue finds a cached null as well, which is how a missing head is told apart from
        // a suit not yet asked for.
        if (Heads.TryGetValue(suit, out var known)) return known;
        Texture2D head = null;
        var api = CardArt.Face(new Card(suit, Rank.King), CardArt.Look);
        var whole = api?.GetImage();
        if (whole != null)
        {
            // GetRegion and Convert need raw pixels, so a compressed import is unpacked first;
            // dropping the mipmaps keeps the cut to the full-size picture alone.
            if (whole.IsCompressed()) whole.Decompress();
            whole.ClearMipmaps();
            whole.Convert(Image.Format.Rgba8);
            var w = whole.GetWidth();
            // Worked example for a 200x300 portrait: side = min(124, 300) = 124, so the square is
            // 124 wide; the height caps it only on art wider than about 1.6 times its height.
            var side = Mathf.Min(Mathf.RoundToInt(w * 0.62f), whole.GetHeight());
            // The square is centred 53% of the way across; for a width of 200 that is 106 - 62 =
            // 44. The clamp keeps it inside the image, so the region is never out of range.
            var left = Mathf.Clamp(Mathf.RoundToInt(w * 0.53f) - side / 2, 0, w - side);
            // The centre sits 30% of the way down, where a king's face is on the card; a height of
            // 300 gives 90 - 62 = 28, and the clamp holds it at 0 for shorter art.
            var top = Mathf.Clamp(Mathf.RoundToInt(whole.GetHeight() * 0.3f) - side / 2, 0, whole.GetHeight() - side);
            head = ImageTexture.CreateFromImage(whole.GetRegion(new Rect2I(left, top, side, side)));
        }
        // A missing picture is stored as null too, so a suit without art is looked up only once
        // and every later call returns null straight from the cache.
        Heads[suit] = head;
        return head;
    }

    /// <summary>
    /// Fereydun's own seal, or null when the art is not there. It is looked up only once.
    /// </summary>
    public static Texture2D SealPicture()
    {
        if (!_sealAsked)
        {
            // The flag is set before the lookup, so an absent seal is not searched for again;
            // _seal alone cannot say this, because it stays null either way.
            _sealAsked = true;
            // Exists is checked first so a missing file yields null instead of a failed load.
            _seal = ResourceLoader.Exists("res://assets/skins/fereydun/school/seal.png")
                ? GD.Load<Texture2D>("res://assets/skins/fereydun/school/seal.png")
                : null;
        }
        return _seal;
    }

    public static void DrawSeal(CanvasItem on, Vector2 centre, float radius)
    {
        var tex = SealPicture();
        if (tex != null)
        {
            on.DrawTextureRect(tex,
                new Rect2(centre - new Vector2(radius, radius), radius * 2f, radius * 2f), false);
            return;
        }
        // Five lobes a turn, roughened by a second, faster wave, so the rim reads as pressed wax.
        const int Lobes = 5;
        // Eight points per lobe, forty in all: enough for the wobble to look round rather than
        // jagged.
        const int Sides = Lobes * 8;
        var ring = new Vector2[Sides];
        for (var i = 0; i < Sides; i++)
        {
            var a = 2f * Mathf.Pi * i / Sides;
            // The wobble stays between 0.92 and 1.08 of the radius. The second wave runs eleven
            // times a turn with a phase of one radian, so it never lines up with the five lobes.
            var wobble = 1f + 0.05f * Mathf.Sin(a * Lobes)
                            + 0.03f * Mathf.Sin(a * (Lobes * 2 + 1) + 1f);
            ring[i] = centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius * wobble;
        }
        // Drawing order matters: wax rim, inner disc, gold ring, highlight, cream centre, then the
        // mark, each painted over the one before.
        on.DrawColoredPolygon(ring, new Color("8e1b1b"));
        on.DrawCircle(centre, radius * 0.8f, new Color("a52622"));

        // One line round, one disc in it, and the light off the middle of a raised stamp.
        on.DrawArc(centre, radius * 0.7f, 0f, Mathf.Tau, 48,
            new Color(Tiles.Gold, 0.85f), Mathf.Max(1f, radius * 0.05f), true);
        on.DrawCircle(centre + new Vector2(-radius * 0.3f, -radius * 0.35f), radius * 0.18f,
            new Color(1f, 1f, 1f, 0.12f));
        on.DrawCircle(centre, radius * 0.46f, Tiles.Cream);

        // The suit's own mark when there is one, and a drawn one otherwise.
        var mark = Tiles.Mark(Suit.Hearts);
        if (mark != null)
        {
            var height = radius * 0.5f;
            // The width follows the mark's own aspect ratio, so a mark 40 wide and 50 high at
            // radius 20 is drawn 8 by 10.
            var width = height * mark.GetWidth() / mark.GetHeight();
            on.DrawTextureRect(mark,
                new Rect2(centre - new Vector2(width, height) / 2f, width, height), false);
        }
        else
        {
            // This is drawn only when there is no picture of the mark, at the same half radius the
            // picture would use.
            SuitArt.Draw(on, Suit.Hearts, centre, radius * 0.5f, Tiles.RankRed, false);
        }
    }

    /// <summary>What the grandson said, with its first letter capitalised.</summary>
    public static string Capital(string said)
    {
        // An empty string or one that already starts with a capital, a digit or a sign is returned
        // as it is.
        if (said.Length == 0 || !char.IsLower(said[0])) return said;
        return Words.Capital(said);
    }

    /// <summary>Fereydun's name in capitals, as it heads his lines.</summary>
    public static readonly string Speaker = Teacher.ToUpperInvariant();

    public static readonly string[] Glossary =
    {
        "suit: one of the four families: hearts, diamonds, spades, clubs",
        "hand: the cards you're holding",
        "trick: four cards in the middle, one from each player; the biggest takes them",
        "round: seven tricks to one side",
        "Hakem: the one who picks the hokm and plays first",
        "hokm: the magic suit that beats all the others",
        "partner: the one sitting across from you",
        "kot: seven tricks to nothing",
    };
}
