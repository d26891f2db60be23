using System.Collections.Generic;
using Godot;

namespace Quamevel.Hokm;

/// <summary>The number engraved into each tile of a Limited Edition back, printed on the plates the back's art leaves for it.</summary>
public static class BackPlates
{
    /// <summary>Cut space, not a point's size: plate positions are given in a 600×840 card and scaled to the card as it is drawn.</summary>
    private static readonly Vector2 Cut = new(600, 840);

    /// <summary>Where each back's two plates are, in cut space. A back not in here has no plate, and games that do not use a Limited back are unchanged.</summary>
    private static readonly Dictionary<string, (Rect2 Up, Rect2 Down)> Plates = new()
    {
        ["limited.shamseh"]   = (new(241, 102, 118, 32), new(240, 705, 120, 33)),
        ["limited.hourglass"] = (new(186, 45, 228, 53), new(190, 736, 221, 54)),
        ["limited.fanus"]     = (new(263, 25, 74, 34), new(258, 763, 76, 34)),
        ["limited.tavus"]     = (new(215, 11, 147, 44), new(215, 782, 150, 44)),
        ["limited.lotus"]     = (new(205, 133, 190, 49), new(205, 658, 190, 49)),
        ["limited.zahhak"]    = (new(225, 172, 147, 53), new(239, 600, 113, 53)),
    };

    /// <summary>The smallest size the numeral is drawn at directly; below it the fallback takes over.</summary>
    private const int Least = 5;

    /// <summary>The size the fallback sets its numeral at before scaling it to the plate.</summary>
    private const int SmallSet = 12;

    /// <summary>Is this back one that has a plate at all? No back but the Limited Edition is numbered.</summary>
    public static bool Has(string back) => Plates.ContainsKey(back);

    /// <summary>Engrave no into both plates of back, the upper one the right way up and the lower one turned. card is the rectangle the card is drawn in.</summary>
    public static void Engrave(CanvasItem on, string back, int no, Rect2 card)
    {
        // Numbers outside 1 to 999 and backs without plates are left unengraved.
        if (no < 1 || no > 999 || !Plates.TryGetValue(back, out var p)) return;
        var scale = card.Size / Cut;
        var up = new Rect2(card.Position + p.Up.Position * scale, p.Up.Size * scale);
        var down = new Rect2(card.Position + p.Down.Position * scale, p.Down.Size * scale);
        var alone = Words.N(no);
        var whole = Words.N(no) + "/" + Words.N(100);
        Plate(on, up, alone, whole, false);
        Plate(on, down, alone, whole, true);
    }

    /// <summary>Draw the numeral on one plate: whole if it fits near full size, alone if it does not, and through the small fallback when even the alone one would fall below the least size.</summary>
    private static void Plate(CanvasItem on, Rect2 plate, string alone, string whole, bool turned)
    {
        var font = Look.Bold;
        var tallest = Mathf.Max(1, Mathf.RoundToInt(plate.Size.Y * 0.62f));
        var room = plate.Size.X * 0.84f;
        var size = Sized(font, whole, tallest, room);
        // only the /100 is dropped when the whole numeral would have to shrink too far
        var text = size >= tallest * 0.8f ? whole : alone;
        // The fitted size was found for the whole numeral, so the alone one is sized again. It is
        // never smaller, since it is the start of the whole.
        if (size < tallest * 0.8f) size = Sized(font, alone, tallest, room);
        var at = plate.GetCenter();
        if (size < Least) { Small(on, plate, at, alone, turned); return; }
        on.DrawSetTransform(at, turned ? Mathf.Pi : 0, Vector2.One);
        var left = -plate.Size.X / 2;
        // Puts the baseline so the glyphs' ascent and descent sit evenly about the plate's middle,
        // which the transform has placed at the origin.
        var baseline = (font.GetAscent(size) - font.GetDescent(size)) / 2;
        // The light copy is drawn one pixel down and right of the dark cut. On the turned plate
        // the offset is negated so that, after the half turn, it still falls down and right on
        // screen.
        var lip = turned ? new Vector2(-1, -1) : new Vector2(1, 1);
        on.DrawString(font, new Vector2(left, baseline) + lip, text, HorizontalAlignment.Center, plate.Size.X, size, Lip);
        on.DrawString(font, new Vector2(left, baseline), text, HorizontalAlignment.Center, plate.Size.X, size, Cut0);
        // Resets the transform so that later drawing on the same item is not rotated or offset.
        on.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    /// <summary>The fallback: the numeral alone, set at its own size and scaled to fit, centered on the plate's middle.</summary>
    private static void Small(CanvasItem on, Rect2 plate, Vector2 middle, string alone, bool turned)
    {
        var font = Look.Bold;
        var wide = font.GetStringSize(alone, fontSize: SmallSet);
        // A numeral that measures no width is left undrawn rather than divided by.
        if (wide.X <= 0) return;
        // The scale is whichever of height or width binds first, leaving a tenth of margin. For
        // example, a 60×20 plate and a 24-wide numeral at size 12 give min(1.5, 2.25) = 1.5.
        var scale = Mathf.Min(plate.Size.Y * 0.9f / SmallSet, plate.Size.X * 0.9f / wide.X);
        var baseline = (font.GetAscent(SmallSet) - font.GetDescent(SmallSet)) / 2;
        on.DrawSetTransform(middle, turned ? Mathf.Pi : 0, new Vector2(scale, scale));
        on.DrawString(font, new Vector2(-wide.X / 2, baseline), alone, fontSize: SmallSet, modulate: Cut0);
        on.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    private static readonly Color Cut0 = new(0.24f, 0.15f, 0.04f, 0.88f);
    private static readonly Color Lip = new(1f, 0.9f, 0.62f, 0.7f);

    // what each size's numeral runs to, so the sizes are found once and not at every redraw
    private static readonly Dictionary<(string, int, float), int> Sizes = new();

    private static int Sized(Font font, string text, int tallest, float room)
    {
        // The key holds room as a float, so plates scaled to sizes that differ slightly each take
        // their own entry.
        if (Sizes.TryGetValue((text, tallest, room), out var hit)) return hit;
        var size = tallest;
        while (size > 1 && font.GetStringSize(text, fontSize: size).X > room) size--;
        return Sizes[(text, tallest, room)] = size;
    }
}
