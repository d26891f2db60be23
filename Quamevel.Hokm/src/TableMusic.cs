using System;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The music at a table: the small player beside the way out, shown while the table lets it be,
/// whose notes open the full player and whose full player folds back into the small one.
/// </summary>
public partial class TableMusic : Control
{
    private readonly Func<TableLayout> _layout;
    private readonly Func<bool> _shown;
    private MusicPlayer _player;
    private bool _full;

    /// <summary>Whether the full player is open from the start.</summary>
    public bool Opened { get; init; }

    public TableMusic(Func<TableLayout> layout, Func<bool> shown)
    {
        _layout = layout;
        _shown = shown;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Ready()
    {
        _full = Opened;
        Lay();
    }

    public override void _Process(double delta)
    {
        bool shown = _shown();
        if (Visible != shown) Visible = shown;
        // The table may lay itself after the music is added, so the player waits for the layout.
        if (_player == null) Lay();
        else if (_layout() is { } layout) _player.Position = At(layout);
    }

    private void Lay()
    {
        var layout = _layout();
        if (layout == null) return;
        _player?.QueueFree();
        var exit = layout.ExitButton;
        _player = _full
            ? MusicPlayer.Make(MusicPlayer.Place.Table, GetViewportRect().Size, () => { _full = false; Lay(); }, over: true)
            : MusicPlayer.MakeMini(MusicPlayer.Place.Table, exit.Size.Y, () => { _full = true; Lay(); });
        _player.Position = At(layout);
        AddChild(_player);
    }

    /// <summary>Beside the way out, at its top.</summary>
    private static Vector2 At(TableLayout layout)
    {
        var exit = layout.ExitButton;
        return new Vector2(exit.End.X + layout.Safe * 0.5f, exit.Position.Y);
    }
}
