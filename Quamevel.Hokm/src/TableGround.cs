using Godot;

namespace Quamevel.Hokm;

/// <summary>The table's own art, as it is measured on the sheet it was drawn on.</summary>
public static class TableGround
{
    /// <summary>The sheet the table's art is drawn and measured on.</summary>
    public static Vector2 Dimensions => new(1920, 1080);

    /// <summary>The badge on the table's near edge.</summary>
    public static Texture2D Badge => Tiles.Piece("badge");

    /// <summary>A piece of the art, by where it stands on the sheet and its size there.</summary>
    public static Rect2 At(int x, int y, int wide, int high) => new(x, y, wide, high);
}
