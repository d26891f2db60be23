/*
 * Runs the pre-game room for Hokm, Pasur, Khabis and Shelem, where this player either keeps a
 * table or finds and joins one nearby. BuildTileRoom draws the table and its chairs, then picks
 * the finding or keeping layout by RoomKept, and installs a Ticker that calls TickRoom every
 * frame. TickRoom first tries an auto-join, then passes control to the tick of whichever game has
 * a kept room or a pending join. Keepers and joiners of Pasur and Khabis both end on a Task of
 * Cord: its lines are drained until a refusal or a deal arrives, and then the view moves to the
 * game. The _khabis*, _pasur* and _hall fields hold this state across ticks, and CloseHall clears
 * all of them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Quamevel.Hokm.Bots;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;
using Quamevel.Pasur.Core;
using Quamevel.Shelem.Core;
using HaftBots = Quamevel.HaftKhabis.Bots;
using PasurBots = Quamevel.Pasur.Bots;
using ShelemBots = Quamevel.Shelem.Bots;

namespace Quamevel.Hokm;

/// <summary>
/// The room the player stands in, before the game starts: the table's seats, the chairs at it, a code to speak or take, and
/// the tables found nearby.
/// </summary>
public partial class DoorView : Control
{
    /// <summary>
    /// Recomputed on every read from Chosen, so it follows whatever game the doorway currently has
    /// chosen.
    /// </summary>
    private static bool _khabisChosen => Chosen.Key == "khabis";

    /// <summary>Sit at a Khabis table by its address and wait on its answer.</summary>
    private void JoinAKhabisTable(System.Net.IPEndPoint where)
    {
        // Emptied first so that lines buffered during an earlier attempt are not passed on to the
        // new game.
        _khabisJoinHeard.Clear();
        // TickKhabisRoom polls this task on each tick; nothing here waits on it.
        _khabisJoining = KhabisRoom.Sit(where, Session.Name);
        Trouble("sat down: waiting for the keeper to deal");
    }

    /// <summary>Keep a Khabis table from the room: two, three or four players, and a match is entered when the host starts it.</summary>
    private void KeepAKhabisTable()
    {
        // Uses the player count and hand count the choice buttons stored before the call; an
        // exception from Open is caught and shown by KeepAHall.
        _khabisRoom = KhabisRoom.Open(Session.Name, _lanAllowed, Session.KhabisPlayers, _khabisRoomHands, 7787);
    }

    /// <summary>
    /// Before any room is kept, this falls back to the session's chosen count, so the chair layout
    /// previews that choice.
    /// </summary>
    int KhabisRoomPlayers => _khabisRoom?.Players ?? Session.KhabisPlayers;

    /// <summary>The chairs to draw for Khabis: two, three or four round the table according to how many to play.</summary>
    int[] KhabisRoomChairs => KhabisRoomPlayers == 2
        ? new[] { 0, 2 }
        : KhabisRoomPlayers == 3 ? new[] { 0, 1, 3 } : new[] { 0, 1, 2, 3 };

    /// <summary>
    /// Draws two rows of buttons just above the point over: players 2/3/4, and 3 or 5 hands
    /// beneath. Both rows start two button-steps left of over.X, so the two-button row sits under
    /// the first two of the three.
    /// </summary>
    void AddKhabisRoomChoices(Vector2 over)
    {
        Vector2 size = new(H * 0.13f, H * 0.055f);
        float gapRow = H * 0.01f;
        int letters = Mathf.RoundToInt(H * 0.022f);

        // The button whose value equals current is drawn as Main. Pressing one stores the value
        // and calls Show(Panel.Room) to rebuild the panel, which moves the highlight.
        void Choice(float y, int[] set, int current, Func<int, string> text, Action<int> wanted)
        {
            float x = over.X - 2 * (size.X + gapRow / 2);
            foreach (int n in set)
            {
                int value = n;
                Button b = Kit.Button(text(value), size, letters, value == current ? Kit.Kind.Main : Kit.Kind.Plain);
                b.Position = new Vector2(x, y);
                b.Pressed += () => { wanted(value); Show(Panel.Room); };
                AddChild(b);
                x += size.X + gapRow / 2;
            }
        }

        Choice(over.Y - 2 * (size.Y + gapRow), new[] { 2, 3, 4 }, Session.KhabisPlayers,
            players => Words.T("{0} players", players), players => Session.KhabisPlayers = players);
        // The hand count is kept only on this view, in _khabisRoomHands, until KeepAKhabisTable
        // reads it.
        Choice(over.Y - (size.Y + gapRow), new[] { 3, 5 }, _khabisRoomHands,
            hands => Words.T("{0} hands", hands), hands => _khabisRoomHands = hands);
    }

    /// <summary>Every breath of a Khabis room: the roster of seats, and, once a match is in it, the game going on there.</summary>
    void TickKhabisRoom()
    {
        // Keeper side: the room is polled for its roster, its trouble and its start.
        if (_khabisRoom is { } room)
        {
            IReadOnlyList<(string Name, string Portrait)> seats = room.Here;
            // Redraws only when the number of sitters changes. BuildTileRoom resets _hereShown to
            // -1, so the first tick after a rebuild always redraws.
            if (seats.Count != _hereShown)
            {
                _hereShown = seats.Count;
                foreach (Drawn chair in _chairs) chair.QueueRedraw();
                if (_roomCount != null)
                    _roomCount.Text = seats.Count >= room.Players
                        ? "everyone is here"
                        : Words.T("{0} of {1} here  ·  bots take the empty chairs", seats.Count, room.Players);
            }
            // Shown again on every tick for as long as the room reports trouble.
            if (room.Trouble is { } fault) Trouble(fault);

            // Once the match has started and the keeper's own seat cord is ready, the keeper drops
            // the room and becomes a joiner on that cord. The deal is then read on later ticks by
            // the code below.
            if (room.Started && room.Mine.IsCompletedSuccessfully)
            {
                _khabisRoom = null;
                _khabisJoinHeard.Clear();
                _khabisJoining = room.Mine;
            }
            return;
        }

        if (_khabisJoining is not { } joined) return;

        // A connection that failed or was cancelled ends the join with a message.
        if (joined.IsFaulted || joined.IsCanceled)
        {
            _khabisJoining = null;
            Trouble("the table did not answer: check the connection and try again");
            return;
        }
        // Still connecting; the next tick checks again.
        if (!joined.IsCompletedSuccessfully) return;

        Cord cord = joined.Result;
        string heard;
        // Drains the queued lines. A line starting "no " is a refusal: its remainder after those
        // three characters is shown and the cord is disposed. Every other line is buffered in
        // order.
        while (cord.TryTake(out heard))
        {
            if (heard.StartsWith("no ", StringComparison.Ordinal))
            {
                _khabisJoining = null;
                cord.Dispose();
                Trouble(heard[3..]);
                return;
            }
            _khabisJoinHeard.Add(heard);
            // Stops at the deal, so any later lines stay on the cord for the game view to read.
            if (heard.StartsWith("kdeal ", StringComparison.Ordinal)) break;
        }

        // The null check covers a drain in which TryTake produced no line.
        if (heard != null && heard.StartsWith("kdeal ", StringComparison.Ordinal))
        {
            _khabisJoining = null;
            // Gives the game view the cord and everything heard so far, including the deal,
            // through the static KhabisView.Next, before the scene change.
            KhabisView.Next = new KhabisWired(cord, _khabisJoinHeard.ToArray(),
                Launch.Said.Contains("--autoplay"));
            _listening.Cancel();
            GetTree().ChangeSceneToFile("res://scenes/Khabis.tscn");
        }
        else if (cord.Broke != null)
        {
            _khabisJoining = null;
            Trouble("the table did not answer: check the connection and try again");
        }
    }

    /// <summary>Stand up from a Khabis table this player kept or sat down at, without keeping the match it might have grown into.</summary>
    void CloseKhabisRoom()
    {
        // A pending join's cord is disposed whenever its task completes successfully, even after
        // this method has returned; a faulted or cancelled join is left alone.
        _khabisRoom?.Close();
        _khabisRoom = null;
        _khabisJoining?.ContinueWith(joined => joined.Result.Dispose(),
            TaskContinuationOptions.OnlyOnRanToCompletion);
        _khabisJoining = null;
    }

    /// <summary>Whether this player keeps a table of any game.</summary>
    bool RoomKept => _hall != null || _pasurRoom != null || _khabisRoom != null || _shelemRoom != null;

    /// <summary>
    /// Test flags. "--room-keep" keeps a table half a second after start. With "--room-start 3" it
    /// also starts that table 3 seconds later. A missing or unparsable number gives -1, and then
    /// nothing starts it. "--room-join" arms JoinTheFirstHeard.
    /// </summary>
    void RoomFromFlags(string[] args)
    {
        if (args.Contains("--room-keep"))
        {
            int index = Array.IndexOf(args, "--room-start");
            double after = index >= 0 && index + 1 < args.Length && double.TryParse(args[index + 1], out double seconds) ? seconds : -1;
            GetTree().CreateTimer(0.5).Timeout += () =>
            {
                Show(Panel.Room);
                KeepAHall();
                if (after >= 0)
                    GetTree().CreateTimer(after).Timeout += () =>
                    {
                        // Only the room that KeepAHall actually opened is non-null, so only that
                        // one starts.
                        _pasurRoom?.Start();
                        _khabisRoom?.Start();
                        _shelemRoom?.Start();
                        _hall?.Start();
                    };
            };
        }
        if (args.Contains("--room-join"))
        {
            _joinFirstHeard = true;
            GetTree().CreateTimer(0.5).Timeout += () => Show(Panel.Room);
        }
    }

    /// <summary>
    /// Runs on every tick. It does nothing unless armed and unless this player is neither keeping
    /// nor joining.
    /// </summary>
    void JoinTheFirstHeard()
    {
        if (!_joinFirstHeard || RoomKept
            || _pasurJoining != null || _khabisJoining != null || _shelemJoining != null) return;
        Nearby table = _found.Values.FirstOrDefault(table => table.Game == RoomGame);
        // Joins only a table whose Code is exactly four characters long. Until then the flag stays
        // set, so later ticks keep trying as tables are heard.
        if (table.Code is not { Length: 4 }) return;
        _joinFirstHeard = false;
        JoinHere(table.Where);
    }

    /// <summary>What game a room keeps: chosen arrives with the room itself, from whichever doorway it walked in at.</summary>
    static string RoomGame => _shelemChosen ? "shelem" : _khabisChosen ? "khabis" : _pasurChosen ? "pasur" : "hokm";

    /// <summary>
    /// Checks the games in the same order as RoomGame, so it joins the kind of table that the room
    /// lists.
    /// </summary>
    void JoinHere(System.Net.IPEndPoint where)
    {
        if (_shelemChosen) JoinAShelemTable(where);
        else if (_khabisChosen) JoinAKhabisTable(where);
        else if (_pasurChosen)
        {
            _pasurJoinHeard.Clear();
            _pasurJoining = PasurRoom.Sit(where, Session.Name);
            Trouble("sat down: waiting for the keeper to deal");
        }
        else Join(where);
    }

    /// <summary>
    /// Builds the whole room panel. Both shown counters go to -1, which makes the first TickRoom
    /// redraw the chairs and fill the list of tables.
    /// </summary>
    private void BuildTileRoom()
    {
        AddChild(Kit.Ground(Size, "room"));
        _chairs.Clear();
        _hereShown = -1;
        _foundShown = -1;

        // The table's centre sits a little below mid-screen. firstArea is its half-size, 1.66
        // times wider than it is tall.
        Vector2 center = new Vector2(W / 2f, H * 0.52f);
        Vector2 firstArea = new Vector2(H * 0.26f * 1.66f, H * 0.26f);
        AddChild(new Drawn
        {
            Position = center - firstArea, Size = firstArea * 2, MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, size) =>
            {
                // Scales y by size.Y/size.X so the circle becomes an ellipse spanning 94% of the
                // rectangle, then resets the transform.
                on.DrawSetTransform(size / 2, 0, new Vector2(1, size.Y / size.X));
                on.DrawCircle(Vector2.Zero, size.X * 0.47f, Kit.Paper);
                on.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            },
        });
        // The ring art is optional; without it only the painted ellipse shows.
        Texture2D ringArt = Tiles.Piece("ring");
        if (ringArt != null)
            AddChild(new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, Texture = ringArt,
                Position = center - firstArea, Size = firstArea * 2,
                StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = MouseFilterEnum.Ignore,
            });

        Vector2 small = new Vector2(H * 0.19f, H * 0.24f);
        float gap = H * 0.035f;
        // Places indexed by position: 0 below the table, 1 right, 2 above (reaching from near the
        // top edge down to the table), 3 left.
        Rect2[] places =
        {
            new Rect2(center.X - H * 0.095f, center.Y + firstArea.Y - H * 0.03f, H * 0.19f, H * 0.23f),
            new Rect2(center.X + firstArea.X + gap, center.Y - small.Y / 2, small),
            new Rect2(center.X - small.X / 2, H * 0.015f, small.X, center.Y - firstArea.Y - H * 0.03f),
            new Rect2(center.X - firstArea.X - gap - small.X, center.Y - small.Y / 2, small),
        };

        // Khabis uses 0 and 2 for two players (facing), and 0, 1 and 3 for three. Each chair draws
        // sitter number seat, not number index, so a three-player Khabis shows sitter 2 at the
        // left place.
        int[] seats = _khabisChosen ? KhabisRoomChairs : _pasurChosen ? new[] { 0, 2 } : new[] { 0, 1, 2, 3 };
        for (int seat = 0; seat < seats.Length; seat++)
        {
            int index = seats[seat];
            int placeIndex = seat;
            Drawn piece = new Drawn { Position = places[index].Position, Size = places[index].Size, MouseFilter = MouseFilterEnum.Ignore };
            piece.Paint = (on, size) => DrawChair(on, size, placeIndex);
            AddChild(piece);
            _chairs.Add(piece);
        }

        // Leaving through the door closes any table kept or joined.
        AddChild(Kit.Back(H, Safe, () => { CloseHall(); Show(Panel.Doors); }, "the door"));
        // The title's width runs from the back button to the top chair, so the two do not overlap.
        AddChild(Kit.Title("In this room", H, Safe, places[2].Position.X - Kit.BackAt(H, Safe).X - Kit.BackSize(H).X - H * Edge));

        // The middle area is 70% of the table's half-size, so its contents stay inside the
        // ellipse.
        _roomMiddle = new Control { Position = center - firstArea * 0.7f, Size = firstArea * 1.4f, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_roomMiddle);
        _trouble = Look.Text(string.Empty, new Rect2(0, H * 0.965f - 26, W, 26), Mathf.RoundToInt(H * 0.024f),
            Tiles.RedInk, HorizontalAlignment.Center, VerticalAlignment.Top);
        AddChild(_trouble);

        // The same panel serves both sides: RoomKept picks the layout, so a Show after keeping or
        // closing swaps it.
        if (!RoomKept) BuildFinding();
        else BuildKeeping();

        AddChild(new Ticker { Tick = TickRoom });
        // Listen starts only after the Ticker exists, so _found changes are picked up by TickRoom.
        Listen();
    }

    /// <summary>
    /// The find tables and join by code: tables in this room, one Text box and a button for a code, 'keep a table', whole-network.
    /// </summary>
    void BuildFinding()
    {
        // Relies on BuildTileRoom having created _roomMiddle before this call.
        Control middle = _roomMiddle!;
        Vector2 firstArea = middle.Size;
        int letters = Mathf.RoundToInt(H * 0.026f);

        middle.AddChild(Look.Text("tables in this room", new Rect2(0, 0, firstArea.X, letters * 1.5f),
            letters, Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Top,
            new FontVariation { BaseFont = Look.Serif, SpacingGlyph = 2 }));
        _tileTables = new VBoxContainer
        {
            Position = new Vector2(firstArea.X * 0.18f, letters * 1.8f), Size = new Vector2(firstArea.X * 0.64f, H * 0.20f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _tileTables.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.010f));
        middle.AddChild(_tileTables);
        ShowTileTables();

        Vector2 entry = new Vector2(firstArea.X * 0.2f, firstArea.Y - H * 0.075f);
        _code = Kit.Field(Words.T("code"), H, Mathf.RoundToInt(H * 0.034f), 4, LineEdit.VirtualKeyboardTypeEnum.Number);
        _code.Position = entry;
        _code.Size = new Vector2(firstArea.X * 0.27f, H * 0.068f);
        _code.Alignment = HorizontalAlignment.Center;
        // Pressing Enter in the field and pressing the button both lead to JoinByCode.
        _code.TextSubmitted += text => JoinByCode();
        middle.AddChild(_code);
        Button joinIt = Kit.Button("sit down", new Vector2(firstArea.X * 0.31f, H * 0.068f), Mathf.RoundToInt(H * 0.028f), Kit.Kind.Plain);
        joinIt.Position = entry + new Vector2(firstArea.X * 0.30f, 0);
        joinIt.Pressed += JoinByCode;
        middle.AddChild(joinIt);

        Button keepIt = Kit.Button("keep a table", new Vector2(H * 0.36f, Kit.Tall(H)), Mathf.RoundToInt(H * 0.034f), Kit.Kind.Main);
        keepIt.Position = new Vector2(W - Safe - H * 0.04f - keepIt.Size.X, H * 0.86f);
        keepIt.Pressed += KeepAHall;
        // Khabis and Shelem put their option rows above this button, anchored at its right edge.
        if (_khabisChosen)
            AddKhabisRoomChoices(new Vector2(keepIt.Position.X + keepIt.Size.X, keepIt.Position.Y - H * 0.065f));
        if (_shelemChosen)
            AddShelemRoomChoices(new Vector2(keepIt.Position.X + keepIt.Size.X, keepIt.Position.Y - H * 0.065f));
        AddChild(keepIt);
        _lan = new CheckBox
        {
            Text = "let the whole network in", ButtonPressed = _lanAllowed, MouseFilter = MouseFilterEnum.Stop,
        };
        _lan.AddThemeFontOverride("font", Look.Serif);
        _lan.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(H * 0.025f));
        _lan.AddThemeColorOverride("font_outline_color", Kit.TitleEdge);
        _lan.AddThemeConstantOverride("outline_size", Mathf.Max(2, Mathf.RoundToInt(H * 0.004f)));
        // The same colour in every state, so the label does not shift on hover, press or focus.
        foreach (string name in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_hover_pressed_color", "font_focus_color" })
            _lan.AddThemeColorOverride(name, Kit.OnNavy);
        // An empty focus box hides the focus outline.
        _lan.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        _lan.Size = new Vector2(keepIt.Size.X, H * 0.05f);
        _lan.Position = new Vector2(keepIt.Position.X + H * 0.02f, keepIt.Position.Y - H * 0.055f);
        // _lanAllowed is read only when a table is opened, so toggling after keeping does not
        // change the kept table.
        _lan.Toggled += on => _lanAllowed = on;
        AddChild(_lan);
    }

    /// <summary>The tables found nearby, right in the room: one button for each of the first three, or a word that there are none yet.</summary>
    void ShowTileTables()
    {
        // Does nothing before BuildFinding has created the container.
        if (_tileTables == null) return;
        foreach (Node old in _list) old.QueueFree();
        _list.Clear();
        // Records the count of all found tables, of every game. TickRoom compares against this
        // count, so the list is rebuilt only when that total changes.
        _foundShown = _found.Count;
        float width = _tileTables.Size.X;
        // Only tables of this room's game are listed, and at most the first three of them.
        Nearby[] all = _found.Values.Where(table => table.Game == RoomGame).ToArray();
        if (all.Length == 0)
        {
            Label empty = Look.Text("nobody is keeping one yet", new Rect2(0, 0, width, H * 0.05f),
                Mathf.RoundToInt(H * 0.028f), Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Top);
            empty.CustomMinimumSize = new Vector2(width, H * 0.05f);
            _tileTables.AddChild(empty);
            _list.Add(empty);
            return;
        }
        foreach (Nearby table in all.Take(3))
        {
            Button join = Kit.Button(Words.T("{0}'s table  ·  {1}", table.Name, table.Code),
                new Vector2(width, H * 0.065f), Mathf.RoundToInt(H * 0.026f), Kit.Kind.Plain);
            // Each button captures its own endpoint for its press handler.
            IPEndPoint where = table.Where;
            join.Pressed += () => JoinHere(where);
            _tileTables.AddChild(join);
            _list.Add(join);
        }
    }

    /// <summary>The same room from the keeper's side: the seats filling, the code to read out, start and close.</summary>
    void BuildKeeping()
    {
        Control middle = _roomMiddle!;
        Vector2 firstArea = middle.Size;
        int letters = Mathf.RoundToInt(H * 0.026f);
        int number = Mathf.RoundToInt(H * 0.085f);

        // Takes the code of the first kept room in the order Shelem, Khabis, Pasur, hall. _hall is
        // read without a check, so this relies on RoomKept having been true.
        string thecode = _shelemRoom?.Code ?? _khabisRoom?.Code ?? _pasurRoom?.Code ?? _hall.Code;
        Label code = Look.Text(thecode, new Rect2(0, 0, firstArea.X, number * 1.2f), number,
            Kit.PaperInk, HorizontalAlignment.Center, VerticalAlignment.Top, Look.Title(number));
        middle.AddChild(code);
        middle.AddChild(Look.Text("read it out, or they will find it in the room's list",
            new Rect2(0, number * 1.2f, firstArea.X, letters * 1.5f), letters, Tiles.InkSoft,
            HorizontalAlignment.Center, VerticalAlignment.Top));
        _roomCount = Look.Text(string.Empty, new Rect2(0, H * 0.235f, firstArea.X, letters * 1.5f),
            Mathf.RoundToInt(letters * 1.1f), Tiles.Ink, HorizontalAlignment.Center, VerticalAlignment.Top);
        middle.AddChild(_roomCount);

        Button start = Kit.Button("start", new Vector2(firstArea.X * 0.4f, Kit.Tall(H) * 0.9f), Mathf.RoundToInt(H * 0.034f), Kit.Kind.Main);
        start.Position = new Vector2(firstArea.X * 0.30f, H * 0.285f);
        // Calls Start on all four; only the room that exists is non-null.
        start.Pressed += () => { _hall?.Start(); _pasurRoom?.Start(); _khabisRoom?.Start(); _shelemRoom?.Start(); };
        middle.AddChild(start);

        // The partner-middle rule exists only for the Hokm hall. Its label is rewritten in place
        // rather than by rebuilding the panel.
        if (_hall is { } hall)
        {
            Button middleRule = Kit.Button(PartnerMiddleLabel(hall.PartnersMiddle), new Vector2(H * 0.4f, Kit.Tall(H) * 0.8f),
                Mathf.RoundToInt(H * 0.026f), Kit.Kind.Plain);
            middleRule.Position = new Vector2(Safe + H * 0.04f, H * 0.88f);
            middleRule.Pressed += () => { hall.PartnersMiddle = !hall.PartnersMiddle; middleRule.Text = PartnerMiddleLabel(hall.PartnersMiddle); };
            AddChild(middleRule);
        }

        Button leave = Kit.Button("close the table", new Vector2(H * 0.32f, Kit.Tall(H) * 0.8f), Mathf.RoundToInt(H * 0.028f), Kit.Kind.Plain);
        leave.Position = new Vector2(W - Safe - H * 0.04f - leave.Size.X, H * 0.88f);
        // After closing, RoomKept is false, so the rebuilt room shows the finding layout.
        leave.Pressed += () => { CloseHall(); Show(Panel.Room); };
        AddChild(leave);
    }

    /// <summary>
    /// Opens one table for the chosen game, checked in the same order as RoomGame, passing the same
    /// 7787 to each Open. A failure is shown as trouble instead of rebuilding.
    /// </summary>
    private void KeepAHall()
    {
        try
        {
            if (_shelemChosen) KeepAShelemTable();
            else if (_khabisChosen) KeepAKhabisTable();
            else if (_pasurChosen) _pasurRoom = PasurRoom.Open(Session.Name, _lanAllowed, 7787);
            else _hall = Hall.Open(Session.Name, _lanAllowed, 7787);
            Show(Panel.Room);
        }
        catch (Exception e)
        {
            Trouble(e, NotJustNow);
        }
    }

    /// <summary>
    /// Closes every kind of table and pending join, so it is safe to call whichever game was
    /// chosen. A Pasur join's cord is disposed once it connects, as in CloseKhabisRoom.
    /// </summary>
    private void CloseHall()
    {
        _hall?.Close();
        _hall = null;
        _pasurRoom?.Close();
        _pasurRoom = null;
        _pasurJoining?.ContinueWith(joined => joined.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
        _pasurJoining = null;
        CloseKhabisRoom();
        CloseShelemRoom();
    }

    /// <summary>
    /// Every breath of the screen itself: the tables found nearby coming in or being traded for other ones, the chairs at the
    /// table refilling, and a deal arriving on the cord the player kept from joining.
    /// </summary>
    void TickRoom(double delta)
    {
        // The auto-join check runs before the dispatch. Each game's tick then returns early, so
        // only one of them runs on each frame.
        JoinTheFirstHeard();
        if (_shelemRoom != null || _shelemJoining != null) { TickShelemRoom(); return; }
        if (_khabisRoom != null || _khabisJoining != null) { TickKhabisRoom(); return; }
        if (_pasurRoom != null || _pasurJoining != null) { TickPasurRoom(); return; }
        // The Hokm hall is ticked here. With nothing kept or joined, the list of tables is
        // refreshed when the found count has changed.
        if (_hall is { } hall)
        {
            // The kept table's Update runs on every frame while the room is shown.
            hall.Table.Update(delta);
            IReadOnlyList<(string Name, string Portrait)> onChairs = hall.Here;
            if (onChairs.Count != _hereShown)
            {
                _hereShown = onChairs.Count;
                foreach (Drawn chair in _chairs) chair.QueueRedraw();
                if (_roomCount != null) _roomCount.Text = onChairs.Count >= 4
                    ? "everyone is here"
                    : Words.T("{0} of 4 here  ·  bots take the empty chairs", onChairs.Count);
            }
            if (hall.Trouble is { } fault) Trouble(fault);
            // On start, the table moves to Session.Source and _hall is cleared, so a later
            // CloseHall will not close the running match.
            if (hall.Started)
            {
                Session.Source = hall.Table;
                _hall = null;
                Walk();
            }
        }
        else if (_found.Count != _foundShown) ShowTileTables();
    }

    /// <summary>One of the chairs at the table: the sitter's portrait in its frame, or an initial when there is none, and the name on a plaque below; an empty chair is drawn faint.</summary>
    private void DrawChair(CanvasItem on, Vector2 size, int place)
    {
        // Place 0 is always this player, from Session, whatever sits first in the room's roster. A
        // joiner has no kept room, so here is null and every other chair is empty.
        bool mine = place == 0;
        IReadOnlyList<(string Name, string Portrait)>? here = _shelemRoom?.Here ?? _khabisRoom?.Here ?? _pasurRoom?.Here ?? _hall?.Here;
        string who = mine ? Session.Name : here is not null && place < here.Count ? here[place].Name : null;
        Texture2D me = mine
            ? FaceArt.Of(FaceArt.Mine)
            : here is not null && place < here.Count
                ? FaceArt.Of(here[place].Portrait is { Length: > 0 } art ? art : Tiles.PortraitFor(who))
                : null;
        Texture2D frame = Tiles.Piece(mine ? "round-frame" : "portrait-frame");
        Texture2D plaque = Tiles.Piece(mine ? "my-plaque" : "name-plaque");
        // If the art is missing, nothing is drawn in the chair.
        if (frame == null || plaque == null) return;
        bool empty = who == null;
        float frameAspect = (float)frame.GetWidth() / frame.GetHeight();
        float plaqueAspect = (float)plaque.GetWidth() / plaque.GetHeight();
        float plaqueWidth = mine ? 0.85f : 0.82f;
        // The side is chosen so the frame plus the 60% of the plaque hanging below it fits the
        // height. Example: frameAspect 0.75, plaqueAspect 4 and width 0.82 give a divisor of 1.333
        // + 0.123 = 1.456. For a size of (100, 200), 200/1.456 = 137.4, so the side is min(100,
        // 137.4) = 100.
        float side = Mathf.Min(size.X, size.Y / (1 / frameAspect + plaqueWidth * 0.6f / plaqueAspect));
        Vector2 drawSize = new Vector2(side, side / frameAspect);
        Vector2 origin = new Vector2((size.X - side) / 2, 0);
        // An empty chair is drawn at 45% alpha, and every chair is multiplied by Night.Painted.
        Color tint = (empty ? new Color(1, 1, 1, 0.45f) : Colors.White) * Night.Painted;
        on.DrawTextureRect(frame, new Rect2(origin, drawSize), false, tint);

        Vector2 centre = origin + (mine ? Tiles.RoundWindowCentre : Tiles.TallWindowCentre) * drawSize;
        Vector2 radii = mine ? new Vector2(side, side) * 0.455f : Tiles.TallWindowRadii * drawSize;
        if (me != null) Tiles.DrawInOval(on, me, centre, radii);
        else Tiles.DrawInitial(on, centre, radii, who ?? string.Empty, empty);
        Tiles.DrawWindowEdge(on, centre, radii);

        float plaqueSide = side * plaqueWidth;
        Vector2 plaqueSize = new Vector2(plaqueSide, plaqueSide / plaqueAspect);
        // The plaque overlaps the bottom 40% of its height with the frame.
        on.DrawTextureRect(plaque, new Rect2((size.X - plaqueSide) / 2, drawSize.Y - plaqueSize.Y * 0.4f, plaqueSide, plaqueSize.Y),
            false, tint);
        // A keeper sees unfilled chairs as waiting; a finder sees them as empty.
        string label = who ?? Words.T(RoomKept ? "waiting" : "empty");
        // The font size drops one step at a time until the label fits within 72% of the plaque,
        // but it never goes below 9.
        int letters = Mathf.RoundToInt(plaqueSize.Y * 0.42f);
        while (letters > 9 && Look.Serif.GetStringSize(label, HorizontalAlignment.Left, -1, letters).X > plaqueSide * 0.72f) letters--;
        on.DrawString(Look.Serif, new Vector2((size.X - plaqueSide) / 2, drawSize.Y - plaqueSize.Y * 0.4f + plaqueSize.Y * 0.5f + letters * 0.34f),
            label, HorizontalAlignment.Center, plaqueSide, letters, empty ? Tiles.DayInkSoft : Tiles.DayInk);
    }

    /// <summary>
    /// Works the same way as TickKhabisRoom, but with a fixed two seats, a deal line that starts
    /// "pdeal ", and a hand-off through ToARoomPasurTable instead of a scene loaded here.
    /// </summary>
    private void TickPasurRoom()
    {
        if (_pasurRoom is { } room)
        {
            IReadOnlyList<(string Name, string Portrait)> seats = room.Here;
            if (seats.Count != _hereShown)
            {
                _hereShown = seats.Count;
                foreach (Drawn chair in _chairs) chair.QueueRedraw();
                if (_roomCount != null)
                    _roomCount.Text = seats.Count >= 2
                        ? "everyone is here"
                        : Words.T("{0} of 2 here  ·  a bot takes the empty chair", seats.Count);
            }
            if (room.Trouble is { } fault) Trouble(fault);

            if (room.Started && room.Mine.IsCompletedSuccessfully)
            {
                _pasurRoom = null;
                _pasurJoinHeard.Clear();
                _pasurJoining = room.Mine;
            }
            return;
        }

        if (_pasurJoining is not { } joined) return;

        if (joined.IsFaulted || joined.IsCanceled)
        {
            _pasurJoining = null;
            Trouble("the table did not answer: check the connection and try again");
            return;
        }
        if (!joined.IsCompletedSuccessfully) return;

        Cord cord = joined.Result;
        string heard;
        while (cord.TryTake(out heard))
        {
            if (heard.StartsWith("no ", StringComparison.Ordinal))
            {
                _pasurJoining = null;
                cord.Dispose();
                Trouble(heard[3..]);
                return;
            }
            _pasurJoinHeard.Add(heard);
            if (heard.StartsWith("pdeal ", StringComparison.Ordinal)) break;
        }

        if (heard != null && heard.StartsWith("pdeal ", StringComparison.Ordinal))
        {
            _pasurJoining = null;
            ToARoomPasurTable(cord, _pasurJoinHeard.ToArray());
        }
        else if (cord.Broke != null)
        {
            _pasurJoining = null;
            Trouble("the table did not answer: check the connection and try again");
        }
    }
}
