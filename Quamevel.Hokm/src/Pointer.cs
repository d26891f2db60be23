using Godot;

namespace Quamevel.Hokm;

/// <summary>What the mouse looks like here: the painted cursors instead of the system's.</summary>
public static class Pointer
{
    const string StillMark = "pointer_still";

    // Each painted picture and the Godot shapes it stands for; some pictures serve more than one shape.
    static readonly (string Name, Input.CursorShape[] These)[] Sheet =
    {
        ("arrow", new[] { Input.CursorShape.Arrow }),
        ("point", new[] { Input.CursorShape.PointingHand }),
        ("hold", new[] { Input.CursorShape.Drag, Input.CursorShape.CanDrop }),
        ("text", new[] { Input.CursorShape.Ibeam }),
        ("no", new[] { Input.CursorShape.Forbidden }),
        ("wait", new[] { Input.CursorShape.Wait, Input.CursorShape.Busy }),
        ("more", new[] { Input.CursorShape.Help }),
    };

    static bool _opened;

    /// <summary>
    /// Installs the painted cursors, once, and gives buttons a pointing hand.
    /// </summary>
    public static void Open()
    {
        if (_opened)
        {
            return;
        }

        _opened = true;

        // Buttons still on the plain arrow get a pointing hand, unless they were marked still.
        if (Engine.GetMainLoop() is SceneTree scene)
        {
            scene.NodeAdded += node =>
            {
                // Only buttons still on the arrow change, so a shape set in the scene is kept;
                // this runs for every node added from here on.
                if (node is BaseButton button && button.MouseDefaultCursorShape == Control.CursorShape.Arrow
                    && !button.HasMeta(StillMark))
                {
                    button.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
                }
            };
        }

        // The button hook is set up before this check, so buttons get the hand even where painted
        // cursors can't be set.
        if (!DisplayServer.HasFeature(DisplayServer.Feature.CustomCursorShape))
        {
            return;
        }

        var size = Size();
        foreach (var (name, these) in Sheet)
        {
            // A picture missing at this size is skipped, and its shapes keep the system cursor.
            var image = Tiles.Cursor($"{name}-{size}")?.GetImage();
            if (image == null)
            {
                continue;
            }

            // A cursor needs plain RGBA8 bytes without mipmaps.
            if (image.IsCompressed())
            {
                image.Decompress();
            }

            image.ClearMipmaps();
            image.Convert(Image.Format.Rgba8);

            // The tip is measured after the conversion, so the alpha reads the same whatever
            // format the picture came in.
            var tip = Tip(name, image);
            foreach (var shape in these)
            {
                Input.SetCustomMouseCursor(image, shape, tip);
            }
        }
    }

    /// <summary>Marks a button to keep the plain arrow rather than a pointing hand.</summary>
    public static void Still(Control button)
    {
        button.SetMeta(StillMark, true);
        button.MouseDefaultCursorShape = Control.CursorShape.Arrow;
    }

    /// <summary>The face of something under the pointer lifts a little, a twentieth of its height.</summary>
    public static void Drift(Control face) => face.Position = new Vector2(0, -face.Size.Y * 0.05f);

    /// <summary>The face settles back when the pointer leaves.</summary>
    public static void Settle(Control face) => face.Position = Vector2.Zero;

    /// <summary>If the button was marked to keep the plain arrow.</summary>
    public static bool IsStill(Control button)
    {
        return button.HasMeta(StillMark);
    }

    static int Size()
    {
        // The cursor size follows the screen's dpi.
        var ground = DisplayServer.ScreenGetDpi() / 96f;
        // The dpi over 96 gives the scale: below 1.25 gives 40 pixels, below 1.75 gives 60, and
        // anything above gives 80. 144 dpi is 1.5, so 60.
        return ground < 1.25f ? 40 : ground < 1.75f ? 60 : 80;
    }

    // Where the click lands in each picture.
    static Vector2 Tip(string name, Image image)
    {
        var width = image.GetWidth();
        var height = image.GetHeight();

        if (name == "arrow" || name == "more")
        {
            // The first solid pixel along the diagonals from the top-left corner.
            for (var step = 0; step < width + height; step++)
            {
                // Walks one diagonal, where x + y equals step, from its right end toward the left
                // edge, staying inside the picture.
                for (var i = Mathf.Min(step, width - 1); i >= 0 && step - i < height; i--)
                {
                    if (image.GetPixel(i, step - i).A > 0.5f)
                    {
                        return new Vector2(i, step - i);
                    }
                }
            }
        }

        if (name == "point")
        {
            // The middle of the topmost solid row, nudged down by a twentieth of the height.
            for (var y = 0; y < height; y++)
            {
                var left = -1;
                var right = -1;
                for (var x = 0; x < width; x++)
                {
                    if (image.GetPixel(x, y).A > 0.5f)
                    {
                        left = left < 0 ? x : left;
                        right = x;
                    }
                }

                if (left >= 0)
                {
                    // For a 60-pixel picture whose top solid row runs from x 20 to x 30 at y 2,
                    // the tip is (25, 5); the row is clamped to the last one.
                    return new Vector2((left + right) / 2, Mathf.Min(y + height / 20, height - 1));
                }
            }
        }

        // Anything else clicks at the picture's middle.
        return new Vector2(width / 2, height / 2);
    }
}
