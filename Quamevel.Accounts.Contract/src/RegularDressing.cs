namespace Quamevel.Accounts.Contract;

/// <summary>A request to dress a regular.</summary>
///
/// <param name="Email">The regular by their email.</param>
/// <param name="Goods">Their goods.</param>
/// <param name="Throne">The throne item.</param>
/// <param name="Back">The back item.</param>
/// <param name="Table">The table item.</param>
/// <param name="By">Who is dressing them.</param>
public sealed record RegularDressing(
    string   Email,
    string[] Goods,
    string   Throne,
    string   Back,
    string   Table,
    string   By);
