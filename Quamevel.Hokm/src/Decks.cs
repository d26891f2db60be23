using System;
using System.Collections.Generic;
using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>
/// The card-design world: which decks this install has (each beside its back.jpg under
/// assets/skins/{deck}), which of them this account has unlocked, and which one is worn
/// (the pick, kept locally). A deck the account does not own is never worn.
/// </summary>
public static class Decks
{
    /// <summary>The loot key prefix for a card design.</summary>
    private const string Prefix = "deck.";

    /// <summary>The deck this install wears, read through the account's ownership:
    /// empty (the default) while the deck is not ours.</summary>
    public static string Mine =>
        Has(Session.Deck) && Session.OwnsDeck(Session.Deck) ? Session.Deck : string.Empty;

    /// <summary>The name of the design actually worn: the picked deck, else the default design.</summary>
    public static string Worn => Mine.Length > 0 ? Mine : "fereydun";

    /// <summary>Whether this install carries a deck's art under a name the deck rules accept.</summary>
    public static bool Has(string deck)
    {
        // A name must pass the deck rules, must not be everybody's deck, and must have its
        // back.jpg in the install.
        return DeckLines.Fine(deck) && !DeckLines.IsEverybodys(deck) &&
               ResourceLoader.Exists("res://assets/skins/" + deck + "/back.jpg");
    }

    /// <summary>The decks this account can pick: the empty default always, and each installed
    /// deck the account owns.</summary>
    public static IReadOnlyList<string> Owned()
    {
        // The empty name stands for the default design and always comes first, so the list is
        // never empty.
        List<string> decks = new() { string.Empty };
        foreach (string deck in CardArt.Skins())
            if (Has(deck) && Session.OwnsDeck(deck))
            {
                decks.Add(deck);
            }

        return decks;
    }

    /// <summary>Hear a claimed good: a deck key unlocks that deck for the account.</summary>
    public static void Held(string good)
    {
        if (!good.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return;
        }

        // Only the part after "deck." is checked and unlocked; a key that is only the prefix
        // leaves an empty name for DeckLines.Fine to judge.
        string deck = good.Substring(Prefix.Length);
        if (DeckLines.Fine(deck))
        {
            Session.UnlockDeck(deck);
        }
    }

    /// <summary>
    /// The pick: an empty or everybody's deck name selects the default, anything else is
    /// kept as picked; the change is marked to be told and the worn design is reported.
    /// </summary>
    public static void Choose(string deck, Action<string>? tell = null)
    {
        // The pick is stored even when the deck is not owned or not installed; Mine checks both
        // again when the worn deck is read.
        Session.Deck = deck.Length == 0 || DeckLines.IsEverybodys(deck) ? string.Empty : deck;
        // Set on every pick, even when the pick has not changed.
        Session.DeckUntold = true;
        // Reports Worn, not the pick, so an unowned pick is told as the default design.
        tell?.Invoke(DeckLines.Wear(Worn));
    }
}
