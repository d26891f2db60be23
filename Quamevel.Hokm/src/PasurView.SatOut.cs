using Godot;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Pasur.Core;

namespace Quamevel.Hokm;

/// <summary>
/// The Pasur table.
/// </summary>
public partial class PasurView : Control
{
    private void ShowSatOut()
    {
        // Any one of these conditions means no veil should show: a shown loss veil, a decided
        // winner, or no longer sitting out.
        if (_lostVeil != null || Game.Winner.HasValue || !Game.SatOut(Game.Me))
        {
            if (_satOutVeil == null) return;
            GD.Print("back at my cards");
            _satOutVeil.QueueFree(); _satOutVeil = null;
            return;
        }

        // Already up at this exact size: it is still right, and re-laying
        // it would only flicker a veil across on every repaint. A changed
        // SIZE is the one change to rebuild for.
        if (_satOutVeil != null && _satOutVeil.Size == Size) return;

        if (_satOutVeil == null) GD.Print("sat out: the table plays my cards");
        // Frees the old veil when the size has changed, so only one veil stays attached.
        _satOutVeil?.QueueFree();

        // The way back can be pressed from the launch arguments, once,
        // after the given number of seconds.
        int w = System.Array.IndexOf(Launch.Said, "--sit-in");
        // The value after "--sit-in" must parse as a double; "--sit-in 5" sits the player back in
        // after 5 seconds. _sitInRehearsed allows one timer per view, even across rebuilds.
        if (!_sitInRehearsed && w >= 0 && w + 1 < Launch.Said.Length
            && double.TryParse(Launch.Said[w + 1], out double sw))
        {
            _sitInRehearsed = true;
            // The first true lets the timer run even while the scene tree is paused.
            GetTree().CreateTimer(sw, true, false, false).Timeout += () =>
            {
                GD.Print("the way back is pressed");
                Game.SitIn();
            };
        }

        float py = Size.Y;
        // The full-size veil ignores the mouse, so the table above the slab stays clickable.
        _satOutVeil = new Control
        {
            Size = Size, MouseFilter = MouseFilterEnum.Ignore, ZIndex = 34,
        };
        AddChild(_satOutVeil);
        // The slab covers the bottom 26% of the height and the middle 56% of the width; at
        // 1000x800 it starts at x 220, y 592, and is 560 by 208.
        float slabTop = py * 0.74f, slabX = Size.X * 0.22f;
        var slab = new Rect2(slabX, slabTop, Size.X - 2f * slabX, py - slabTop);
        var card = new StyleBoxFlat
        {
            BgColor = Kit.Paper with { A = 0.94f },
            BorderColor = Kit.Edge,
            BorderWidthTop = 2, BorderWidthLeft = 2, BorderWidthRight = 2,
            CornerRadiusTopLeft = Mathf.RoundToInt(py * 0.03f),
            CornerRadiusTopRight = Mathf.RoundToInt(py * 0.03f),
            AntiAliasing = true,
        };
        // Stop makes clicks on the slab end here instead of reaching the cards beneath it.
        var panel = new Panel
        {
            Position = slab.Position, Size = slab.Size,
            MouseFilter = MouseFilterEnum.Stop,
        };
        panel.AddThemeStyleboxOverride("panel", card);
        _satOutVeil.AddChild(panel);
        _satOutVeil.AddChild(Look.Text(
            "you are sitting out, and the table plays your cards",
            new Rect2(slab.Position.X + slab.Size.X * 0.06f, slab.Position.Y + py * 0.015f,
                slab.Size.X * 0.88f, py * 0.085f),
            Mathf.RoundToInt(py * 0.032f), Tiles.Ink, HorizontalAlignment.Center,
            VerticalAlignment.Center));
        var hereAgain = new Vector2(py * 0.3f, py * 0.075f);
        var again = Tiles.On
            ? Kit.Button("I am back", hereAgain, Mathf.RoundToInt(py * 0.032f), Kit.Kind.Main)
            : Look.Ghost("I am back", Mathf.RoundToInt(py * 0.028f), false);
        again.Size = hereAgain;
        // Centred across the width, at 11% of the height below the slab's top edge.
        again.Position = new Vector2((Size.X - hereAgain.X) / 2f, slab.Position.Y + py * 0.11f);
        again.Pressed += () => Game.SitIn();
        _satOutVeil.AddChild(again);
    }
}
