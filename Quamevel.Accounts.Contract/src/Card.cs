namespace Quamevel.Accounts.Contract;

/// <summary>
/// A rich card shown to the member: some facts, a link
/// they can open, an optional button.
/// </summary>
/// <param name="Kicker">Small label above the title, like "AIRTIME".</param>
/// <param name="Headline">The main line, like an amount or a name.</param>
/// <param name="Facts">Label and value rows ("Network", "AIRTEL").</param>
/// <param name="Button">Text on the main button.</param>
/// <param name="Link">Absolute path the button opens, like /p/airtime.</param>
/// <param name="Banner">Absolute path of a wide picture/video for the top of the card, or null.</param>
/// <param name="Picture">Absolute path of a picture over the button, or null.</param>
/// <param name="Title">A named service's title, or null.</param>
/// <param name="Tagline">A named service's tagline, or null.</param>
public sealed record Card(string? Kicker = null, string? Headline = null, Fact[]? Facts = null, string? Button = null, string? Link = null, string? Banner = null, string? Picture = null, string? Title = null, string? Tagline = null);

/// <summary>One line of a card's fact table.</summary>
public sealed record Fact(string Label, string Value);
