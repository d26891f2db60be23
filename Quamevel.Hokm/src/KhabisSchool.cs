/*
 * Tracks a learner's way through a nine-lesson haft khabis school, plays the final hand against
 * the teacher, and draws the seal that hand earns. Progress lives in Session.KhabisSchoolDone as
 * comma-separated lesson numbers, which Done, Finish and Next parse afresh on every call rather
 * than caching. PlayTheHand hands a two-seat easy game to KhabisView and switches scene. When that
 * hand ends, Ended shows and speaks the result, marks the last lesson finished on a win, and
 * grants the seal once through Session.HasKhabisSeal. DrawSeal paints the seal from a picture that
 * is looked up once, or draws a wax seal by hand.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quamevel.Hokm;

/// <summary>
/// Haft khabis school. Nine lessons, then one proper hand against the teacher. Winning
/// that hand finishes the school and earns the seal.
/// </summary>
public static class KhabisSchool
{
    public const string Tile = "The school";
    public const string Seal = "The haft khabis seal";

    // The seal picture, when there is one. The draw below keeps working with no picture at all.
    static Texture2D _seal;
    /// <summary>
    /// Separates "not looked yet" from "looked and found nothing", so a missing picture is checked
    /// for only once rather than on every draw.
    /// </summary>
    static bool _sealAsked;

    /// <summary>
    /// Lessons are numbered from 1 by their place here, so lesson Lessons.Length (9) is the hand
    /// against the teacher, the one Ended finishes.
    /// </summary>
    public static readonly string[] Lessons =
    {
        "Suit or rank", "Drawing a card", "The seven", "The eight",
        "The ten", "The ace", "The jack", "Tak", "A hand against me",
    };

    // --------------------------------------------------------------------------
    // Which lessons you have done.
    // --------------------------------------------------------------------------
    public static bool Done(int lesson) => Finished().Contains(lesson);

    public static void Finish(int lesson)
    {
        var done = Finished();
        // A lesson already done returns here without rewriting the session string.
        if (!done.Add(lesson)) return;
        // The set is written back sorted, so finishing 3 when the string holds "5,1" stores
        // "1,3,5".
        Session.KhabisSchoolDone = string.Join(',', done.Order());
    }

    public static int Next()
    {
        // Returns the lowest unfinished lesson; with "1,2,4" done this gives 3.
        for (int n = 1; n <= Lessons.Length; n++)
            if (!Done(n)) return n;
        return 1; // finished them all: start over
    }

    /// <summary>
    /// Blank entries are dropped, and words that are not numbers become 0, so they are filtered out
    /// with zero and negatives: "2,x,,-1,5" gives {2, 5}. An empty string gives an empty set.
    /// Numbers above the lesson count are kept.
    /// </summary>
    static HashSet<int> Finished() => Session.KhabisSchoolDone.Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Select(word => int.TryParse(word, out int n) ? n : 0)
        .Where(n => n > 0).ToHashSet();

    // --------------------------------------------------------------------------
    /// <summary>
    /// The hand against the teacher: two seats, the teacher playing easy.
    /// </summary>
    public static KhabisSolo Hand() => new(2, KhabisSolo.Level.Easy,
        seed: ((ulong)(uint)GD.Randi() << 32) | (uint)GD.Randi(), autoplay: Launch.Said.Contains("--autoplay"), inSchool: true);

    /// <summary>
    /// Open the hand against the teacher.
    /// </summary>
    public static void PlayTheHand(SceneTree tree)
    {
        // Both statics are set before ChangeSceneToFile, so the hand and the school flag are
        // already in place when the scene switches.
        KhabisView.Next = Hand();
        KhabisView.SchoolHand = true;
        tree.ChangeSceneToFile("res://scenes/Khabis.tscn");
    }

    // --------------------------------------------------------------------------
    // The seal you earn: the picture when there is one, otherwise a drawn wax seal
    // with a "7" in the middle.
    // --------------------------------------------------------------------------
    public static void DrawSeal(CanvasItem on, Vector2 centre, float radius)
    {
        var seal = SealPicture();
        if (seal != null)
        {
            // The picture is stretched over a square of side 2 × radius centred on centre, with no
            // tiling.
            on.DrawTextureRect(seal, new Rect2(centre - new Vector2(radius, radius), radius * 2, radius * 2), false);
            return;
        }
        // With no picture, the seal is built from layers drawn in order: a ragged wax edge, a
        // darker disc, a gold ring and a cream centre for the numeral.
        const int sides = 40;
        var points = new Vector2[sides];
        for (int i = 0; i < sides; i++)
        {
            float angle = Mathf.Tau * i / sides;
            // Two sine ripples with 7 and 11 lobes push the edge in and out by at most 8% of the
            // radius, which gives an uneven wax rim. The phases are fixed, so the shape is the
            // same on every frame. At angle 0 the factor is 1 + 0.05·sin(0.3) ≈ 1.015.
            float wobble = 1f + 0.050f * Mathf.Sin(angle * 7f + 0.3f) + 0.030f * Mathf.Sin(angle * 11f);
            points[i] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius * wobble;
        }
        on.DrawColoredPolygon(points, new Color("5e1016"));
        // The inner disc covers 80% of the radius. Its edge is left uncovered by the 70% gold
        // ring.
        on.DrawCircle(centre, radius * 0.80f, new Color("8a1a22"));
        // The ring stroke is 5% of the radius but never thinner than 1 pixel, so small seals keep
        // a visible ring.
        on.DrawArc(centre, radius * 0.70f, 0f, Mathf.Tau, 48, new Color(Tiles.Gold, 0.85f), Mathf.Max(1f, radius * 0.05f), true);
        // The cream centre takes 46% of the radius, leaving room for the numeral.
        on.DrawCircle(centre, radius * 0.46f, Tiles.Cream);
        // "7", centred on the seal in the bold face, sized with the seal.
        int numeral = Mathf.Max(6, Mathf.RoundToInt(radius * 0.62f));
        // Putting the baseline half of (ascent − descent) below the centre sets the glyph's middle
        // on the centre. For example, ascent 20 and descent 5 put the baseline 7.5 below.
        float baseline = centre.Y + (Look.Bold.GetAscent(numeral) - Look.Bold.GetDescent(numeral)) / 2f;
        // The text box starts one radius left of centre and is 2 × radius wide, so centre
        // alignment puts the "7" over the middle. The font size is 62% of the radius, at least 6:
        // a radius of 20 gives 12.
        on.DrawString(Look.Bold, new Vector2(centre.X - radius, baseline), "7",
            HorizontalAlignment.Center, radius * 2f, numeral, Tiles.RankRed);
    }

    static Texture2D SealPicture()
    {
        // The lookup runs on the first call only. After that the stored result is returned, even
        // when it is null.
        if (!_sealAsked)
        {
            _sealAsked = true;
            const string path = "res://assets/skins/fereydun/school/seal-khabis.png";
            _seal = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
        }
        return _seal;
    }

    // --------------------------------------------------------------------------
    // What is said. Each lesson gives one thing at a time.
    // --------------------------------------------------------------------------
    public const string GoalLine =
        "Iraj, my son, in haft khabis everyone wants to get rid of their cards. Whoever runs "
        + "out first wins the hand.";

    /// <summary>
    /// The lines are kept untranslated. The lines used here are passed through Words.T for display
    /// and handed to KhabisVoice raw, as Opened and Ended do.
    /// </summary>
    public const string MatchRule =
        "You play on the pile in the middle. Your card has to match the top one: the same "
        + "suit, or the same rank.";
    public const string MatchNine = "The top card is the nine of spades. Which of yours goes on it? Tap it, then tap the pile.";
    public const string MatchNineWrong = "It has to be a spade, or a nine.";
    public const string MatchFour = "Now it's the four of clubs. Find the card that goes on it.";
    public const string MatchFourWrong = "It has to be a club, or a four.";

    public const string DrawRule =
        "When nothing in your hand fits, you draw a card from the pack.";
    public const string DrawGame = "None of yours fits the five of clubs. Tap the pack to draw.";
    public const string DrawWrong = "That one doesn't fit. Draw from the pack.";
    public const string DrawnFits =
        "The card you drew fits, so you may play it now. Or keep it, and your turn passes. "
        + "Play it this time.";
    public const string DrawnKept = "Keeping it is allowed too, but play it this time.";
    public const string DrawnOnly = "After a draw, only the card you drew can be played.";
    public const string DrawnNot =
        "And if the card you draw doesn't fit either, you keep it, and it's the next "
        + "player's turn.";

    public const string SevenRule =
        "Now the khabis, the wicked cards. The first is the seven: play it, and the next "
        + "player has to draw two.";
    public const string SevenStack =
        "Unless he has a seven too. Then he plays it, and the one after draws four. Then six, and so on.";
    public const string SevenGame = "I've played a seven on you, so you owe two. But you have a seven: pass it on.";
    public const string SevenWrong = "While a seven is owed, only another seven goes on it.";
    public const string SevenDraw = "You could draw the two, but you have a seven. Pass it on.";
    public const string SevenBack = "Now I have to draw four. My own seven came back to me.";

    public const string EightRule =
        "The eight lets you play again. Play an eight, and it's your turn once more.";
    public const string EightGame = "Play your eight.";
    public const string EightNotYet = "That fits too, but play your eight first, and see.";
    public const string EightWrong = "It has to be a spade, or a three.";
    public const string EightAgain = "Your turn again. Play another card on your eight.";
    public const string EightAgainWrong = "It has to be a spade, or an eight.";
    public const string EightTwo = "One eight, two cards in a row. Two eights, three.";

    public const string TenRound =
        "With three or four at the table, the turn goes round, one after another. Now it "
        + "would go from you to Tur.";
    public const string TenGame = "The ten turns the way round. Play your ten, and see.";
    public const string TenWrong = "It has to be a heart, or a two.";
    public const string TenDone = "Now it goes to Salm, not to Tur. With just two of us, a ten changes nothing.";

    public const string AceRule = "The ace skips the next player: he loses his turn, and it goes to the one after him.";
    public const string AceGame = "Play your ace, and Tur loses his turn.";
    public const string AceWrong = "It has to be a spade, or an ace.";
    public const string AceDone = "Tur was skipped, so it's my turn. With just two of us, an ace means you play again.";

    public const string JackRule =
        "The jack goes on any card. And whoever plays it names the suit the next card must be.";
    public const string JackGame = "Nothing else of yours fits the nine of diamonds. Play your jack.";
    public const string JackWrong = "Only your jack fits the nine of diamonds.";
    public const string JackName = "Now name a suit. Spades would be good: you hold two.";
    public const string JackNameWrong = "Any suit is allowed, but you hold two spades. Name spades.";
    public const string JackDone = "Now the next card has to be a spade, whatever is on the pile.";

    public const string TakRule =
        "When you're down to one card, press Tak so everyone knows. You may press it while "
        + "you still hold two, just before you play.";
    public const string TakFine = "Forget it, and three seconds later the game itself deals you two cards.";
    public const string TakGame = "You hold two cards. Press Tak, then play your five.";
    public const string TakWrong = "It has to be a spade, or a five.";
    public const string TakForgot = "You forgot Tak, so the game gave you two cards. Let's try again.";
    public const string TakInTime = "Just in time!";
    public const string TakFalse =
        "Press Tak for nothing, and you draw a card, and the button rests till your turn comes round. Try it now.";
    public const string TakFalsePlay = "Press Tak this time, to see what happens.";
    public const string TakFalseDone = "See? One card for nothing. Press it only when it counts.";

    /// <summary>
    /// These four lines are the ones this class itself uses, in Opened and Ended.
    /// </summary>
    public const string SmallDeal = "Now a hand against me, just the two of us. Whoever runs out of cards first wins.";
    public const string SmallWon = "You won! You know haft khabis now.";
    public const string SmallLost = "I won this one. Shall we play another?";
    public const string SmallSeal = "That's my seal, and it's yours now. Go and play a real game.";

    public static void Opened(SeatPlate teacher, Node screen)
    {
        // Without a teacher plate the bubble is skipped, but the voice below still plays.
        teacher?.Say(Words.T(SmallDeal), 5.0);
        KhabisVoice.Say(SmallDeal);
        // The voice has to stop with the screen, or it runs away with the next one.
        screen.TreeExiting += KhabisVoice.Hush;
    }

    public static void Ended(KhabisSheet sheet, bool won)
    {
        string line = won ? SmallWon : SmallLost;
        sheet.Saying = Words.T(line);
        KhabisVoice.Say(line);
        // A lost hand leaves progress and the seal as they were.
        if (!won) return;
        // The final lesson is marked on every win, even a repeat one, before the seal check.
        // Finish ignores it when it is already recorded.
        Finish(Lessons.Length);
        // The seal is given only once.
        if (Session.HasKhabisSeal) return;
        Session.HasKhabisSeal = true;
        // The seal line is appended to the already translated result line and spoken through Then
        // after it.
        sheet.Saying += " " + Words.T(SmallSeal);
        KhabisVoice.Then(SmallSeal);
        sheet.Seal = true;
    }

}
