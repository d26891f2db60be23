/*
 * Hosts a table: it opens a listening doorway, advertises it with a beacon, and joins it over
 * loopback as the first player. A background task then seats incoming connections until the seats
 * are full, Start is called or Close cancels. Once play is started or the table is full, it fills
 * the remaining seats with bots and runs the host. Callers and the background task share _here
 * (under _lock), _go, _closing, PartnersMiddle, Started and Trouble.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;

namespace Quamevel.Hokm;

/// <summary>Open a table by name, stop it, or walk away from it.</summary>
public sealed class Hall
{
    /// <summary>
    /// Guards _here; Here hands out a copy, so callers never hold the live list.
    /// </summary>
    private readonly object _lock = new object();
    private readonly List<(string Name, string AccountId)> _here = new();
    private readonly TaskCompletionSource _go =
        new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _closing = new CancellationTokenSource();
    /// <summary>
    /// Set from the caller's thread and read by the background task when the Host is built, hence
    /// the volatile access in PartnersMiddle.
    /// </summary>
    private bool _partnersMiddle = true;

    private Hall(string code, WiredTable table)
    {
        Code = code;
        Table = table;
    }

    public string Code { get; }
    public WiredTable Table { get; }

    public IReadOnlyList<(string Name, string AccountId)> Here
    { get { lock (_lock) return _here.ToArray(); } }

    public bool Started { get; private set; }

    public string Trouble { get; private set; }

    public bool PartnersMiddle
    {
        get => Volatile.Read(ref _partnersMiddle);
        set => Volatile.Write(ref _partnersMiddle, value);
    }

    /// <summary>
    /// TrySetResult makes repeated calls harmless, and a Start after Close changes nothing because
    /// the task returns on the closing check first.
    /// </summary>
    public void Start() => _go.TrySetResult();

    /// <summary>Stop taking names.</summary>
    public void Close()
    {
        // Cancelling wakes the endless Task.Delay the background task waits on, and also stops
        // Fill's pending accept through its linked token.
        _closing.Cancel();
        Table.Leave();
    }

    /// <summary>
    /// Open a table and keep it until somebody starts it. You are sat here
    /// like anyone else, under <paramref name="name"/>.
    /// </summary>
    public static Hall Open(string name, bool lan, int port = 7787)
    {
        var door = Keeper.Door(lan ? System.Net.IPAddress.Any : System.Net.IPAddress.Loopback, port);
        string code = Beacon.NewCode();
        // Learn the faces of the bots we are about to sit before anybody is
        // shown to them, so nothing can point and speak for them.
        string[] faces = Keeper.BotFaces();
        var beacon = new Beacon(name, door.Port, code, lan ? null : System.Net.IPAddress.Loopback, "hokm");
        beacon.Start();
        GD.Print($"keeping table {code} on port {door.Port}{(lan ? " for the network" : " for this machine")}");

        // The hall's own player knocks on the same door over loopback, so Fill introduces and
        // seats it like any other arrival, normally first.
        var endpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, door.Port);
        var table = Doorway.Join(endpoint, System.TimeSpan.FromSeconds(10));
        string word = ChairWord.Of(Session.Secret, endpoint);
        var hall = new Hall(code, new WiredTable(table, name, HokmRules.Standard)
        {
            Word = () => word,
            Note = Words.T("table {0}", code),
        });

        _ = Task.Run(async () =>
        {
            var seated = new SeatedTable();
            try
            {
                var filling = hall.Fill(door, seated);
                // Resumes on whichever comes first: Start, Fill ending because every seat is
                // taken, or Close.
                await Task.WhenAny(hall._go.Task, filling, Task.Delay(-1, hall._closing.Token));
                if (hall._closing.IsCancellationRequested) return;
                hall.Started = true;
                var bots = new Keeper.BotsHere();
                // The count is passed as a function so the bots fill whatever seats are still
                // empty. Awaiting filling afterwards relies on Fill ending once the last seat is
                // taken.
                await Keeper.FillWithBots(door, faces, bots, () => hall.Here.Count);
                await filling;
                var host = new Host(
                    HokmRules.Standard with { PartnersMiddle = hall.PartnersMiddle },
                    seated, Brains.StandIn())
                {
                    Paced = true,
                    NarasVote = true,
                    Thrown = bots.Thrown,
                    TeaBreaks = Teahouse.Each,
                    TeaLength = TimeSpan.FromSeconds(Teahouse.Seconds),
                    TeaWait = TimeSpan.FromSeconds(Teahouse.Wait),
                };
                await Keeper.PlayWithTheDoorOpen(host, door, seated);
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                hall.Trouble = e.Message;
                GD.PrintErr($"the table fell over: {e.Message}");
            }
            finally { seated.Dispose(); beacon.Dispose(); door.Dispose(); }
        });

        return hall;
    }

    private async Task Fill(Doorway door, SeatedTable seated)
    {
        var full = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // At most 8 greetings run at once. The wait uses _closing, so Close ends the loop with an
        // OperationCanceledException.
        var knocks = new SemaphoreSlim(8, 8);
        var waiting = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        try
        {
            while (!full.Task.IsCompleted)
            {
                var next = door.Next(waiting.Token);
                // When the table fills first, the pending accept is cancelled. Any cord it still
                // yields is disposed, and the cancellation error is ignored.
                if (await Task.WhenAny(next, full.Task) != next)
                {
                    waiting.Cancel();
                    try { (await next).Dispose(); }
                    catch (Exception) { }
                    return;
                }
                var cord = await next;
                await knocks.WaitAsync(_closing.Token);
                // Greetings run off the loop so one slow arrival cannot hold up the next accept.
                _ = Task.Run(async () =>
                {
                    try { await Sit(cord); }
                    finally { knocks.Release(); }
                });
            }
        }
        finally { waiting.Dispose(); }

        async Task Sit(Cord cord)
        {
            try
            {
                var who = await Introduce(cord);
                if (who is not null)
                {
                    var (name, who_, lines) = who.Value;
                    lock (_lock)
                    {
                        // Checking and adding under one lock gives seats in order of finished
                        // greetings: the third admitted cord takes Seats.All[2]. Held lines are
                        // replayed first so the seat still receives the face and earlier lines.
                        if (_here.Count < Seats.All.Count && !_closing.IsCancellationRequested)
                        {
                            foreach (string held in lines) cord.Replay(held);
                            seated.Sit(Seats.All[_here.Count], cord);
                            _here.Add((name, who_));
                            if (_here.Count == Seats.All.Count) full.TrySetResult();
                            // Returning skips the dispose below, because the seated table now owns
                            // the cord.
                            return;
                        }
                    }
                    // Refused when full or closing, then disposed below like a failed greeting.
                    cord.Tell(Lines.No("the table is full"));
                }
            }
            catch (Exception) { }
            cord.Dispose();
        }
    }

    /// <summary>
    /// Everything up to the name: reads at most 41 lines, the face and whatever else a
    /// seat says before its hello, then the name, and keeps every line read, in order.
    /// </summary>
    private static async Task<(string Name, string AccountId, List<string> Lines)?> Introduce(Cord cord)
    {
        var kept = new List<string>();
        string table = null;
        var waited = Stopwatch.StartNew();
        // Bounds 0 through 40 inclusive give the 41 reads.
        for (int read = 0; read <= 40; read++)
        {
            // One shared deadline for all the reads, so a slow trickle of lines cannot stretch
            // the greeting past Doorway.Knocking.
            TimeSpan left = Doorway.Knocking - waited.Elapsed;
            if (left <= TimeSpan.Zero) return null;
            string line = await cord.Hear(left);
            // A timeout, a closed cord or a line over 512 characters rejects the arrival.
            if (line is null || line.Length > 512) return null;
            kept.Add(line);
            // The face becomes the account id; if several arrive, the last one counts.
            if (Lines.IsFace(line, out string t)) { table = t; continue; }
            // Throne, back, dress, deck, flourishes and seals come before the hello too, as the
            // doorway's own greeting takes them.
            if (Host.ComesBeforeHello(line)) continue;
            if (Lines.IsHello(line, out string name)) return (name, table, kept);
            // Any other line before the hello rejects the arrival.
            return null;
        }
        return null;
    }
}
