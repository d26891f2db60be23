/*
 * Asks one question over the whole screen and runs the chosen answer. The constructor only keeps
 * the title, optional line and answers. _Ready measures the title and line at the sheet's text
 * width, sizes and centres the sheet from those heights plus one button row, and lays the answers
 * side by side. Each answer and the way back go through Close, which frees the node once.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Quamevel.Hokm;

/// A question over the whole screen: a sheet with its title, a line under it
/// and a row of labelled answers. An answer closes it and does what it says;
/// the way back closes it with nothing done.
public partial class Choice : Control
{
    readonly string _title;
    readonly string? _line;
    readonly (string Label, Action Does)[] _ways;

    /// Each answer's face, in order; without them the first answer is the main one.
    public Kit.Kind[]? Kinds { get; init; }

    public Choice(string title, string? line, params (string Label, Action Does)[] ways)
    {
        _title = title;
        _line = line;
        _ways = ways;
        // Stop keeps presses from reaching the controls behind the question while it is open.
        MouseFilter = MouseFilterEnum.Stop;
    }

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        var screen = GetViewportRect().Size;
        Size = screen;
        float h = Kit.Unit(screen);
        // The veil over everything behind the question.
        AddChild(new Drawn
        {
            Size = screen,
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, s) => on.DrawRect(new Rect2(Vector2.Zero, s), new Color(0, 0, 0, 0.55f)),
        });

        float wide = Mathf.Min(screen.X * 0.9f, h * 1.1f);
        float margin = h * 0.05f;
        float text = wide - 2 * margin;
        int titleSize = Mathf.RoundToInt(h * 0.042f);
        float top = margin;
        float titleTall = Look.Bold.GetMultilineStringSize(Words.T(_title), HorizontalAlignment.Center, text, titleSize).Y;
        float lineTall = 0;
        if (_line is { Length: > 0 })
            lineTall = Look.Serif.GetMultilineStringSize(Words.T(_line), HorizontalAlignment.Center, text, Mathf.RoundToInt(h * 0.03f)).Y + h * 0.02f;
        float buttonTall = Kit.Tall(h);
        // Adds the same gaps the layout below steps through, so the sheet fits its contents; a gap
        // changed in one place must change in the other.
        float tall = top + titleTall + h * 0.02f + lineTall + h * 0.03f + buttonTall + margin;
        var sheet = Kit.Sheet(new Rect2((screen - new Vector2(wide, tall)) / 2, new Vector2(wide, tall)), h);
        AddChild(sheet);

        sheet.AddChild(Look.Text(Words.T(_title), new Rect2(margin, top, text, titleTall), titleSize, Tiles.Cobalt,
            HorizontalAlignment.Center, VerticalAlignment.Top, Look.Bold));
        top += titleTall + h * 0.02f;
        if (_line is { Length: > 0 })
        {
            sheet.AddChild(Look.Text(Words.T(_line), new Rect2(margin, top, text, lineTall), Mathf.RoundToInt(h * 0.03f), Tiles.InkSoft,
                HorizontalAlignment.Center, VerticalAlignment.Top));
            top += lineTall;
        }
        top += h * 0.03f;

        // Keeps the divisor at least 1 when there are no answers. With text 400, gap 10 and three
        // answers, each is (400 - 20) / 3 ≈ 126.7.
        int count = Math.Max(1, _ways.Length);
        float gap = h * 0.02f;
        float each = (text - gap * (count - 1)) / count;
        for (int i = 0; i < _ways.Length; i++)
        {
            var (label, does) = _ways[i];
            // A given kind wins for the indexes Kinds covers; past its end, or without it, the
            // first answer is Main and the rest Plain.
            var kind = Kinds is { } kinds && i < kinds.Length ? kinds[i] : i == 0 ? Kit.Kind.Main : Kit.Kind.Plain;
            var button = Kit.Button(Words.T(label), new Vector2(each, buttonTall), Mathf.RoundToInt(buttonTall * 0.36f), kind);
            button.Position = new Vector2(margin + i * (each + gap), top);
            button.Pressed += () =>
            {
                // The question is queued for freeing before the action runs.
                Close();
                does?.Invoke();
            };
            sheet.AddChild(button);
        }
        GoBack.On(this, () =>
        {
            Close();
            return true;
        });
    }

    void Close()
    {
        // A second press, or a way back after an answer, plays no second tap and queues no second
        // free.
        if (IsQueuedForDeletion()) return;
        Sound.Play("tap");
        QueueFree();
    }
}
