namespace Quamevel.Hokm;

/// <summary>
/// A table that can be played live: the machine running its hands, and the state of the seat
/// the player sits at.
/// </summary>
public sealed class LiveTable
{
    /// <summary>
    /// These internal fields are per-table bookkeeping kept alongside the public state below. The
    /// shown code never reads them.
    /// </summary>
    internal WiredTable Dialling;
    internal double DialledFor;
    internal double OverFor;
    internal ulong PasurTurnSince;
    internal bool WasMine;
    internal bool Released;
    public string Score { get; internal set; } = string.Empty; // what is up on the scoreboard now
    /// <summary>
    /// This starts at 3 rather than 0, so any check against it acts as if the table had been let go
    /// 3 time units ago.
    /// </summary>
    internal double SinceLetGo = 3;

    /// <summary>
    /// The cup is fixed when the table is made, and it may be null when the sitting's records
    /// belong to no cup.
    /// </summary>
    internal LiveTable(long? cup) => Cup = cup;

    /// <summary>Hokm's machine, once it is up and running its hands.</summary>
    public WiredTable? Hokm { get; internal set; }

    /// <summary>Pasur's machine, once it is up and running its hands.</summary>
    public PasurWired? Pasur { get; internal set; }

    /// <summary>Haft Khabis' machine, once it is up and running its hands.</summary>
    public KhabisWired? Khabis { get; internal set; }

    /// <summary>Shelem's machine, once it is up and running its hands.</summary>
    public ShelemWired? Shelem { get; internal set; }

    /// <summary>The cup this sitting's records land on, or none.</summary>
    public long? Cup { get; internal set; }

    /// <summary>The machine behind whichever game this table runs, Hokm, Pasur, Haft Khabis or Shelem.</summary>
    public object? Source => (object?)Hokm ?? (object?)Pasur ?? (object?)Khabis ?? (object?)Shelem;

    /// <summary>Whether the seat the player sits at has the move.</summary>
    public bool MyTurn { get; internal set; }

    /// <summary>How long the player's deciding clock has been running this go.</summary>
    public double ClockGone { get; internal set; }

    /// <summary>How long the deciding clock gives them left.</summary>
    public double ClockLeft { get; internal set; }

    /// <summary>Whether the seat the player sits at has stood up; the machine carries on with the table.</summary>
    public bool SatOut { get; internal set; }

    /// <summary>Whether the game has finished, and so holds no further moves.</summary>
    public bool Over { get; internal set; }
}
