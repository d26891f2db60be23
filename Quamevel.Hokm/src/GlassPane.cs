namespace Quamevel.Hokm;

using Godot;
using System.Collections.Generic;

// A frosted glass pane in the middle of the table. It shows what lies behind it, blurred
// and clouded by its smoke. Under it, a faded mirror image is drawn for each face-up card
// that rests on it, so the cards are reflected in the glass.
public partial class GlassPane : Control
{
    const float Band = 0.04f;
    const float Under = 2f;

    static Shader _pane, _fade;

    readonly System.Func<IEnumerable<CardSlot>> _cards;
    readonly Mirror _mirror;
    readonly List<Reflection> _reflections = new();

    string _table = "tile";
    Vector2 _cutFor;
    Vector2[] _outline;
    int[] _indices;
    Vector2[] _points;
    Color[] _colours;
    int _smoke;
    bool _laid;
    System.Func<Vector2, Vector2> _warp;

    // Bends the whole cut, reflections included.
    public System.Func<Vector2, Vector2> Warp
    {
        get => _warp;
        // A new warp moves every point, so the cached cut is dropped too.
        set { _warp = value; _cutFor = Vector2.Zero; QueueRedraw(); }
    }

    // The pane reads the screen behind it, blurs it by the smoke, clouds it over, adds a
    // glare across it and lights the raised rim from each vertex's facing in its colour.
    const string PaneCode = @"
shader_type canvas_item;
uniform sampler2D screen : hint_screen_texture, filter_linear_mipmap;
uniform vec2 extent = vec2(600.0, 340.0);
uniform float smoke = 0.5;
varying vec2 local;
varying vec3 edge;
void vertex() {
    local = VERTEX;
    edge = vec3(COLOR.rg * 2.0 - 1.0, COLOR.b);
}
void fragment() {
    // Each smaller copy is blurred already, so the frost rises slowly while the glass is still
    // clear, reaches the stone table's own at the half, and goes on evenly from there.
    float frost = smoke <= 0.5 ? 1.4 * pow(smoke * 2.0, 2.0) : 1.4 + 2.8 * (smoke - 0.5);
    vec3 under = vec3(0.0);
    vec2 step = SCREEN_PIXEL_SIZE * (1.0 + 3.0 * frost);
    for (int i = -1; i <= 1; i++)
        for (int j = -1; j <= 1; j++)
            under += textureLod(screen, SCREEN_UV + vec2(float(i), float(j)) * step, frost).rgb;
    under /= 9.0;

    vec3 c = mix(under, vec3(0.94, 0.97, 0.96), 0.03 + 0.18 * smoke);
    c = mix(c, vec3(0.42, 0.44, 0.45), 0.3 * smoke * smoke);

    vec2 uv = local / extent;
    float d = uv.x * 0.8 + uv.y * 0.6;
    c += 0.07 * exp(-pow((d - 0.45) / 0.12, 2.0));
    c += 0.05 * exp(-pow((d - 0.66) / 0.022, 2.0));

    vec2 lamp = normalize(vec2(-0.45, -0.9));
    float towards = dot(edge.xy, lamp);
    float e = edge.z;
    c *= 1.0 - 0.22 * e * e * clamp(towards, 0.0, 1.0);
    c += 0.3 * pow(e, 5.0) * clamp(-towards, 0.0, 1.0);
    c = mix(c, vec3(0.78, 0.9, 0.86), 0.3 * pow(e, 8.0));

    COLOR = vec4(c, 1.0);
}";

    const string FadeCode = @"
shader_type canvas_item;
uniform float height = 134.0;
uniform float strength = 0.08;
varying float y;
void vertex() { y = VERTEX.y; }
void fragment() {
    COLOR.a *= strength * smoothstep(height * 0.45, height, y);
}";

    public GlassPane(System.Func<IEnumerable<CardSlot>> cards)
    {
        _cards = cards;
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
        Material = new ShaderMaterial { Shader = _pane ??= new Shader { Code = PaneCode } };

        // The mirror is clipped to the same outline, so the reflections land exactly where
        // the glass does and nowhere else.
        _mirror = new Mirror { Pane = this, MouseFilter = MouseFilterEnum.Ignore, ClipChildren = ClipChildrenMode.Only };
        AddChild(_mirror);
    }

    // Lays the pane for a table and a smoke level from 0 to 100.
    public void Lay(string table, int smoke)
    {
        smoke = Mathf.Clamp(smoke, 0, 100);
        // _laid lets the first call through even when it matches the default table and a zero
        // smoke.
        if (table == _table && smoke == _smoke && _laid)
        {
            return;
        }

        _laid = true;
        if (table != _table)
        {
            // Zeroing _cutFor forces Outline to recut, because Size can never equal zero while the
            // pane has area.
            _cutFor = Vector2.Zero;    // Another table needs its own cut.
        }

        _table = table;
        _smoke = Mathf.Clamp(smoke, 0, 100);
        // 0 leaves the pane clear and hidden.
        ((ShaderMaterial)Material).SetShaderParameter("smoke", _smoke / 100f);
        Visible = _smoke > 0;
        if (!Visible)
        {
            foreach (Reflection left in _reflections)
            {
                left.Visible = false;
            }
        }

        QueueRedraw();
    }

    // The pane's outline, cached against its size; a new cut also rebuilds the mesh.
    Vector2[] Outline()
    {
        if (_cutFor == Size)
        {
            return _outline;
        }

        _cutFor = Size;
        // Tables.Window may return null; then no mesh is built and the mirror draws nothing.
        _outline = Tables.Window(_table, new Rect2(Vector2.Zero, Size));
        if (_outline != null && _warp != null)
        {
            for (int i = 0; i < _outline.Length; i++)
            {
                _outline[i] = _warp(_outline[i]);
            }
        }

        // The mirror is resized and redrawn before the null check so its clip shape tracks the new
        // cut, including when there is none.
        _mirror.Size = Size;
        _mirror.QueueRedraw();
        if (_outline == null)
        {
            return null;
        }

        Mesh(_outline);
        ((ShaderMaterial)Material).SetShaderParameter("extent", Size);
        return _outline;
    }

    // Makes the glass for a cut: a ring just outside it, a ring inside it, and a centre
    // point - each with the way its surface faces in its colour, so the shader lights it.
    void Mesh(Vector2[] outline)
    {
        int count = outline.Length;
        Vector2 lamp = Warp?.Invoke(Size / 2f) ?? Size / 2f;
        // The rim is 4% of the height but never under 6 px: a 340 px pane gets 13.6 px, a 100 px
        // pane gets 6.
        float depth = Mathf.Max(6f, Size.Y * Band);

        // Points 0..count-1 form the outer ring, count..2*count-1 the inner ring, and the last
        // point is the centre.
        _points = new Vector2[count * 2 + 1];
        _colours = new Color[count * 2 + 1];
        var indices = new List<int>(count * 9);

        for (int i = 0; i < count; i++)
        {
            // Tangent from the previous to the next vertex, so each point's facing averages its
            // two edges; the modulo wraps the first and last points onto each other.
            Vector2 along = outline[(i + 1) % count] - outline[(i + count - 1) % count];
            Vector2 outward = new Vector2(along.Y, -along.X).Normalized();
            // The warped centre is the reference, so the flip still holds after Warp bends the
            // outline, as long as the centre stays inside it.
            if (outward.Dot(outline[i] - lamp) < 0)    // Point away from the centre whichever way the outline runs.
            {
                outward = -outward;
            }
            // Colour channels cannot hold negatives, so the facing is packed from -1..1 into 0..1;
            // the shader unpacks it with rg * 2 - 1. Blue is the rim height: 1 on the outer ring.
            Color front = new Color(outward.X * 0.5f + 0.5f, outward.Y * 0.5f + 0.5f, 1f, 1f);

            // The outer ring sits Under (2 px) outside the cut so the lit rim covers the outline's
            // edge.
            _points[i] = outline[i] + outward * Under;
            _colours[i] = front;
            _points[count + i] = outline[i] - outward * depth;
            // Inner points keep the facing but have height 0, so the rim light fades from the edge
            // toward the middle.
            _colours[count + i] = new Color(front.R, front.G, 0f, 1f);
        }

        // The centre point faces the viewer.
        _points[count * 2] = lamp;
        _colours[count * 2] = new Color(0.5f, 0.5f, 0f, 1f);

        for (int i = 0; i < count; i++)
        {
            int next = (i + 1) % count;
            // Nine indices per edge: two triangles bridge outer to inner ring, and a third fans
            // from the inner ring to the centre.
            indices.AddRange(new[] { i, next, count + next, i, count + next, count + i, count + i, count + next, count * 2 });
        }

        _indices = indices.ToArray();
    }

    public override void _Draw()
    {
        if (Outline() == null || _indices == null)
        {
            return;
        }

        RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(), _indices, _points, _colours);
    }

    public override void _Notification(int what)
    {
        // A new size needs a new cut.
        if (what == NotificationResized)
        {
            QueueRedraw();
        }
    }

    // Places a faded mirror image under each face-up card that lies on the glass.
    public override void _Process(double delta)
    {
        if (!Visible || Outline() is not { } outline)
        {
            return;
        }

        // Cards are placed through the mirror's own transform, since the reflections live in it.
        Transform2D invert = _mirror.GetGlobalTransform().AffineInverse();
        int used = 0;
        foreach (CardSlot card in _cards())
        {
            // Only cards at rest and face up are mirrored; moving, lifted or banded ones would
            // leave stray images.
            if (!card.IsVisibleInTree() || card.FaceDown
                || card.Band != null || card.Dragging || card.Lifted)
            {
                continue;
            }

            Transform2D onGlass = invert * card.GetGlobalTransform();
            // A card counts as on the glass only when its centre is inside the outline.
            if (!Geometry2D.IsPointInPolygon(onGlass * (card.Size / 2f), outline))
            {
                continue;
            }

            // Reflections are pooled and reused in order; a new one is made only when every pooled
            // one is taken.
            if (used == _reflections.Count)
            {
                _reflections.Add(new Reflection { Material = new ShaderMaterial { Shader = _fade ??= new Shader { Code = FadeCode } } });
                _mirror.AddChild(_reflections[used]);
            }

            Reflection reflection = _reflections[used++];
            reflection.Card = card;
            reflection.Visible = true;
            // The basis flips Y and the origin drops two card heights, so the image hangs below
            // the card upside down.
            reflection.Transform = onGlass * new Transform2D(Vector2.Right, Vector2.Up, new Vector2(0, card.Size.Y * 2f));
            // The image fades out as the card rises: it is gone once Air reaches 0.5.
            reflection.Modulate = new Color(1, 1, 1, card.Modulate.A * Mathf.Clamp(1f - card.Air * 2f, 0f, 1f));
            ((ShaderMaterial)reflection.Material).SetShaderParameter("height", card.Size.Y);
            reflection.QueueRedraw();
        }

        // Pooled reflections left over this frame are hidden rather than freed.
        for (int i = used; i < _reflections.Count; i++)
        {
            _reflections[i].Visible = false;
        }
    }

    // The area clipped to the glass outline, holding the reflections.
    partial class Mirror : Control
    {
        public GlassPane Pane { get; init; }

        public override void _Draw()
        {
            if (Pane._outline is { } outline)
            {
                DrawColoredPolygon(outline, Colors.White);
            }
        }
    }

    // One card's back, mirrored under the glass.
    partial class Reflection : Node2D
    {
        public CardSlot Card { get; set; }

        public override void _Draw()
        {
            if (Card is not { } card)
            {
                return;
            }

            Rect2 rect = new Rect2(Vector2.Zero, card.Size);
            if (CardArt.Back() is { } art)
            {
                DrawTextureRect(art, rect, false);
            }
            else
            {
                DrawRect(rect, new Color("1d3b5c"));
            }
        }
    }
}
