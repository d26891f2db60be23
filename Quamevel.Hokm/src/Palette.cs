using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// A skin's ink colours, read from the <c>colours</c> section of its
/// palette.cfg; whatever is missing or unreadable falls to <see cref="Painted"/>.
/// </summary>
public sealed record Palette(Color Paper, Color Gold, Color Ink, Color Lapis, Color Crimson)
{
    /// <summary>The built-in colours.</summary>
    public static readonly Palette Painted = new(
        new Color("f4ecd8"),
        new Color("bf9b4a"),
        new Color("2b2b2b"),
        new Color("1d3b6e"),
        new Color("a81f1f"));

    public static Palette Of(string skin)
    {
        if (skin.Length == 0)
        {
            return Painted;
        }

        var file = new ConfigFile();
        if (file.Load($"res://assets/skins/{skin}/palette.cfg") != Error.Ok)
        {
            return Painted;
        }

        // Each colour falls back on its own, so a palette.cfg with only some keys, or bad colour
        // text, still gives a full palette.
        return new Palette(
            Read("paper", Painted.Paper),
            Read("gold", Painted.Gold),
            Read("ink", Painted.Ink),
            Read("lapis", Painted.Lapis),
            Read("crimson", Painted.Crimson));

        // An unparsable value returns the default through FromString's fallback argument.
        Color Read(string key, Color otherwise) =>
            Color.FromString(file.GetValue("colours", key, otherwise.ToHtml(false)).AsString(), otherwise);
    }
}
