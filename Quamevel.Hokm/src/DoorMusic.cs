using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The door's music: the small player standing at the bottom row, whose notes open the full
/// player above it, and whose full player folds back into the small one.
/// </summary>
public partial class DoorMusic : Control
{
    private readonly Vector2 _screen;
    private MusicPlayer _shown;

    /// <summary>The small player's lower left corner.</summary>
    public Vector2 From { get; init; }

    /// <summary>The small player's height.</summary>
    public float Tall { get; init; }

    public DoorMusic(Vector2 screen)
    {
        _screen = screen;
        Size = screen;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Ready() => Small();

    private void Small()
    {
        _shown?.QueueFree();
        _shown = MusicPlayer.MakeMini(MusicPlayer.Place.Door, Tall, Full);
        _shown.Position = From - new Vector2(0, Tall);
        AddChild(_shown);
    }

    private void Full()
    {
        _shown?.QueueFree();
        _shown = MusicPlayer.Make(MusicPlayer.Place.Door, _screen, Small, over: true);
        _shown.Position = From - new Vector2(0, _shown.Size.Y);
        AddChild(_shown);
    }
}
