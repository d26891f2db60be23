using System;
using Godot;

namespace Quamevel.Hokm;

public static class Night
{
    public static readonly Color Veil = new(0.02f, 0.035f, 0.09f, 0.55f);
    public static readonly Color TableVeil = new(0.02f, 0.035f, 0.09f, 0.7f);

    /// <summary>
    /// What the player chose: light, dark, or whatever the device uses.
    /// </summary>
    public enum Way { Light, Dark, Phone }

    /// <summary>
    /// What the player chose about the dark, kept in the session's theme.
    /// </summary>
    public static Way Chosen
    {
        // Anything other than "light" or "dark", including an empty theme, means following the
        // device.
        get => Session.Theme switch { "light" => Way.Light, "dark" => Way.Dark, _ => Way.Phone };
        private set => Session.Theme = value switch { Way.Light => "light", Way.Dark => "dark", _ => string.Empty };
    }

    private static bool? _on;
    /// <summary>
    /// The answer is worked out once and kept until Changed or Flip clears it.
    /// </summary>
    public static bool On { get => _on ?? (bool)(_on = Reckon()); }

    private static bool Reckon()
    {
        string[] said = Launch.Said;
        // Command-line flags come before the saved choice, and --dark wins if both flags are
        // given.
        if (Array.IndexOf(said, "--dark") >= 0) return true;
        if (Array.IndexOf(said, "--light") >= 0) return false;
        return Chosen switch
        {
            Way.Light => false,
            Way.Dark => true,
            _ => DisplayServer.IsDarkModeSupported() && DisplayServer.IsDarkMode(),
        };
    }

    /// <summary>
    /// Whether the answer changed since it was last reckoned; the new answer is remembered.
    /// </summary>
    public static bool Changed()
    {
        bool was = On;
        _on = null;
        // Reading On again works out the answer afresh and keeps it.
        return On != was;
    }

    /// <summary>
    /// Set when the scenes are reopened for a change of theme.
    /// </summary>
    public static bool Reopen { get; set; }

    /// <summary>
    /// Choose a theme, reopening the scenes when the answer changes.
    /// </summary>
    public static void Choose(Way way, Node from)
    {
        Chosen = way;
        if (!Changed()) return;
        Reopen = true;
        // Reopening the scenes from the door is how colours picked at build time take the new
        // theme.
        from.GetTree().ChangeSceneToFile("res://scenes/Door.tscn");
    }

    /// <summary>
    /// Switch between light and dark and reopen the scenes.
    /// </summary>
    public static void Flip(Node from) { Chosen = On ? Way.Light : Way.Dark; _on = null; from.GetTree().ChangeSceneToFile("res://scenes/Door.tscn"); }

    /// <summary>
    /// The day colour, or the night colour when dark.
    /// </summary>
    public static Color Pick(Color day, Color night) => On ? night : day;

    /// <summary>
    /// Darken whatever has been drawn before this when dark.
    /// </summary>
    public static void DrawVeil(CanvasItem on, Vector2 size, bool table = false)
    {
        if (On) on.DrawRect(new Rect2(Vector2.Zero, size), table ? TableVeil : Veil);
    }

    /// <summary>
    /// The tint for the cards: dimmed when dark.
    /// </summary>
    public static Color Cards => On ? new(0.8f, 0.76f, 0.69f, 1f) : Colors.White;

    /// <summary>
    /// The tint for the game's painted pieces: dimmed when dark.
    /// </summary>
    public static Color Painted => On ? new(0.84f, 0.82f, 0.8f, 1f) : Colors.White;
}

/// <summary>
/// Night versions of the game's painted pieces, made once per texture.
/// </summary>
public static class NightEnamel
{
    private static readonly Vector3 Lapis = new(0.225f, 0.295f, 0.52f);
    private static readonly Vector3 Cream = new(0.96f, 0.9f, 0.74f);
    private static readonly Vector3 Cobalt = new(0.243f, 0.374f, 0.729f);
    private static readonly Vector3 Violet = new(0.36f, 0.2f, 0.5f);
    private static readonly Vector3 Gold = new(0.95f, 0.8f, 0.45f);
    /// <summary>
    /// One night texture is kept for each day texture. Nothing is ever removed.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Texture2D, Texture2D> Made = new();

    /// <summary>
    /// The night version of a painted piece.
    /// </summary>
    public static Texture2D Of(Texture2D day, bool main)
    {
        Vector3 Tone(Vector3 day3, float light, float navy, float ivory)
        {
            // Bluish ink (navy) becomes cobalt in main pieces and cream in the rest. Bright
            // reddish ink (ivory) becomes lapis. Whatever share is left keeps the day colour.
            return main ? Cobalt * Mathf.Min(light / 0.14f, 1.5f) * navy + day3 * (1 - navy)
                : Cream * navy + Lapis * Mathf.Min(light / 0.88f, 1.25f) * ivory + day3 * (1 - navy - ivory);
        }
        return Turn(day, Made, Tone);
    }

    public static Texture2D Divan(Texture2D day)
    {
        static Vector3 Tone(Vector3 day3, float light, float navy, float ivory)
        {
            return Gold * navy + Violet * Mathf.Min(light / 0.88f, 1.25f) * ivory + day3 * (1 - navy - ivory);
        }
        return Turn(day, Divaned, Tone);
    }

    private static readonly System.Collections.Generic.Dictionary<Texture2D, Texture2D> Divaned = new();

    private static Texture2D Turn(Texture2D day, System.Collections.Generic.Dictionary<Texture2D, Texture2D> cache,
        Func<Vector3, float, float, float, Vector3> paint)
    {
        // A texture whose image cannot be read is cached as itself, so it is tried only once.
        if (cache.TryGetValue(day, out Texture2D done)) return done;
        Image image = day.GetImage();
        if (image == null) return cache[day] = day; // a texture that is not in memory: the day's piece after all
        // The pixels are decompressed and converted to 8-bit RGBA so the loop can read four bytes
        // per pixel.
        if (image.IsCompressed()) image.Decompress();
        image.ClearMipmaps();
        image.Convert(Image.Format.Rgba8);
        byte[] bytes = image.GetData();
        for (int i = 0; i + 3 < bytes.Length; i += 4)
        {
            // Fully transparent pixels are left as they are.
            if (bytes[i + 3] == 0) continue;
            Vector3 ink = new(bytes[i] / 255f, bytes[i + 1] / 255f, bytes[i + 2] / 255f);
            // Light is a weighted brightness, 0.3 red, 0.59 green and 0.11 blue. Chalk rises from
            // 0 to 1 as blue leads red by 0.02 to 0.18.
            float light = ink.X * 0.3f + ink.Y * 0.59f + ink.Z * 0.11f;
            float chalk = Mathf.SmoothStep(0.02f, 0.18f, ink.Z - ink.X), red = Mathf.SmoothStep(0.5f, 0.78f, light) * (1 - chalk);
            Vector3 left = paint(ink, light, chalk, red);
            // The paint can push a channel past 1, so each one is clamped to a byte.
            bytes[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(left.X * 255), 0, 255);
            bytes[i + 1] = (byte)Mathf.Clamp(Mathf.RoundToInt(left.Y * 255), 0, 255);
            bytes[i + 2] = (byte)Mathf.Clamp(Mathf.RoundToInt(left.Z * 255), 0, 255);
        }
        Image made = Image.CreateFromData(image.GetWidth(), image.GetHeight(), false, Image.Format.Rgba8, bytes);
        // The mipmaps cleared before the edit are built again from the new pixels.
        made.GenerateMipmaps();
        return cache[day] = ImageTexture.CreateFromImage(made);
    }
}
