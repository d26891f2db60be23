namespace Quamevel.Hokm;

/// <summary>
/// A thing thrown from one seat at another. <paramref name="From"/> and <paramref name="At"/>
/// may be <c>null</c>. <paramref name="Phrase"/> is a canned phrase, spoken rather than thrown.
/// </summary>
public readonly record struct Gesture(Core.Seat? From, string Thing, Core.Seat? At, string Phrase);
