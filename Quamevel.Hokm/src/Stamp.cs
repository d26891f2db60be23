using System.Globalization;
using Godot;

namespace Quamevel.Hokm;

/// What this build says of itself: its version, its number, the store it was
/// made for and the site's key. Each is the plain value the build carries, and
/// empty (or zero) where the build was given none.
public static class Stamp
{
    /// The version the project was given (application/config/version).
    public static string Version => ProjectSettings.GetSetting("application/config/version", "").AsString();

    /// The build's number: the build part of the assembly's version, zero where none was set.
    public static int Number => Mathf.Max(0, typeof(Stamp).Assembly.GetName().Version?.Build ?? 0);

    /// The number as it is written where no version is given.
    public static string Build => Number.ToString(CultureInfo.InvariantCulture);

    /// The store this build was made for; empty for none.
    public static string Store => string.Empty;

    /// The site's key this build carries; empty for none.
    public static string SiteKey => string.Empty;

    /// The version or the number, small in the lower corner of a screen of <paramref name="size"/>.
    public static Label Corner(Vector2 size)
    {
        int font = Mathf.Max(9, Mathf.RoundToInt(size.Y * 0.016f));
        var label = new Label
        {
            Text = Version.Length > 0 ? Version : Build,
            Position = new Vector2(size.X * 0.5f, size.Y - font * 1.8f),
            Size = new Vector2(size.X * 0.49f, font * 1.6f),
            HorizontalAlignment = HorizontalAlignment.Right,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled,
            Modulate = new Color(1, 1, 1, 0.45f),
        };
        label.AddThemeFontSizeOverride("font_size", font);
        return label;
    }
}
