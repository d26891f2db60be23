namespace Quamevel.Hokm.Core;

/// <summary>One of the four seats of the table, in playing order.</summary>
public enum Seat
{
    /// <summary>
    /// The declaration order is the playing order.
    /// </summary>
    South,
    East,
    North,
    West,
}

/// <summary>Which way the turn moves around the table.</summary>
public enum TurnDirection
{
    CounterClockwise = 1,
    Clockwise = 3,
}

/// <summary>One of the two partnerships.</summary>
public enum Team
{
    NorthSouth,
    EastWest,
}

/// <summary>How the hakem is chosen on the first deal of a match.</summary>
public enum FirstHakemRule
{
    FirstAce,
    South,
    Random,
}

/// <summary>The stage of the current deal.</summary>
public enum DealPhase
{
    NamingTrump,
    Playing,
    Finished,
}
