using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

/// <summary>A line said from a seat.</summary>
public readonly record struct Said(Seat Seat, string Line);
