using Godot;
using System.Collections.Generic;

namespace Quamevel.Hokm;

/// <summary>
/// A full-screen lens laid over the table. It bends the view beneath it
/// in perspective and carries input back through the bend.
/// </summary>
public partial class FromMyChair : Control
{
    private readonly Control _table;
    private readonly HashSet<Node> _tilted;

    // Corners of the drawn surface, as fractions of the screen, in the
    // order top-left, top-right, bottom-left, bottom-right. The matrix
    // built from them undoes the tilt.
    static readonly Vector2[] Corners =
    {
        new(0.12f, 0.06f), new(0.88f, 0.06f),
        new(-0.060f, 1.020f), new(1.060f, 1.020f),
    };

    // Margin around the bent picture, in window fractions.
    static readonly Vector2 Rim = new(0.0625f / 20f, 0.10f / 18f);

    /// <summary>The lens on a screen right now, if any.</summary>
    public static FromMyChair Open { get; private set; }

    static readonly Vector3[] Back = Inverse(Perspective());

    // Matrix from the unit square to the corners.
    static Vector3[] Perspective()
    {
        // The unit square is walked a, b, c, d going round, so c is the bottom-right corner and d
        // the bottom-left; swapping them would twist the quad.
        Vector2 a = Corners[0], b = Corners[1], c = Corners[3], d = Corners[2];
        Vector2 i = b - c;
        Vector2 j = d - c;
        Vector2 k = a - b + c - d;
        // Zero when the two edges from c are parallel, which the corners above never are.
        float divide = i.Cross(j);
        // With a parallelogram k is zero and both terms vanish, leaving a plain affine map.
        float fromTop = k.Cross(j) / divide;
        float fromSide = i.Cross(k) / divide;
        return new[]
        {
            new Vector3(b.X - a.X + fromTop * b.X, d.X - a.X + fromSide * d.X, a.X),
            new Vector3(b.Y - a.Y + fromTop * b.Y, d.Y - a.Y + fromSide * d.Y, a.Y),
            new Vector3(fromTop, fromSide, 1f),
        };
    }

    /// <summary>
    /// Rows of the inverse are the cross products over the determinant; the perspective scale
    /// factor cancels in the divide, so only direction matters.
    /// </summary>
    static Vector3[] Inverse(Vector3[] m)
    {
        Vector3 a = m[0], b = m[1], c = m[2];
        Vector3 r0 = b.Cross(c);
        Vector3 r1 = c.Cross(a);
        Vector3 r2 = a.Cross(b);
        float divide = a.Dot(r0);
        return new[]
        {
            new Vector3(r0.X, r1.X, r2.X) / divide,
            new Vector3(r0.Y, r1.Y, r2.Y) / divide,
            new Vector3(r0.Z, r1.Z, r2.Z) / divide,
        };
    }

    public FromMyChair(Control table, params Control[] tilted)
    {
        _table = table;
        _tilted = new HashSet<Node>(tilted);
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _look.SetShaderParameter("back_x", Back[0]);
        _look.SetShaderParameter("back_y", Back[1]);
        _look.SetShaderParameter("back_w", Back[2]);
        _look.SetShaderParameter("rim", Rim);
        Fit();
        GetViewport().SizeChanged += Fit;
        // Setting ZIndex to Seam puts the lens between the tilted children and the lifted ones.
        ZIndex = Seam;

        // The viewport copy must come before the rect so the shader's screen texture holds what
        // was drawn beneath the lens.
        var copy = new BackBufferCopy
        {
            CopyMode = BackBufferCopy.CopyModeEnum.Viewport
        };
        AddChild(copy);
        var tilt = new ColorRect { MouseFilter = MouseFilterEnum.Ignore };
        tilt.SetAnchorsPreset(LayoutPreset.FullRect);
        tilt.Material = _look;
        AddChild(tilt);
        foreach (Node child in _table.GetChildren())
        {
            Lifted(child);
        }
        // Children added later are lifted too, so late arrivals stay flat.
        _table.ChildEnteredTree += Lifted;
    }

    public override void _EnterTree()
    {
        Open = this;
        // Input is taken at the window, before any control sees it, so positions can be rewritten
        // in place.
        GetWindow().WindowInput += Carry;
    }

    public override void _ExitTree()
    {
        if (Open == this) Open = null;
        GetWindow().WindowInput -= Carry;
        _table.ChildEnteredTree -= Lifted;
        GetViewport().SizeChanged -= Fit;
    }

    private Texture2D _wall;
    const string SeatCode = @"
shader_type canvas_item;
uniform sampler2D screen : hint_screen_texture, filter_linear;
uniform sampler2D wall : filter_linear_mipmap;
uniform bool walled = false;
uniform vec4 wall_rect = vec4(0.0, 0.0, 1.0, 1.0);
uniform vec4 veil = vec4(0.0);
uniform vec3 back_x;
uniform vec3 back_y;
uniform vec3 back_w;
uniform vec2 rim;
const vec3 dark = vec3(0.0784, 0.0275, 0.0275);
float within(vec2 at) {
    vec2 edge = min(at, 1.0 - at) / max(fwidth(at), vec2(1e-6));
    return clamp(min(edge.x, edge.y) + 0.5, 0.0, 1.0);
}
void fragment() {
    vec3 p = vec3(SCREEN_UV, 1.0);
    vec2 padded = vec2(dot(back_x, p), dot(back_y, p)) / dot(back_w, p);
    vec2 uv = padded * (1.0 + 2.0 * rim) - rim;
    vec3 behind = dark;
    if (walled) {
        behind = texture(wall, (SCREEN_UV - wall_rect.xy) / wall_rect.zw).rgb;
        behind = mix(behind, veil.rgb, veil.a);
        float out_by = max(max(-padded.x, padded.x - 1.0), max(-padded.y, padded.y - 1.0));
        behind *= 0.55 * mix(0.45, 1.0, smoothstep(0.0, 0.07, out_by));
    }
    vec3 c = mix(behind, dark, within(padded));
    c = mix(c, texture(screen, clamp(uv, 0.0, 1.0)).rgb, within(uv));
    c = (c - 0.5) * 1.05 + 0.5;
    float grey = dot(c, vec3(0.299, 0.587, 0.114));
    c = mix(vec3(grey), c, 1.08);
    vec2 from_middle = SCREEN_UV - 0.5;
    c *= 1.0 - 0.35 * smoothstep(0.35, 0.75, length(from_middle * vec2(1.0, 0.75)) * 1.15);
    COLOR = vec4(clamp(c, 0.0, 1.0), 1.0);
}";
    private readonly ShaderMaterial _look = new ShaderMaterial
    {
        Shader = new Shader { Code = SeatCode }
    };

    /// <summary>
    /// Turns to the table in use: its wall, if it has one, is drawn
    /// behind the bend with the table's veil over it.
    /// </summary>
    public void Wear(string table)
    {
        _wall = Tables.Ground(table);
        _look.SetShaderParameter("walled", _wall != null);
        _look.SetShaderParameter("wall", _wall);
        Color? shade = Tables.Veil(table);
        _look.SetShaderParameter("veil",
            shade is { } c ? new Vector4(c.R, c.G, c.B, c.A) : Vector4.Zero);
        Fit();
    }

    // Covers the screen with the wall, scaled to fill it and centred.
    void Fit()
    {
        GlobalPosition = Vector2.Zero;
        Size = GetViewportRect().Size;
        if (_wall == null || Size.X <= 0 || Size.Y <= 0) return;
        Vector2 drawn = _wall.GetSize();
        // The larger ratio makes the wall cover both axes; e.g. a 2000x1000 wall on a 1000x1000
        // screen gives scale (2, 1), so half the width falls off either side.
        Vector2 scale = drawn * Mathf.Max(Size.X / drawn.X, Size.Y / drawn.Y) / Size;
        _look.SetShaderParameter("wall_rect",
            new Vector4((1f - scale.X) / 2f, (1f - scale.Y) / 2f, scale.X, scale.Y));
    }

    // The lens sits at Seam. The table's children that are not tilted
    // are lifted above it and stay flat; the tilted ones stay beneath
    // it and are bent.
    const int Seam = 500;
    const int Lift = 1000;

    void Lifted(Node child)
    {
        if (ReferenceEquals(child, this) || _tilted.Contains(child)) return;
        // Children already at or above Seam are left alone; the rest gain Lift, so one below Seam
        // by less than Lift ends up above it.
        if (child is CanvasItem item && item.ZIndex < Seam) item.ZIndex += Lift;
    }

    /// <summary>
    /// Where on the underlying view a point on the display came from,
    /// by the inverse of the bend.
    /// </summary>
    public static Vector2 Through(Vector2 seen, Vector2 window)
    {
        Vector2 shown = seen / window;
        Vector3 p = new(shown.X, shown.Y, 1f);
        float divide = Back[2].Dot(p);
        // A point mapping to infinity is sent to (-1,-1) times the window, off the table, instead
        // of dividing by near zero.
        if (Mathf.Abs(divide) < 1e-6f) return new Vector2(-1f, -1f) * window;
        // Same padding as the shader: with Rim x 0.003125, a padded 0 maps to -0.003125 and 1 to
        // 1.003125.
        return (new Vector2(Back[0].Dot(p), Back[1].Dot(p)) / divide
               * (Vector2.One + Rim * 2f) - Rim) * window;
    }

    /// <summary>
    /// A point on the display as it is meant: kept where something flat
    /// takes presses there, carried through the bend otherwise.
    /// </summary>
    public Vector2 Meant(Vector2 seen)
    {
        Vector2 window = GetWindow().Size;
        return FlatAt(seen, window) ? seen : Through(seen, window);
    }

    /// <summary>
    /// Whether a flat control, one that stops presses, lies under this
    /// point of the window.
    /// </summary>
    private bool FlatAt(Vector2 seen, Vector2 window)
    {
        // Window pixels are scaled to the viewport, which may be stretched to a different size.
        Vector2 at = seen * GetViewportRect().Size / window;
        return Takes(GetTree().Root, at);
    }

    private bool Takes(Node node, Vector2 at)
    {
        if (ReferenceEquals(node, this) || _tilted.Contains(node)) return false;
        if (node is CanvasItem { Visible: false }) return false;
        if (node is CanvasLayer { Visible: false }) return false;
        // The table itself is skipped so its own rect never counts as flat; only its Stop children
        // can.
        if (!ReferenceEquals(node, _table) && node is Control { MouseFilter: MouseFilterEnum.Stop } control
            && control.GetGlobalRect().HasPoint(at)) return true;
        foreach (Node child in node.GetChildren()) {
            if (Takes(child, at)) return true;
        }
        return false;
    }

    // Each press lands flat or not as a whole: the whole run of it
    // follows where it began.
    private readonly Dictionary<int, bool> _flatHeld = new();

    // -1 stands for a mouse, never a finger.
    private void Carry(InputEvent heard)
    {
        // Events from device 29 pass through unchanged.
        if (heard.Device == 29) return;
        Vector2 window = GetWindow().Size;
        if (window.X <= 0 || window.Y <= 0) return;
        if (heard is InputEventMouseButton press)
        {
            // A release carries no buttons left held, which ends the mouse's run.
            if (Held(-1, press.Pressed, press.ButtonMask == 0,
                press.Position, window)) return;
            press.Position = press.GlobalPosition = Through(press.Position, window);
        }
        else if (heard is InputEventMouseMotion motion)
        {
            // While a button is down the motion follows where the press began; with no buttons it
            // is judged afresh.
            if (motion.ButtonMask != 0 && _flatHeld.TryGetValue(-1, out bool flat)
                ? flat
                : FlatAt(motion.Position, window)) return;
            Vector2 to = Through(motion.Position, window);
            // Relative is the difference of both ends carried through, since the bend stretches
            // distances unevenly.
            motion.Relative = to - Through(motion.Position - motion.Relative, window);
            motion.Velocity = Along(motion.Position, motion.Velocity, window);
            motion.Position = motion.GlobalPosition = to;
        }
        else if (heard is InputEventScreenTouch touch)
        {
            // A touch ends exactly when it is no longer pressed.
            if (Held(touch.Index, touch.Pressed, !touch.Pressed, touch.Position,
                window)) return;
            touch.Position = Through(touch.Position, window);
        }
        else if (heard is InputEventScreenDrag drag)
        {
            if (_flatHeld.TryGetValue(drag.Index, out bool flat)
                ? flat : FlatAt(drag.Position, window)) return;
            Vector2 to = Through(drag.Position, window);
            drag.Relative = to - Through(drag.Position - drag.Relative, window);
            drag.Velocity = Along(drag.Position, drag.Velocity, window);
            drag.Position = to;
        }
        else if (heard is InputEventGesture gesture)
        {
            if (FlatAt(gesture.Position, window)) return;
            gesture.Position = Through(gesture.Position, window);
        }
    }

    // Where the press landed on this finger, until that finger lets go.
    private bool Held(int finger, bool pressed, bool letGo,
        Vector2 seen, Vector2 window)
    {
        // Only the first press of a run records its place; later presses of the same finger keep
        // the first answer.
        if (pressed && !_flatHeld.ContainsKey(finger))
            _flatHeld[finger] = FlatAt(seen, window);
        bool flat = _flatHeld.TryGetValue(finger, out bool held)
            ? held : FlatAt(seen, window);
        // The answer is read before removal, so the release itself still follows the press.
        if (letGo) _flatHeld.Remove(finger);
        return flat;
    }

    // The speed carried through the bend by finite difference, as the
    // mapping is not linear.
    private static Vector2 Along(Vector2 seen, Vector2 speed, Vector2 window)
    {
        // A 0.01 s step keeps the sampled points close so the curvature barely shows.
        const float step = 0.01f;
        return (Through(seen + speed * step, window)
            - Through(seen, window)) / step;
    }
}
