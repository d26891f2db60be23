using Quamevel.Cards;

namespace Quamevel.Hokm.Bots;

/// <summary>
/// A read on the hand just played, for rendering.
/// </summary>
/// <param name="Kind">What is said of the hand.</param>
/// <param name="Mine">The caller's own card the advice is about, if any.</param>
/// <param name="Higher">The card that beat it, if any.</param>
/// <param name="Suit">The suit the advice is about, if any.</param>
/// <param name="Trick">
/// The trick the advice is counted from: <c>-1</c> when only the deal itself is meant.
/// </param>
public readonly record struct Advice(
    AdviceKind Kind,
    Card? Mine = null,
    Card? Higher = null,
    Suit? Suit = null,
    int Trick = -1);
