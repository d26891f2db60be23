/*
 * Card pictures are painted into textures and kept in static caches, so a face is drawn only on
 * its first request. Face and Back wrap a texture in an unshaded, double-sided quad sized by Wide
 * and Tall. Painted caches faces by card ordinal, and Backed keeps a single back. Both call
 * Render, which paints a CardSlot in an off-screen SubViewport under home.
 */
using System.Collections.Generic;
using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// <summary>
/// The cards dealt on the table — each face painted once, off screen, and kept for every later deal.
/// </summary>
public static class Pack
{
    static readonly Dictionary<int, Texture2D> Drawn = new();
    static Texture2D? _back;

    /// <summary>
    /// Read at each call, so a new Scale resizes later quads but not textures already cached.
    /// </summary>
    public static float Wide => 0.057f * Scale;
    public static float Tall => 0.087f * Scale;

    public static MeshInstance3D Face(Node home, Card card) => Sheet(Painted(home, card));
    public static MeshInstance3D Back(Node home) => Sheet(Backed(home));

    static MeshInstance3D Sheet(Texture2D picture) => new()
    {
        Mesh = new QuadMesh { Size = new Vector2(Wide, Tall) },
        MaterialOverride = new StandardMaterial3D { AlbedoTexture = picture, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, CullMode = BaseMaterial3D.CullModeEnum.Disabled, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic },
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
    };

    static Texture2D Painted(Node home, Card card)
    {
        if (Drawn.TryGetValue(card.Ordinal, out var done)) return done;
        var made = Render(home, card, down: false);
        Drawn[card.Ordinal] = made;
        return made;
    }

    static Texture2D Backed(Node home) => _back ??= Render(home, new Card(Suit.Spades, Rank.Ace), down: true);

    /// <summary>How much larger than its base size a card is drawn.</summary>
    public static float Scale = 1.667f;

    /// <summary>Painted once, off screen.</summary>
    static Texture2D Render(Node home, Card card, bool down)
    {
        // The height is 300 × 0.087/0.057 ≈ 457.9, truncated to 457; Scale cancels out, so the
        // pixel size never changes.
        var sheet = new SubViewport { Size = new Vector2I(300, (int)(300f * Tall / Wide)), RenderTargetUpdateMode = SubViewport.UpdateMode.Once, TransparentBg = true, Disable3D = true };
        // The viewport stays under home because the texture returned is its render target.
        home.AddChild(sheet);
        sheet.AddChild(new CardSlot { Card = card, FaceDown = down, Size = sheet.Size, Position = Vector2.Zero });
        return sheet.GetTexture();
    }
}
