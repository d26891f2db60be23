/*
 * Represents one game move as a single value whose Kind decides which other fields matter; each
 * static factory sets only its kind's fields and leaves the rest at their defaults.
 */
using System.Collections.Generic;
using Quamevel.Cards;
using Quamevel.Shelem.Core;

namespace Quamevel.Shelem.Net;

/// <summary>
/// A canonical move.
/// </summary>
public readonly record struct ShelemMove(
    WordKind Kind,
    int Amount = 0,
    IReadOnlyList<Card>? Cards = null,
    Call Call = default,
    Card Card = default)
{
    public static ShelemMove Bid(int amount) =>
        new(WordKind.Bid, Amount: amount);

    /// <summary>
    /// A property rather than a field, so each read builds a fresh value, which still compares
    /// equal to any other Pass.
    /// </summary>
    public static ShelemMove Pass =>
        new(WordKind.Pass);

    public static ShelemMove Lay(IReadOnlyList<Card> cards, Call call) =>
        new(WordKind.Lay, Cards: cards, Call: call);

    public static ShelemMove Play(Card card) =>
        new(WordKind.Play, Card: card);
}
