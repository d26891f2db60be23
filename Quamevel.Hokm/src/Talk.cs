/*
 * Declares an immutable record for one delivered line and a per-conversation state class whose
 * Notes list gathers those records.
 */
using System;
using System.Collections.Generic;

namespace Quamevel.Hokm;

/// <summary>One delivered line.</summary>
public sealed record NoteSaid(long Id, long Talk, long From, DateTime At,
                              bool Down, string Handle, string Text);

/// <summary>What one conversation knows of itself.</summary>
public sealed class ChatOpen(bool pair, long other)
{
    /// <summary>
    /// Pair and Other are fixed by the constructor; the later properties can be set by any caller.
    /// </summary>
    public bool Pair { get; } = pair;
    public long Other { get; } = other;
    public long Talk { get; set; }
    public bool Muted { get; set; }
    public bool Loaded { get; set; }
    public bool Whole { get; set; }
    /// <summary>
    /// The list reference cannot be replaced, but its contents can be added to or cleared.
    /// </summary>
    public List<NoteSaid> Notes { get; } = new();
}
