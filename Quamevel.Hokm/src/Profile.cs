using Godot;

namespace Quamevel.Hokm;

/// <summary>What is known about somebody at the table: a name, and their face.</summary>
/// <param name="IsBot">If the seat is played by a bot.</param>
/// <param name="Standing">The player's standing, if known.</param>
/// <param name="Avatar">The player's picture, if any.</param>
/// <param name="Record">The player's statistics, if known.</param>
public sealed record Profile(
    string Name,
    bool IsBot,
    string? Standing = null,
    Texture2D? Avatar = null,
    Record? Record = null);

/// <summary>A player's statistics.</summary>
/// <param name="Games">Games that reached a result.</param>
/// <param name="Won">Games their own team won.</param>
/// <param name="HandsWon">Hands won within those games.</param>
/// <param name="KotsGiven">Kots they gave.</param>
/// <param name="KotsTaken">Kots their team were given.</param>
/// <param name="HakemHeld">Hands they played as hakem.</param>
public readonly record struct Record(int Games, int Won, int HandsWon, int KotsGiven, int KotsTaken, int HakemHeld);
