using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using FileAccess = Godot.FileAccess;

namespace Quamevel.Hokm;

/// <summary>
/// The art a flourish wears once it is spent — the seal that marks what was played, and the
/// picture of what happened — and the places those pictures can come from.
/// </summary>
/// <remarks>
/// Everything this draws has a drawn version already, so the game reads correctly before a single
/// PNG exists; a painted picture, where one waits at the right path, stands in its place and
/// nothing else changes.
/// </remarks>
public static class FlourishSeal
{
    /// <summary>
    /// Where a seal's picture waits, as <c>seals/{family}.png</c>. Named for the family, not for
    /// the effect, so renaming an effect does not orphan its painting.
    /// </summary>
    private const string Root = "res://assets/skins/fereydun/flourishes/seals";

    /// <summary>
    /// Forgets the seals that were looked for and not found, so a file that has arrived since is
    /// picked up on the next draw.
    /// </summary>
    public static void Forget()
    {
        // The keys are copied with ToArray first, because removing entries from a Dictionary while
        // it is being enumerated throws.
        foreach (string key in Kept.Where(kept => kept.Value == null).Select(kept => kept.Key).ToArray())
            Kept.Remove(key);
    }

    /// <summary>
    /// Which moment each family is spent in, how it is told apart, and what it is drawn turned by
    /// — read once instead of in three switches that have to be kept alike.
    /// </summary>
    private static (Moment Moment, int Pick, float Angle) Sign(string family) => family switch
    {
        "bolt" => (Moment.Cut, 2, 0f),
        "chains" => (Moment.Loss, 3, 0f),
        "flag" => (Moment.Loss, 0, 0f),
        "arrow" => (Moment.Win, 0, -Mathf.Pi / 4f),
        "ink" => (Moment.Win, 0, -Mathf.Pi / 4f),
        "wave" => (Moment.Win, 2, 0f),
        "banner" => (Moment.Win, 3, 0f),
        "frost" => (Moment.Win, 3, 0f),
        "snakes" => (Moment.Win, 1, 0f),
        "fan" => (Moment.Win, 1, 0f),
        _ => (Moment.Win, 0, 0f),
    };

    /// <summary>
    /// Where a seal is laid on a card.
    /// </summary>
    /// <param name="card">The card being drawn.</param>
    /// <returns>The seal's rectangle on that card.</returns>
    public static Rect2 On(Vector2 card)
    {
        float size = card.X * 0.22f;
        // For a 100x140 card, the seal is 22x22 and its top-left corner sits at (3, 42), near the
        // left edge and a little below the top.
        return new Rect2(card.X * 0.03f, card.Y * 0.3f, size, size);
    }

    /// <summary>
    /// Paints the seal — the family's own picture where one is waiting at its path, else a wax
    /// circle with the family's drawn picture pressed into it.
    /// </summary>
    /// <param name="pen">What draws it.</param>
    /// <param name="into">Where it is laid — from <see cref="On"/>.</param>
    /// <param name="family">The family the flourish was spent as.</param>
    public static void Draw(CanvasItem pen, Rect2 into, string family)
    {
        Vector2 at = into.GetCenter();
        float wax = into.Size.X / 2f;

        // The family's own picture, where one is waiting at its path. Everything below is the
        // drawn version, which is what reads until the paintings are there.
        Texture2D painted = Painted(family);
        // A painted seal replaces the whole drawn seal, wax included.
        if (painted != null)
        {
            pen.DrawTextureRect(painted, into, tile: false);
            return;
        }

        // The wax, then the family's own small picture of its effect pressed into it — some
        // drawn turned, because a movement's meaning is the way it leans.
        pen.DrawCircle(at, wax, new Color("5a3a12"), antialiased: true);
        pen.DrawCircle(at, wax * 0.9f, Look.GoldBright, antialiased: true);
        pen.DrawCircle(at, wax * 0.72f, SuitArt.Paper, antialiased: true);
        pen.DrawArc(at, wax * 0.72f, 0f, Mathf.Tau, 32, Look.Gold,
            Mathf.Max(1f, wax * 0.08f), true);

        (Moment moment, int pick, float angle) = Sign(family);

        var pictures = FlourishArt.Of(family, moment);
        if (pictures == null)
            return;

        // The pick from Sign runs from 0 to 3, so it must lie within the array FlourishArt.Of
        // returns for that family and moment.
        Texture2D shape = pictures[pick];
        // The Max guards against a zero height. For example, a 200x100 picture gives aspect 2;
        // with wax 11, fit is 17.6 and reach is 17.6x8.8.
        float aspect = (float)shape.GetWidth() / Mathf.Max(shape.GetHeight(), 1);
        float fit = wax * 1.6f;
        Vector2 reach = aspect >= 1f
            ? new Vector2(fit, fit / aspect)
            : new Vector2(fit * aspect, fit);
        if (Mathf.Abs(angle) > 0.01f)
            reach *= 1.3f; // a turned mark has to fit its own corners

        Brush.Picture(pen, shape, at, reach, angle);
    }

    /// <summary>
    /// The family's painted seal, where one is waiting. Null is remembered too: a missing file
    /// otherwise costs a failed load on every frame the seal draws.
    /// </summary>
    /// <param name="family">The family being looked for.</param>
    /// <returns>The seal, or null.</returns>
    private static Texture2D Painted(string family)
    {
        if (Kept.TryGetValue(family, out Texture2D cached))
            return cached;

        string path = $"{Root}/{family}.png";
        Texture2D texture = null;
        // ResourceLoader covers files that have been imported. FileAccess catches a PNG that has
        // been dropped in but not yet imported.
        if (ResourceLoader.Exists(path))
            texture = GD.Load<Texture2D>(path);
        else if (FileAccess.FileExists(path))
        {
            // A file that was not imported is read as a plain image. An unreadable picture leaves
            // the drawn seal where it is, the way a missing one always has.
            Image loose = Image.LoadFromFile(ProjectSettings.GlobalizePath(path));
            if (loose != null && !loose.IsEmpty())
            {
                // Mipmaps keep a large painting readable when it is drawn down to seal size.
                loose.GenerateMipmaps();
                texture = ImageTexture.CreateFromImage(loose);
            }
        }

        // A miss is stored as null, so the loads above run at most once per family until Forget
        // clears the misses.
        Kept[family] = texture;
        return texture;
    }

    private static readonly Dictionary<string, Texture2D> Kept = [];
}
