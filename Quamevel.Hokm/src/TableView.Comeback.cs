using Godot;
using System;
using System.Linq;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

/// <summary>
/// Draws one deal at the table and brings the player back to a kept game
/// when the connection drops.
/// </summary>
public partial class TableView : Control
{
    ITableSource _source;
    bool _looking;                // the table on its dims, the world showing
    ColorRect _dim;               // the falling dims, the seats showing over them
    const float SignWords = 0.58f;
    public const string GameIsOver = "that game is over"; // the door's word when no game is being kept
    WiredTable _comeback;         // dialling a kept game's hub
    double _sinceLetGo;           // since it was last known to be unheld
    bool _dialled;                // a connection has been opened for it
    bool _afresh;                 // a second connection is dialled for the kept game while the old one still works
    bool Lost => _source is WiredTable { Dropped: true, OfTheHouse: true };
    Choice _asking;               // a rewind's question, its single owner here
    Control _lost;               // the stand-in's wall
    static bool _rehearsed;       // the drills are set once a run
    double _hold;                 // how long a dropped game waits before a second
                                  // connection is dialled; --hold sets it

    void Rehearse()
    {
        // Drills the player cannot reach by hand, read off the command line:
        // --hold sets the wait before a dropped game is dialled again,
        // --drop cuts the connection after the given seconds, and --afresh
        // dials a second connection after the given seconds while the old
        // one still works. The drop and afresh drills are set once a run.
        double? Said(string flag)
        {
            var i = Array.IndexOf(Launch.Said, flag);
            return i >= 0 && i + 1 < Launch.Said.Length
                && double.TryParse(Launch.Said[i + 1], out var v) ? v : (double?)null;
        }
        // The flag is set only when --drop or --afresh is given; with neither, --hold is read
        // again on each call.
        if (_rehearsed) return;
        _hold = Said("--hold") ?? 0;
        {
            var at = Said("--drop");
            if (at is { } sooner)
            {
                _rehearsed = true;
                GetTree().CreateTimer(sooner).Timeout += () =>
                {
                    GD.Print("the connection is cut");
                    (_source as WiredTable)?.Cut();
                };
            }
        }
        {
            var at = Said("--afresh");
            if (at is { } sooner)
            {
                _rehearsed = true;
                GetTree().CreateTimer(sooner).Timeout += () =>
                {
                    GD.Print("a new connection is dialled with the old one working");
                    _afresh = true;
                };
            }
        }
    }

    bool StepBack()
    {
        WayOut();
        return true;       // the step took it
    }

    // Dialling the kept game's hub and deciding where it is at: at the
    // table again, back at the door, or with nobody for it.
    void ComeBack(double delta)
    {
        // a chair handed to another device is told so and sent to the door
        if (_source is WiredTable own && own.MovedTo is (var deviceHost, var deviceSilk))
        {
            GD.Print("the chair moved to another device: to the door");
            own.Leave();
            Session.DoorSays = Words.T("the game moved to your {0}", WiredTable.DeviceWords(deviceHost, deviceSilk));
            ToTheDoor();
            return;
        }
        // the stand-in's wall holds while the line is away and leaves the
        // moment it is sat back down; it sits over whatever the player had
        // open, and the rewind's question comes back to its back so the
        // answer buttons are the ones on top
        ShowLost(Lost);
        // Keeping the wall as the last child keeps it drawn over whatever the player had open,
        // including panels added after it was built.
        if (_lost != null && _lost.GetIndex() != GetChildCount() - 1)
            MoveChild(_lost, -1);
        if (_asking != null)
        {
            // A question freed elsewhere leaves a dead reference here; it is dropped rather than
            // moved, since MoveChild on a freed node would fail.
            if (!GodotObject.IsInstanceValid(_asking) || _asking.IsQueuedForDeletion())
                _asking = null;
            else if (_asking.GetIndex() != GetChildCount() - 1)
                MoveChild(_asking, -1);
        }
        // Only a wired table kept by the house is redialled; any other source stays as it is after
        // the wall has been shown.
        if (_source is not WiredTable kept || !kept.OfTheHouse)
            return;
        if (_comeback == null)
        {
            // a second connection is dialled only once the line has dropped,
            // or when the afresh drill asks for it during play; the first dial
            // waits the hold out, later ones wait three seconds apart
            if (!kept.Dropped && !(_afresh && kept.InPlay)) return;
            _sinceLetGo += delta;
            // The timer runs only while a redial is wanted, and it is reset on each dial, so later
            // tries come three seconds after the last one ended.
            if (_dialled && _sinceLetGo < 3) return;
            // With no --hold given the wait is zero, and the first redial goes out on the first
            // frame after the drop.
            if (!_dialled && _sinceLetGo < _hold) return;
            _dialled = true;
            _sinceLetGo = 0;
            _comeback = Keeper.Online(Session.Server, Session.Name, Session.Secret);
            _comeback.DialledToComeBack = true;
            // A cup the hub called the chair to comes before the cup the kept table was already
            // for; with neither, the redial asks for the player's own game.
            if (kept.CalledTo is (var calledTo, _)) _comeback.ForCup = calledTo;
            else if (kept.ForCup is { } theirs) _comeback.ForCup = theirs;
            else _comeback.ForOwn = true;
            return;
        }
        // The new connection is advanced from here by hand, so it runs only while this view is
        // updating it.
        _comeback.Update(delta);
        if (_comeback.BackAtTable)
        {
            GD.Print("sat back at the table");
            // The old table is hung up before the session takes the new one, so the reloaded scene
            // finds only the connection that sat back down.
            kept.Leave();
            Session.Source = _comeback;
            _comeback = null;
            GetTree().ChangeSceneToFile("res://scenes/Table.tscn");
        }
        else if (Newer.Must)
        {
            // a build the hub keeps out: both connections are hung up and the
            // player is taken to the door
            GD.Print("this build is kept out: to the door");
            _comeback.Leave();
            _comeback = null;
            kept.Leave();
            ToTheDoor();
        }
        else if (_comeback.GreetedAtTheDoor)
        {
            // the hub's word that no game is kept for this chair
            _comeback.Leave();
            _comeback = null;
            _sinceLetGo = 0;
            // Clearing afresh ends the drill after one answer, so a line that still works is not
            // dialled again.
            _afresh = false;
            // While the old line still works, the door's answer only ends the drill and the player
            // stays at the table.
            if (!kept.Dropped) return;
            GD.Print("no game is being kept: to the door");
            kept.Leave();
            Session.DoorSays = GameIsOver;
            ToTheDoor();
        }
        else if (_comeback.HungUp)
        {
            // the sitting never sat down: dial again later
            _comeback.Leave();
            _comeback = null;
            _sinceLetGo = 0;
        }
    }

    // The stand-in's wall over a dropped game: one sign and a way out, built
    // once and rebuilt when the view's size changes
    void ShowLost(bool lost)
    {
        if (!lost)
        {
            if (_lost == null) return;
            // QueueFree removes the wall at the end of the frame, but the field is cleared now so
            // the next call builds afresh.
            _lost.QueueFree();
            _lost = null;
            // The dims stay up when the game is over or the world is being looked at, since both
            // of those also show them.
            _dim.Visible = _source.GameOver || _looking;
            return;
        }
        // Rebuilding on any change of size keeps the sign and button laid out for the current
        // view.
        if (_lost != null && _lost.Size == Size) return;   // the size has not moved: the wall stands as built
        _lost?.QueueFree();
        var h = Size.Y;
        _lost = new Control { Size = Size, MouseFilter = MouseFilterEnum.Ignore, ZIndex = 60 };
        AddChild(_lost);
        var width = Mathf.Min(Size.X * .56f, h * .8f);
        _lost.AddChild(Look.Text("the connection went: coming back to your table. a stand-in plays your cards meanwhile",
            new Rect2((Size.X - width) / 2, h * .4f, width, h * .16f), Mathf.RoundToInt(h * .036f), Tiles.Cream,
            HorizontalAlignment.Center, VerticalAlignment.Center));
        var sign = new Vector2(h * .26f, h * .07f);
        var door = Tiles.On ? Kit.Button("the door", sign, Mathf.RoundToInt(h * .03f), Kit.Kind.Plain)
            : Look.Ghost("the door", Mathf.RoundToInt(h * .028f), false);
        door.Size = sign;
        door.Position = new Vector2((Size.X - sign.X) / 2, h * SignWords);
        // The door button leaves the table through Leave, which is a different path from
        // StepBack's WayOut.
        door.Pressed += (System.Action)Leave;
        _lost.AddChild(door);
        _dim.Visible = true;
    }

}
