using System;
using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public partial class PatoqView : Control
{
    /// <summary>One ranking: how its number reads plainly, and the words behind it.</summary>
    private sealed record Ranking(
        string Key,
        string Chip,
        Func<string> About,
        Func<PatoqRow, double> Value,
        Func<PatoqRow, string> Shown,
        Func<PatoqRow, string> Detail,
        Func<PatoqRow, bool> Placed,
        Func<string>? Unranked = null);
}
