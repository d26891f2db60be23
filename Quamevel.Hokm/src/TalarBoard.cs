using System.Collections.Generic;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>One window's leading rows for a week.</summary>
public sealed record TalarLeaders(string Window, int Week, IReadOnlyDictionary<string, TalarRow> Leads);

/// <summary>One board of a window for a week: its rows, how many are ranked, and the player's own
/// place, value and games.</summary>
public sealed record TalarBoard(
    string Window,
    string Board,
    int Week,
    IReadOnlyList<TalarRow> Rows,
    int Ranked,
    int? Place,
    int Value,
    int Games);
