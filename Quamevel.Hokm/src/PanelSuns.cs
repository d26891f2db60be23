using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// Draws the suns a control reports behind that control: each a turning rosette over a soft glow with a bright core,
/// breathing slowly. Animating only while laid down and visible.
/// </summary>
public sealed partial class PanelSuns : Node2D
{
    const float Turn = 48f;   // one full turn, ever — slow enough that its sweep doesn't make the eye go round.
    const float Breath = 3.6f;

    static readonly ConditionalWeakTable<CanvasItem, PanelSuns> Lit = new();
    static GradientTexture2D? _glow;
    readonly List<(Vector2 Centre, float Across)> _suns = [];
    float _time;

    /// <summary>
    /// Puts a sun on <paramref name="on"/> at <paramref name="at"/>. The first call for a control adds the painter beneath it;
    /// returns whether that painter is already in the tree.
    /// </summary>
    public static bool Light(CanvasItem on, Vector2 at, float across)
    {
        if (!Lit.TryGetValue(on, out var mine))
        {
            mine = new();
            Lit.Add(on, mine);
            // The list is emptied at the start of every draw pass of the control, so the control
            // must call Light again on each pass to keep its suns.
            on.Draw += mine._suns.Clear;            // each pass re-reports the suns laid fresh — and a cloth not on screen lays none.
            Callable.From(() =>                     // deferred: adding a child while the control's own children are being changed is not allowed.
            {
                // The control or painter may have been freed before the deferred call runs.
                if (!GodotObject.IsInstanceValid(on) || !GodotObject.IsInstanceValid(mine)) return;
                // Internal, so the control's own children keep their indices.
                on.AddChild(mine, false, InternalMode.Front);
                on.QueueRedraw();
            }).CallDeferred();
        }
        // A painter whose control was freed stays in the table until collected; it is then
        // skipped.
        if (!GodotObject.IsInstanceValid(mine)) return false;
        mine._suns.Add((at, across));
        // A false result means the sun was recorded but the painter is not yet in the tree to draw
        // it.
        return mine.IsInsideTree();
    }

    public override void _Process(double delta)
    {
        _time += (float)delta;
        // Redraws each frame only while there are suns and the painter is visible, so idle or
        // hidden controls cost nothing.
        if (_suns.Count > 0 && IsVisibleInTree()) QueueRedraw();
    }

    public override void _Draw()
    {
        var kit = Tiles.Kit("sun");
        if (kit is null) return;
        var glow = Glow();
        var gilt = new Color("ffc54d");
        foreach (var (centre, across) in _suns)
        {
            // A sun at (100, 200) gets phase 1.3 + 4.2 = 5.5 radians.
            var phase = centre.X * 0.013f + centre.Y * 0.021f;                  // desynchronised, so a screen of these does not breathe as one.
            var slow = 0.5f + 0.5f * Mathf.Sin(_time * Mathf.Tau / Breath + phase);
            var flick = 0.5f + 0.5f * Mathf.Sin(_time * Mathf.Tau / 0.9f + phase * 3f);   // a faster wobble drowned in the slow swell — the candle's
            // Weighted 85/15, so life stays in 0–1 and the flicker only tints the slow swell.
            var life = slow * 0.85f + flick * 0.15f;
            // The glow spans 1.25 to 1.55 times the sun's width as life goes from 0 to 1.
            var @throw = across * (1.25f + 0.3f * life);
            DrawTextureRect(glow, Around(centre, @throw), false, gilt with { A = (Night.On ? 0.26f : 0.34f) + 0.26f * life });
            DrawSetTransform(centre, _time * Mathf.Tau / Turn + phase, Vector2.One);   // the rosette alone turns; its point of gold does not.
            DrawTextureRect(kit, Around(Vector2.Zero, across), false,
                Night.Pick(Colors.White, new Color(0.32f, 0.36f, 0.52f, 1f)).Lerp(gilt, Night.On ? 0.3f + 0.4f * life : 0.25f * life));
            // Resets the transform so the glow and the core are drawn unrotated.
            DrawSetTransform(Vector2.Zero);
            var core = across * (0.42f + 0.05f * life);       // the disc rides between what its rosette gets and what its glow gets.
            DrawTextureRect(glow, Around(centre, core), false, new Color("fff0bd") with { A = 0.7f + 0.3f * life });
        }
    }

    private static Rect2 Around(Vector2 centre, float across) => new(centre - new Vector2(across, across) / 2, new(across, across));

    /// <summary>
    /// Built once and shared by every painter; the radial fill reaches full transparency at the
    /// texture's edge.
    /// </summary>
    private static GradientTexture2D Glow()
        => _glow ??= new GradientTexture2D
        {
            Width = 96,
            Height = 96,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1f, 0.5f),
            Gradient = new Gradient
            {
                Offsets = [0f, 0.5f, 1f],
                Colors = [Colors.White, Colors.White with { A = 0.38f }, Colors.White with { A = 0f }],
            },
        };
}
