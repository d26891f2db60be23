using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>The brushes there are and the pairing of each one to a card that is worn.</summary>
public static class Flourishes
{
    /// <summary>Every brush there is, in the order they come back at the trial table.</summary>
    static readonly (string Id, Func<Stroke> Make)[] Known =
    {
        ("mace", () => new MaceStroke()),
        ("banner", () => new BannerStroke()),
        ("fire", () => new FireStroke()),
        ("bolt", () => new BoltStroke()),
        ("slipper", () => new SlipperStroke()),
        ("steam", () => new SteamStroke()),
        ("dragon", () => new DragonStroke()),
        ("chains", () => new ChainsStroke()),
        ("arrow", () => new ArrowStroke()),
        ("snakes", () => new SnakesStroke()),
        ("wave", () => new WaveStroke()),
        ("frost", () => new FrostStroke()),
        ("whirlwind", () => new WhirlwindStroke()),
        ("fan", () => new FanStroke()),
        ("flag", () => new FlagStroke()),
        ("espand", () => new EspandStroke()),
        ("ink", () => new InkStroke()),
        ("hammer", () => new HammerStroke()),
        ("simurgh", () => new SimurghStroke()),
        ("quake", () => new QuakeStroke()),
        ("sun", () => new SunStroke()),
        ("meteor", () => new MeteorStroke()),
        ("dice", () => new DiceStroke()),
        ("scissors", () => new ScissorsStroke()),
        ("candle", () => new CandleStroke()),
        ("web", () => new WebStroke()),
        ("gold", () => new GoldStroke()),
        ("kadoo", () => new KadooStroke()),
    };

    static IReadOnlyList<string>? _owned;
    public static IReadOnlyList<string> Families { get; } = Known.Select(one => one.Id).ToArray();

    public static Stroke? Make(string family)
    {
        foreach (var (id, make) in Known)
            if (id == family) return make();
        return null;
    }

    /// <summary>What the trial table is asked to show, instead of what the wearing says. Null is no trial, "all" takes every one in turn.</summary>
    public static string? Trial { get; } = Launch.FlourishTrial;

    /// <summary>Which of them the trial table is asked to have dealt. Null takes them as they come.</summary>
    public static int? GrandTrial { get; set; }

    /// <summary>Quiet for a picture being taken: nothing moves when it has been asked not to.</summary>
    public static bool Calm { get; set; }

    /// <summary>
    /// The family a card is played with in a trick, from what is worn on it for the win moment.
    /// Null when nothing known is worn on it.
    /// </summary>
    public static string? Family(IReadOnlyList<WornCard> worn, Card card, int trick)
    {
        if (Trial is not null)
            return Trial is "all" ? Known[card.Ordinal % Known.Length].Id : Trial;

        var word = card.ToString();
        // Only the win entry is read; Choose writes the same families for every moment.
        var moment = Said(Moment.Win);
        foreach (var one in worn)
            if (one.Card == word && one.Moment == moment && one.Families.Count > 0)
            {
                var say = FlourishLines.Turn(one, trick);
                // A line that names no known brush gives null, so the card is played plain.
                return Make(say) is null ? null : say;
            }
        return null;
    }

    /// <summary>The word that is sent for a moment.</summary>
    public static string Said(Moment moment) => moment switch
    {
        Moment.Cut => "cut",
        Moment.Win => "win",
        _ => "loss",
    };

    /// <summary>
    /// Everything in the collection, in the order it was bought in.
    /// Mirrored to the persisted session store on every change.
    /// </summary>
    public static IReadOnlyList<string> Owned
    {
        // Read once from the session store, then kept here; the setter always writes both.
        get => _owned ??= Session.FlourishesOwned;
        set
        {
            // Copied to an array so a list the caller changes later cannot change what is owned.
            var owned = value.ToArray();
            _owned = owned;
            Session.FlourishesOwned = owned;
        }
    }

    /// <summary>Counts it as one's own, unless it is already there or is not a flourish at all.</summary>
    public static void Own(string owned)
    {
        // Duplicates and strings that are not flourishes are dropped, so each one is owned once.
        if (FlourishLines.Short(owned) is null || Owned.Contains(owned)) return;
        Owned = Owned.Append(owned).ToArray();
    }

    /// <summary>Every family owned on a card, each once, in the order of the catalogue.</summary>
    public static IReadOnlyList<string> OwnedOn(Card card)
    {
        var word = card.ToString();
        var families = new List<string>();
        foreach (var kind in Owned)
            if (Parts(kind) is var (family, on) && on == word && !families.Contains(family))
                families.Add(family);
        // Families not in the catalogue get int.MaxValue from Place and so go last.
        return families.OrderBy(Place).ToArray();
    }

    /// <summary>Where in the catalogue a family stands, so they are shown in a steady order.</summary>
    public static int Place(string family)
    {
        for (var i = 0; i < Known.Length; i++)
            if (Known[i].Id == family) return i;
        return int.MaxValue;
    }

    /// <summary>An owned flourish split into its family and the card it is done on, at the last '@'.</summary>
    public static (string Family, string Card)? Parts(string owned)
    {
        var it = FlourishLines.Short(owned);
        if (it is null) return null;
        // Split at the last '@', so a family name holding '@' keeps it; a short form with no '@'
        // gives -1 here, and the slice starting at 0 then returns the whole string as the card.
        var at = it.LastIndexOf('@');
        return (it[..at], it[(at + 1)..]);
    }

    static IReadOnlyList<WornCard>? _worn;

    /// <summary>What this account wears on its cards, mirrored to the persisted session store on every change.</summary>
    public static IReadOnlyList<WornCard> MyWorn
    {
        get => _worn ??= Session.FlourishesWorn;
        set
        {
            var worn = value.ToArray();
            _worn = worn;
            Session.FlourishesWorn = worn;
        }
    }

    /// <summary>
    /// Puts a flourish on a card — or takes one off: its name, or "*" for all, or the empty string for
    /// none. The card is worn the same way for every moment.
    /// </summary>
    public static void Choose(Card card, string choice)
    {
        var word = card.ToString();
        // All earlier entries for this card are removed first, so choosing again replaces instead
        // of stacking.
        var worn = MyWorn.Where(one => one.Card != word).ToList();
        // One entry for each moment the protocol knows, all with the same families.
        var families = choice == "*" ? OwnedOn(card)
                         : choice.Length > 0 ? new[] { choice }
                         : Array.Empty<string>();
        // An empty choice, or "*" with nothing owned on the card, leaves the card with no entries
        // at all, which reads back as the empty string.
        if (families.Count > 0) worn.AddRange(FlourishLines.Moments.Select(moment => new WornCard(word, moment, families)));
        MyWorn = worn;
    }

    /// <summary>What a card is done with here: its name, "*", or the empty string. One word, per card.</summary>
    public static string Chosen(Card card) => Choice(MyWorn, card.ToString());

    static string Choice(IReadOnlyList<WornCard> worn, string card)
    {
        foreach (var one in worn)
            if (one.Card == card) return one.Families.Count > 1 ? "*" : one.Families.Count == 1 ? one.Families[0] : string.Empty;
        return string.Empty;
    }

    /// <summary>A setting kept in the persisted session store.</summary>
    public static bool Untold
    {
        get => Session.FlourishesUntold;
        set => Session.FlourishesUntold = value;
    }

    /// <summary>
    /// The cards whose choice here differs from the house's, each given as the line that wears it
    /// the way it is chosen here.
    /// </summary>
    public static IReadOnlyList<string> Differences(IReadOnlyList<WornCard> house)
    {
        var say = new List<string>();
        var mine = MyWorn;
        // Cards on either side are checked, so one worn only on the house side shows up here as
        // worn with the empty string.
        foreach (var card in mine.Select(one => one.Card).Concat(house.Select(one => one.Card)).Distinct())
            if (Choice(mine, card) is var was && was != Choice(house, card))
                say.Add(FlourishLines.Wear(card, was));
        return say;
    }

    /// <summary>The value that follows a launch flag the first time it was given, if any.</summary>
    static string? After(string flag)
    {
        var said = Launch.Said;
        var at = Array.IndexOf(said, flag);
        return at >= 0 && at + 1 < said.Length ? said[at + 1] : null;
    }
}

/// <summary>
/// The spider's web: on a cut it is spun out over the card frame by frame, on a win it hangs in
/// the card's upper corner, and it lies over the face of the cards it beats.
/// </summary>
public sealed class WebStroke : Stroke
{
    public override string Name => "web";

    public override void Paint(Flourish on, CanvasItem pen)
    {
        if (on.Art is not { } art) return;
        switch (on.Moment)
        {
            case Moment.Cut:
                // The web is spun once through its frames while it grows to cover the card.
                float spun = on.Unit * 1.2f * on.BigSign * Brush.Pop(Brush.Span(on.T, 0f, 0.3f));
                Brush.Picture(pen, art[Brush.Course(Brush.Span(on.T, 0f, 0.8f))], on.At, spun, 0f, on.Fades(0.85f));
                break;
            case Moment.Win:
                // Hung in the upper corner, stirring on wall time.
                float hung = on.Unit * 0.8f * on.BigSign * Brush.Pop(Brush.Span(on.T, 0f, 0.25f));
                Vector2 corner = on.At + new Vector2(on.Unit * 0.36f, -on.Unit * 0.5f);
                Brush.Picture(pen, art[Brush.Loop(on.Seconds, 6f)], corner, hung, 0f, Brush.Stay(on.T, 0.08f, 0.25f));
                break;
        }
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        // Only the beaten cards are caught in the web.
        if (on.Moment != Moment.Loss || on.Art == null) return;
        Brush.Over(pen, on.Art[Brush.Course(Brush.Span(on.T, 0.05f, 0.6f))], on.Face, 0.85f * on.Fades(0.9f));
    }
}

/// <summary>
/// The illuminator's gold: on a cut the gold is laid on round the card frame by frame, on a win it
/// glows over the card for a while, and over the cards it beats it leaves a gilded wash.
/// </summary>
public sealed class GoldStroke : Stroke
{
    public override string Name => "gold";

    public override void Paint(Flourish on, CanvasItem pen)
    {
        if (on.Art is not { } art) return;
        switch (on.Moment)
        {
            case Moment.Cut:
                // The gold is laid on once through its frames.
                float laid = on.Unit * 1.15f * on.BigSign * Brush.Pop(Brush.Span(on.T, 0f, 0.2f));
                Brush.Picture(pen, art[Brush.Course(Brush.Span(on.T, 0.05f, 0.85f))], on.At, laid, 0f, on.Fades(0.85f));
                break;
            case Moment.Win:
                // The glow loops on wall time and stays over the card.
                float glow = on.Unit * 1.3f * on.BigSign * Brush.Pop(Brush.Span(on.T, 0f, 0.25f));
                Brush.Picture(pen, art[Brush.Loop(on.Seconds, 6f)], on.At, glow, 0f, Brush.Stay(on.T, 0.08f, 0.25f));
                break;
        }
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        // Only the beaten cards are gilded over.
        if (on.Moment != Moment.Loss || on.Art == null) return;
        Brush.Over(pen, on.Art[Brush.Course(Brush.Span(on.T, 0.05f, 0.6f))], on.Face, 0.7f * on.Fades(0.9f));
    }
}
