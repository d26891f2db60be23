using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

/// <summary>What a portrait wears, one part per slot.</summary>
/// <param name="Head">The head.</param>
/// <param name="Top">The top.</param>
/// <param name="Face">The face detail.</param>
/// <param name="OnFace">What's over the face.</param>
/// <param name="OnHead">What's over the head.</param>
/// <param name="Mood">Pleased, thinking, or a grin.</param>
public readonly record struct Wearing(string Head, string Top, string Face, string OnFace, string OnHead, string Mood)
{
    /// <summary>Somebody with none of it: the base head and top, a neutral mood, nothing else.</summary>
    public static readonly Wearing Plain = new("base", "base", string.Empty, string.Empty, string.Empty, "neutral");

    /// <summary>The saved line of the look: six names joined by '|', in the order of the slots.</summary>
    public string Line => string.Join('|', Head, Top, Face, OnFace, OnHead, Mood);

    /// <summary>If a saved line is a look rather than a single word.</summary>
    public static bool IsLook(string line)
    {
        // A single word has no '|', so it is told apart from a saved look.
        return line != null && line.Contains('|');
    }

    /// <summary>
    /// Reads a look back from its saved line; missing head, top and mood fall back to their plain values.
    /// </summary>
    /// <param name="line">Six names joined by '|': head, top, face, what's over the face, what's over the head, and mood.</param>
    public static Wearing Read(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return Plain;
        }

        var said = line.Split('|');
        // A short line reads the missing slots as empty, so older or cut lines still load.
        string At(int i) => i < said.Length ? said[i].Trim() : string.Empty;

        return new Wearing(
            At(0).Length > 0 ? At(0) : "base",
            At(1).Length > 0 ? At(1) : "base",
            At(2),
            At(3),
            At(4),
            At(5).Length > 0 ? At(5) : "neutral");
    }

    /// <summary>
    /// A random look: women's heads get women's tops and kohl or lip colour, the others the remaining tops
    /// and facial hair; sometimes something over the face or the head.
    /// </summary>
    public static Wearing Anyone(Random chance)
    {
        var women = new[] { "bun", "braids", "ponytail", "loose", "henna" };
        // The two empty entries give a woman no face detail half the time, and the doubled neutral
        // makes it two moods in five.
        var kohl = new[] { "", "", "kohl", "lip" };
        var faces = new[] { "", "beard", "moustache", "trimmed", "grey-beard" };
        var moods = new[] { "neutral", "neutral", "pleased", "thinking", "grin" };

        var heads = Rig.Options("heads");
        var head = heads.Length > 0 ? heads[chance.Next(heads.Length)] : "base";
        var woman = women.Contains(head);

        // Women's tops for a woman's head; the rest of the tops otherwise.
        var womenTops = Rig.Options("tops-women");
        // Tops listed for women are taken out of the general list, so a head not in the women's
        // list never gets one of them.
        var tops = woman ? womenTops : Rig.Options("tops").Where(top => Array.IndexOf(womenTops, top) < 0).ToArray();
        var top = tops.Length > 0 ? tops[chance.Next(tops.Length)] : "base";

        var face = woman
            ? kohl[chance.Next(kohl.Length)]
            : faces[chance.Next(faces.Length)];

        // One in three gets something over the face.
        var onFace = Portraits.Wearable("on-face");
        var moustache = chance.Next(3) == 0 && onFace.Length > 0
            ? onFace[chance.Next(onFace.Length)]
            : string.Empty;

        // One in five gets something over the head.
        var onHead = Portraits.Wearable("on-head");
        var hood = chance.Next(5) == 0 && onHead.Length > 0
            ? onHead[chance.Next(onHead.Length)]
            : string.Empty;

        return new Wearing(head, top, face, moustache, hood, moods[chance.Next(moods.Length)]);
    }

    /// <summary>The part worn in the given slot.</summary>
    public string In(string slot)
    {
        // The names match the slot names that Rig uses; any other slot gives an empty name.
        return slot switch
        {
            "heads" => Head,
            "tops" => Top,
            "faces" => Face,
            "on-face" => OnFace,
            "on-head" => OnHead,
            "moods" => Mood,
            _ => string.Empty,
        };
    }
}

/// <summary>Whole portraits built from the layered parts that Rig finds.</summary>
public static class Portraits
{
    // Where the head's frame sits on each part's sheet, as fractions of the head size.
    const float Left = 0.13f;
    const float Top = 0f;
    const float Frame = 0.74f;

    /// <summary>The size portraits are drawn at unless another is asked for.</summary>
    public const int Big = 320;

    // Built portraits, kept by size and look.
    static readonly Dictionary<string, ImageTexture> Kept = new();

    /// <summary>The options for a slot; two head coverings are left out of what's over the head.</summary>
    public static string[] Wearable(string slot)
    {
        var options = Rig.Options(slot);
        return slot != "on-head" ? options : options.Where(hat => hat != "straw" && hat != "shawl").ToArray();
    }

    /// <summary>The look in <paramref name="wearing"/> as one square texture of <paramref name="side"/> pixels,
    /// with every slot's part scaled and blended in turn.</summary>
    public static Texture2D Of(Wearing wearing, int side = Big)
    {
        // The key holds the size and all six slots, so looks that differ in any slot, or at
        // another size, are built apart.
        var key = $"{side}/{wearing.Line}";
        if (Kept.TryGetValue(key, out var made))
        {
            return made;
        }

        // The store is emptied whole once it holds more than 240 portraits, so it never grows
        // without limit.
        if (Kept.Count > 240)
        {
            Kept.Clear();
        }

        var canvas = Image.CreateEmpty(side, side, false, Image.Format.Rgba8);
        foreach (var slot in Rig.Slots)
        {
            var name = wearing.In(slot);
            if (!Rig.Find(slot, name, out var path, out var area, out var head))
            {
                continue;
            }

            if (GD.Load<Texture2D>(path) is not { } texture || texture.GetImage() is not { } packed)
            {
                continue;
            }

            // The head's frame, 0.74 of the head size, fills the whole side. With head 400 and
            // side 320, fit is about 1.08.
            var fit = side / (Frame * head);
            var cut = new Vector2I(Mathf.Max(1, Mathf.RoundToInt(area.Size.X * fit)), Mathf.Max(1, Mathf.RoundToInt(area.Size.Y * fit)));
            // The loaded image is copied before it is converted and resized, so the texture's own
            // image stays as it was.
            var cloth = (Image)packed.Duplicate();
            if (cloth.GetFormat() != Image.Format.Rgba8)
            {
                cloth.Convert(Image.Format.Rgba8);
            }

            cloth.Resize(cut.X, cut.Y, Image.Interpolation.Lanczos);

            // Where the part lands on the canvas; anything beyond its edges is clipped off.
            var at = (area.Position - new Vector2(Left * head, Top * head)) * fit;
            var draw = new Vector2I(Mathf.RoundToInt(at.X), Mathf.RoundToInt(at.Y));
            var taken = new Rect2I(Vector2I.Zero, cut);
            // A part starting left of the canvas drops its hidden columns from the source and is
            // drawn from x 0; the same follows for the top.
            if (draw.X < 0)
            {
                taken.Position += new Vector2I(-draw.X, 0);
                taken.Size += new Vector2I(draw.X, 0);
                draw.X = 0;
            }

            if (draw.Y < 0)
            {
                taken.Position += new Vector2I(0, -draw.Y);
                taken.Size += new Vector2I(0, draw.Y);
                draw.Y = 0;
            }

            // Trims whatever would run past the right or bottom edge; a part wholly outside ends
            // up with no size and is not drawn.
            taken.Size = new Vector2I(Mathf.Min(taken.Size.X, side - draw.X), Mathf.Min(taken.Size.Y, side - draw.Y));
            if (taken.Size.X > 0 && taken.Size.Y > 0)
            {
                canvas.BlendRect(cloth, taken, draw);
            }
        }

        var texture2 = ImageTexture.CreateFromImage(canvas);
        Kept[key] = texture2;
        return texture2;
    }
}
