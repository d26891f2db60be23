/*
 * Shows a modal page about one table across the whole viewport: a dimmed backdrop, the table's
 * picture and a panel with the name, title and paragraph from TableLore.Of. Open climbs to the
 * topmost Control ancestor and adds at most one page there. _Ready then sizes and builds every
 * child and fades them in. Any mouse press, any unhandled key press or the back action calls
 * Close, which fades the page out and frees it.
 */
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// What a table is and what it says about itself: its picture beside its name, its
/// rarity and its text, over a dimmed screen.
/// </summary>
public partial class TablePage : Control
{
    /// <summary>
    /// The parameterless constructor leaves the page showing "tile" with no number.
    /// </summary>
    private readonly string _table = "tile";
    private readonly int _no;
    /// <summary>
    /// Set by the first Close, so later calls do nothing while the fade runs.
    /// </summary>
    private bool _closing;

    public TablePage()
    {
    }

    /// <param name="no">0 when the table has no number.</param>
    public TablePage(string table, int no)
    {
        _table = table;
        _no = no;
    }

    /// <summary>Opens over whatever screen it is given.</summary>
    public static void Open(Node from, string table, int no = 0)
    {
        // Stops at the first ancestor that is not a Control, so the page attaches to the highest
        // Control in the chain, or to from itself.
        Node host = from;
        while (host.GetParent() is Control parent) host = parent;
        // Only direct children are checked. A page that is still fading out is still a child, so
        // an Open during its fade is ignored.
        if (host.GetChildren().OfType<TablePage>().Any()) return;
        host.AddChild(new TablePage(table, no) { ZIndex = 100 });
    }

    public override void _Ready()
    {
        GoBack.On(this, () =>
        {
            Close();
            return true;
        });
        // A popup overlays its parent, so it sizes itself against the viewport.
        Position = Vector2.Zero;
        Size = GetViewportRect().Size;
        // Stop keeps clicks from reaching the screens underneath, and routes them to _GuiInput.
        MouseFilter = MouseFilterEnum.Stop;

        Vector2 view = GetViewportRect().Size;
        float H = view.Y;
        var band = new Vector2(Mathf.Min(H * 0.72f, view.X * 0.46f), H * 0.44f);
        var card = new Vector2(H * 0.66f, H * 0.44f);
        float gap = H * 0.05f;
        // On a narrow screen the two are scaled down to fit.
        if (card.X + gap + band.X > view.X * 0.94f)
        {
            // For example, at 720×1280 the height H is 1280, so the card is 844.8 wide, the gap 64
            // and the panel 331.2, 1240 in all. The limit is 0.94×720 = 676.8, so everything
            // scales by about 0.546. At 1280×720 the total of 1029.6 fits, and x0 becomes 125.2.
            float fit = view.X * 0.94f / (card.X + gap + band.X);
            card *= fit; band *= fit; gap *= fit;
        }
        float x0 = (view.X - card.X - gap - band.X) / 2f;

        // The card itself, with a shadow under it.
        CardLore.Entry e = TableLore.Of(_table, _no);
        string table = _table;
        var sample = new Drawn
        {
            Size = card,
            Position = new Vector2(x0, (H - card.Y) / 2f),
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, s) =>
            {
                var face = new Rect2(Vector2.Zero, s);
                // Drawn first and offset down by 3% of the height, so the face covers it and only
                // a strip shows below.
                on.DrawRect(new Rect2(face.Position + new Vector2(0, s.Y * 0.03f), face.Size),
                    new Color(0, 0, 0, 0.25f));
                // When Brought.Has reports the fetched table, its picture is drawn; otherwise
                // Kit.DrawCard draws in its place.
                if (Brought.Has(Tables.Fetch(table))) Tables.DrawSmall(on, table, face);
                else Kit.DrawCard(on, face, H);
            },
        };
        Brought.For(sample, Tables.Fetch(table));
        AddChild(sample);

        // What it says about itself, beside it.
        var paper = new Drawn
        {
            Size = band,
            Position = new Vector2(x0 + card.X + gap, (H - band.Y) / 2f),
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = Tiles.DrawPanel,
        };
        AddChild(paper);
        float pad = band.X * 0.08f;
        float textWidth = band.X - pad * 2;
        string shown = Words.T(e.Name);
        // The Length check keeps Words.Capital away from an empty name.
        if (Words.Capitals && shown.Length > 0) shown = Words.Capital(shown);
        paper.AddChild(Said(shown, Look.Bold, Mathf.RoundToInt(H * 0.055f),
            Tiles.Ink, new Vector2(pad, band.Y * 0.10f), textWidth));
        // The title was already translated in TableLore.Title, so it is not passed through Words.T
        // again.
        paper.AddChild(Said(e.Title, Look.Serif, Mathf.RoundToInt(H * 0.028f),
            Tiles.InkSoft, new Vector2(pad, band.Y * 0.10f + H * 0.075f), textWidth));
        string said = Words.T(e.Line);
        var at = new Vector2(pad, band.Y * 0.10f + H * 0.14f);
        // The height left below the paragraph's top, less a bottom margin.
        float room = band.Y - at.Y - pad * 0.6f;
        int size = Mathf.RoundToInt(H * 0.031f);
        int floor = Mathf.RoundToInt(size * 0.72f);
        // Shrinks one point at a time until the measured height, plus 10%, fits the room. For
        // example, at H = 720 it starts at 22 and stops at 16 whatever the height.
        while (size > floor && Look.Serif.GetMultilineStringSize(said,
            HorizontalAlignment.Left, textWidth, size).Y * 1.10f > room) size--;
        var line = Said(said, Look.Serif, size, Tiles.Ink, at, textWidth, wrap: true);
        // Replaces the one-line height that Said gives, so the wrapped text has the whole room.
        line.Size = new Vector2(textWidth, room);
        paper.AddChild(line);

        // Opens with a fade, and the card grows into place.
        Modulate = new Color(1, 1, 1, 0);
        CreateTween().TweenProperty(this, "modulate", Colors.White, 0.15);
        sample.Scale = new Vector2(0.9f, 0.9f);
        // Scaling from the centre keeps the card in place. Back easing overshoots slightly before
        // it settles at full size.
        sample.PivotOffset = card / 2f;
        CreateTween().TweenProperty(sample, "scale", Vector2.One, 0.30f)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
    }

    private static Label Said(string text, Font font, int size, Color colour, Vector2 at,
        float width, bool wrap = false)
    {
        var label = new Label { Text = text };
        label.AutowrapMode = wrap ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
        label.Position = at;
        label.Size = new Vector2(width, size * 1.4f);
        label.MouseFilter = MouseFilterEnum.Ignore;
        label.AutoTranslateMode = AutoTranslateModeEnum.Disabled; // its text comes already translated
        label.AddThemeFontOverride("font", font);
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", colour);
        return label;
    }

    public override void _Draw() =>
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.05f, 0.04f, 0.02f, 0.55f));

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mouse && mouse.Pressed) Close();
        // Accepts every GUI event, presses or not, so nothing passes through to the screen
        // beneath.
        AcceptEvent();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Only presses close the page; key releases are ignored.
        if (@event is InputEventKey key && key.Pressed) Close();
    }

    private void Close()
    {
        if (_closing) return;
        _closing = true;
        Tween fade = CreateTween();
        fade.TweenProperty(this, "modulate", new Color(1, 1, 1, 0), 0.12f);
        // Frees the node only after the 0.12 s fade has finished.
        fade.TweenCallback(Callable.From(QueueFree));
    }
}
