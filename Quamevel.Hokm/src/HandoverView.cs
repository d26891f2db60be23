using Godot;
using Quamevel.Accounts.Contract;
using Quamevel.Hokm.Core;
using System;
using System.Linq;

namespace Quamevel.Hokm;

/// <summary>
/// The question "your device asks for this game, give it?", drawn over the table just above its middle. It fills the
/// viewport, is rebuilt whenever the ask or the screen size changes, and is torn down once there is no ask any more,
/// however the ask went away.
/// </summary>
public partial class HandoverView : Control
{
    private readonly IHandingOver _source;
    private readonly Func<TableLayout> _layout;

    /// <summary>
    /// Starts below any real version, so the first frame always compares unequal and builds once
    /// even when nothing is asked.
    /// </summary>
    private int _seen = -1;
    /// <summary>
    /// The size the current frame was laid out for; a resize alone forces a rebuild, since every
    /// measure scales with the table height.
    /// </summary>
    private Vector2 _drawnFor;
    private Control _bar;

    /// <param name="source">The core, handover answers flow there.</param>
    /// <param name="layout">The table's layout now, consulted as they change.</param>
    public HandoverView(IHandingOver source, Func<TableLayout> layout)
    {
        _source = source;
        _layout = layout;
        // the table behind it stays live; only the frame takes the clicks
        MouseFilter = MouseFilterEnum.Ignore;
    }

    // Covers the whole viewport, and rebuilds when the ask or the screen size has changed.
    public override void _Process(double delta)
    {
        Position = Vector2.Zero;
        Size = GetViewportRect().Size;
        if (_source.HandoverVersion != _seen || _drawnFor != Size)
        {
            _seen = _source.HandoverVersion;
            _drawnFor = Size;
            Build();
        }
    }

    /// <summary>Rebuild, gone when there is no longer an ask. Its four answers in reading order.</summary>
    private void Build()
    {
        // The old frame goes first on every rebuild, so an ask that vanished leaves nothing behind
        // and a changed ask never stacks a second frame.
        _bar?.QueueFree();
        _bar = null;
        // Without an ask the method stops here, after the teardown.
        if (_source.HandoverAsked is not (int seat, var makeCode, var modelCode))
            return;

        TableLayout l = _layout();
        float h = l.Height;
        int size = Mathf.RoundToInt(h * 0.028f);
        int small = Mathf.RoundToInt(h * 0.022f);
        // Height sums the title line, two body lines, the button row and a little padding, so the
        // frame grows with the table height.
        float width = Mathf.Min(l.Width * 0.62f, h * 1.1f), gap = h * 0.06f, height = size * 2.3f + small * 2.6f + gap + h * 0.03f;
        string device = WiredTable.DeviceWords(makeCode, modelCode);
        string title = Words.T("your {0} asks for this game", device);
        string body = Words.T(
            "give it the game and play on there, or keep it here. not me signs the account out of every other device");

        Drawn frame = new()
        {
            Size = new Vector2(width, height),
            MouseFilter = MouseFilterEnum.Stop,
            Position = new Vector2((Size.X - width) / 2f, Mathf.Max(l.Safe + h * 0.01f, l.TableCentre.Y - l.TableAxes.Y - height - h * 0.01f)),
            Paint = (on, s) =>
            {
                Kit.DrawPanel(on, new Rect2(Vector2.Zero, s), h, 0.11f);
                float margin = h * 0.05f;
                HorizontalAlignment align = Words.Along(HorizontalAlignment.Left);
                on.DrawString(Look.Bold, new Vector2(margin, size * 1.7f), title, align, s.X - margin * 2, size, Tiles.Cobalt);
                on.DrawMultilineString(Look.Serif, new Vector2(margin, size * 1.7f + small * 1.5f), body, align, s.X - margin * 2, small, 2, Tiles.InkSoft);
            },
        };
        AddChild(frame);

        HBoxContainer row = new()
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            Position = new Vector2(0, height - gap - h * 0.02f),
            Size = new Vector2(width, gap),
        };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(h * 0.012f));
        // Four equal buttons share the width left after two side margins and three separations;
        // for h = 1000 and width 620, that is (620 - 100 - 36) / 4 = 121.
        float caption = (width - h * 0.05f * 2 - h * 0.012f * 3) / 4f;

        Button give = Kit.Button(Words.T("give"), new Vector2(caption, gap), small, Kit.Kind.Main);
        give.Pressed += () => _source.AnswerHandover("give");
        Button keep = Kit.Button(Words.T("keep"), new Vector2(caption, gap), small, Kit.Kind.Plain);
        keep.Pressed += () => _source.AnswerHandover("keep");
        Button holdOnce = Kit.Button(Words.T("keep till the game ends"), new Vector2(caption, gap), small, Kit.Kind.Plain);
        holdOnce.Pressed += () => _source.AnswerHandover("block");
        Button notMe = Kit.Button(Words.T("not me"), new Vector2(caption, gap), small, Kit.Kind.Plain);
        notMe.Pressed += () =>
        {
            // Confirmed first, since it signs the account out of every other device.
            Control dlg = new Choice("Not you?",
                "the account is signed out of every other device, this one keeps it, and the ask is written down for the house",
                ("sign the others out", () => _source.AnswerHandover("notme")),
                ("just keep the game", () => _source.AnswerHandover("keep"))) { ZIndex = 80 };
            // Added to the parent rather than the frame, so the dialog survives when a rebuild
            // frees the frame; its z-index lifts it over the table.
            GetParent().AddChild(dlg);
        };
        // Right-to-left reading puts the first answer on the right.
        foreach (Button b in Words.Rtl ? new[] { notMe, holdOnce, keep, give } : new[] { give, keep, holdOnce, notMe })
            row.AddChild(b);
        frame.AddChild(row);
        _bar = frame;
    }
}
