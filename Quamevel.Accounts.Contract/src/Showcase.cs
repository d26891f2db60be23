/*
 * Declares three records that carry motto and showcase data, each keyed by account id and game
 * except MottoOpenSeen.
 */
namespace Quamevel.Accounts.Contract;

public sealed record MottoOpenSeen(string Id, string Badge, bool Open);

public sealed record MottoWearing(long AccountId, string Game, string Motto);

/// <summary>
/// Kind and Id default to null when the caller omits them.
/// </summary>
public sealed record ShowcasePutting(long AccountId, string Game, int Place, string? Kind = null, string? Id = null);
