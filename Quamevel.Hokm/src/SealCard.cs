/*
 * Shows a modal card over a half-dark backdrop with a seal, a title and a line of text, and emits
 * Closed on back, a click on the backdrop or the close button. Build tears down every child and
 * rebuilds the card whenever the control is resized, scaling all sizes from its height.
 */
namespace Quamevel.Hokm;

using Godot;

/// <summary>A seal card for finishing the school, shown on demand; closes on
/// back, a click outside or its close button.</summary>
public partial class SealCard : Control
{
    [Signal] public delegate void ClosedEventHandler();

    public override void _Ready()
    {
        GoBack.On(this, () => { EmitSignal(SignalName.Closed); return true; });
        MouseFilter = MouseFilterEnum.Stop;
        // Every layout depends on Size, so a resize rebuilds the whole card.
        Resized += Build;
        Build();
    }

    void Build()
    {
        // Resized can fire while the node is outside the tree; building is skipped then.
        if (!IsInsideTree()) return;
        // QueueFree frees at the end of the frame, so old children linger until then beneath the
        // new ones.
        foreach (Node c in GetChildren()) c.QueueFree();
        float h = Size.Y;
        int small = Mathf.RoundToInt(h * 0.027f), bold = Mathf.RoundToInt(h * 0.05f);

        var dim = new Button { Position = Kit.Whole(this, Size).Position, Size = Kit.Whole(this, Size).Size,
            FocusMode = FocusModeEnum.None };
        Pointer.Still(dim);
        var transparent = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0.5f) };
        // The same translucent box in every state keeps the backdrop a steady 50% black under
        // hover and press.
        foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
            dim.AddThemeStyleboxOverride(state, transparent);
        dim.Pressed += () => EmitSignal(SignalName.Closed);
        AddChild(dim);

        float panelW = Mathf.Min(Size.X * 0.62f, h * 0.8f), seal = h * 0.15f;
        // Height is top margin, seal diameter, title line, text line and bottom margin. For h
        // 1000, with bold 50 and small 27: 70 + 300 + 57.5 + 43.2 + 70 = 540.7.
        float panelH = h * 0.07f + seal * 2 + bold * 1.15f + small * 1.6f + h * 0.07f;
        var panel = new Rect2((Size.X - panelW) / 2, (h - panelH) / 2, panelW, panelH);
        // The panel stops the mouse so clicks on it do not reach the backdrop button and close the
        // card.
        AddChild(new Drawn { Position = panel.Position, Size = panel.Size, MouseFilter = MouseFilterEnum.Stop,
            Paint = (on, size) =>
            {
                Kit.DrawPanel(on, new Rect2(Vector2.Zero, size), h, 0.11f);
                var centre = new Vector2(size.X / 2, h * 0.07f + seal);
                School.DrawSeal(on, centre, seal);
                float y = centre.Y + seal + bold * 1.15f;
                PatoqView.Write(on, Look.Title(bold), Words.T("Fereydun's seal"), bold,
                    Tiles.Cobalt, h * 0.05f, size.X - h * 0.1f, y, HorizontalAlignment.Center, false);
                y += small * 1.6f;
                PatoqView.Write(on, Look.Serif, Words.T("finished the school"), small,
                    Tiles.Ink, h * 0.06f, size.X - h * 0.12f, y, HorizontalAlignment.Center, false);
            } });

        var close = new Button { Text = Words.T("close"), Flat = true, FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand };
        close.AddThemeFontOverride("font", Look.Serif);
        close.AddThemeFontSizeOverride("font_size", small);
        close.AddThemeColorOverride("font_color", Tiles.Cobalt);
        close.Size = new Vector2(h * 0.14f, h * 0.05f);
        // The close button sits near the panel's top right, or top left for right-to-left text.
        close.Position = new Vector2(Words.Rtl ? panel.Position.X + h * 0.08f : panel.End.X - h * 0.22f,
            panel.Position.Y + h * 0.025f);
        close.Pressed += () => EmitSignal(SignalName.Closed);
        AddChild(close);

    }
}
