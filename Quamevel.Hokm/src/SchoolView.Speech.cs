using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Godot;

namespace Quamevel.Hokm;

public partial class SchoolView : Control
{
    /// <summary>Put the desk back the way it was before the speaker pointed at
    /// something on it: the seat's own turn light as it was, and no card left
    /// glowing for the point.</summary>
    void Unshow()
    {
        if (_shown is int f)
        {
            // The seat's turn light was saved when the point began, so it goes back to what it was
            // before, not to off.
            _plates[f].IsTurn = _shownWasTurn;
            _plates[f].QueueRedraw();
        }
        foreach (CardSlot slot in _shownCards)
        {
            _glowing.Remove(slot);
        }
        _shownCards.Clear();
        _shown = null;
    }

    // A face halo, not a card's: a soft disc with a ring around it, so the
    // glow stands apart from the cloth.
    static void Halo(CanvasItem on, Vector2 centre, float r)
    {
        on.DrawCircle(centre, r, new Color(Look.GoldBright, 0.35f), antialiased: true);
        on.DrawArc(centre, r, 0f, Mathf.Tau, 48, Look.GoldBright, Mathf.Max(2f, r * 0.08f), true);
    }

    /// <summary>Bring a card forward while the speaker names it, and show
    /// anything else he names for as long as he is still on it. A phrase
    /// between two named cards walks the cards that link them. A point is held
    /// a little while the voice is still speaking, and when it ends the card
    /// goes back to its place and the walk's glow is cleared.</summary>
    void Point(string bubble)
    {
        CardSlot want = null;
        object show = null;
        // An aside's own names take the place of the step's. With neither an aside nor a bubble,
        // nothing is looked up.
        var named = _aside == null && bubble == null ? null : (_aside != null ? _asideNamed : _steps[_at].Named);
        if (bubble != null && named != null && SchoolVoice.Following(bubble, out int at, out double t, out double[] starts))
        {
            string[] words = SchoolVoice.WordsOf(bubble);
            var said = named(words[at]);
            want = said as CardSlot;
            show = said is CardSlot ? null : said;
            // Nothing by that name, but a phrase between two words that do
            // point at something: step across what links them instead of
            // staying put on one card.
            if (said == null && _aside == null && _steps[_at].Between is { } linked)
            {
                int from = at;
                // Walk back to the nearest word that names a card; from ends at -1 if there is
                // none.
                while (from >= 0 && named(words[from]) is not CardSlot) { from--; }
                int to = at;
                // Walk forward the same way; to ends at words.Length if there is none, and then no
                // walk is made.
                while (to < words.Length && named(words[to]) is not CardSlot) { to++; }
                if (from >= 0 && to < words.Length && linked(named(words[from]) as CardSlot, named(words[to]) as CardSlot) is { Count: > 0 } path)
                {
                    // How far the voice is through the words between the two named cards, 0 to
                    // just under 1. The 0.01 floor keeps a zero span from dividing by zero, and
                    // 0.999 keeps the walk from running past the path. E.g. starts 2.0 and 4.0 at
                    // t = 3.0 gives 0.5.
                    double across = Mathf.Clamp((t - starts[from + 1]) / Math.Max(0.01, starts[to] - starts[from + 1]), 0.0, 0.999);
                    // At least one card is lit as soon as the walk begins. With a path of 4 and
                    // across 0.5, the first three are lit.
                    int walked = (int)(across * path.Count) + 1;
                    foreach (CardSlot slot in path.Take(walked))
                    {
                        // Only newly swept cards glow and hop, so a card already walked is not
                        // bounced again on every frame.
                        if (IsInstanceValid(slot) && _swept.Add(slot))
                        {
                            Glow(slot);
                            slot.Hop(0.25);
                        }
                    }
                }
            }
        }
        Show(show);
        // A card freed since it was named is dropped rather than touched.
        if (want != null && !IsInstanceValid(want)) { want = null; }
        if (want == _pointed) { return; }
        double held = (Time.GetTicksMsec() - _pointedAt) / 1000.0;
        // Hold the point for up to 1.2 seconds while the voice goes on, so a card is not let go
        // between words.
        if (want == null && _pointed != null && held < 1.2 && SchoolVoice.Speaking) { return; }
        _pointedAt = Time.GetTicksMsec();
        CardSlot was = _pointed;
        if (was != null && IsInstanceValid(was))
        {
            // Only take away the glow this point gave; a card already glowing before it was named
            // keeps its glow.
            if (!_pointedGlowed) { _glowing.Remove(was); }
            // The card goes back to the draw order it had before it was lifted to the top.
            _board.MoveChild(was, _pointedPlace);
            was.CreateTween().TweenMethod(Callable.From((float air) => was.Air = air), was.Air, 0f, 0.2);
        }
        _pointed = want;
        if (want == null)
        {
            // The phrase is over, so its walk empties out where it stopped —
            // nothing still lit when the next one begins.
            foreach (CardSlot slot in _swept) { _glowing.Remove(slot); }
            _swept.Clear();
            return;
        }
        // A card taken from the walk counts as lit by the point, so it loses its glow when the
        // point moves on.
        bool own = _swept.Remove(want);
        _pointedGlowed = _glowing.Contains(want) && !own;
        _pointedPlace = want.GetIndex();
        // Moved last among its siblings so the lifted card draws over its neighbours.
        _board.MoveChild(want, -1);
        Glow(want);
        want.CreateTween().TweenMethod(Callable.From((float air) => want.Air = air), want.Air, 0.7f, 0.12);
    }

    Rect2 Seat(int place)
    {
        Rect2 box = _layout.Plate(place);
        // The two side seats sit a little lower than the plate the layout gives.
        if (place == 1 || place == 3)
        {
            box = new Rect2(box.Position + new Vector2(0f, _layout.Height * 0.07f), box.Size);
        }
        return box;
    }

    /// <summary>Prompt a learner who is doing nothing. While the voice speaks,
    /// a card is carried, the glossary is open or the step is paused, the wait
    /// starts over. Once it runs out, a step waiting for a tap gets a hint and
    /// any other step has its line said again.</summary>
    void Nudge(double delta, string bubble)
    {
        if (bubble == null || _wordsOpen || _leaving || _pause > 0 || _aside != null || _carried != null || SchoolVoice.Speaking)
        {
            _idle = 0;
            return;
        }
        // Without a voice, allow time to read the line: 0.4 seconds a word.
        double talked = SchoolVoice.Has ? 0.0 : bubble.Split(' ').Length * 0.4;
        Step now = _steps[_at];
        // A tap step always waits 15 seconds. Other steps use _idleFor, which Stirred cuts to 7
        // after activity and this resets to 15 after each nudge.
        double sinceNothing = now.Tap == null ? _idleFor : 15;
        // Idle time only counts up here. The early return above sets it back to 0 whenever
        // something is going on.
        if ((_idle += delta) < sinceNothing + talked) { return; }
        _idle = 0;
        _idleFor = 15;
        if (now.Tap == null)
        {
            // The step waits for a tap to go on; remind the learner of that.
            SchoolVoice.Hint();
        }
        else
        {
            SchoolVoice.Say(now.Line, now.Args, 0);
        }
    }

    /// <summary>Restart the nudge's own wait, with a shorter one this time —
    /// someone is trying.</summary>
    void Stirred()
    {
        _idle = 0;
        _idleFor = 7;
    }

    (string Line, bool Waits)? Said()
    {
        // Nothing is said on the front page (lesson 0) or when the step index is out of range.
        if (_lesson <= 0 || _at < 0 || _at >= _steps.Count) { return null; }
        Step step = _steps[_at];
        string said = _aside ?? School.Capital(step.Args.Length > 0 ? Words.T(step.Line, step.Args) : Words.T(step.Line));
        // Waits is true only for a step with no tap, no aside and no pause, which is when "tap to
        // go on" shows.
        return (said, step.Tap == null && _aside == null && _pause <= 0);
    }

    // The topmost layer: the speaker's bubble, the opening banner, the lesson
    // dots and, when open, the glossary.
    void DrawOver(CanvasItem on)
    {
        if (Said() is { } said)
        {
            DrawBubble(on, said.Item1, said.Item2);
        }
        if (_banner > 0)
        {
            DrawBanner(on);
        }
        DrawProgress(on);
        if (_wordsOpen){ DrawWords(on); }
    }

    /// <summary>Open the school by what it is about — named on a plaque over
    /// the table — and, for someone who has never played, where to start.</summary>
    void DrawBanner(CanvasItem on)
    {
        // The banner's ink fades out over its last 0.4 seconds.
        float life = (float)Mathf.Clamp(_banner / 0.4, 0.0, 1.0);
        float small = _layout.Height;
        // The extra "start here" line shows only on the first lesson until it is done.
        bool fresh = _lesson == 1 && !School.Done(1);
        var size = new Vector2(Mathf.Min(_layout.Width * 0.7f, small * 1.1f), small * (fresh ? 0.26f : 0.20f));
        var put = _layout.TableCentre - size / 2f;
        on.DrawSetTransform(put, 0f);
        Tiles.DrawPanel(on, size);
        on.DrawSetTransform(Vector2.Zero, 0f);
        var grey = new Color(Tiles.InkSoft, life);
        int groove = Mathf.RoundToInt(small * 0.028f);
        int claim = Mathf.RoundToInt(small * 0.052f);
        on.DrawString(Look.Serif, new Vector2(put.X, put.Y + size.Y * 0.28f), Words.T("The school"), HorizontalAlignment.Center, size.X, groove, grey);
        on.DrawString(Look.Bold, new Vector2(put.X, put.Y + size.Y * (fresh ? 0.56f : 0.68f)), _title.Text, HorizontalAlignment.Center, size.X, claim, new Color(Tiles.Cobalt, life));
        if (fresh)
        {
            on.DrawString(Look.Serif, new Vector2(put.X, put.Y + size.Y * 0.82f), Words.T("Never played cards? Start here."), HorizontalAlignment.Center, size.X, groove, grey);
        }
    }

    /// <summary>One dot per lesson under the title: gold for the lessons done,
    /// dark for the rest, and a heavier ring around the current one.</summary>
    void DrawProgress(CanvasItem on)
    {
        if (_lesson == 0) { return; }
        float r = _layout.Height * 0.011f;
        float first = _title.Position.X + r;
        // Kept off the plate opposite, and left to fit beside the title.
        float gap = Mathf.Clamp((Seat(2).Position.X - r * 2f - first) / (School.Lessons.Length - 1), r * 2.2f, r * 3f);
        float y = _title.Position.Y + _layout.Height * 0.062f;
        for (int number = 1; number <= School.Lessons.Length; number++)
        {
            Vector2 at = new(first + (number - 1) * gap, y);
            if (School.Done(number))
            {
                on.DrawCircle(at, r, Tiles.Gold, antialiased: true);
            }
            else
            {
                on.DrawCircle(at, r, new Color(0, 0, 0, 0.3f), antialiased: true);
            }
            on.DrawArc(at, r, 0f, Mathf.Tau, 20, OnTable, number == _lesson ? 2.5f : 1f, true);
        }
    }

    void DrawGround()
    {
        string family = Tables.Worn("turquoise", "");
        Texture2D cloth = Tables.Ground(family);
        if (cloth != null)
        {
            // Scaled to cover the whole screen, cropping the overflow, and centred.
            float cover = Mathf.Max(Size.X / cloth.GetWidth(), Size.Y / cloth.GetHeight());
            var put = cloth.GetSize() * cover;
            DrawTextureRect(cloth, new Rect2((Size - put) / 2f, put), false);
            if (Tables.Veil(family) is { } veil)
            {
                DrawRect(new Rect2(Vector2.Zero, Size), veil);
            }
        }
        else
        {
            Look.DrawCloth(this, Size);
        }
        // The front page is dimmed a little.
        if (_lesson == 0)
        {
            DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.05f, 0.04f, 0.02f, 0.25f));
        }
    }

    int FontSize => Mathf.RoundToInt(_layout.Height * 0.03f);

    /// <summary>Where the speaker's words go — a plaque beside his plate, with
    /// his name on it.</summary>
    Rect2 BubbleBox(string text, bool waits)
    {
        return Bubble(text, waits).Box;
    }

    (Rect2 Box, int Font) Bubble(string text, bool waits)
    {
        int size = FontSize;
        var plate = _layout.Plate(2);
        // Beside his plate, to its right, clear of the screen's safe edge.
        float left = plate.End.X + size * 1.2f;
        // Capped at 0.95 of the height so the lines do not run too long on wide screens.
        float wide = Mathf.Min(_layout.Width - _layout.Safe - size - left, _layout.Height * 0.95f);
        // Height of the box at a given font size: the wrapped text plus padding for the speaker's
        // name, and a little more when the tap prompt shows.
        float High(int letters) => Look.Serif.GetMultilineStringSize(text, HorizontalAlignment.Left, wide - size * 1.6f, letters).Y + letters * 2.9f + (waits ? letters * 1.1f : 0f);
        // Level with the top of his plate; on a narrow screen at the very top,
        // with the font shrunk until the box clears the table.
        float top = _layout.Narrow ? _layout.Height * 0.025f : Mathf.Max(_layout.Height * 0.025f, plate.Position.Y);
        int font = size;
        if (_layout.Narrow)
        {
            float stop = _layout.TableCentre.Y - _layout.RingAxes.Y - _layout.Height * 0.012f;
            // The font shrinks by one step at a time but never below 72% of the normal size, even
            // if the box still reaches the table.
            for (int letters = Mathf.RoundToInt(size * 0.72f); font > letters && top + High(font) > stop; font--) { }
        }
        return (new Rect2(left, top, wide, High(font)), font);
    }

    // The lowest the bubble reaches for any of these lines, plus a margin.
    float Under(params string[] lines)
    {
        // Measured as waiting lines, with the prompt, so the result is the tallest box these lines
        // could need.
        return lines.Max(line => BubbleBox(School.Capital(Words.T(line)), true).End.Y) + _layout.Height * 0.02f;
    }

    void DrawBubble(CanvasItem on, string text, bool waits)
    {
        var plate = _layout.Plate(2);
        (Rect2 box, int size) = Bubble(text, waits);
        // Its tail reaches back to his face off to his left.
        var mouth = new Vector2(plate.End.X - size * 0.2f, plate.Position.Y + plate.Size.Y * 0.35f);
        // The tail's base sits inside the box's left edge, level with the first lines of text.
        var tip = new Vector2(box.Position.X + size, box.Position.Y + size * 1.4f);
        on.DrawColoredPolygon(new[] { tip + new Vector2(0, -size * 0.55f), tip + new Vector2(0, size * 0.55f), mouth }, Tiles.Plaque);
        float margin = size * 0.8f;
        var body = new StyleBoxFlat
        {
            BgColor = Tiles.Plaque,
            BorderColor = _aside != null ? Tiles.RankRed : Tiles.Cobalt,
            ShadowColor = new Color(0, 0, 0, 0.35f),
            ShadowSize = 10,
            ShadowOffset = new Vector2(0f, 4f),
            AntiAliasing = true,
        };
        body.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(size * 0.12f)));
        body.SetCornerRadiusAll(Mathf.RoundToInt(size * 0.5f));
        on.DrawStyleBox(body, box);
        float top = box.Position.Y + margin;
        on.DrawString(Look.Bold, new Vector2(box.Position.X + margin, top + size * 0.8f), Words.T(School.Speaker), Words.Along(HorizontalAlignment.Left), box.Size.X - margin * 2f, Mathf.RoundToInt(size * 0.8f), Tiles.RedInk);
        top += size * 1.1f;
        // Word by word while it is spoken, the same sentence — see SchoolVoice.
        SchoolVoice.DrawSaid(on, Look.Serif, new Vector2(box.Position.X + margin, top + size * 0.9f), text, Words.Along(HorizontalAlignment.Left), box.Size.X - margin * 2f, size, Tiles.Ink);
        if (waits)
        {
            on.DrawString(Look.Serif, new Vector2(box.Position.X, box.End.Y - size * 0.5f), Words.T("tap to go on"), Words.Along(HorizontalAlignment.Right), box.Size.X - margin, Mathf.RoundToInt(size * 0.7f), Tiles.InkSoft);
        }
    }

    void DrawWords(CanvasItem on)
    {
        on.DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.05f, 0.04f, 0.02f, 0.55f));
        int size = FontSize;
        float wide = Mathf.Min(_layout.Width * 0.8f, _layout.Height * 1.3f);
        float line = size * 1.75f;
        float high = size * 3.5f + School.Glossary.Length * line + size;
        var put = (Size - new Vector2(wide, high)) / 2f;
        on.DrawSetTransform(put, 0f);
        Tiles.DrawPanel(on, new Vector2(wide, high));
        on.DrawSetTransform(Vector2.Zero, 0f);
        on.DrawString(Look.Bold, new Vector2(put.X, put.Y + size * 2f), Words.T("words we use"), HorizontalAlignment.Center, wide, Mathf.RoundToInt(size * 1.3f), Tiles.Cobalt);
        float margin = wide * 0.07f;
        float column = wide * 0.22f;
        // In right-to-left languages the name column is moved to the right side.
        bool toRight = Words.Along(HorizontalAlignment.Left) == HorizontalAlignment.Right;
        for (int i = 0; i < School.Glossary.Length; i++)
        {
            string entry = Words.T(School.Glossary[i]);
            // An entry is split at its first colon into name and definition. With no colon, or one
            // at the start, the whole entry is the name and the definition is empty.
            int colon = entry.IndexOf(':');
            string name = colon > 0 ? entry[..colon].Trim() : entry;
            string definition = colon > 0 ? entry[(colon + 1)..].Trim() : string.Empty;
            float at = put.Y + size * 3.6f + i * line;
            float nameAt = toRight ? put.X + wide - margin - column : put.X + margin;
            float textAt = toRight ? put.X + margin : put.X + margin + column;
            on.DrawString(Look.Bold, new Vector2(nameAt, at), name, Words.Along(HorizontalAlignment.Left), column, size, Tiles.RedInk);
            on.DrawString(Look.Serif, new Vector2(textAt, at), definition, Words.Along(HorizontalAlignment.Left), wide - margin * 2f - column, Mathf.RoundToInt(size * 0.85f), Tiles.Ink);
        }
    }

    static IEnumerable<Rank> Ranks()
    {
        return Thirteen.Ranks;
    }

    static List<Card> AllCards()
    {
        return Families.SelectMany(suit => Ranks().Select(rank => new Card(suit, rank))).ToList();
    }

    List<T> Shuffled<T>(IList<T> things)
    {
        var copy = things.ToList();
        // Fisher–Yates: each position takes a uniform pick from the ones not yet fixed. It works
        // on a copy, so the input is left unchanged, and the same _dice seed gives the same order.
        for (int i = copy.Count - 1; i > 0; i--)
        {
            int j = _dice.Next(i + 1);
            (copy[i], copy[j]) = (copy[j], copy[i]);
        }
        return copy;
    }

    /// <summary>
    /// Enumerables are put in a list first so the IList overload can index into them.
    /// </summary>
    List<T> Shuffled<T>(IEnumerable<T> things) => Shuffled(things.ToList());

    static string RankWord(Rank rank) => rank.ToString().ToLowerInvariant();
}
