/*
 * Holds the shelem school: ten lesson titles, the teacher's lines as English constants, progress
 * saved in Session, the practice round, and the seal. Finish writes finished lesson numbers into
 * Session.ShelemSchoolDone as a comma-separated string, and Done and Next parse that string back
 * through Finished on every call. PlayTheRound passes a practice ShelemSolo to the Shelem scene
 * through static fields on ShelemView. Ended reports the result and, on a win, finishes the
 * practice lesson and grants the seal once. DrawSeal shows a loaded picture when there is one and
 * otherwise draws the seal itself.
 */
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// Shelem's school: the lessons, the teacher's lines, and the seal earned at the end.
/// </summary>
public static class ShelemSchool
{
    // ── The lessons, and the order they come in ────────────────────────────────

    public const int Practice = 9, Jokers = 10;

    /// <summary>
    /// Lesson numbers start at 1, so lesson n is titled Lessons[n - 1]: Practice (9) is "A round
    /// against me" and Jokers (10) is "The jokers".
    /// </summary>
    public static readonly string[] Lessons =
    {
        "What the cards are worth", "Following suit", "The auction", "The four in the middle", "Naming the hokm",
        "Saras and naras", "Counting a round", "The sweep", "A round against me", "The jokers",
    };

    public const string Tile = "The school", Seal = "The shelem seal";

    /// <summary>The shelem seal has a picture. Where there isn't one, Shelem draws its own.</summary>
    private static Texture2D _seal;
    /// <summary>
    /// _seal is null both before the lookup and after a failed one, so this flag is what tells
    /// those two cases apart.
    /// </summary>
    private static bool _sealAsked;

    /// <summary>
    /// Opened and Ended show these lines through Words.T and hand the same unchanged constant to
    /// ShelemVoice.
    /// </summary>
    public const string GoalLine = "Iraj, my son, shelem is played by four, two against two. You and I are a pair, and Tur and Salm play against us.";

    public const string WorthPoints = "In shelem you play for points. Only three kinds of card are worth anything: an ace is 10, a ten is 10, and a five is 5.";
    public const string WorthTrick = "And every trick you take is worth 5, whatever is in it.";
    /// <summary>
    /// Four aces and four tens at 10 make 80 and four fives at 5 make 20, giving 100; thirteen
    /// tricks at 5 make 65; together 165.
    /// </summary>
    public const string WorthAll = "The aces, tens and fives make 100. The tricks make 65: twelve are played, and a thirteenth you'll meet soon. So every round has 165 points in it.";
    public const string WorthGame = "Tap every card in your hand that's worth points.";
    public const string WorthWrong = "That one is worth nothing.";

    /// <summary>Yours to add up, because a trick is worth its five on top of what sits in it.</summary>
    public const string TrickWorth = "This trick is yours. How many points is it worth?";
    /// <summary>
    /// The sum being asked for is ace 10 + five 5 + the trick's own 5 = 20.
    /// </summary>
    public const string TrickWorthWrong = "Add them up: the ace is 10, the five is 5, and the trick itself is 5.";

    public const string FollowRule = "The play is hokm's. The first card says the suit, and if you have that suit you have to play it.";
    public const string FollowTake = "The biggest card of that suit takes the trick, and whoever takes it leads the next one.";

    public const string FollowGame = "I've led a heart. Play a card.";
    public const string FollowWrong = "You've got hearts, so it has to be a heart.";
    public const string FollowNone = "Now I've led a club and you have none. You can play anything.";
    public const string FollowDone = "A card of another suit can't take the trick, however big it is, unless it's the hokm. We'll get to that.";

    public const string BidRule = "Before the play comes the auction. Everyone looks at their twelve cards and bids how many points their side will take.";
    /// <summary>
    /// Bids run 100, 105, 110 and so on, up to the 165 cap given in SweepBid.
    /// </summary>
    public const string BidStep = "The first bid is at least 100, and every bid goes at least 5 over the last.";
    public const string BidPass = "If you don't want to go higher, you pass, and you're out of the auction for this round.";
    public const string BidWon = "The last one left wins the auction. That player is the hakem of the round, and their side has to reach the bid.";

    public const string BidGame = "Tur bid 105. Go higher: press plus until it says 120, then bid.";
    public const string BidWrong = "Press plus until it says 120.";
    public const string BidPassGame = "Salm bid 150. That's too high for these cards. Pass.";
    public const string BidPassWrong = "Too high for these cards. Pass this time.";
    public const string BidAll = "And if all four pass, the cards are dealt again.";

    public const string WidowRule = "Four cards lie in the middle. Whoever wins the auction takes all four, and holds sixteen.";
    public const string WidowLay = "Then you lay four of the sixteen aside, face down. Nobody else sees them.";
    public const string WidowWorth = "They count as one more trick for your side: 5, and whatever points are in them. That's the thirteenth trick.";
    public const string WidowGame = "You won the auction. Tap four cards, then lay them down.";
    public const string WidowDone = "A ten you couldn't have kept is safe there. Think before you lay.";

    public const string CallRule = "Then the hakem makes the call: hokm, or a round with no hokm. Say hokm, and the suit isn't named yet.";
    public const string CallFirst = "The first card you play names it: its suit is the hokm for the whole round.";
    public const string CallGame = "You've said hokm, and you're strong in hearts. Lead a heart.";
    public const string CallWrong = "Lead your long suit: hearts.";
    public const string CallNamed = "Hearts are the hokm now. Its sign stands at the top of the table.";

    public const string CutRule = "From here it's hokm's own rule: with none of the suit led, you can play a hokm, and the smallest hokm beats everything else.";
    public const string CutGame = "Salm led a diamond and you have none. Take the trick with a hokm.";
    public const string CutWrong = "That won't take it. Play a hokm.";

    public const string NoHokmRule = "Or the hakem can play with no hokm at all. Then only the suit led can take the trick, and there are three ways to play it.";
    public const string SarasRule = "Saras: the usual order. The ace is the biggest, then the king, down to the two.";
    public const string NarasRule = "Naras: turned upside down. The two is the biggest, then the three, and the ace is the smallest.";
    public const string TakNarasRule = "Tak naras: the ace stays on top, and under it the two, the three, and on down. The king is the smallest.";
    public const string NarasGame = "This round is naras. Who takes this trick? Tap the winning card.";
    public const string NarasWrong = "In naras the small ones win. Look for the smallest.";
    public const string TakGame = "Now it's tak naras. Who takes this one?";
    public const string TakWrong = "In tak naras the ace is on top, then the two, then the three. There's no ace here.";
    public const string NoHokmPoints = "The points never change. An ace is worth 10 in naras too.";

    public const string ScoreMade = "When the cards run out, each side counts what it took. If the hakem's side reached its bid, it scores everything it took.";
    public const string ScoreOther = "The other side always keeps what it took.";
    public const string ScoreShort = "Short of the bid, and the hakem's side loses the bid: it comes off their score.";
    public const string ScoreTwice = "And if the other side took more than they did, they lose it twice over.";
    /// <summary>
    /// 130 reaches 120, so the answer is +130.
    /// </summary>
    public const string ScoreGameMade = "We bid 120 and took 130. What do we score?";
    public const string ScoreMadeWrong = "We reached the bid, so we score all we took.";
    /// <summary>
    /// 100 falls short of 120, but 100 beats their 65, so the bid comes off once: −120.
    /// </summary>
    public const string ScoreGameShort = "We bid 120 and took 100. They took 65. What do we score?";
    public const string ScoreShortWrong = "We fell short, so the bid comes off. But we took more than they did.";
    /// <summary>
    /// 70 falls short and their 95 beats it, so the bid comes off twice: −240.
    /// </summary>
    public const string ScoreGameTwice = "We bid 120 and took 70. They took 95. What now?";
    public const string ScoreTwiceWrong = "They took more than we did, so the bid comes off twice.";
    public const string ScoreEnd = "The first side to reach 200 or 505, whichever the table plays to, wins the game.";

    /// <summary>
    /// 330 is 2 × 165, the points in a whole round.
    /// </summary>
    public const string SweepRule = "Take all twelve tricks and that's a shelem. It pays 330, twice a whole round.";
    public const string SweepBid = "The highest bid is 165, and only a shelem makes it.";
    public const string SweepGame = "We've taken eleven. One trick left. Lead your last card.";
    public const string SweepDone = "Shelem! 330 points.";

    public const string SmallDeal = "Now a whole round against me. Tur sits across from you and plays with you, and Salm plays with me. The side ahead at the end wins.";
    public const string SmallWon = "You won! You know shelem now.";
    public const string SmallLost = "This one is ours. Shall we play another?";
    public const string SmallSeal = "That's my seal, and it's yours now. Go and play a real game.";

    /// <summary>The last lesson is the different table.</summary>
    public const string JokerRule = "Some tables play with two jokers. Then the pack has fifty-four cards, and six lie in the middle instead of four.";
    /// <summary>
    /// 165 + 20 + 15 = 200.
    /// </summary>
    public const string JokerWorth = "The red joker is worth 20 and the black one 15. So a round with jokers has 200 points in it, and the first bid is 120.";
    public const string JokerTrump = "A joker is the biggest hokm of all. The red one beats the black one, and the black one beats the ace of hokm.";
    public const string JokerLead = "Lead a joker and you've led hokm. Everyone has to play a hokm if they have one.";
    public const string JokerNoHokm = "In a round with no hokm a joker takes nothing. It only scores for whoever takes the trick it lands in.";
    /// <summary>
    /// 54 cards less 6 in the middle leaves 48, twelve each; the hakem's 12 + 6 = 18, and laying
    /// six brings it back to 12.
    /// </summary>
    public const string JokerWidowGame = "You won the auction and hold eighteen. Tap six cards, then lay them down.";
    public const string JokerGame = "Tur led the black joker. Take the trick.";
    public const string JokerWrong = "Only the red joker beats the black one.";
    public const string JokerDone = "That's all the difference. The rest of the game is what you've learned already.";

    /// <summary>
    /// Each call parses the session string again, so Next can parse it up to eleven times.
    /// </summary>
    public static bool Done(int lesson) => Finished().Contains(lesson);

    public static void Finish(int lesson)
    {
        var done = Finished();
        // HashSet.Add returns false for a lesson already recorded, so a repeat finish leaves the
        // session string as it was.
        if (!done.Add(lesson)) return;
        // Order sorts ascending, so finishing 3 when "1,5" is stored writes "1,3,5".
        Session.ShelemSchoolDone = string.Join(',', done.Order());
    }

    /// <summary>The lesson to go back to, which is the next one still to do.</summary>
    public static int Next()
    {
        // The first unfinished lesson from 1 to 9 is returned: with {1,2,4} done, this gives 3.
        // The jokers lesson comes only after all nine; with 1–9 done and not 10 it returns 10, and
        // with all ten done it returns 1.
        for (var lesson = 1; lesson <= Practice; lesson++)
            if (!Done(lesson)) return lesson;
        // Finished everything, so going in again starts from the first lesson.
        return Done(Jokers) ? 1 : Jokers;
    }

    /// <summary>
    /// Empty entries are dropped, and words that don't parse or aren't positive become 0 and are
    /// filtered out, so "2,,x,-1,4" gives {2,4}. Numbers above 10 are kept as they are.
    /// </summary>
    private static System.Collections.Generic.HashSet<int> Finished() =>
        Session.ShelemSchoolDone.Split(',', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(word => int.TryParse(word, out var n) ? n : 0)
            .Where(n => n > 0)
            .ToHashSet();

    /// <summary>
    /// The practice round against the easy table, on a fresh deal.
    /// </summary>
    public static ShelemSolo Round() => new(1, ShelemSolo.Level.Easy, ((ulong)GD.Randi() << 32) | GD.Randi(),
        System.Array.IndexOf(Launch.Said, "--autoplay") >= 0, true, false);

    /// <summary>
    /// The practice round, at the real table.
    /// </summary>
    public static void PlayTheRound(SceneTree tree)
    {
        // The round goes over through ShelemView's static fields, set before the scene changes.
        // Round() builds a new seed on each call from two GD.Randi values, the first in the high
        // 32 bits.
        ShelemView.Next = Round();
        ShelemView.SchoolRound = true;
        tree.ChangeSceneToFile("res://scenes/Shelem.tscn");
    }

    /// <summary>The seal, over whatever drawing is behind it. Any size.</summary>
    public static void DrawSeal(CanvasItem on, Vector2 centre, float radius)
    {
        var picture = SealPicture();
        if (picture is not null)
        {
            // The rect is a square of side 2 × radius centred on centre: centre (50,50) and radius
            // 20 give (30,30) with a size of 40×40. The false turns tiling off.
            on.DrawTextureRect(picture,
                new Rect2(centre - new Vector2(radius, radius), radius * 2, radius * 2), false);
            return;
        }
        DrawSealDesign(on, centre, radius);
    }

    private static Texture2D SealPicture()
    {
        // Asked once, and a missing file is a missing file for good: the picture isn't added later.
        if (!_sealAsked)
        {
            _sealAsked = true;
            // Exists is checked first, so a missing file leaves null without GD.Load being called
            // on it.
            _seal = ResourceLoader.Exists("res://assets/skins/fereydun/school/seal-shelem.png")
                ? GD.Load<Texture2D>("res://assets/skins/fereydun/school/seal-shelem.png") : null;
        }
        return _seal;
    }

    /// <summary>The drawn seal: a wobbly disc with a gold ring and 165 through the middle.</summary>
    private static void DrawSealDesign(CanvasItem on, Vector2 centre, float radius)
    {
        // Forty vertices around the circle. The wobble factor stays between 0.92 and 1.08, because
        // the sine terms add at most 0.05 + 0.03. Their whole-number frequencies of 7 and 11 make
        // the outline meet itself at angle 0 with no seam.
        var points = new Vector2[40];
        for (var i = 0; i < 40; i++)
        {
            var angle = Mathf.Tau * i / 40;
            var wobble = 1f + 0.05f * Mathf.Sin(angle * 7 + 0.3f) + 0.03f * Mathf.Sin(angle * 11);
            points[i] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius * wobble;
        }
        // Layers are painted back to front: the wobbly disc, a disc at 0.8 of the radius, the gold
        // ring at 0.7, then a cream centre at 0.5 for the number to sit on.
        on.DrawColoredPolygon(points, new Color("141f45"));
        on.DrawCircle(centre, radius * 0.8f, new Color("223068"));
        // The ring width is 5% of the radius but never below 1 pixel, so it stays visible on small
        // seals.
        on.DrawArc(centre, radius * 0.7f, 0, Mathf.Tau, 48, new Color(Tiles.Gold, 0.85f), Mathf.Max(1, radius * 0.05f), true);
        on.DrawCircle(centre, radius * 0.5f, Tiles.Cream);
        // The draw height is measured from the font rather than guessed.
        var size = Mathf.Max(6, Mathf.RoundToInt(radius * 0.42f));
        // Moving the baseline by half of ascent minus descent centres the text vertically on
        // centre.Y. For example, ascent 14 and descent 4 put the baseline 5 below the centre. At
        // radius 20 the font size is round(8.4) = 8, and it is never below 6.
        var baseline = centre.Y + (Look.Bold.GetAscent(size) - Look.Bold.GetDescent(size)) / 2;
        // The text box starts at centre.X − radius and is 2 × radius wide, with centre alignment,
        // so the number lands in the middle horizontally.
        on.DrawString(Look.Bold, new Vector2(centre.X - radius, baseline), Words.N(165),
            HorizontalAlignment.Center, radius * 2, size, Tiles.RankRed);
    }

    // ── Talking to it ──────────────────────────────────────────────────────────

    /// <summary>
    /// Greet the learner, and keep Shelem's voice from going on talking into the next screen.
    /// </summary>
    public static void Opened(SeatPlate teacher, Node screen)
    {
        // With no teacher plate, only the voice gives the greeting.
        teacher?.Say(Words.T(SmallDeal), 6);
        ShelemVoice.Say(SmallDeal);
        screen.TreeExiting += ShelemVoice.Hush;
    }

    /// <summary>On the sheet, where there's room on it: the seal, or the invitation.</summary>
    public static void Ended(ShelemSheet sheet, bool won)
    {
        // A loss shows SmallLost and returns, recording no progress.
        sheet.Saying = Words.T(won ? SmallWon : SmallLost);
        ShelemVoice.Say(won ? SmallWon : SmallLost);
        if (!won) return;

        // A win marks the practice lesson finished every time; a repeat is ignored by Finish.
        Finish(Practice);
        // The seal is granted only while Session.HasShelemSeal is false. Later wins show just
        // SmallWon.
        if (Session.HasShelemSeal) return;

        Session.HasShelemSeal = true;
        // The seal line is added to the won line already on the sheet. ShelemVoice.Then is called
        // with it after Say has been given SmallWon.
        sheet.Saying += " " + Words.T(SmallSeal);
        ShelemVoice.Then(SmallSeal);
        sheet.Seal = true;
    }
}
