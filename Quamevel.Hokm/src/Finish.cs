using System;
using System.Globalization;
using Godot;
using Godot.NativeInterop;

namespace Quamevel.Hokm;

/// <summary>
/// What a back does to a card it dresses: one canvas item shader drawn over the face, with an
/// edge, a foil, a hologram and a relief chosen by the back's rarity.
///
/// Each effect follows the place on the card (<c>local</c>) and the tilt of the device
/// (<c>card_tilt</c>), and the colours are computed, not sampled, so the shine is as sharp at
/// any size at which the card is drawn. <c>--finish</c> asks for a finish independent of the
/// back shown.
/// </summary>
public static class Finish
{
    /// <summary>Off: the banner, an empty back, anything without a rarity.</summary>
    static readonly Parts Matte = new(0, 0f, 0f, 0f);

    /// <summary>
    /// <c>--finish tier,foil,holo,emboss</c>: the four, given whatever back is shown. For
    /// looking at each effect alone.
    /// </summary>
    static readonly Parts? Overridden = Override();

    /// <summary>
    /// One effect, however it was worn: what one surface does.
    /// </summary>
    /// <param name="Tier">Which rarity the edge is dressed for: 0 none, 1 rare, 2 epic, 3 legendary, 4 limited.</param>
    /// <param name="Foil">How much the picture's gold glints.</param>
    /// <param name="Holo">The shine's work: a rainbow, ice-blue violet (limited), or gold leaf (legendary).</param>
    /// <param name="Emboss">How much of the face is relief.</param>
    public readonly record struct Parts(int Tier, float Foil, float Holo, float Emboss)
    {
        /// <summary>Whether this surface gets the material: every one does.</summary>
        public bool Any => true;
    }

    /// <summary>The one shader every card material shares.</summary>
    public static Shader Shader => _shader ??= Make();

    static Shader? _shader;

    /// <summary>A material for a card of the given size and corner radius.</summary>
    public static ShaderMaterial Material(Vector2 size, float radius, bool turned = false, bool cut = false)
    {
        // Each card gets its own material but shares the one Shader, so per-card parameters stay
        // separate.
        ShaderMaterial material = new() { Shader = Shader };
        material.SetShaderParameter("turned", turned);
        material.SetShaderParameter("cut", cut);
        material.SetShaderParameter("size", size);
        material.SetShaderParameter("radius", radius);
        return material;
    }

    /// <summary>
    /// Dress a card with its face and the finish its back is worth, unless <c>--finish</c> says otherwise.
    /// </summary>
    public static void Dress(ShaderMaterial material, string back, Texture2D face)
    {
        // An override replaces every back's finish, even the banner and an empty back.
        Parts dressed = Overridden ?? OfBack(back);
        material.SetShaderParameter("face", face);
        material.SetShaderParameter("tier", dressed.Tier);
        material.SetShaderParameter("foil", dressed.Foil);
        material.SetShaderParameter("holo", dressed.Holo);
        material.SetShaderParameter("emboss", dressed.Emboss);
    }


    static Shader Make()
    {
        // The tilt is declared before the first shader that reads it.
        Tilt.Declare();
        return new Shader
        {
            Code = """

shader_type canvas_item;
uniform vec2 size = vec2(96.0, 134.0);
uniform float radius = 6.0;
uniform sampler2D face : filter_linear_mipmap, repeat_disable;
uniform int tier = 0;
uniform float foil = 0.0;
uniform float holo = 0.0;
uniform float emboss = 0.0;
uniform bool turned = false;
uniform bool cut = false;
global uniform vec2 card_tilt;
varying vec2 local;
// On a corner turned over, the place on the card comes with the vertex: where that paper lay.
// So it does on a piece cut out of a face, a house's king in his round window on the door.
void vertex() { local = turned || cut ? UV * size : VERTEX; }
void fragment() {
    vec2 half_size = size * 0.5;
    vec2 q = abs(local - half_size) - (half_size - vec2(radius));
    float d = length(max(q, vec2(0.0))) + min(max(q.x, q.y), 0.0) - radius;
    float pixel = max(length(vec2(dFdx(d), dFdy(d))), 0.0001);
    float inside = clamp(-d / pixel, 0.0, 1.0);

    vec2 uv = local / size;
    // A corner turned over shows the picture the way the fold lays it, on its head.
    vec2 pic = turned ? vec2(uv.x, 1.0 - uv.y) : uv;
    vec3 c = texture(face, pic).rgb;
    float lum = dot(c, vec3(0.3, 0.59, 0.11));
    // The picture's gold: warm (red well over blue, much more than the cream paper is), green not under blue, and light.
    float warm = clamp((c.r - c.b) * 4.0 - 1.5, 0.0, 1.0) * step(c.b, c.g + 0.02) * smoothstep(0.3, 0.55, c.g);

    vec2 t = clamp(card_tilt, vec2(-1.0), vec2(1.0));
    float band = (uv.x * 0.8 + uv.y * 0.6) - 0.7 - (t.x * 0.7 + t.y * 0.5);
    float light = exp(-band * band * 18.0);
    float glint = exp(-band * band * 90.0);
    // The foil is a glint on the gold alone: nothing else on the card changes colour for it.
    float foil_light = foil * warm * (0.3 * light + 1.0 * glint);

    // The hologram by tier. Epic: a rainbow in fine diagonal bands, brightest in the light.
    // Legendary: no rainbow, a sweep of gold leaf, the whole picture lit gold where the light
    // falls. Limited: a cool prismatic shimmer, silver, ice blue and violet in the bands.
    float hue = fract((uv.x * 1.4 - uv.y * 0.9) * 3.0 + t.x * 0.6 - t.y * 0.4);
    vec3 rainbow = clamp(abs(mod(hue * 6.0 + vec3(0.0, 4.0, 2.0), 6.0) - 3.0) - 1.0, 0.0, 1.0);
    vec3 prism = mix(mix(vec3(0.75, 0.9, 1.0), vec3(0.85, 0.7, 1.0), rainbow.b), vec3(1.0), 0.5 + 0.5 * rainbow.r);
    vec3 holo_colour = tier == 3 ? vec3(1.0, 0.86, 0.5) : tier == 4 ? prism : mix(rainbow, vec3(1.0), 0.2);
    float holo_light = holo * (tier == 3 ? (0.05 + 0.5 * light) : (0.07 + 0.25 * light)) * (1.0 - 0.4 * warm);

    // The relief is read in the picture's own texels, not the screen's, so it is the same on a
    // card of any size: the picture a texel and a half towards the light against a texel and a
    // half away from it.
    vec2 toward = normalize(vec2(0.8 + t.x, 0.6 + t.y));
    vec2 texel = 1.5 / vec2(textureSize(face, 0));
    float lit = dot(texture(face, pic + toward * texel).rgb, vec3(0.3, 0.59, 0.11));
    float shaded = dot(texture(face, pic - toward * texel).rgb, vec3(0.3, 0.59, 0.11));
    float relief = clamp((lit - shaded) * emboss * 0.9, -0.35, 0.35);

    // The edge by tier: its metal, its width, an inner line and beads.
    float width = size.x * (tier == 0 ? 0.018 : tier == 1 ? 0.035 : tier == 2 ? 0.04 : 0.055);
    float rimband = smoothstep(-width, -width * 0.4, d);
    float edge = rimband;
    // No inner line: it ran across the index in the corner (his word, 2026-10-12).
    if (tier >= 3) {
        float along = (abs(local.x - half_size.x) > abs(local.y - half_size.y)) ? local.y : local.x;
        float beads = smoothstep(0.35, 0.65, abs(fract(along / (size.x * 0.05)) - 0.5) * 2.0);
        edge *= mix(1.0, 0.55 + 0.45 * beads, rimband);
    }
    edge *= inside;
    vec3 gold = tier == 0 ? vec3(0.88, 0.9, 0.95) : tier == 4 ? vec3(1.0, 0.97, 0.88) : vec3(1.0, 0.84, 0.45);

    vec3 colour = vec3(0.0);
    float a = 0.0;
    colour += vec3(1.0, 0.96, 0.8) * foil_light; a += foil_light;
    colour += holo_colour * holo_light; a += holo_light;
    colour += gold * edge * (0.55 + 0.45 * light + 0.3 * glint); a += edge;
    colour += (relief > 0.0 ? vec3(1.0) : vec3(0.0)) * abs(relief); a += abs(relief);
    COLOR = vec4(colour / max(a, 0.0001), clamp(a, 0.0, 0.9) * inside);
}
""",
        };
    }

    /// <summary>
    /// Unknown or null rarities, and any case other than these exact strings, get Matte.
    /// </summary>
    public static Parts Of(string? rarity) => rarity switch
    {
        "rare" => new(1, 1f, 0f, 0f),
        "epic" => new(2, 0.6f, 0.75f, 0.6f),
        "legendary" => new(3, 1f, 1f, 1f),
        "limited" => new(4, 0.8f, 1f, 1f),
        _ => Matte,
    };

    /// <summary>
    /// The finish a back is worth, by its rarity.
    /// </summary>
    public static Parts OfBack(string back) => back == "banner" || back.Length == 0 ? Matte : Of(Backs.RarityOf(back));

    /// <summary>Whether a back's finish counts as <see cref="Parts.Any"/>.</summary>
    public static bool Has(string back) => OfBack(back).Any;

    static Parts? Override()
    {
        string[] said = Launch.Said;
        // The value is the argument right after the flag; a flag that ends the list is ignored.
        int at = Array.IndexOf(said, "--finish");
        if (at < 0 || at + 1 >= said.Length)
        {
            return null;
        }

        // Needs exactly four numbers, in invariant culture, so "1,0.5,0,0" reads with dots; any
        // bad part drops the whole override and the backs' own finishes are used.
        string[] parts = said[at + 1].Split(',');
        if (parts.Length != 4)
        {
            return null;
        }

        float[] values = new float[4];
        for (int i = 0; i < 4; i++)
        {
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
            {
                return null;
            }
        }

        // The tier is cut toward zero, so 2.9 gives 2; a tier outside 0..4 falls to the shader's
        // last branches (legendary gold edge, rainbow).
        return new Parts((int)values[0], values[1], values[2], values[3]);
    }
}

/// <summary>
/// A global shader parameter every card shader reads: the angle a card is held at, eased each
/// frame towards the device's accelerometer, the mouse over the screen where there is none, or
/// a pose held with <c>--tilt</c>.
/// </summary>
public partial class Tilt : Node
{
    /// <summary>The global every card shader declares <c>uniform vec2 card_tilt</c>.</summary>
    const string Global = "card_tilt";

    static bool _declared;

    /// <summary>Declare the global, once, before any shader that reads it.</summary>
    public static void Declare()
    {
        if (_declared)
        {
            return;
        }

        _declared = true;
        // Adding the same global twice is avoided by the flag; it must exist before any shader
        // that reads card_tilt is compiled.
        RenderingServer.GlobalShaderParameterAdd(Global, RenderingServer.GlobalShaderParameterType.Vec2, Vector2.Zero);
    }

    static Tilt? _one;

    /// <summary>
    /// A held pose, <c>--tilt dx,dy</c>, read in place of the device's angle.
    /// </summary>
    readonly Vector2? _held = Held();

    static Vector2? Held()
    {
        string[] said = Launch.Said;
        int at = Array.IndexOf(said, "--tilt");
        if (at < 0 || at + 1 >= said.Length)
        {
            return null;
        }

        string[] parts = said[at + 1].Split(',');
        // Needs exactly two invariant-culture numbers, such as "0.3,-0.2"; anything else ignores
        // --tilt and reads the device.
        if (parts.Length != 2
            || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float dx)
            || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float dy))
        {
            return null;
        }

        return new Vector2(dx, dy);
    }

    /// <summary>The present angle, eased towards the one read.</summary>
    Vector2 _now;

    /// <summary>Add the node the first time a card looks at the angle.</summary>
    public static void Ensure(SceneTree tree)
    {
        // A freed node is checked for as well as a null one, so a node freed with its scene is
        // made again on the next call.
        if (_one is not null && GodotObject.IsInstanceValid(_one))
        {
            return;
        }

        Declare();
        _one = new Tilt { Name = "Tilt", ProcessMode = ProcessModeEnum.Always };
        // Added deferred, because the tree may be busy setting up nodes when a card first asks;
        // until the add runs, Now reads zero.
        tree.Root.CallDeferred(Node.MethodName.AddChild, _one);
    }

    /// <summary>The present angle, or the still one if the node is not there.</summary>
    public static Vector2 Now => _one is null || !GodotObject.IsInstanceValid(_one) ? Vector2.Zero : _one._now;

    public override void _Process(double delta)
    {
        Vector2 target = _held ?? Read();
        // Eases about 8 per second: at 60 frames delta*8 is about 0.13, so each frame closes about
        // a seventh of the gap; a long frame (delta of 0.125 or more) clamps to 1 and jumps
        // straight to the target.
        _now = _now.Lerp(target, Mathf.Clamp((float)delta * 8f, 0f, 1f));
        RenderingServer.GlobalShaderParameterSet(Global, _now);
    }

    /// <summary>The level the device reads, or the mouse over the screen when it has no accelerometer.</summary>
    Vector2 Read()
    {
        // The accelerometer, when the device has one: a phone on a desk reads the flat; held up,
        // each axis reads the degree its way is tilted, which is the whole point of a tilt.
        Vector3 gravity = Input.GetGravity();
        // Only a reading stronger than 1 (squared length over 1) counts as an accelerometer; a
        // zero vector from a device without one falls through to the mouse.
        if (gravity.LengthSquared() > 1f)
        {
            Vector3 g = gravity / 9.8f;
            // Gravity divided by 9.8 gives roughly -1..1 per axis; the 1.6 gain saturates at about
            // 0.63 g. The 0.6 offset on -Z makes a phone held at that lean read level, so with
            // -g.Z = 0.6 the y tilt is 0.
            return new Vector2(Mathf.Clamp(g.X * 1.6f, -1f, 1f), Mathf.Clamp((-g.Z - 0.6f) * 1.6f, -1f, 1f));
        }

        // Without a viewport or a size to read the card stays flat; otherwise it angles under
        // the mouse.
        Viewport? viewport = GetViewport();
        if (viewport is null)
        {
            return Vector2.Zero;
        }

        Vector2 size = viewport.GetVisibleRect().Size;
        // A zero or negative size would divide by zero below, so the card stays flat instead.
        if (size.X <= 0f || size.Y <= 0f)
        {
            return Vector2.Zero;
        }

        Vector2 at = viewport.GetMousePosition();
        // Maps the mouse over the visible rect to -1..1 on each axis: the centre reads 0, and the
        // right edge reads 1. A pointer outside the window is clamped.
        return new Vector2(Mathf.Clamp((at.X / size.X - 0.5f) * 2f, -1f, 1f), Mathf.Clamp((at.Y / size.Y - 0.5f) * 2f, -1f, 1f));
    }
}
