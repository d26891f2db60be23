using System.Linq;
using System.Net;
using System.Net.Sockets;
using Godot;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;

namespace Quamevel.Hokm;

/// <summary>
/// Puts down the table a launch asks for. It can keep one here with bots in the empty
/// chairs, sit at one on the network, dial the house online, or play alone on this
/// machine. A kept table watches for the seat a player walks back to when the line drops.
/// </summary>
public static partial class Keeper
{
    public const int Port = 7787;
    static readonly HokmRules Rules = HokmRules.Standard;
    static readonly System.TimeSpan Thinking = System.TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Opens the doorway a kept table listens on. When the port asked for is already held (another
    /// table is kept on this machine), the door opens on a free one; the beacon says which.
    /// </summary>
    internal static Doorway Door(IPAddress on, int port)
    {
        try { return new Doorway(on, port); }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.AddressAlreadyInUse && port != 0)
        {
            return new Doorway(on, 0);
        }
    }

    /// <summary>
    /// Keeps a table on this machine. It opens and announces a doorway, fills the chairs
    /// nobody took with bots, and plays with the door open for those who come back.
    /// </summary>
    public static (WiredTable Table, string Code) Keep(string name, bool lan, System.TimeSpan wait, int port = Port, IPlayerBrain auto = null)
    {
        var door = Door(lan ? IPAddress.Any : IPAddress.Loopback, port);
        var code = Beacon.NewCode();
        var faces = BotFaces();
        var announce = new Beacon(name, door.Port, code, lan ? null : IPAddress.Loopback, "hokm");
        announce.Start();
        GD.Print($"keeping table {code} on port {door.Port}{(lan ? " for the network" : " for this machine")}");

        // Filling starts before this machine's own player joins, so the keeper's own connection is
        // counted as a seat like anyone else's.
        var filling = door.Fill(System.TimeSpan.FromMinutes(10));
        var ownEnd = new IPEndPoint(IPAddress.Loopback, door.Port);
        var join = Doorway.Join(ownEnd, System.TimeSpan.FromSeconds(10));
        // The word is made from the loopback address this player dials, the same address a dropped
        // line would come back through.
        var word = ChairWord.Of(Session.Secret, ownEnd);
        var we = new WiredTable(join, name, Rules)
        {
            Word = () => word,
            Note = Words.T("table {0}", code),
            Auto = auto,
        };
        // The table is played in the background so the caller gets the table and code at once; the
        // finally closes the announcement and the door however play ends.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                await WaitForPeople(door, wait);
                var bots = new BotsHere();
                await FillWithBots(door, faces, bots);
                // Awaited only after the bots sit, so the seated table holds four chairs; it is
                // disposed when play ends.
                using var seated = await filling;
                await PlayWithTheDoorOpen(
                    new Host(Rules, seated, Brains.StandIn())
                    {
                        Paced = true,
                        NarasVote = true,
                        Thrown = bots.Thrown,
                        TeaBreaks = Teahouse.Each,
                        TeaLength = System.TimeSpan.FromSeconds(Teahouse.Seconds),
                        TeaWait = System.TimeSpan.FromSeconds(Teahouse.Wait),
                    },
                    door, seated);
            }
            catch (System.Exception ex)
            {
                GD.PrintErr("the table fell over: " + ex.Message);
            }
            finally
            {
                announce.Dispose();
                door.Dispose();
            }
        });
        return (we, code);
    }

    /// <summary>
    /// Play the hand, with the street still taking folk. A seat whose line drops does
    /// not stop the hand: the host carries the position, and the table waits for the
    /// player by their word.
    /// </summary>
    internal static async System.Threading.Tasks.Task PlayWithTheDoorOpen(Host host, Doorway door, SeatedTable seated)
    {
        using var keeping = new System.Threading.CancellationTokenSource();
        var coming = door.KeepDoor(seated,
            (called, word) => Returning(host, seated, called, word),
            keeping.Token);
        // Whether the hand ends or throws, the door stops taking folk and its loop is awaited
        // before the seated table is disposed by the caller.
        try { await host.Play(); }
        finally { keeping.Cancel(); await coming; }
    }

    /// <summary>
    /// The seat whose name a dropped line says and whose word it says with it, while
    /// the chair is still empty.
    /// </summary>
    internal static Seat? Returning(Host host, SeatedTable seated, string called, string word)
    {
        // The last "table" line said to everybody carries the four seat names after the word
        // itself, so a seat's name sits at its index plus one; with none said yet, nobody can come
        // back.
        var tables = seated.SaidToEverybody().Select(Lines.Words).LastOrDefault(words => words.Length == 5 && words[0] == "table");
        if (tables is null)
        {
            return null;
        }
        var wanted = Lines.Spaced(called);
        foreach (var wants in Seats.All)
        {
            // All three must hold: the name matches, the chair is empty, and the word opens that
            // seat's token, so a live seat is never taken over and a name alone is not enough.
            if (Lines.Spaced(tables[(int)wants + 1]) == wanted
                && seated.Gone(wants)
                && ChairWord.Opens(host.TokenOf(wants), word))
            {
                return wants;
            }
        }
        return null;
    }

    /// <summary>
    /// To a table someone else is keeping, for which a seat there is asked.
    /// </summary>
    public static WiredTable Sit(IPEndPoint where, string name, IPlayerBrain auto = null)
    {
        var join = Doorway.Join(where, System.TimeSpan.FromSeconds(10));
        var word = ChairWord.Of(Session.Secret, where);
        return new WiredTable(join, name, Rules)
        {
            Word = () => word,
            Note = where.ToString(),
            Auto = auto,
        };
    }

    /// <summary>
    /// To the house's table online, signed with the secret given. When the dialled
    /// address is the house's server and not its home, a dial that fails is tried once
    /// more at home, and the session is marked as strayed.
    /// </summary>
    public static WiredTable Online(string server, string name, string secret, IPlayerBrain auto = null, int? wants = null, int rounds = 0)
    {
        var dialled = server;
        var home = Session.Home;
        // Falling back home is tried only when the dial went to the house's own server, that
        // server is not home, and this is not a sandbox run.
        var kept = dialled == Session.Server && dialled != home && !Launch.Sandbox;
        System.Threading.Tasks.Task<Cord> dial() => System.Threading.Tasks.Task.Run(async () =>
        {
            try { return await Doorway.Join(dialled, System.TimeSpan.FromSeconds(15)); }
            catch (System.Exception) when (kept)
            {
                var cord = await Doorway.Join(home, System.TimeSpan.FromSeconds(15));
                Session.Strayed = true;
                return cord;
            }
        });
        return new WiredTable(dial(), name, Rules, secret)
        {
            Note = Words.T("waiting at {0}", dialled),
            Auto = auto,
            Wants = wants,
            WantsRounds = rounds,
            DialAgain = dial,
        };
    }

    /// <summary>
    /// To whatever table is about; to the one with that code when a code is given.
    /// </summary>
    public static WiredTable Find(string name, string code, bool lan, IPlayerBrain auto = null)
    {
        // The chair's word is made for the address once the doorway has been found.
        var secret = Session.Secret;
        // Stays null until the lookup finds an address; the table reads it through the delegate,
        // so it must only be asked for after the join is under way.
        string word = null;
        return new WiredTable(System.Threading.Tasks.Task.Run(async () =>
            {
                var there = await Look(code, lan);
                word = ChairWord.Of(secret, there);
                return await Doorway.Join(there, System.TimeSpan.FromSeconds(10));
            }), name, Rules)
        {
            Word = () => word,
            Note = code is null ? "looking in the room" : Words.T("looking for table {0}", code),
            Auto = auto,
        };
    }

    /// <summary>A Hokm table on one machine against three of the house's players.</summary>
    public static SoloTable Alone(IPlayerBrain auto = null)
    {
        var seed = 0ul;
        var asked = System.Array.IndexOf(Launch.Said, "--seed");
        // A seed given on the launch line wins over a resumed game and the road, so a run can be
        // repeated exactly.
        if (asked >= 0 && asked + 1 < Launch.Said.Length && ulong.TryParse(Launch.Said[asked + 1], out seed))
        {
            return new SoloTable(seed, false) { Auto = auto };
        }
        // A machine that is not being driven comes back where its people last left it.
        var held = auto is null ? SoloTable.Resume() : null;
        if (held is not null)
        {
            return held;
        }
        // A driven machine takes the road's next seed only when --road is said.
        var streets = auto is null || Launch.Said.Contains("--road");
        // With no road seed, the engine's microsecond clock seeds the table.
        return new SoloTable((streets ? Road.NextSeed : null) ?? Godot.Time.GetTicksUsec(), false) { Auto = auto };
    }

    /// <summary>
    /// Where the table is taken: where the launch line says to put it down, or otherwise
    /// a table on this machine.
    /// </summary>
    public static ITableSource Start(string[] args)
    {
        var f = Flags.Read(args);
        var auto = f.Auto ? Brains.Table() : null;
        try
        {
            var name = f.Named || !Session.Known ? f.Name : Session.Name;
            if (f.Online)
            {
                // An address that may not be the house is not dialled with the house's secret.
                var asked = f.Address;
                // Checked before any dial, so a non-house address is never sent the house's
                // secret; the launch falls back to playing alone.
                if (asked is not null && !Session.MayBeTheHouse(asked))
                {
                    GD.PrintErr("--online " + asked + " is not the house: a test server is dialled with --sandbox, which has a secret of its own");
                    return Alone(auto);
                }
            }
            if (f.Online)
            {
                return Online(f.Address ?? Session.Server, name, Session.Secret, auto, f.Sit, f.Rounds);
            }
            if (f.Host)
            {
                // A port of zero means none was asked, so the usual port is kept.
                return Keep(name, f.Lan, f.Wait, f.Port == 0 ? Port : f.Port, auto).Table;
            }
            // An address given with --join is dialled directly; without one, the room is searched
            // by code.
            if (f.Join && f.Address is not null)
            {
                return Sit(Address(f.Address), name, auto);
            }
            if (f.Join)
            {
                return Find(name, f.Code, f.Lan, auto);
            }
        }
        catch (System.Exception ex)
        {
            GD.PrintErr("could not start a table: " + ex.Message);
        }
        // Reached when no mode was asked or starting failed, so a launch always ends up at some
        // table.
        return Alone(auto);
    }

    static async System.Threading.Tasks.Task<IPEndPoint> Look(string code, bool lan)
    {
        var found = await Beacon.Around(System.TimeSpan.FromSeconds(4),
            lan ? null : IPAddress.Loopback);
        foreach (var near in found)
        {
            // With no code the first Hokm table heard is taken, whichever it is; another game's
            // table is never dialled as a Hokm one.
            if (near.Game == Beacon.Hokm && (code is null || near.Code == code))
            {
                GD.Print($"found {near.Name}, table {near.Code}, at {near.Where}");
                return near.Where;
            }
        }
        throw new HokmWireException(code is null ? Words.T("no table is shouting in this room") : Words.T("no table here is called {0}", code));
    }

    static async System.Threading.Tasks.Task WaitForPeople(Doorway door, System.TimeSpan howLong)
    {
        var waited = System.TimeSpan.Zero;
        var step = System.TimeSpan.FromMilliseconds(250);
        // Stops early once four are seated; otherwise waits the whole time in quarter-second
        // steps, so a wait of 20 seconds is at most 80 checks.
        while (door.Seated < 4 && waited < howLong)
        {
            await System.Threading.Tasks.Task.Delay(step);
            waited += step;
        }
    }

    /// <summary>What the players the house keeps look like, first chair first.</summary>
    internal static string[] BotFaces()
    {
        // Faces are indexed by chair count at fill time, so face 0 is for the bot that sits when
        // nobody is seated yet.
        return Enumerable.Range(1, 4)
            .Select(n => FaceArt.ForBot(BotName(n - 1)))
            .ToArray();
    }

    /// <summary>The name of the bot that sits the given chair.</summary>
    static string BotName(int taken) => "bot-" + (taken + 1);

    /// <summary>
    /// Sits a bot in each empty chair, one at a time: each is dialled in and seated
    /// before the next is called.
    /// </summary>
    internal static async System.Threading.Tasks.Task FillWithBots(Doorway door, System.Collections.Generic.IReadOnlyList<string> faces, BotsHere here, System.Func<int> seated = null)
    {
        var where = new IPEndPoint(IPAddress.Loopback, door.Port);
        var fill = seated ?? (() => door.Seated);
        while (true)
        {
            // The seated count is read fresh each pass, since people may still walk in while bots
            // are being dialled.
            var taken = fill();
            if (taken >= 4)
            {
                return;
            }
            var cord = await Doorway.Join(where, System.TimeSpan.FromSeconds(5));
            var name = BotName(taken);
            // A chair beyond the face list gets an empty face.
            var face = taken < faces.Count ? faces[taken] : string.Empty;
            var bot = new BotPlayer(Rules, Brains.Table(), name)
            {
                Face = face,
                Answers = new Tempers(Throwables.Kind),
            };
            here.Add(bot);
            Play(cord, bot, Thinking);
            // Waits until this bot's seat has been counted, so the next bot is not named or
            // dialled for the same chair; a person arriving meanwhile also ends the wait.
            while (fill() == taken)
            {
                await System.Threading.Tasks.Task.Delay(20);
            }
        }
    }

    static void Play(Cord cord, BotPlayer player, System.TimeSpan thinking)
    {
        player.Say = cord.Tell;
        player.Hello();
        var over = new System.Threading.CancellationTokenSource();
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                while (!over.IsCancellationRequested)
                {
                    await System.Threading.Tasks.Task.Delay(100, over.Token);
                    // Each tick is given the seconds since the last one, about 0.1, rather than a
                    // fixed step.
                    player.Tick(clock.Elapsed.TotalSeconds);
                    clock.Restart();
                }
            }
            catch (System.OperationCanceledException) { }
        });
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var line = await cord.Hear(System.TimeSpan.FromMilliseconds(500));
                    if (line is null)
                    {
                        // A silent half second with the line still whole is just a quiet table;
                        // only a broken cord ends listening.
                        if (cord.Broke is null)
                        {
                            continue;
                        }
                        return;
                    }
                    if (player.Mirror.Me is not null && line == Lines.Turn(player.Mirror.Me.Value))
                    {
                        // On its own turn the bot waits the thinking time plus up to a second
                        // more, so 1.5 to 2.5 seconds, to look like a person.
                        await System.Threading.Tasks.Task.Delay(thinking + System.TimeSpan.FromMilliseconds(System.Random.Shared.Next(1000)));
                    }
                    player.Take(line);
                    // The line is taken first so the bot sees the game's end before it stops
                    // listening.
                    if (Lines.Verb(line) == "game")
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Stopping the ticker and closing the cord happen on every exit, including errors.
                over.Cancel();
                cord.Dispose();
            }
        });
    }

    /// <summary>An address typed by a player: a host name or a dotted quad, and a port.</summary>
    public static IPEndPoint Address(string text)
    {
        var parts = text.Split(':');
        var host = parts[0];
        // A missing or unreadable port falls back to the usual port.
        var port = parts.Length > 1 && int.TryParse(parts[1], out var asked) ? asked : Port;
        if (!IPAddress.TryParse(host, out var address))
        {
            var found = Dns.GetHostAddresses(host);
            if (found.Length == 0)
            {
                throw new HokmWireException("nothing called " + host);
            }
            // Only the first address the lookup returns is dialled.
            address = found[0];
        }
        return new IPEndPoint(address, port);
    }

    /// <summary>
    /// The bots at this table, so that what is thrown at a seat reaches the bot sitting there.
    /// </summary>
    internal sealed class BotsHere
    {
        readonly System.Collections.Generic.List<BotPlayer> _bots = new System.Collections.Generic.List<BotPlayer>();
        public void Add(BotPlayer bot) { lock (_bots) { _bots.Add(bot); } }
        public void Thrown(Seat from, string thing, Seat at)
        {
            BotPlayer thrower;
            // Locked because bots are added from the filling task while throws arrive from play; a
            // seat with no bot finds none and nothing happens.
            lock (_bots) { thrower = _bots.FirstOrDefault(bot => bot.Mirror.Me == at); }
            thrower?.Provoked(from, thing);
        }
    }

    /// <summary>The launch line it was given.</summary>
    sealed class Flags
    {
        public bool Host { get; private set; }
        public bool Join { get; private set; }
        public bool Online { get; private set; }
        public int? Sit { get; private set; }
        public int Rounds { get; private set; }
        public string Name { get; private set; } = "player";
        public bool Lan { get; private set; }
        public bool Auto { get; private set; }
        public System.TimeSpan Wait { get; private set; } = System.TimeSpan.FromSeconds(20);
        public int Port { get; private set; }
        public string Code { get; private set; }
        public string Address { get; private set; }

        /// <summary>Whether a name was given, in which case it is kept rather than the
        /// one the session remembered for this player.</summary>
        public bool Named { get; private set; }

        public static Flags Read(string[] args)
        {
            var f = new Flags();
            for (var at = 0; at < args.Length; at++)
            {
                switch (args[at])
                {
                    case "--host":
                        f.Host = true;
                        break;

                    case "--join":
                        f.Join = true;
                        // The next argument is an address only if it is not itself a flag, so
                        // "--join --lan" joins by search.
                        if (at + 1 < args.Length && !args[at + 1].StartsWith("--", System.StringComparison.Ordinal))
                        {
                            f.Address = args[++at];
                        }
                        break;

                    case "--online":
                        f.Online = true;
                        // Shares the address field with --join, so whichever of the two comes last
                        // sets it.
                        if (at + 1 < args.Length && !args[at + 1].StartsWith("--", System.StringComparison.Ordinal))
                        {
                            f.Address = args[++at];
                        }
                        break;

                    case "--autoplay":
                        f.Auto = true;
                        break;

                    case "--sit":
                        // A value that does not parse is left in place and read as the next flag.
                        if (at + 1 < args.Length && int.TryParse(args[at + 1], out var at2))
                        {
                            f.Sit = at2;
                            at++;
                        }
                        break;

                    case "--rounds":
                        if (at + 1 < args.Length && int.TryParse(args[at + 1], out var rounds))
                        {
                            f.Rounds = rounds;
                            at++;
                        }
                        break;

                    case "--lan":
                        f.Lan = true;
                        break;

                    case "--code":
                        if (at + 1 < args.Length)
                        {
                            f.Code = args[++at];
                        }
                        break;

                    case "--name":
                        if (at + 1 < args.Length)
                        {
                            f.Name = args[++at];
                            f.Named = true;
                        }
                        break;

                    case "--port":
                        if (at + 1 < args.Length && int.TryParse(args[at + 1], out var asked))
                        {
                            f.Port = asked;
                            at++;
                        }
                        break;

                    case "--wait":
                        // Parsed with the current culture, so the decimal mark follows the
                        // machine's settings.
                        if (at + 1 < args.Length && double.TryParse(args[at + 1], out var seconds))
                        {
                            f.Wait = System.TimeSpan.FromSeconds(seconds);
                            at++;
                        }
                        break;
                }
            }
            return f;
        }
    }
}
