using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Net;
// GiftArt.Draw is the single painter every place sharing a gift uses — the sender's
// chip, the opponent's small chip and the recipient's letter — so the room always
// shows the same thing the letter does, drawn the same way.

namespace Quamevel.Hokm;

public static class GiftArt
{
    private const string Fereydun = "res://assets/skins/fereydun";

    /// <summary>The row of gifts centred in `box`.</summary>
    public static void Draw(CanvasItem on, Rect2 box, IReadOnlyList<string> things)
    {
        // An empty row draws nothing and also avoids dividing by zero below.
        if (things.Count == 0) return;
        float gap = box.Size.Y * .08f;
        // Square side: the smaller of the box height and the width each gift gets once the gaps
        // are taken out. With a 300×60 box and 3 gifts, gap 4.8, h = min(60, (300-9.6)/3 = 96.8) =
        // 60.
        float h = Mathf.Min(box.Size.Y, (box.Size.X - gap * (things.Count - 1)) / things.Count);
        // Centres the whole row across the box; the leftover width is split evenly on both sides.
        float x = box.Position.X + (box.Size.X - (h * things.Count + gap * (things.Count - 1))) / 2;
        for (int i = 0; i < things.Count; i++)
            DrawOne(on, new Rect2(x + i * (h + gap), box.Position.Y + (box.Size.Y - h) / 2, h, h), things[i]);
    }

    public static void DrawOne(CanvasItem on, Rect2 into, string thing)
    {
        // A gift string that does not parse draws nothing rather than a placeholder.
        if (!PassLines.ReadGift(thing, out var kind, out var item)) return;
        if (kind == "coins")
        {
            // Falls back to the single-coin picture when the stack of coins is missing.
            Fit(on, DoorPass.Picture($"{Fereydun}/bazaar/coins-3.png") ?? DoorPass.Picture($"{Fereydun}/bazaar/coin.png"), into);
            return;
        }
        if (kind == "chest")
        {
            // Any chest grade other than bronze or gold draws the plain box.
            var name = item switch { "bronze" => "tin", "gold" => "casket", _ => "box" };
            Fit(on, DoorPass.Picture($"{Fereydun}/bazaar/{name}.png"), into);
            return;
        }
        if (item == "deck.divan") { Fit(on, CardArt.Face(new Card(Suit.Spades, Rank.Ace), "divan"), into); return; }
        if (item.StartsWith("throne.", System.StringComparison.Ordinal))
        {
            // Skips the seven characters of "throne." to get the seat's key.
            var p = Thrones.Throne(item[7..], true);
            if (p is null) return;
            var pic = p.Picture;
            float s = Mathf.Min(into.Size.X / pic.GetWidth(), into.Size.Y / pic.GetHeight());
            var whole = new Rect2(into.Position + (into.Size - new Vector2(pic.GetWidth(), pic.GetHeight()) * s) / 2,
                new Vector2(pic.GetWidth(), pic.GetHeight()) * s);
            // The seat's window is given in the picture's own pixels, so it is scaled by the same
            // factor and offset from where the scaled seat lands.
            var window = new Rect2(whole.Position + p.Window.Position * s, p.Window.Size * s);
            // A dark disc first, so the window never shows through where the face is transparent.
            on.DrawCircle(window.GetCenter(), Mathf.Min(window.Size.X, window.Size.Y) / 2, DoorPass.Night);
            Fit(on, FaceArt.Of(FaceArt.Mine), window, true);
            // the seat itself over the picture
            on.DrawTextureRect(pic, whole, false);
            return;
        }
        if (item.StartsWith("table.", System.StringComparison.Ordinal))
        {
            var key = item["table.".Length..];
            var ring = Tiles.TableGround(key);
            if (ring is not null)
            {
                // The ground is shrunk by 14% of the width on each side so it sits inside the ring
                // drawn over it.
                var well = into.Grow(-into.Size.X * .14f);
                Fit(on, ring, well, true);
                Fit(on, Tiles.TableRing(key), into);
            }
            else Fit(on, ShopView.GoodArt(item, "table"), into);
            return;
        }
        if (item.StartsWith("flourish.", System.StringComparison.Ordinal))
        {
            var rest = item["flourish.".Length..];
            // Anything after '@' is dropped, so only the part before it names the seal.
            int at = rest.IndexOf('@');
            FlourishSeal.Draw(on, into, at < 0 ? rest : rest[..at]);
            return;
        }
        if (item.StartsWith("back.", System.StringComparison.Ordinal)) { Fit(on, ShopView.GoodArt(item, "back"), into); return; }
        if (FaceArt.Of(item) is { } art)
        {
            float r = Mathf.Min(into.Size.X, into.Size.Y) / 2;
            Fit(on, art, into, true);
            // The ring sits just inside the disc, and its width never goes below 1.5 pixels.
            on.DrawArc(into.GetCenter(), r * .97f, 0, Mathf.Tau, 48, DoorPass.Amber, Mathf.Max(1.5f, r * .08f), true);
        }
    }

    /// <summary>Contained in its box, keeping its own shape — sharp edges for the
    /// pieces that are cut that way, rounded for the things that are round.</summary>
    private static void Fit(CanvasItem on, Texture2D? art, Rect2 into, bool round = false)
    {
        if (art is null) return;
        if (round)
        {
            // Clipped to a disc by hand rather than a shader — the thing is one call.
            int s = Mathf.Min(art.GetWidth(), art.GetHeight());
            var src = new Rect2((art.GetWidth() - s) / 2f, (art.GetHeight() - s) / 2f, s, s);
            float r = Mathf.Min(into.Size.X, into.Size.Y) / 2;
            var pts = new Vector2[40]; var uvs = new Vector2[40];
            for (int i = 0; i < pts.Length; i++)
            {
                float a = Mathf.Tau * i / pts.Length;
                var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                pts[i] = into.GetCenter() + d * r;
                // Each rim point maps to the matching point on the edge of the source square,
                // given in 0 to 1 texture coordinates.
                uvs[i] = (src.Position + src.Size * (Vector2.One + d) / 2) / new Vector2(art.GetWidth(), art.GetHeight());
            }
            on.DrawColoredPolygon(pts, Colors.White, uvs, art);
            return;
        }
        // Scale fits the whole texture inside the box while keeping its aspect ratio.
        float s2 = Mathf.Min(into.Size.X / art.GetWidth(), into.Size.Y / art.GetHeight());
        var size = new Vector2(art.GetWidth(), art.GetHeight()) * s2;
        on.DrawTextureRect(art, new Rect2(into.Position + (into.Size - size) / 2, size), false);
    }
}

/// <summary>A row of gifts that opens the one clicked (or right-clicked).</summary>
public partial class GiftSpot : Control
{
    public IReadOnlyList<string> Things { get; init; } = System.Array.Empty<string>();
    public System.Action<string>? Open { get; init; }
    private Vector2 _downAt;
    private bool _down;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Pass;
        MouseDefaultCursorShape = CursorShape.PointingHand;
    }

    public override void _Draw() => GiftArt.Draw(this, new Rect2(Vector2.Zero, Size), Things);

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left } up && _down)
        {
            _down = false;
            // Only a release within 12 pixels of the press counts as a click, so a drag across the
            // row opens nothing.
            if (up.Position.DistanceTo(_downAt) < 12) OpenAt(up.Position);
        }
        else if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } down)
        {
            _down = true; _downAt = down.Position;
        }
        else if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right } grab)
        {
            OpenAt(grab.Position);
            AcceptEvent();
        }
    }

    private void OpenAt(Vector2 at)
    {
        if (Things.Count == 0 || Open is null) return;
        // Picks the gift whose drawn square was hit, from the boxes GiftArt.Draw packs the row
        // into; a click in a margin or a gap opens nothing.
        int i = GiftLooks.Boxes(new Rect2(Vector2.Zero, Size), Things.Count).ToList().FindIndex(box => box.HasPoint(at));
        if (i < 0) return;
        Open(Things[i]);
    }
}
