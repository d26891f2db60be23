/*
 * Tracks which lessons of the Pasur school are finished, holds the lines said in each lesson,
 * handles the end of the closing little game, and draws the seal it awards. Progress lives in
 * Session.PasurSchoolDone as a comma-separated string of lesson numbers. Finished parses that
 * string into a set, Done and Next read through it, and Finish adds a number and writes the sorted
 * list back. Lesson numbers are 1-based positions in Lessons, and Ended finishes number
 * Lessons.Length on a win and sets Session.HasPasurSeal once.
 */
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

/// In <b>Pasur school</b>, finished lessons are remembered in the session,
/// and once every lesson is done the school starts again from the first.
/// <para>
/// Teaching, a rule at a time: the lesson titles and the words told in
/// each lesson, plus the seal handed out at the end.
/// </para>
public static class PasurSchool
{
    public const string Tile  = "The school";
    public const string Seal = "The pasur seal";
    public const string Numbers = "numbers";
    public const string Faces = "face cards";

    /// <summary>
    /// Lesson n is entry n-1. Next scans 1 to Length, and Ended finishes number Length, so the last
    /// entry is the one a won little game completes.
    /// </summary>
    public static readonly string[] Lessons =
    {
        "The cards' values",
        "Eleven",
        "More than one card",
        "Two ways",
        "The jack",
        "The king and the queen",
        "Laying a card",
        "Sur",
        "The points",
        "A little game",
    };

    /// <summary>Lesson <paramref name="lesson"/> is finished.</summary>
    public static bool Done(int lesson) => Finished().Contains(lesson);

    /// <summary>
    /// Marks lesson <paramref name="lesson"/> as finished.  The stored list
    /// is kept in order.
    /// </summary>
    public static void Finish(int lesson)
    {
        // Finished builds a fresh set from the session string on every call, so adding to it
        // changes nothing until the string is written back.
        var done = Finished();
        // A lesson already finished leaves the stored string untouched.
        if (!done.Add(lesson)) return;
        // The set is written back in ascending order, so finishing 2 on "1,3" stores "1,2,3".
        Session.PasurSchoolDone =
            string.Join(',', done.OrderBy(n => n));
    }

    /// <summary>The lesson still to teach -- or the first, once done.</summary>
    public static int Next()
    {
        // Returns the lowest unfinished number: with "1,2,4" stored, the scan stops at 3. Each
        // Done call parses the session string again.
        for (int n = 1; n <= Lessons.Length; n++)
            if (!Done(n)) return n;
        // When every lesson from 1 to Length is done, the school wraps back to the first lesson.
        return 1;
    }

    /// <summary>
    /// An empty string gives no entries and so an empty set. Words that fail to parse become 0, and
    /// these are dropped together with any zero or negative numbers, so "2,,x,-1,5" yields {2, 5}.
    /// Numbers above Lessons.Length are kept.
    /// </summary>
    private static System.Collections.Generic.HashSet<int> Finished() =>
        Session.PasurSchoolDone.Split(',', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(word => int.TryParse(word, out int n) ? n : 0)
            .Where(n => n > 0)
            .ToHashSet();

    // --- words -------------------------------------------------------

    public const string ValuesNumber =
        "In pasur every card has a number. The ace is one, and the others " +
        "are the number on them.";
    public const string ValuesFaces  =
        "The king, the queen and the jack have no number. Each of them plays " +
        "its own way, and you'll see how.";
    public const string ValuesGame   =
        "Drag each card onto its pile: numbers on one side, faces on the other.";
    /// <summary>
    /// The {0} slot here and in the lines below is a composite-format placeholder that the caller
    /// fills in before the line is shown.
    /// </summary>
    public const string ValuesIsFace   = "The {0} is a face. It has no number.";
    public const string ValuesIsNumber = "That's a number card. It counts {0}.";

    public const string ElevenRule   =
        "Here's the heart of the game: your card and the cards you take have " +
        "to add up to eleven.";
    public const string ElevenExample =
        "You have a 7 and there's a 4 on the floor. Seven and four make " +
        "eleven, so your 7 takes the 4.";
    public const string ElevenGame   =
        "Which floor card can your {0} take? Tap your card, then tap that one.";
    /// <summary>
    /// Takes three values: the player's card, the floor card and their sum.
    /// </summary>
    public const string ElevenWrong  = "{0} and {1} make {2}, not eleven.";

    public const string ManyRule     =
        "One card can take several at once, as long as they all add up to " +
        "eleven together.";
    public const string ManyExample  =
        "A 5 takes a 2 and a 4 together, because five and two and four make " +
        "eleven.";
    public const string ManyGame     =
        "Take as many cards as you can with your {0}.";
    public const string ManyWrong    = "Those add up to {0}. With your card it has to come to eleven.";

    public const string WaysRule     =
        "Sometimes there's more than one way to make eleven. You choose which " +
        "cards to take.";
    public const string WaysBetter   =
        "Take the way with better cards. Clubs are worth a lot at the end.";
    public const string WaysGame     =
        "Your {0} has two ways. Take the one with the club in it.";
    public const string WaysOther    = "That works too, but the other way has a club in it.";

    public const string JackRule     =
        "The jack is the broom. It takes everything on the floor, except the " +
        "kings and the queens.";
    public const string JackKeep     =
        "Keep your jack for when the floor is full.";
    public const string JackGame     =
        "Sweep the floor with your jack. Tap it twice.";
    public const string JackLeft     =
        "See? The king and the queen stayed where they were.";

    public const string CourtRule    =
        "A king takes only a king, and a queen only a queen. One at a time.";
    public const string CourtGame    =
        "Take the queen with your queen.";
    public const string CourtWrong   = "A queen can only take a queen.";

    public const string LayNothing   =
        "When your card can take nothing, you lay it on the floor.";
    public const string LayChoice    =
        "Even when it can take, you may lay it instead. Sometimes that's the "
        + "smarter move.";
    public const string LayWhy       =
        "Take the 6 here and only the 5 is left on the floor. Then a 6 in my "
        + "hand clears it.";
    public const string LayGame      =
        "Lay your {0} on the floor: tap your card, then an empty spot on the "
        + "floor.";

    public const string SurRule      =
        "Take every card on the floor at once and that's a sur. A sur is worth "
        + "five points.";
    public const string SurNot       = "A jack never makes a sur, and there's no sur in the last deal.";
    public const string SurGame      = "Clear the floor and make a sur.";
    public const string SurDone      =
        "Sur! It lies crosswise on your pile so everyone can see it.";

    public const string PointsCount  =
        "When the pack runs out, we count what each of us took.";
    public const string PointsClubs  = "Seven clubs or more: seven points.";
    public const string PointsTwo    =
        "The ten of diamonds: three. The two of clubs: two.";
    public const string PointsOnes   =
        "Every ace and every jack: one each. And five for every sur.";
    public const string PointsAsk    = "How many points is this pile worth?";
    /// <summary>
    /// The total follows the scoring lines above: 7 for clubs, 3 for the ten of diamonds, 2 for the
    /// two of clubs, then 1 for an ace and 1 for a jack.
    /// </summary>
    public const string PointsTogether =
        "So this pile is seven, three, two, one and one: fourteen.";
    public const string PointsYours  =
        "Now you count this one. How many points is it worth?";
    public const string PointsWrong  = "Count again. It's {0}.";
    public const string PointsGoal   =
        "The first to sixty-two wins the game.";

    public const string SmallDeal    =
        "Now a little game against me: one round, and whoever has more points wins.";
    public const string SmallStar    =
        "The star shows the card I'd play if I were you. You don't have to "
        + "follow it.";
    public const string SmallWon     = "You won! You know Pasur now.";
    public const string SmallLost    = "I won this one. Shall we play another?";
    public const string SmallSeal    =
        "Here's my seal. You've earned it. Now go and play a real game.";

    /// <summary>
    /// The little game's sheet: the won or lost line, and on a win the school finished and, the
    /// first time, the seal.
    /// </summary>
    public static void Ended(PasurSheet sheet, bool won)
    {
        // The same constant feeds both the sheet text, through Words.T, and PasurVoice.
        string line = won ? SmallWon : SmallLost;
        sheet.Saying = Words.T(line);
        PasurVoice.Say(line);
        // A loss only shows and says the losing line, and progress stays as it is.
        if (!won) return;
        // The little game is the last lesson: winning it finishes the school.
        Finish(Lessons.Length);
        // The seal is given only once, and marked before it is shown.
        if (Session.HasPasurSeal) return;
        Session.HasPasurSeal = true;
        // The seal line is appended after the won line with a space between them.
        sheet.Saying += " " + Words.T(SmallSeal);
        // Passed to PasurVoice.Then after the Say call above for the won line.
        PasurVoice.Then(SmallSeal);
        // Set after the text, so the sheet's seal flag is raised only on the one call where
        // HasPasurSeal was still false.
        sheet.Seal = true;
    }

    // --- drawing -----------------------------------------------------

    /// <summary>The school's seal -- a green disc stamped with a suit mark.</summary>
    public static void DrawSeal(CanvasItem on, Vector2 centre, float radius)
    {
        // A slightly wavy rim of green, like a lacquered disc.
        var star = new Vector2[40];
        // Forty points spaced Tau/40 apart, 9 degrees each, trace the outline.
        for (int k = 0; k < 40; k++)
        {
            float angle = (Mathf.Tau * k) / 40f;
            // Two sine ripples, with 6 and 13 cycles per turn, vary the radius by at most 8%
            // either way, which keeps the rim between 0.92 and 1.08 times the radius.
            float wobble = 1f + 0.05f * Mathf.Sin(angle * 6 + 0.5f)
                               + 0.03f * Mathf.Sin(angle * 13);
            star[k] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle))
                               * radius * wobble;
        }
        // The dark wavy polygon is drawn first so that the lighter disc at 0.8 radius covers its
        // middle and leaves only a rim showing.
        on.DrawColoredPolygon(star, new Color("1f4d2e"));
        // The arguments draw a filled, antialiased circle, and the width of -1 applies only to
        // outlines.
        on.DrawCircle(centre, radius * 0.8f, new Color("2b6a3e"), true, -1f, true);

        // Gold ring, cream face, the suit mark in the middle.
        on.DrawArc(centre, radius * 0.7f, 0, Mathf.Tau, 48,
            new Color(Tiles.Gold, 0.85f), Mathf.Max(1f, radius * 0.05f), true);
        // The cream face at 0.46 radius sits inside the gold ring at 0.7.
        on.DrawCircle(centre, radius * 0.46f, Tiles.Cream, true, -1f, true);
        var glyph = Tiles.Mark(Quamevel.Cards.Suit.Spades);
        if (glyph != null)
        {
            // The mark is half the radius tall, and its width keeps the texture's aspect: a
            // 64-by-80 texture at radius 40 gives h 20 and w 16.
            float h = radius * 0.5f;
            float w = h * glyph.GetWidth() / glyph.GetHeight();
            // Subtracting half the size from the centre places the rectangle's corner so that the
            // mark is centred.
            on.DrawTextureRect(glyph, new Rect2(centre - new Vector2(w, h) / 2, w, h),
                false);
        }
        else SuitArt.Draw(on, Quamevel.Cards.Suit.Spades, centre, radius * 0.5f, Tiles.Ink);
    }
}
