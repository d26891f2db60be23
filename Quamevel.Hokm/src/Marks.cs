using Godot;

namespace Quamevel.Hokm;

/// <summary>The marks laid over the table by the game's own calls.</summary>
public static class Marks
{
    /// <summary>The rosette: the kit's sun, as the panels turn it.</summary>
    public static Texture2D Rosette => Tiles.Kit("sun");
}
