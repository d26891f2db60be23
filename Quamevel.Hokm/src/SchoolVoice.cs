using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using FileAccess = Godot.FileAccess;

namespace Quamevel.Hokm;

/// <summary>
/// The school's recorded voice for the lesson lines. Each line is looked up in the language's
/// voice pack, and a clip is played only when the pack recorded that very wording: first the
/// clip made with the line's picks filled in, then the clip of the line on its own. A line with
/// no clip stays in writing, unspoken. The word being said is marked in the bubble from the
/// clip's word marks.
/// </summary>
public static class SchoolVoice
{
    private static string? _path;

    private static double[]? _marks;

    /// <summary>Say a line that the school said when it was recorded. The voice stops first, so
    /// the taught does not speak over the teacher, and a line never arrives late.</summary>
    public static void Say(string line, object[] args, double after = 0)
    {
        // Hush runs before the lookup so a line with no clip never leaves the previous clip
        // playing or its marks highlighting the new words.
        Hush();
        (string Path, double[] Marks)? found = Find(line, args);
        // The clip and its marks are kept only when playback actually started; otherwise Has stays
        // false and no key or highlight appears.
        if (found is { } said && Sound.Speak(said.Path, after))
            (_path, _marks) = said;
        // Else it carries on in writing, without ever being said.
    }

    /// <summary>Take up a line without saying it: for going back. The voice stops, and the
    /// line's clip is kept for the key to say again.</summary>
    public static void Rest(string line, object[] args)
    {
        Hush();
        // The clip is kept without being played, so Over is at once true and a press of the key
        // plays it from the top.
        if (Find(line, args) is { } said)
            (_path, _marks) = said;
    }

    /// <summary>Said when nobody has pressed a key for a while: give the class back to whoever
    /// was listening.</summary>
    public static void Hint()
    {
        // It will end at its own pace.
        if (!Speaking && Find("tap to go on", []) is { } said)
            Sound.Speak(said.Path);
    }

    /// <summary>Stop talking and stop pretending there's something to follow.</summary>
    public static void Hush()
    {
        Sound.Hush();
        _path = null;
        _marks = null;
    }

    /// <summary>Somebody is teaching, right now.</summary>
    public static bool Has => _path != null;

    /// <summary>The words are on their way out - there is nothing behind them to read along with.</summary>
    public static bool Over => Has && Forced < 0 && (Sound.Speaking != _path || Sound.SpeechOver);

    /// <summary>The school is still saying it.</summary>
    public static bool Speaking => Has && !Over;

    /// <summary>It was asked to hold still. Until the class ends, or is asked again.</summary>
    public static bool Held => Speaking && Sound.SpeechHeld;

    /// <summary>Ask the voice and the words to hold still, on someone who understood them and has
    /// no need of them now. Once the words are over there is nothing to hold: pressing it there
    /// asks the class again from the top.</summary>
    public static void Press()
    {
        if (_path == null)
            return;
        // Once the clip has ended or another one has taken the speaker, a press plays it again
        // rather than toggling the hold flag on nothing.
        if (Over)
        {
            Sound.Speak(_path);
            return;
        }
        Sound.SpeechHeld = !Sound.SpeechHeld;
    }

    /// <summary>The clip and its words, for a line and its picks.</summary>
    private static (string Path, double[] Marks)? Find(string line, object[] args)
    {
        if (!Files.TryGetValue(line, out string? base_))
            return null; // A line that never needed to be recorded.

        string code = Words.Code;
        Kept? kept = RecordedIn(code);
        if (kept == null || !kept.Lines.TryGetValue(base_, out string? heard))
            return null;
        // The recorded wording is compared with the line as it reads now in this language; any
        // change to the translation silences the clip, because its word marks would no longer fit
        // the words shown.
        if (heard != Words.T(line))
        {
            // The key carries the language code so that Came can forget what was told for one
            // language only; Add returning false keeps the message to once per line per language.
            if (Told.Add(code + "/" + base_))
                GD.Print($"[sound] {code}/{base_} is not said: the line reads otherwise than when it was recorded");
            return null;
        }

        // The sentence as it reads with these picks, then the sentence on its own.
        foreach (string? file in new[] { Filled(base_, args), base_ })
        {
            if (file == null || !Sound.Recorded($"{kept.Root}/{file}.ogg"))
                continue;
            // A clip with no marks entry gives a null array here; WordAt then finds no word, so
            // the line is said without a highlight.
            return new($"{kept.Root}/{file}.ogg", kept.Marks.GetValueOrDefault(file)!);
        }
        return null;
    }

    /// <summary>The clip's name with each pick added to it in order, or nothing when there are
    /// no picks or one of them has no plain word.</summary>
    private static string? Filled(string file, object[] args)
    {
        if (args.Length == 0)
            return null; // Nothing to add.
        string path = file;
        foreach (object? arg in args)
            if (Plain(arg!) is not { } word)
                return null;
            else
                path += "-" + word;
        return path;
    }

    /// <summary>A suit as its own name in English, and a number by its digits: so where the same
    /// part of a sentence stands, every language heard means the same thing. From a word that is
    /// none of those, nothing is asked at all.</summary>
    private static string? Plain(object arg)
    {
        if (arg is not string word)
            return Convert.ToString(arg, CultureInfo.InvariantCulture);
        foreach (Suit suit in Enum.GetValues<Suit>())
            if (word == Words.Suit(suit))
                return Names.English(suit);
        // The file's own spelling: lower case, no spaces.
        string plain = word.ToLowerInvariant().Replace(' ', '-');
        // Only lower-case ASCII letters, digits and hyphens may reach a file name; a pick with any
        // other character, or an empty one, drops the filled clip and the bare one is used.
        return plain.Length > 0 && plain.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')
            ? plain
            : null;
    }

    /// <summary>What one language's teacher recorded, the first time anyone in that language asks
    /// for something. A language with nothing recorded is kept as nothing, so it is asked once.</summary>
    private static readonly Dictionary<string, Kept?> Recorded = [];

    private sealed class Kept
    {
        public string Root = "";
        public readonly Dictionary<string, string> Lines = [];
        public readonly Dictionary<string, double[]> Marks = [];
    }

    /// <summary>Said once, then left alone.</summary>
    private static readonly HashSet<string> Told = [];

    private static Kept? RecordedIn(string code)
    {
        if (Recorded.TryGetValue(code, out Kept? already))
            return already;
        Kept? kept = null;
        string folder = VoicePacks.FolderOf(code);
        string index = folder + "/said.json";
        if (Godot.FileAccess.FileExists(index))
        {
            kept = new() { Root = folder };
            using JsonDocument said = JsonDocument.Parse(Godot.FileAccess.GetFileAsString(index));
            if (said.RootElement.TryGetProperty("lines", out JsonElement lines))
                foreach (JsonProperty n in lines.EnumerateObject())
                    kept.Lines[n.Name] = n.Value.GetString() ?? "";
            if (said.RootElement.TryGetProperty("marks", out JsonElement marks))
                foreach (JsonProperty n in marks.EnumerateObject())
                    kept.Marks[n.Name] = n.Value.EnumerateArray().Select(m => m.GetDouble()).ToArray();
        }
        // A missing pack is stored as null, so the file system is asked once per language until
        // Came removes the entry.
        return Recorded[code] = kept;
    }

    /// <summary>A voice pack for this language came along: what was kept and told about it is
    /// forgotten, so it is read again.</summary>
    public static void Came(string code)
    {
        // All three caches are cleared together; leaving any one of them would keep a stale index,
        // stale notices or stale sound files for the new pack.
        Recorded.Remove(code);
        Told.RemoveWhere(told => told.StartsWith(code + "/", StringComparison.Ordinal));
        Sound.Forget(VoicePacks.FolderOf(code));
    }

    /// <summary>--voice-at &lt;seconds&gt;: sit the voice that far in, and let the words keep
    /// pace. To look at a saying by eye instead of standing there waiting for the words.</summary>
    internal static double Forced { get; } = Asked();
    private static double Asked()
    {
        string[] said = Launch.Said;
        int at = Array.IndexOf(said, "--voice-at");
        // A missing or unparsable value after the flag gives -1, which every reader takes to mean
        // no forced position; the parse is invariant so "1.5" reads the same everywhere.
        return at >= 0 && double.TryParse(said.ElementAtOrDefault(at + 1),
                   NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)
            ? seconds
            : -1;
    }

    /// <summary>How long a hush may follow a mis-press. After a wrong answer the finger that
    /// heard it presses again - so that a mis-press cannot cost a lesson. Nothing that the
    /// taught says is afterwards lost in this window: what was pressed carries on once it is
    /// over, as if the press had never come.</summary>
    public const double AfterWrong = 0.35;

    /// <summary>Seconds without a press before the hint is first said.</summary>
    public const double HintAfter = 7;

    /// <summary>Seconds before the hint is said again.</summary>
    public const double HintAgain = 15;

    /// <summary>The word the school is on, in the same words the bubble shows.</summary>
    private static int Word(int words)
    {
        if (!Speaking)
            return -1;
        // The forced position, when given, replaces the sound's playback position, so the
        // highlight can be frozen at any moment.
        return WordAt(_marks, words, Forced >= 0 ? Forced : Sound.SpeechAt);
    }

    /// <summary>The word said at the moment given. <c>marks</c> holds when each word begins, in
    /// seconds, in order: <c>marks[i]</c> is when word <c>i</c> begins, so a moment between
    /// <c>marks[i]</c> and <c>marks[i + 1]</c> is in word <c>i</c>. Before the first word begins,
    /// and once there is nothing recorded to say where they are, there is no word.</summary>
    internal static int WordAt(double[]? marks, int words, double at)
    {
        // Without one mark per counted word the marks cannot be matched to the words shown, so a
        // count mismatch yields no word rather than a wrong one.
        if (marks == null || marks.Length != words)
            return -1;
        int word = -1;
        // Marks must be ascending; the scan stops at the first mark past the moment. With marks
        // {0.0, 0.4, 1.1} at 0.5 s the word is 1; at 0.0 it is 0, since a mark equal to the moment
        // already counts.
        while (word + 1 < marks.Length && marks[word + 1] <= at)
            word++;
        return word;
    }

    /// <summary>How many words the line is.</summary>
    internal static int CountOf(string text) => Split(text).Count;

    /// <summary>Where the words of a line are, in characters: from each word's first to just
    /// past its last character, split at white space. What a word is, is the same everywhere
    /// the words are counted - the clip and the words shown have to agree on it, or the one
    /// highlighted is never the one being said.</summary>
    private static List<(int, int)> Split(string text)
    {
        var words = new List<(int, int)>();
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsWhiteSpace(text[i]))
                continue;
            int start = i;
            // Splitting only at white space must stay the same as the word count the marks were
            // made against; changing it moves every highlight.
            while (i < text.Length && !char.IsWhiteSpace(text[i]))
                i++;
            words.Add((start, i));
        }
        return words;
    }

    /// <summary>Each word of the line as it is shown, without the punctuation stuck to its ends,
    /// because what is written and what is read out are not the same thing. So what is counted
    /// from the shown words is what the marker counts.</summary>
    public static string[] WordsOf(string text) => Split(text)
        .Select(word =>
        {
            (int start, int end) = word;
            // Only the ends are trimmed, so "don't" stays one word while quotes and commas around
            // it go; a word of punctuation alone becomes empty but is still counted.
            while (start < end && !char.IsLetterOrDigit(text[start]))
                start++;
            while (end > start && !char.IsLetterOrDigit(text[end - 1]))
                end--;
            return text[start..end];
        })
        .ToArray();

    /// <summary>Where the school is right now, in a line that has a word for every mark. Off when
    /// the clip was not made from this line, or when nothing says it - the caller then draws the
    /// line without one.</summary>
    public static bool Following(string text, out int word, out double at, out double[] marks)
    {
        marks = _marks ?? [];
        at = Forced >= 0 ? Forced : Sound.SpeechAt;
        // The count comes from Split, matching CountOf, so Following and DrawSaid never disagree
        // on which word is current.
        word = Word(Split(text).Count);
        return word >= 0;
    }

    /// <summary>A line, with the word being said marked out where the words are shown.</summary>
    public static void DrawSaid(CanvasItem on, Font font, Vector2 first, string text,
        HorizontalAlignment align, float wide, int size, Color ink)
        => DrawMarked(on, font, first, text, align, wide, size, ink, Word(CountOf(text)));

    /// <summary>The line as it is laid out alone, kept, to ask what one word of it occupies. The
    /// shaping of the same words, in the same position, again and again, is work for nothing:
    /// and it is the readout that makes it once a frame, for as long as the school is talked to.</summary>
    private static TextParagraph? _laid;
    private static (string, Font, int, float, HorizontalAlignment) _laidFor;

    /// <summary>The ONE drawing for words that the school is reading out: the bar goes exactly
    /// behind the word the chosen voice is saying now, and the words are drawn over it. So the
    /// same path marks the bar and writes the words. Said == -1 is a line with no word being
    /// said: it is drawn without any bar.</summary>
    internal static void DrawMarked(CanvasItem on, Font font, Vector2 first, string text,
        HorizontalAlignment align, float wide, int size, Color ink, int said)
    {
        List<(int, int)> all = Split(text);
        // An index outside the words of this text draws it plain, exactly as the highlighted path
        // would place it.
        if (said < 0 || said >= all.Count)
        {
            on.DrawMultilineString(font, first, text, align, wide, size, -1, ink,
                TextServer.LineBreakFlag.WordBound | TextServer.LineBreakFlag.Mandatory);
            return;
        }

        // The paragraph is shaped again only when the text, font, size, width or alignment change;
        // otherwise the one shaped last is reused every frame.
        if (_laid == null || _laidFor != (text, font, size, wide, align))
        {
            _laid = new TextParagraph { Width = wide, Alignment = align };
            _laid.AddString(text, font, size);
            _laidFor = (text, font, size, wide, align);
        }
        TextServer text_server = TextServerManager.GetPrimaryInterface();
        (int from, int to) = all[said];
        // The paragraph draws from its top while the plain path draws from the first baseline, so
        // the first line's ascent is taken off to keep both in the same place.
        float top = first.Y - _laid.GetLineAscent(0);
        // Faint relative to the text's own ink: the allowed cards under the hand are this
        // gold, and the word in the bubble must not be mistaken for a move to make.
        var box = new StyleBoxFlat
        {
            BgColor = new Color(Look.GoldBright, ink.Luminance > 0.5f ? 0.32f : 0.9f),
            AntiAliasing = true,
        };
        box.SetCornerRadiusAll(Mathf.RoundToInt(size * 0.25f));
        float y = top;
        for (int line = 0; line < _laid.GetLineCount(); line++)
        {
            var range = _laid.GetLineRange(line);
            Vector2 extent = _laid.GetLineSize(line);
            // Only lines whose character range overlaps the word get a bar, so a word wrapped
            // across lines is marked on each.
            if (from < range.Y && to > range.X)
            {
                // The shaped line is measured from its own start, so the offset for centred or
                // right alignment is added to reach the drawn position.
                float left = align switch
                {
                    HorizontalAlignment.Center => first.X + (wide - extent.X) / 2,
                    HorizontalAlignment.Right => first.X + (wide - extent.X),
                    _ => first.X,
                };
                // One body per part of the word, so a word the shaper broke apart is still one
                // word that is marked - each part fills its own cut between the letters, and
                // the joins between the parts are covered again by their neighbours.
                Vector2[] selection = text_server.ShapedTextGetSelection(_laid.GetLineRid(line),
                    Math.Max(from, range.X), Math.Min(to, range.Y));
                foreach (Vector2 cut in selection)
                {
                    // Cuts may run in either direction in right-to-left text, so the smaller edge
                    // is taken as the left.
                    float edge = Mathf.Min(cut.X, cut.Y);
                    float far = Mathf.Max(cut.X, cut.Y);
                    on.DrawStyleBox(box, new Rect2(left + edge, y, far - edge, extent.Y)
                        .GrowIndividual(size * 0.14f, -size * 0.02f, size * 0.14f, -size * 0.02f));
                }
            }
            // Line spacing is added after each line so the bars follow the lines the paragraph
            // will draw.
            y += extent.Y + _laid.LineSpacing;
        }
        // The words are drawn last so they sit on top of the bars.
        _laid.Draw(on.GetCanvasItem(), new Vector2(first.X, top), ink);
    }

    /// <summary>Hear it again: a round key at the corner of the bubble - a pause mark while the
    /// voice is telling it, a round back-arrow once there is nothing behind the words. Built
    /// once; shown only while the school has a line.</summary>
    public static Button Key() => KeyFor(Press, () => Over, () => Held);

    /// <summary>One key, over whichever voice owns the words at that moment - the school, or
    /// MusicPlayer's speaker - so the two cannot differ in their press, their hover or their
    /// mark: one control, drawn one way.</summary>
    internal static Button KeyFor(Action press, Func<bool> over, Func<bool> held)
    {
        var key = new Button { FocusMode = Control.FocusModeEnum.None, MouseDefaultCursorShape = Control.CursorShape.PointingHand, Visible = false };
        // Every state gets an empty box so the key shows only its own drawing, whatever the theme.
        foreach (string state in new[] { "normal", "hover", "pressed", "disabled", "focus" })
            key.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        var drawn = new Drawn
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Paint = (on, _) => DrawKey(on, key.Size, over(), held()),
        };
        key.AddChild(drawn);
        key.MouseEntered += () => key.Modulate = Kit.Hover;
        key.MouseExited += () => key.Modulate = Colors.White;
        key.ButtonDown += () => key.Modulate = new Color(1, 1, 1, 0.6f);
        key.ButtonUp += () => key.Modulate = Colors.White;
        key.Pressed += press;
        return key;
    }

    /// <summary>At the bubble's side, sized to its corner - over the bubble, not on the words.</summary>
    public static void Place(Button key, Rect2 bubble, float size, bool shown)
        => PlaceKey(key, bubble, size, shown && Has);

    internal static void PlaceKey(Button key, Rect2 bubble, float size, bool shown)
    {
        key.Visible = shown;
        if (!key.Visible)
            return;
        // At size 10 the key is 23 across, centred 16 in from the bubble's edge and 5.5 down from
        // its top.
        float diameter = size * 2.3f;
        key.Size = new(diameter, diameter);
        // By the left edge of the box when the words run right to left, by the right edge
        // otherwise.
        float outside = Words.Rtl ? bubble.Position.X + size * 1.6f : bubble.End.X - size * 1.6f;
        key.Position = new(outside - diameter / 2, bubble.Position.Y + size * 0.55f - diameter / 2);
        // Child 0 is the drawing added in KeyFor; it is resized and redrawn here because its look
        // depends on over and held, which change without any layout event.
        if (key.GetChild(0) is Drawn drawn)
        {
            drawn.Size = key.Size;
            drawn.QueueRedraw();
        }
    }

    private static void DrawKey(CanvasItem on, Vector2 s, bool over, bool held)
    {
        if (!over)
        {
            // The same mark as everywhere else music is playing.
            MusicPlayer.DrawPause(on, s, held);
            return;
        }
        Vector2 centre = s / 2;
        on.DrawCircle(centre, s.X * 0.46f, Kit.Navy);
        float bow = s.X * 0.19f;
        float start = Mathf.DegToRad(-50), end = Mathf.DegToRad(230);
        // The arc runs from -50 to 230 degrees, 280 in all, leaving a gap at the top for the
        // arrowhead; the stroke never drops below 1.5 px on small keys.
        on.DrawArc(centre, bow, start, end, 28, Kit.OnNavy, Mathf.Max(1.5f, s.X * 0.06f), true);
        // The arrow's head, closed up round the point where the bow starts over.
        Vector2 tip = centre + new Vector2(Mathf.Cos(start), Mathf.Sin(start)) * bow;
        // This is the tangent at the arc's start, so the head points along the way the bow runs.
        Vector2 round = new(Mathf.Sin(start), -Mathf.Cos(start)); // Around the bow's path.
        Vector2 outward = new(Mathf.Cos(start), Mathf.Sin(start));
        float arm = s.X * 0.13f;
        on.DrawColoredPolygon([tip + round * arm, tip - outward * arm * 0.9f - round * arm * 0.2f,
            tip + outward * arm * 0.9f - round * arm * 0.2f], Kit.OnNavy);
    }

    /// <summary>Every line that the school says, in its English, and the clip recorded for each.
    /// A line that is not here is never said.</summary>
    private static readonly Dictionary<string, string> Files = new()
    {
        ["{0}, my son, I'm going to teach you hokm. It's easier than it looks, and we'll go one small step at a time."] = "welcome",
        // --- Picking the suits up ---
        ["This is a pack of cards. There are fifty-two of them, and every card belongs to one of four families."] = "pack-spread",
        ["Hearts, diamonds, spades and clubs. Look at the little sign in the corner: that's how you tell a card's family. We call a family a suit."] = "pack-suits",
        ["Put each card on its own family's pile."] = "pack-game",
        ["Look at the corner again. This one is {0}."] = "pack-wrong",
        ["Well done! Four suits, thirteen cards in each."] = "pack-done",
        // --- The order the cards go in ---
        ["In every suit the cards go up like stairs. The 2 is the smallest, then 3, then 4, all the way to 10."] = "ranks-low",
        ["After the 10 come the picture cards: the jack, then the queen, then the king."] = "ranks-court",
        ["And above them all, the ace. It has only one sign on it, but it's the biggest card in its suit."] = "ranks-ace",
        ["Which one is bigger? Tap it."] = "ranks-pick",
        ["Not that one. The {0} is bigger than the {1}."] = "ranks-wrong",
        ["Now put these five in order, from the smallest to the biggest."] = "ranks-order",
        ["You know the order now. That's half of every card game there is."] = "ranks-done",
        // --- Partner and the other two ---
        ["Hokm is played by four. Your place is at the bottom of the table."] = "sides-chairs",
        ["I'm sitting across from you. I'm your partner: we play together, and whatever one of us wins belongs to both of us."] = "sides-partner",
        ["Salm and Tur, the two at the sides, are a team too, and they play against us."] = "sides-them",
        ["Which one is your partner? Tap them."] = "sides-game",
        ["That's {0}, and he plays against us. Your partner always sits across from you."] = "sides-wrong",
        // --- Playing a trick ---
        ["Now we play. Each of us puts one card in the middle, one after the other."] = "trick-first",
        ["When all four cards are down, the biggest one takes all four. That's called a trick."] = "trick-all",
        ["The cards you're holding are your hand. The four in the middle are a trick."] = "trick-words",
        ["Who takes this trick? Tap the winning card."] = "trick-game",
        ["The {0} is bigger than that one, so it takes the trick."] = "trick-wrong",
        // --- Follow the lead ---
        ["Here's the most important rule. The first card of a trick says which suit we all play."] = "follow-rule",
        ["If you have that suit, you have to play it. The cards you're not allowed to play go pale."] = "follow-pale",
        ["A card from another suit never wins the trick, however big it is. There's only one exception, and we'll get to it soon."] = "follow-other",
        ["{0} were led. Tap every card you're allowed to play."] = "follow-game",
        ["You've got {0}, so that one has to wait."] = "follow-wrong",
        // --- Hokm ---
        ["Now the exception. In every game one suit is the hokm. Think of it as the magic suit."] = "hokm-magic",
        ["When you have none of the suit that was led, you can play a hokm. Even the smallest hokm beats every other card."] = "hokm-beats",
        ["If two people play a hokm, the bigger hokm wins."] = "hokm-two",
        ["But only when you have none. While you've got the suit that was led, you still have to play it."] = "hokm-only",
        ["{0} are the hokm. Who takes this trick?"] = "hokm-who",
        ["You've got no {0}. Take this trick."] = "hokm-take",
        ["That little {0} is a hokm, so it beats the {1}."] = "hokm-wrong",
        ["That one can't take it. Play a hokm."] = "hokm-cannot",
        // --- The Hakem ---
        ["Who decides which suit is the hokm? The Hakem."] = "hakem-who",
        ["The Hakem looks at their first five cards and makes the hokm the suit they have most of."] = "hakem-five",
        ["This time you're the Hakem. Here are your five."] = "hakem-you",
        ["Which suit will you make the hokm?"] = "hakem-game",
        ["You've only got {0} of those. You've got more {1}."] = "hakem-weaker",
        ["Good. Now the Hakem plays the first card of the game."] = "hakem-done",
        // --- Scoring ---
        ["The first side to take seven tricks wins the round."] = "count-seven",
        ["And the first side to win seven rounds wins the whole game."] = "count-game",
        ["If one side takes seven tricks and the other takes none at all, that's called a kot. A kot counts as two rounds."] = "count-kot",
        ["If the Hakem's side loses a round, somebody else becomes the Hakem."] = "count-crown",
        ["Is this a kot?"] = "count-ask",
        ["Look again: they took {0}. A kot is only when they take none."] = "count-wrong",
        // --- A small game, for real ---
        ["Now a whole little game. Five cards each, and the first side to take three tricks wins."] = "small-deal",
        ["The star shows the card I'd play if I were you. You don't have to follow it."] = "small-star",
        ["We won! You know hokm now."] = "small-won",
        ["They got this one. Shall we play another?"] = "small-lost",
        ["Here's my seal. You've earned it. Now come and play a real game."] = "small-seal",
        // --- The school itself ---
        ["tap to go on"] = "go-on",
    };
}
