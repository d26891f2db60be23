using System.Linq;
using System.Text;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// What the game is built with and under which licences: the engine's own notice and the
/// licences of its parts, then the fonts' licence files where the build carries them.
/// </summary>
public partial class LicencePage : Control
{
    [Signal] public delegate void ClosedEventHandler();

    private const string Fonts = "res://assets/fonts";

    public override void _Ready()
    {
        // Stop keeps clicks from falling through to the page underneath.
        MouseFilter = MouseFilterEnum.Stop;
        float h = Size.Y, pad = h * 0.04f;
        AddChild(new ColorRect { Color = new Color(0f, 0f, 0f, 0.6f), Size = Size, MouseFilter = MouseFilterEnum.Ignore });
        // The sheet is centred at 80% of the width and inset by pad top and bottom; at 1000×800,
        // pad is 32 and the sheet is (100, 32, 800, 736).
        var sheet = new Rect2(Size.X * 0.1f, pad, Size.X * 0.8f, h - pad * 2f);
        AddChild(new ColorRect { Color = Kit.Paper, Position = sheet.Position, Size = sheet.Size, MouseFilter = MouseFilterEnum.Ignore });

        var title = new Label { Text = Words.T("licences"), Position = sheet.Position + new Vector2(pad, pad / 2f),
            Size = new Vector2(sheet.Size.X - pad * 2f, h * 0.06f), HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontOverride("font", Look.Bold);
        title.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(h * 0.04f));
        title.AddThemeColorOverride("font_color", Tiles.Cobalt);
        AddChild(title);

        float closeHigh = h * 0.06f;
        // The height leaves the title band (pad/2 plus 0.07h) above and the close button plus pad
        // below.
        var scroll = new ScrollContainer
        {
            Position = sheet.Position + new Vector2(pad, pad / 2f + h * 0.07f),
            Size = new Vector2(sheet.Size.X - pad * 2f, sheet.Size.Y - pad * 2f - h * 0.07f - closeHigh),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        // The minimum width matches the scroll so autowrap breaks lines at its width, with
        // horizontal scrolling disabled.
        var text = new Label { Text = Told(), AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(scroll.Size.X, 0f) };
        text.AddThemeFontOverride("font", Look.Serif);
        text.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(h * 0.02f));
        text.AddThemeColorOverride("font_color", Tiles.Ink);
        scroll.AddChild(text);
        AddChild(scroll);

        var close = new Button { Text = Words.T("close"), Size = new Vector2(h * 0.22f, closeHigh), FocusMode = FocusModeEnum.None };
        // The button is centred on the sheet, its foot pad/2 above the sheet's bottom.
        close.Position = new Vector2(sheet.GetCenter().X - close.Size.X / 2f, sheet.End.Y - pad / 2f - closeHigh);
        close.AddThemeFontOverride("font", Look.Bold);
        close.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(closeHigh * 0.42f));
        close.Pressed += () => EmitSignal(SignalName.Closed);
        AddChild(close);
    }

    /// <summary>Everything the page tells, in order: the engine, its parts, their licences, the fonts.</summary>
    private static string Told()
    {
        var told = new StringBuilder();
        told.AppendLine("Godot Engine").AppendLine(Engine.GetLicenseText()).AppendLine();
        foreach (var part in Engine.GetCopyrightInfo())
        {
            told.AppendLine(part["name"].AsString());
            foreach (var piece in part["parts"].AsGodotArray<Godot.Collections.Dictionary>())
                told.AppendLine(string.Join("\n", piece["copyright"].AsStringArray().Select(line => "© " + line)) + " · " + piece["license"].AsString());
            told.AppendLine();
        }
        var licences = Engine.GetLicenseInfo();
        foreach (var name in licences.Keys)
            told.AppendLine(name.AsString()).AppendLine(licences[name].AsString()).AppendLine();
        // A font's licence travels beside it as a text file, where the build carries one.
        if (DirAccess.Open(Fonts) is { } fonts)
            foreach (string file in fonts.GetFiles().Where(file => file.EndsWith(".txt", System.StringComparison.Ordinal)).Order())
                told.AppendLine(file[..^4]).AppendLine(Godot.FileAccess.GetFileAsString(Fonts + "/" + file)).AppendLine();
        return told.ToString();
    }
}
