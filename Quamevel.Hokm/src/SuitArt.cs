using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// The four suits drawn as shapes, in any colour and at any size: where the
/// card has no picture of its pip, on the plates, and on the pages that speak
/// of a suit.
public static class SuitArt
{
    /// The card's paper.
    public static Color Paper => Tiles.Cream;

    /// The gilt of a card's edge.
    public static Color Gold => Tiles.Gold;

    /// The red suits' ink.
    public static Color Crimson => Tiles.RankRed;

    /// The black suits' ink.
    public static Color Ink => Tiles.RankBlack;

    /// Hearts and diamonds in red, spades and clubs in black.
    public static Color ColourOf(Suit suit) => suit is Suit.Hearts or Suit.Diamonds ? Crimson : Ink;

    /// A suit's pip centred on <paramref name="at"/>, <paramref name="size"/> high, with a soft
    /// shadow under it unless <paramref name="shadow"/> is off.
    public static void Draw(CanvasItem on, Suit suit, Vector2 at, float size, Color colour, bool shadow = true)
    {
        if (shadow) Shape(on, suit, at + new Vector2(size * 0.03f, size * 0.05f), size, new Color(0, 0, 0, 0.25f * colour.A));
        Shape(on, suit, at, size, colour);
    }

    static void Shape(CanvasItem on, Suit suit, Vector2 at, float size, Color colour)
    {
        float h = size / 2;
        switch (suit)
        {
            case Suit.Diamonds:
                on.DrawColoredPolygon([at + new Vector2(0, -h), at + new Vector2(h * 0.72f, 0), at + new Vector2(0, h), at + new Vector2(-h * 0.72f, 0)], colour);
                break;
            case Suit.Hearts:
                Heart(on, at, h, colour, false);
                break;
            case Suit.Spades:
                Heart(on, at - new Vector2(0, h * 0.12f), h * 0.88f, colour, true);
                Stem(on, at, h, colour);
                break;
            default:
                float r = h * 0.36f;
                on.DrawCircle(at + new Vector2(0, -h * 0.5f), r, colour, true, -1, true);
                on.DrawCircle(at + new Vector2(-h * 0.42f, h * 0.08f), r, colour, true, -1, true);
                on.DrawCircle(at + new Vector2(h * 0.42f, h * 0.08f), r, colour, true, -1, true);
                on.DrawCircle(at + new Vector2(0, -h * 0.05f), r * 0.6f, colour, true, -1, true);
                Stem(on, at, h, colour);
                break;
        }
    }

    /// Two lobes and a point; a spade is a heart turned over.
    static void Heart(CanvasItem on, Vector2 at, float h, Color colour, bool over)
    {
        float flip = over ? -1 : 1;
        float r = h * 0.5f;
        on.DrawCircle(at + new Vector2(-h * 0.45f, -h * 0.38f * flip), r, colour, true, -1, true);
        on.DrawCircle(at + new Vector2(h * 0.45f, -h * 0.38f * flip), r, colour, true, -1, true);
        on.DrawColoredPolygon([at + new Vector2(-h * 0.93f, -h * 0.22f * flip), at + new Vector2(h * 0.93f, -h * 0.22f * flip), at + new Vector2(0, h * flip)], colour);
    }

    /// The foot a spade and a club stand on.
    static void Stem(CanvasItem on, Vector2 at, float h, Color colour) =>
        on.DrawColoredPolygon([at + new Vector2(-h * 0.1f, 0), at + new Vector2(h * 0.1f, 0), at + new Vector2(h * 0.38f, h), at + new Vector2(-h * 0.38f, h)], colour);
}
