using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// <summary>
/// What one flourish does, and to what. Closed by a tap or by going back.
/// </summary>
public partial class FlourishShowing : Control
{
    /// <summary>The card the hand holds.</summary>
    private readonly Card _card;

    /// <summary>Which flourish it is.</summary>
    private readonly string _family;

    public FlourishShowing(Card card, string family)
    {
        _card = card;
        _family = family;
    }

    /// <summary>
    /// The line drawn at the foot of the panel.
    /// </summary>
    public static readonly string[] Lines = ["tap to close"];

    [Signal]
    public delegate void ClosedEventHandler();

    public override void _Ready()
    {
        // Stop keeps taps on the panel from reaching the table underneath.
        MouseFilter = MouseFilterEnum.Stop;
        ZIndex = 40;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        GoBack.On(this, () =>
        {
            Close();
            return true;
        });
        Resized += Lay;
        Lay();
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Only presses close the panel, whether from a mouse or a touch screen; releases and
        // motion pass by.
        bool touched = @event is InputEventMouseButton { Pressed: true }
                    || @event is InputEventScreenTouch { Pressed: true };
        if (!touched)
            return;

        AcceptEvent();
        Close();
    }

    /// <summary>Shuts the picture.</summary>
    private void Close()
    {
        // The signal goes out before QueueFree, so listeners still see a live node.
        EmitSignal(SignalName.Closed);
        QueueFree();
    }

    /// <summary>
    /// Where the picture sits; the controls lay themselves out over it.
    /// </summary>
    private Rect2 Panel
    {
        get
        {
            Vector2 size = Size;
            // Wide panels are capped by height and narrow screens by 90% of width; on 1920x1080
            // the width is min(1134, 1728) = 1134 and the height is 907.2.
            float width = Mathf.Min(size.Y * 1.05f, size.X * 0.9f);
            float height = size.Y * 0.84f;
            return new Rect2((size.X - width) / 2, (size.Y - height) / 2, width, height);
        }
    }

    /// <summary>
    /// Lays the picture out: its name, what it does, and the painting of its moment.
    /// </summary>
    private void Lay()
    {
        // Lay runs again on every resize, so the previous labels and preview are freed first;
        // without this, each resize would stack another set.
        foreach (Node child in GetChildren())
            child.QueueFree();
        QueueRedraw();

        Rect2 panel = Panel;
        int nameSize = Mathf.RoundToInt(Size.Y * 0.042f);
        string name = Words.T("{0} on {1}",
            Words.T(FlourishCard.Name(_family)), Words.Card(_card));

        Label said = Look.Text(name,
            new Rect2(panel.Position.X, panel.Position.Y + nameSize * 0.5f, panel.Size.X, nameSize * 1.4f),
            Look.Fits(Look.Bold, name, nameSize, panel.Size.X * 0.9f),
            Tiles.Ink, HorizontalAlignment.Center, VerticalAlignment.Center, Look.Bold);
        // The text has already gone through Words.T, so automatic translation is turned off to
        // avoid translating it a second time.
        said.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        AddChild(said);

        int looksSize = Mathf.RoundToInt(Size.Y * 0.026f);
        string looks = Words.T("when it takes the trick, and on the cards it beats");
        Label seen = Look.Text(looks,
            new Rect2(panel.Position.X, panel.Position.Y + nameSize * 1.9f, panel.Size.X, looksSize * 1.4f),
            Look.Fits(Look.Serif, looks, looksSize, panel.Size.X * 0.9f),
            Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Center, null);
        seen.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        AddChild(seen);

        // The moment painted beneath the words, inside the panel and above its closing line — so
        // reading the rule and seeing the picture are the same act.
        float top = panel.Position.Y + nameSize * 1.9f + looksSize * 1.8f;
        // This leaves room at the foot for the "tap to close" line, which _Draw places at sizes *
        // 0.9 above the panel's bottom edge.
        float reserve = looksSize * 2.2f;
        FlourishPreview piece = new()
        {
            Position = new Vector2(panel.Position.X + panel.Size.X * 0.03f, top),
            Size = new Vector2(panel.Size.X * 0.94f, panel.End.Y - reserve - top),
        };
        AddChild(piece);
        piece.Card = _card;
        piece.Families = [_family];
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0, 0, 0, 0.6f));

        Rect2 panel = Panel;
        // DrawPanel draws from the origin, so the transform moves it onto the panel. It is reset
        // straight after so the closing line uses control coordinates.
        DrawSetTransform(panel.Position, 0f, Vector2.One);
        Tiles.DrawPanel(this, panel.Size);
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);

        int sizes = Mathf.RoundToInt(Size.Y * 0.026f);
        DrawString(Look.Serif, new Vector2(panel.Position.X, panel.End.Y - sizes * 0.9f),
            Words.T("tap to close"), HorizontalAlignment.Center,
            width: panel.Size.X, fontSize: sizes, modulate: Tiles.InkSoft);
    }
}
