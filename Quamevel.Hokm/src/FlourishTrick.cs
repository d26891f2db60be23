using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

/// The flourishes of one trick on a table: a worn card that cuts plays its cut
/// as it lands, the card that takes the trick plays its win over the cards it
/// beat, each rides with its card when the cards are put out again, and all are
/// let go when the trick is gathered.
public sealed class FlourishTrick
{
    /// What the flourishes' under-passes are mounted in: beneath the cards.
    public Control Beneath { get; init; } = null!;

    /// What the flourishes are mounted in: over the cards.
    public Control Over { get; init; } = null!;

    /// The family a play is worn with at a given trick of the game; null or empty for none.
    public Func<CardPlay, int, string?> Wears { get; init; } = (_, _) => null;

    /// Where a play lies on the table.
    public Func<CardPlay, Rect2> Lying { get; init; } = _ => default;

    /// How far a play lying on the table is turned; upright without it.
    public Func<CardPlay, float>? Leaning { get; init; }

    /// Hides or gives back a card's face while its flourish plays.
    public Action<CardPlay, bool>? Veiled { get; init; }

    /// The table's middle, its half-extents and its whole size, as the layout has them now.
    public Vector2 Middle { get; set; }
    public Vector2 Axes { get; set; }
    public Vector2 Size { get; set; }

    /// Every flourish still playing, with the play it belongs to and the plays it beat.
    readonly List<(CardPlay Play, Flourish Shown, CardPlay[] Beaten)> _playing = [];

    /// A card has landed: <paramref name="sofar"/> is the trick with it. A trump on a led
    /// suit that takes the trick as it stands is a cut, and its family plays the cut as it lands.
    public void Landed(IReadOnlyList<CardPlay> sofar, CardPlay play, Suit? trump, int number, int grand, double flight)
    {
        if (sofar.Count < 2 || trump is not { } hokm) return;
        var led = sofar[0].Card.Suit;
        if (play.Card.Suit != hokm || led == hokm) return;
        // Taken by a higher trump already played, it is no cut.
        if (sofar.Any(other => other != play && other.Card.Suit == hokm && other.Card.Rank > play.Card.Rank)) return;
        var beaten = sofar.Where(other => other != play).ToArray();
        Show(play, Moment.Cut, Lying(play), number, grand, flight, beaten);
    }

    /// The trick is taken by <paramref name="best"/>: its family plays the win in
    /// <paramref name="around"/>, over the cards it beat.
    public void Taken(IReadOnlyList<CardPlay> trick, CardPlay best, int number, int grand, Rect2 around, double wait = 0)
    {
        var beaten = trick.Where(other => other != best).ToArray();
        Show(best, Moment.Win, around, number, grand, wait, beaten);
    }

    /// The cards were put out again: each flourish rides to where its card lies now.
    public void Moved(double seconds)
    {
        _playing.RemoveAll(each => !GodotObject.IsInstanceValid(each.Shown));
        foreach (var (play, shown, beaten) in _playing)
        {
            var lies = Lying(play);
            float lean = Leaning?.Invoke(play) ?? 0;
            shown.Follow(lies, lean, lies, lean, beaten.Select(Lying).ToArray(), seconds);
        }
    }

    /// The trick is gathered: every flourish still playing fades and goes.
    public void Gather()
    {
        foreach (var (_, shown, _) in _playing)
            if (GodotObject.IsInstanceValid(shown)) shown.Let();
        _playing.Clear();
    }

    void Show(CardPlay play, Moment moment, Rect2 card, int number, int grand, double wait, CardPlay[] beaten)
    {
        if (Wears(play, number) is not { Length: > 0 } family) return;
        if (!GodotObject.IsInstanceValid(Over)) return;
        float lean = Leaning?.Invoke(play) ?? 0;
        var lies = Lying(play);
        var shown = Flourish.Play(Beneath, Over, family, moment, card, lies, Middle, Axes, Size,
            grand: grand, wait: wait, seed: (ulong)(number * 4 + (int)play.Seat + 1),
            beaten: beaten.Select(Lying).ToArray(), lean: lean, fromLean: lean, which: play.Card,
            veil: hidden => Veiled?.Invoke(play, hidden));
        if (shown != null) _playing.Add((play, shown, beaten));
    }
}
