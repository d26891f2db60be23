using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// Keeps the root window's content scaling fitted to the table.
/// </summary>
public static class Shape
{
    /// <summary>
    /// 4/3 as a float; also the ratio the taller size is derived by.
    /// </summary>
    private const float Tallest = 1.3333334f;

    private static bool _held;

    /// <summary>
    /// Pins the root window's content scaling to the table, once: applied
    /// now, and again, deferred, whenever the root window is resized.
    /// Safe to call from a scene's own <c>_Ready</c>; later calls do nothing.
    /// </summary>
    public static void Hold(Node node)
    {
        // The handler is connected only once; a second call would add another.
        if (_held)
        {
            return;
        }
        _held = true;
        var root = node.GetTree().Root;
        var designed = root.ContentScaleSize;
        // Width over 4:3 gives the taller height, so a designed width of 1280 gives 960.
        var tallest = new Vector2I(designed.X, Mathf.RoundToInt(designed.X / Tallest));

        void Apply()
        {
            var size = root.Size;
            // A minimised or zero-height window would divide by zero below.
            if (size.Y <= 0)
            {
                return;
            }
            // Narrower than 4:3 keeps the taller size; otherwise expand at the
            // designed size. Only changed values are written back.
            bool portrait = (float)size.X / size.Y < Tallest;
            var aspect = portrait ? Window.ContentScaleAspectEnum.Keep : Window.ContentScaleAspectEnum.Expand;
            var scaleSize = portrait ? tallest : designed;
            if (root.ContentScaleAspect != aspect)
            {
                root.ContentScaleAspect = aspect;
            }
            if (root.ContentScaleSize != scaleSize)
            {
                root.ContentScaleSize = scaleSize;
            }
        }

        // Deferred so the scaling is rewritten after the resize has settled, not from inside the
        // signal.
        root.SizeChanged += () =>
        {
            Callable.From(Apply).CallDeferred();
        };

        Apply();
    }
}
