namespace Quamevel.Hokm.Net;

/// <summary>One club on the circle's ladder, in the order the site ranks them.</summary>
public readonly record struct CircleCoinRow(
    int Place, long Account, int Step, int Games, int Won, int Farr, int? World, string Handle);

/// <summary>One club in the circle's cup standings.</summary>
public readonly record struct CircleCupRow(
    int Place, long Account, int Played, int Won, int Finals, int Best, string Handle);
