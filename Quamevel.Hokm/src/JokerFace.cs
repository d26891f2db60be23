using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// <summary>
/// A joker's face: the pip face if there is one, else paper in a gold frame, a star in the
/// joker's colour - ruby for red, charcoal for black - the word JOKER, and a corner index,
/// a plate in big-index mode or else a tiny star.
/// </summary>
public static class JokerFace
{
    /// <summary>The card-slot plate's parchment.</summary>
    private static readonly Color Plate = new("f7e6c2");

    /// <summary>Which star a joker sits under - red is ruby, black charcoal.</summary>
    public static Color Colour(Card card) => card.IsRedJoker ? Tiles.RankRed : Tiles.RankBlack;

    /// <summary>A joker's face drawn at <paramref name="size"/> onto <paramref name="on"/> from its origin.</summary>
    public static void Draw(CanvasItem on, Vector2 size, Card card)
    {
        var sheet = new Rect2(Vector2.Zero, size);
        // A pip face replaces the paper and frame; the star, word and index are drawn over either.
        if (Tiles.PipFace() is { } pip)
        {
            on.DrawTextureRect(pip, sheet, false);
        }
        else
        {
            on.DrawRect(sheet, SuitArt.Paper);
            on.DrawRect(sheet.Grow(-size.X * 0.045f), SuitArt.Gold, false, 1.5f);
        }

        var ink = Colour(card);
        bool big = Session.BigIndex;
        // Big-index mode draws the star smaller and a little lower to leave room for the larger
        // corner plates.
        Star(on, new Vector2(size.X / 2f, size.Y * (big ? 0.47f : 0.45f)), size.X * (big ? 0.24f : 0.27f), ink);

        string word = Words.T("JOKER");
        // The font shrinks until the word fits 70% of the width; below 4 points the word is left
        // out.
        int fontSize = Look.Fits(Look.Bold, word, Mathf.RoundToInt(size.Y * 0.085f), size.X * 0.7f);
        if (fontSize >= 4)
        {
            // The string is centred across the full width, its baseline pushed down by 0.8 of the
            // font size from the line.
            on.DrawString(Look.Bold, new Vector2(0f, size.Y * (big ? 0.72f : 0.71f) + fontSize * 0.8f),
                word, HorizontalAlignment.Center, size.X, fontSize, ink);
        }

        Index(on, size, card, false);
        if (CardArt.BothCorners)
        {
            Index(on, size, card, true);
        }
    }

    /// <summary>One corner index - a plate in big-index mode, else a tiny star.</summary>
    public static void Index(CanvasItem on, Vector2 size, Card card, bool turned)
    {
        var ink = Colour(card);
        if (Session.BigIndex)
        {
            var plate = new Rect2(size.X * 0.03f, size.Y * 0.025f, size.X * 0.28f, size.Y * 0.26f);
            if (turned)
            {
                // The turned plate mirrors through the card's centre, so it sits the same distance
                // in from the bottom right.
                plate.Position = size - plate.Position - plate.Size;
            }
            float line = Mathf.Max(1f, size.Y * 0.006f);
            var box = new StyleBoxFlat
            {
                BgColor = Plate,
                BorderColor = new Color(Tiles.RankBlack, 0.75f),
                AntiAliasing = true
            };
            // The border is at least one pixel and rounded up to a whole pixel.
            box.SetBorderWidthAll((int)Mathf.Ceil(line));
            box.SetCornerRadiusAll((int)(plate.Size.X * 0.12f));
            on.DrawStyleBox(box, plate);
            Star(on, plate.GetCenter(), plate.Size.X * 0.36f, ink);
            return;
        }

        var at = new Vector2(size.X * 0.13f, size.Y * 0.1f);
        if (turned)
        {
            at = size - at;
        }
        Star(on, at, size.Y * 0.055f, ink);
    }

    /// <summary>What a small slot's single plate draws - the joker's star in its plate.</summary>
    public static void PlateIndex(CanvasItem on, Rect2 plate, Card card) =>
        Star(on, plate.GetCenter(), plate.Size.X * 0.34f, Colour(card));

    /// <summary>A five-pointed star centred on <paramref name="centre"/>, a small one a dot.</summary>
    public static void Star(CanvasItem on, Vector2 centre, float radius, Color colour)
    {
        // Under 1.5 radius the star points would not resolve, so a dot of at least 0.75 stands in.
        if (radius < 1.5f)
        {
            on.DrawCircle(centre, Mathf.Max(0.75f, radius), colour);
            return;
        }
        var points = new Vector2[10];
        for (int point = 0; point < 10; point++)
        {
            float reach = point % 2 == 0 ? radius : radius * 0.44f;
            // Ten points alternate tip and inner notch at 36 degrees apart, starting straight up;
            // inner points reach 0.44 of the radius.
            float angle = -Mathf.Pi / 2f + point * Mathf.Pi / 5f;
            points[point] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * reach;
        }
        on.DrawColoredPolygon(points, colour);
    }
}
