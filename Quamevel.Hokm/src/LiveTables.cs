using System;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

public static partial class LiveTables
{
    private static readonly System.Collections.Generic.List<LiveTable> All_ = new();
    private static readonly System.Collections.Generic.HashSet<(long Cup, int Round)> Called = new();
    private static readonly System.Collections.Generic.HashSet<string> Troubled = new();
    private static object? _shown;
    private static ulong _openedAt;

    /// <summary>How long a finished table stays as a tab before it is forgotten.</summary>
    public const double OverStays = 30;

    /// <summary>How long a finished table is kept before its connection is let go.</summary>
    private const double OverHeard = 4;

    /// <summary>How long a dial is given to find its chair.</summary>
    private const double DialFor = 40;

    private const double PasurClock = 30;

    public static System.Collections.Generic.IReadOnlyList<LiveTable> All => All_;

    /// <summary>Counts up at every change to the set of tabs, so the strip is spoken to once.</summary>
    public static int Version { get; private set; }

    /// <summary>A cup's round has been dialled in a tab of its own.</summary>
    public static event Action<long>? CupCame;

    public static LiveTable? Shown => _shown == null ? null : All_.FirstOrDefault(table => table.Source == _shown);

    /// <summary>True when there is a tab the player is not looking at.</summary>
    public static bool AnyAway => All_.Any(table => table.Source != _shown);

    /// <summary>A table has come on screen: keep it, judge any table that was shown before it.</summary>
    public static void Showing(object source, Node from)
    {
        // A house hokm table that was called into a round counts under that call's cup before its
        // own.
        long? cup = source switch
        {
            WiredTable h => h.OfTheHouse ? h.CalledTo?.Item1 ?? h.ForCup : null,
            PasurWired p => p.Cup,
            KhabisWired k => k.Cup,
            ShelemWired s => s.Cup,
            _ => null
        };

        // Only tables of the house, and every pasur table, become tabs; anything else is left
        // alone.
        if (source is not WiredTable { OfTheHouse: true }
            and not PasurWired
            and not KhabisWired { OfTheHouse: true }
            and not ShelemWired { OfTheHouse: true })
        {
            return;
        }

        TableTabs.Ensure(from);
        _shown = source;
        // The timing is printed once per tap; zero means no tap is waiting.
        if (_openedAt > 0)
        {
            GD.Print($"tabs: the table's screen came {Time.GetTicksMsec() - _openedAt} ms after its card was tapped");
            _openedAt = 0;
        }

        // The shown table answers to its own motions, not to a relaying still in force from
        // the pace a table used to be watched at.
        if (source is PasurWired pasurNow)
        {
            pasurNow.Relay();
        }
        if (source is KhabisWired khabisNow)
        {
            khabisNow.Relay();
        }
        if (source is ShelemWired shelemNow)
        {
            shelemNow.Relay();
        }

        // A table dialled here may already be the one on screen: leaving it seated against a
        // connection that was then shut is what sent a chair back to the hall when the real
        // connection went.
        var dialled = All_.FirstOrDefault(table => table.Source == source);
        // A connection already in a tab keeps that tab; only its pending dial is dropped.
        if (dialled is not null)
        {
            dialled.Dialling?.Leave();
            dialled.Dialling = null;
            Version++;
            return;
        }

        // No cup and no game means one tab per game for the player's own tables.
        var table = All_.FirstOrDefault(table => SameTable(table, cup, GameOf(source)));
        if (table is null)
        {
            table = new LiveTable(cup);
            All_.Add(table);
            GD.Print($"tabs: a new tab for {(cup.HasValue ? $"tournament {cup}" : "my own table")}");
        }
        else
        {
            GD.Print($"tabs: {(cup.HasValue ? $"tournament {cup}" : "my own table")} on a new connection, in its own tab");
        }

        Seat(table, source);
        Version++;
    }

    private static bool SameTable(LiveTable table, long? cup, int game)
    {
        if (table.Cup != cup)
        {
            return false;
        }
        // Two tournaments at once in one hall are two tabs.
        // A hall window knows no game yet, and the hand it is tapped from opens one.
        return cup.HasValue || table.Source is null || GameOf(table.Source) == game;
    }

    /// <summary>
    /// Zero stands for hokm and for anything unknown, which GameOf treats alike.
    /// </summary>
    private static int GameOf(object? source) => source switch
    {
        PasurWired => 1,
        KhabisWired => 2,
        ShelemWired => 3,
        _ => 0
    };

    /// <summary>A table has left the screen.</summary>
    public static void Hidden(object source)
    {
        if (_shown == source)
        {
            _shown = null;
        }
        Version++;
    }

    /// <summary>The screen changes once, here, to the table's own.</summary>
    public static void Open(LiveTable table, SceneTree tree)
    {
        _openedAt = Time.GetTicksMsec();
        // Only the first connection present is opened; a table holds at most one after Seat.
        if (table.Hokm is { } hokm)
        {
            Session.Source = hokm;
            // Set before the scene change so the new scene finds its connection already relaid.
            Session.Relaid = true;
            tree.ChangeSceneToFile("res://scenes/Table.tscn");
        }
        else if (table.Pasur is { } pasur)
        {
            PasurView.Next = pasur;
            tree.ChangeSceneToFile("res://scenes/Pasur.tscn");
        }
        else if (table.Khabis is { } khabis)
        {
            KhabisView.Next = khabis;
            tree.ChangeSceneToFile("res://scenes/Khabis.tscn");
        }
        else if (table.Shelem is { } shelem)
        {
            ShelemView.Next = shelem;
            tree.ChangeSceneToFile("res://scenes/Shelem.tscn");
        }
    }

    /// <summary>A live table of a cup, on a connection other than <paramref name="except"/>.</summary>
    public static LiveTable? CupWaiting(object except) =>
        All_.FirstOrDefault(table => table.Cup.HasValue && table.Source != null && table.Source != except && !table.Over && !Gone(table));

    /// <summary>The tab of the host's own table, of neither tournament.</summary>
    public static LiveTable? Own(bool pasur) =>
        All_.FirstOrDefault(table => table.Cup is null && !table.Over && !Gone(table) && (pasur ? table.Pasur is not null : table.Hokm is not null));

    /// <summary>The host's own haft khabis table, or none.</summary>
    public static LiveTable? OwnKhabis => All_.FirstOrDefault(table =>
        table.Cup is null && !table.Over && !Gone(table) && table.Khabis is not null);

    /// <summary>The host's own shelem table, or none.</summary>
    public static LiveTable? OwnShelem => All_.FirstOrDefault(table =>
        table.Cup is null && !table.Over && !Gone(table) && table.Shelem is not null);

    /// <summary>True when <paramref name="source"/> has a tab; it then stops being the shown one.</summary>
    public static bool StepAway(object source)
    {
        // True also for a table with no tab at all, without touching _shown or Version.
        if (All_.All(table => table.Source != source))
        {
            return false;
        }
        if (_shown == source)
        {
            _shown = null;
        }
        Version++;
        return true;
    }

    /// <summary>Retire a table's tab, and its scene if it is the one on screen.</summary>
    public static void Left(object source)
    {
        // Matches by current source only, so a tab whose connection was replaced by a dial is not
        // found.
        var table = All_.FirstOrDefault(each => each.Source == source);
        if (table is null)
        {
            return;
        }
        table.Dialling?.Leave();
        table.Dialling = null;
        All_.Remove(table);
        if (_shown == source)
        {
            _shown = null;
        }
        Version++;
    }

    /// <summary>
    /// A cup announces a round as it begins: the round's table is dialled now, in a tab of its
    /// own, watched before the host is seated there.
    /// </summary>
    public static void Heard((long Cup, int Round) call)
    {
        // Each cup round is answered once; a repeated announcement is ignored even after its tab
        // is gone.
        if (!Called.Add(call))
        {
            return;
        }
        // A cup that already has a live or dialling tab gets no second one.
        if (All_.Any(table => table.Cup == call.Cup && !table.Over && (table.Source is not null || table.Dialling is not null)))
        {
            return;
        }
        // A finished tab of the same cup's previous round is let go at once, since nobody is
        // seated in a finished table to lose by it.
        foreach (var table in All_.Where(table => table.Cup == call.Cup && table.Over && table.Source != _shown).ToArray())
        {
            Forget(table);
        }
        var waiting = new LiveTable(call.Cup);
        Dial(waiting);
        All_.Add(waiting);
        GD.Print($"tournament {call.Cup} round {call.Round}: its table is dialled beside this one");
        CupCame?.Invoke(call.Cup);
        Version++;
    }

    /// <summary>Watch every table out of sight, and drop one that ended unseen.</summary>
    public static void Pump(double delta)
    {
        // The list is copied because pumping can add tabs (Heard) or remove them (Forget) while it
        // runs.
        foreach (var table in All_.ToArray())
        {
            try
            {
                PumpOne(table, delta);
            }
            catch (Exception exception)
            {
                // Each distinct failure is printed once per run, so a table failing every frame
                // does not flood the log.
                if (Troubled.Add(exception.Message))
                {
                    GD.PrintErr($"a table out of sight stumbled: {exception}");
                }
            }
        }
    }

    private static void PumpOne(LiveTable table, double delta)
    {
        // Worked out before the dial is pumped, so a table that is seated during this frame still
        // counts as off screen.
        var onScreen = table.Source is { } sourceObject && sourceObject == _shown;

        if (table.Dialling is { } dialling)
        {
            Sitting(table, dialling, delta);
            // A dial that ended without seating anything leaves the table with no connection;
            // nothing further can be pumped for it this frame.
            if (table.Source is null)
            {
                return;
            }
        }

        if (!onScreen)
        {
            if (table.Hokm is { } hokm)
            {
                hokm.Update(delta);
                Unheard(hokm);
                // Seating in another game hands its connection over; the tab then keeps only the
                // new one.
                if (hokm.PasurSeated)
                {
                    var pasur = hokm.TakePasur();
                    table.Hokm = null;
                    table.Pasur = pasur;
                }
                else if (hokm.KhabisSeated)
                {
                    var khabis = hokm.TakeKhabis();
                    table.Hokm = null;
                    table.Khabis = khabis;
                }
                else if (hokm.ShelemSeated)
                {
                    var shelem = hokm.TakeShelem();
                    table.Hokm = null;
                    table.Shelem = shelem;
                }
            }
            else if (table.Pasur is { } pasurWired)
            {
                pasurWired.Update(delta);
                pasurWired.Behind();
            }
            else if (table.Khabis is { } khabisWired)
            {
                khabisWired.Update(delta);
                khabisWired.Behind(delta);
            }
            else if (table.Shelem is { } shelemWired)
            {
                shelemWired.Update(delta);
                shelemWired.Behind(delta);
            }
        }

        // A whole cup hears of its rounds here, shown or hidden.
        if (table.Hokm?.CupWaits is { } hokmCall)
        {
            Heard(hokmCall);
        }
        if (table.Pasur?.CupWaits is { } pasurCall)
        {
            Heard(pasurCall);
        }
        if (table.Khabis?.CupWaits is { } khabisCall)
        {
            Heard(khabisCall);
        }
        if (table.Shelem?.CupWaits is { } shelemCall)
        {
            Heard(shelemCall);
        }

        // Look is called with the state as it was before any handover this frame.
        Look(table, onScreen);

        // A connection that is not open is dropped at once when out of sight, unless a dial is
        // still finding its chair or the finished table was already let go on purpose.
        if (Gone(table) && table.Dialling is null && !table.Released)
        {
            if (!onScreen)
            {
                // A live cup table that vanished frees its cup's announced rounds, so a later
                // announcement of the same round can dial it again.
                if (table.Source is not null && !table.Over && table.Cup is { } left)
                {
                    Called.RemoveWhere(call => call.Cup == left);
                }
                Forget(table);
            }
            return;
        }

        if (onScreen)
        {
            // Its scene is the player's to leave.
            return;
        }

        // A finished table keeps its wire for OverHeard seconds (4), then lets it go, and the tab
        // itself goes at OverStays (30); with both at those values it lingers released for 26 s.
        if (table.Over)
        {
            table.OverFor += delta;
            if (!table.Released && table.OverFor >= OverHeard)
            {
                table.Released = true;
                table.Hokm?.Leave();
                table.Pasur?.Leave();
                table.Khabis?.Leave();
                table.Shelem?.Leave();
            }
            if (table.OverFor >= OverStays)
            {
                Forget(table);
            }
            return;
        }

        // SinceLetGo is not reset when the wire comes back, so brief drops add up across frames.
        if (table.Dialling is null && Lost(table))
        {
            // A wire seen down for a moment need not be an ending: re-dial only one that has
            // stayed down for three seconds.
            table.SinceLetGo += delta;
            // After three seconds, for example 180 frames at 60 fps, the table is dialled again
            // and the count starts over.
            if (table.SinceLetGo >= 3)
            {
                table.SinceLetGo = 0;
                Dial(table);
            }
        }
    }

    private static void Dial(LiveTable table)
    {
        try
        {
            GD.Print($"tabs: dialling {(table.Cup is { } cup ? $"tournament {cup}" : "my own table")} out of sight");
            // A failed dial is only logged; the table keeps no dial and is retried by the Lost
            // check three seconds later.
            var dialling = Keeper.Online(Session.Server, Session.Name, Session.Secret, null);
            dialling.DialledToComeBack = true;
            if (table.Cup is { } forCup)
            {
                dialling.ForCup = forCup;
            }
            else
            {
                dialling.ForOwn = true;
            }
            table.Dialling = dialling;
            table.DialledFor = 0;
        }
        catch (Exception exception)
        {
            GD.PrintErr($"a table could not be dialled: {exception.Message}");
        }
    }

    private static void Sitting(LiveTable table, WiredTable dialling, double delta)
    {
        dialling.Update(delta);
        table.DialledFor += delta;

        if (dialling.PasurSeated)
        {
            var pasur = dialling.TakePasur();
            Let(table);
            table.Pasur = pasur;
            table.Hokm = null;
            table.Khabis = null;
            table.Shelem = null;
            table.Dialling = null;
            GD.Print("a pasur chair out of sight is sat down");
            Version++;
            return;
        }

        if (dialling.KhabisSeated)
        {
            var khabis = dialling.TakeKhabis();
            Let(table);
            table.Khabis = khabis;
            table.Hokm = null;
            table.Pasur = null;
            table.Shelem = null;
            table.Dialling = null;
            GD.Print("a haft khabis chair out of sight is sat down");
            Version++;
            return;
        }

        if (dialling.ShelemSeated)
        {
            var shelem = dialling.TakeShelem();
            Let(table);
            table.Shelem = shelem;
            table.Hokm = null;
            table.Pasur = null;
            table.Khabis = null;
            table.Dialling = null;
            GD.Print("a shelem chair out of sight is sat down");
            Version++;
            return;
        }

        if (dialling.BackAtTable)
        {
            Let(table);
            table.Hokm = dialling;
            table.Pasur = null;
            table.Khabis = null;
            table.Shelem = null;
            table.Dialling = null;
            GD.Print("a chair out of sight is sat down");
            Version++;
            return;
        }

        // Word from the door, or a newer client being required, ends the dial at once instead of
        // waiting out DialFor.
        var fromTheDoor = Newer.Must || dialling.GreetedAtTheDoor;
        if (!fromTheDoor && !dialling.HungUp && table.DialledFor < DialFor)
        {
            return;
        }

        GD.Print($"tabs: a dial for {(table.Cup is { } cup ? $"tournament {cup}" : "my own table")} ended after {table.DialledFor:0.0} s: greeted at the door {dialling.GreetedAtTheDoor}, hung up {dialling.HungUp}");
        dialling.Leave();
        table.Dialling = null;
        // A dial that was hung up early, with time left and no word from the door, is dialled
        // again; the elapsed time is carried over so the whole retry stays within DialFor.
        if (!fromTheDoor && table.DialledFor < DialFor)
        {
            var elapsed = table.DialledFor;
            Dial(table);
            // Dial resets DialledFor to zero, so it is restored after the call, not before.
            table.DialledFor = elapsed;
            return;
        }

        if (table.Source is null)
        {
            return;
        }
        if (!Lost(table))
        {
            // The table turns out to be there, served a beat late; it is watched from here on,
            // where it was tabbed.
            return;
        }

        // Only the server's refusal clears the seated connections; a dial that merely timed out
        // leaves them for the next redial.
        if (fromTheDoor)
        {
            // The server's word that this game has no seat any more is final.
            Let(table);
            table.Hokm = null;
            table.Pasur = null;
            table.Khabis = null;
            table.Shelem = null;
        }
    }

    /// <summary>Let go a table's connection, unless it is the one on screen.</summary>
    private static void Let(LiveTable table)
    {
        // The connection on screen belongs to its scene and is never let go from here.
        if (table.Source == _shown)
        {
            return;
        }
        table.Hokm?.Leave();
        table.Pasur?.Leave();
        table.Khabis?.Leave();
        table.Shelem?.Leave();
    }

    /// <summary>Seat a connection into its table, letting go any other that was seated there.</summary>
    private static void Seat(LiveTable table, object source)
    {
        if (table.Source != source)
        {
            Let(table);
        }
        table.Hokm = source as WiredTable;
        table.Pasur = source as PasurWired;
        table.Khabis = source as KhabisWired;
        table.Shelem = source as ShelemWired;
        table.Over = false;
        table.OverFor = 0;
        table.Released = false;
        // A dial that is itself the connection being seated must not be left; any other dial is
        // now surplus.
        if (table.Dialling is { } dialling && !ReferenceEquals(dialling, source))
        {
            dialling.Leave();
        }
        table.Dialling = null;
    }

    /// <summary>Host-driven deal animation and reveal traffic is for a screen's interest; a
    /// connection out of sight drops it the moment it arrives, or it backs up unread.</summary>
    private static void Unheard(WiredTable wired)
    {
        // Drained every frame so the queues never grow while no screen reads them.
        while (wired.TryTakeGesture(out _)) { }
        while (wired.TryTakeMood(out _)) { }
        while (wired.TryTakeArranged(out _)) { }
        wired.TryTakeSquared();
        wired.CollectLast();
    }

    /// <summary>
    /// What the tab shows of a table, read off its machine: whether the move is mine and how far
    /// my clock has run, whether I sat out, the score, and whether the game is over.
    /// </summary>
    private static void Look(LiveTable table, bool onScreen)
    {
        (double Gone, double Whole)? clock = null;
        switch (table.Source)
        {
            case WiredTable hokm:
                table.MyTurn = hokm.WaitingOnMyCard || hokm.WaitingOnMyHokm;
                if (hokm.TurnElapsed >= 0 && hokm.TurnSeconds > 0) clock = (hokm.TurnElapsed, hokm.TurnSeconds);
                table.SatOut = hokm.SatOut(hokm.View.Me);
                table.Score = $"{hokm.ScoreUs} - {hokm.ScoreThem}";
                table.Over = hokm.GameOver;
                break;
            case PasurWired pasur:
                table.MyTurn = pasur.Turn == pasur.Me && pasur.Winner is null;
                // Pasur keeps no turn clock of its own, so the tab times the move from when it came.
                if (table.MyTurn && !table.WasMine) table.PasurTurnSince = Time.GetTicksMsec();
                if (table.MyTurn) clock = ((Time.GetTicksMsec() - table.PasurTurnSince) / 1000.0, Pace.TurnSeconds);
                table.SatOut = pasur.SatOut(pasur.Me);
                table.Score = $"{pasur.Score(pasur.Rules.SideOf(pasur.Me))} - {pasur.Score(pasur.Rules.SideOf(1 - pasur.Me))}";
                table.Over = pasur.Winner.HasValue;
                break;
            case KhabisWired khabis:
                table.MyTurn = khabis.Turn == khabis.Me && khabis.Winner is null;
                if (khabis.TurnClock is (var khabisGone, var khabisWhole)) clock = (khabisGone, khabisWhole);
                table.SatOut = khabis.SatOut(khabis.Me);
                // Hands won round the table, this chair's first.
                table.Score = string.Join(" - ", Enumerable.Range(0, khabis.Rules.Players).Select(at => khabis.Wins((khabis.Me + at) % khabis.Rules.Players)));
                table.Over = khabis.Winner.HasValue;
                break;
            case ShelemWired shelem:
                table.MyTurn = shelem.Mirror.Turn == shelem.Mirror.Me && shelem.Mirror.Winner is null;
                if (shelem.TurnClock is (var shelemGone, var shelemWhole)) clock = (shelemGone, shelemWhole);
                table.SatOut = shelem.SatOut(shelem.Me);
                var shelemScores = shelem.Mirror.View().Scores;
                var ours = Quamevel.Shelem.Core.ShelemRules.TeamOf(shelem.Me);
                table.Score = $"{shelemScores[ours]} - {shelemScores[1 - ours]}";
                table.Over = shelem.Winner.HasValue;
                break;
        }
        table.WasMine = table.MyTurn;
        table.ClockGone = clock is { } run && run.Whole > 0 ? Math.Clamp(run.Gone / run.Whole, 0, 1) : 0;
        table.ClockLeft = clock is { } left ? Math.Max(0, left.Whole - left.Gone) : double.PositiveInfinity;
    }

    /// <summary>True while a table's own connection is not open.</summary>
    private static bool Gone(LiveTable table) => table.Source switch
    {
        WiredTable hokm => hokm.LeftIt,
        PasurWired pasur => pasur.LeftIt,
        KhabisWired khabis => khabis.LeftIt,
        ShelemWired shelem => shelem.LeftIt,
        _ => true
    };

    /// <summary>True when a table dialled in this hall can no longer be seen: its host closed
    /// the wire, or there never was one. A game that merely ended keeps the wire (``Over``).</summary>
    private static bool Lost(LiveTable table) => table.Source switch
    {
        WiredTable hokm => hokm.Dropped && hokm.OfTheHouse,
        PasurWired pasur => pasur.Lost,
        KhabisWired khabis => khabis.Lost,
        ShelemWired shelem => shelem.Lost,
        _ => false
    };

    private static void Forget(LiveTable table)
    {
        Let(table);
        table.Dialling?.Leave();
        table.Dialling = null;
        All_.Remove(table);
        Version++;
    }

    /// <summary>Dial again every live chair out of sight.</summary>
    public static void Afresh()
    {
        // No tab is added or removed here, so the list is walked as it is.
        foreach (var table in All_)
        {
            // Tables already gone are left to Pump, which forgets them instead of redialling.
            if (table.Source != _shown && table.Source is not null && !table.Over && table.Dialling is null && !Gone(table))
            {
                Dial(table);
            }
        }
    }
}
