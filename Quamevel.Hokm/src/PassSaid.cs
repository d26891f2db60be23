using System;
using System.Linq;
using Quamevel.Accounts.Contract;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>The account end of <see cref="PassLines"/>: the season's flames and the steps of its tiers.</summary>
public sealed record PassSaid(string Season, int Flames, int Today, DateTime Ends, DateTime Closes, bool UpperOpen, System.Collections.Generic.IReadOnlyList<PassLines.Step> Steps)
{
    /// <summary>The count of stations still waiting, lower and upper together.</summary>
    public int Waiting => Steps.Count(step => step.Lower == PassLines.Stands.Open) + Steps.Count(step => step.Upper == PassLines.Stands.Open);
    /// <summary>False once the season's end has passed.</summary>
    public bool Gathering(DateTime now) => now < Ends;
}
