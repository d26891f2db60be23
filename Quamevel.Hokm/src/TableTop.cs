using Godot;

namespace Quamevel.Hokm;

/// <summary>The oval table: a drop shadow, a felt that shows the chosen table art (or a plain
/// emerald gradient when none is laid), and a walnut rail with gold rings.</summary>
public partial class TableTop : Control
{
    public override void _Draw()
    {
        var centre = Size / 2;
        // The semi-axes are half the control size, so the oval touches all four edges. For
        // example, a 400x300 control gives axes of 200x150.
        var ring = Size / 2;

        var art = CardArt.Table();
        var art_laid = art is not null;

        // The long drop shadow under the whole table:
        DrawColoredPolygon(Ellipse(centre + new Vector2(0, 8), ring + new Vector2(6, 6)),
            new Color(0, 0, 0, 0.35f));

        // The felt: the chosen table art, or the plain emerald gradient, mapped onto the oval.
        var inset = art_laid ? 5f : 8f;
        // The felt is inset so the rail drawn later covers its edge. The 5 used under art sits
        // inside the 7-wide band centred 3 in, which spans -0.5 to 6.5.
        var fel = Ellipse(centre, ring - new Vector2(inset, inset));
        var fel_points = new Vector2[fel.Length];
        // The UVs walk the unit circle over 0..1, whatever the axes, so the texture stretches to
        // fill the oval. There must be one UV per felt point.
        for (var i = 0; i < fel.Length; i++)
        {
            var theta = Mathf.Tau * i / fel.Length;
            fel_points[i] = new Vector2(0.5f + 0.5f * Mathf.Cos(theta),
                0.5f + 0.5f * Mathf.Sin(theta));
        }

        // White modulation leaves the texture's own colours unchanged.
        DrawColoredPolygon(fel, Colors.White, fel_points, art ?? Plain());

        if (art_laid)
        {
            // The rail over a laid art: a walnut band with a gold rule at its outer edge.
            Ring(centre, ring - new Vector2(3, 3), Look.LacquerSolid, 7f);
            Ring(centre, ring - new Vector2(0.5f, 0.5f), new Color(Look.Gold, 0.6f), 1.5f);
        }
        else
        {
            // The walnut rail: a lacquer band with gold rings at its outer and inner edges.
            Ring(centre, ring - new Vector2(7, 7), Look.LacquerSolid, 14f);
            // This outer gold ring sits over the 14-wide band centred 7 in, which spans 0 to 14.
            Ring(centre, ring - new Vector2(1, 1), new Color(Look.Gold, 0.65f), 1.5f);
            // At 13.5 in, this ring marks the band's inner edge.
            Ring(centre, ring - new Vector2(13.5f, 13.5f), new Color(Look.Gold, 0.45f), 1.2f);

            // A faint gold ring around the centre of the felt.
            Ring(centre, ring * 0.6f, new Color(Look.GoldBright, 0.10f), 1f);
        }
    }

    /// <summary>The plain emerald felt: a three-stop gradient
    /// (Color("1f5039"), Color("174130"), Color("0f2e20") at 0 / 0.62 / 1) as a radial GradientTexture2D --
    /// FillFrom (0.5,0.42), FillTo (0.5,1), 256x256. Cached in a static field, so it is built once
    /// per process.</summary>
    static Texture2D _plain;
    static Texture2D Plain()
    {
        if (_plain is not null) return _plain;
        Gradient gradient = new Gradient { Colors = [new Color("1f5039"), new Color("174130"), new Color("0f2e20")], Offsets = [0f, 0.62f, 1f] };
        return _plain = new GradientTexture2D { Gradient = gradient, Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new Vector2(0.5f, 0.42f), FillTo = new Vector2(0.5f, 1f), Width = 256, Height = 256 };
    }

    /// <summary>
    /// 144 segments give 2.5 degrees each.
    /// </summary>
    private const int Steps = 144;

    private static Vector2[] Ellipse(Vector2 centre, Vector2 axes)
    {
        var points = new Vector2[Steps];
        for (var i = 0; i < Steps; i++)
        {
            var theta = Mathf.Tau * i / Steps;
            points[i] = centre + new Vector2(Mathf.Cos(theta) * axes.X,
                Mathf.Sin(theta) * axes.Y);
        }

        return points;
    }

    private void Ring(Vector2 centre, Vector2 axes, Color colour, float width)
    {
        var points = Ellipse(centre, axes);
        var closed = new Vector2[points.Length + 1];
        points.CopyTo(closed, 0);
        // Repeating the first point closes the polyline, which is otherwise drawn open.
        closed[^1] = points[0];
        DrawPolyline(closed, colour, width, true);
    }
}
