using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace Quamevel.Hokm;

/// <summary>Writes the next frame to a file and closes, so a screenshot can be looked at afterwards.
///
/// Several are taken in one run, so whoever is checking does not wait for the application to
/// start once per picture. --burst says how many, --gap the wait between them, --after how long to wait for the first.
///
/// --click sends a left press at a place, as a mouse would, turned by the open chair view when there is one.
/// --click-after right behind a --click sets when that press goes out; otherwise it sets when
/// every press after it goes out.
///
/// --hold puts the button down at a place and leaves it there while the pictures are taken;
/// --hold-after says when.</summary>
public static class Shot
{
    public static void Take(Node node, string[] args)
    {
        string? path = null; double after = 4; int burst = 1; double gap = 0.25;
        var presses = new List<(Vector2 At, double After)>();
        // The press delay starts at 2 seconds; "pressed" is true when the next --click-after sets
        // the delay for later clicks rather than for the click just before it.
        var after_ = 2.0; var pressed = true;
        var culture = CultureInfo.InvariantCulture;
        for (var i = 0; i < args.Length; i++)
            if (args[i] == "--shot" && i + 1 < args.Length) path = args[++i];
            else if (args[i] == "--click" && i + 1 < args.Length
                && args[i + 1].Split(',') is { Length: 2 } gone
                && float.TryParse(gone[0], NumberStyles.Float, culture, out var gx)
                && float.TryParse(gone[1], NumberStyles.Float, culture, out var gy))
            {
                presses.Add((new Vector2(gx, gy), after_));
                pressed = false;
            }
            else if (args[i] == "--click-after" && i + 1 < args.Length && double.TryParse(args[i + 1], NumberStyles.Float, culture, out var later))
            {
                // Right after a --click this changes only that click; otherwise it becomes the
                // delay for every click that follows.
                if (pressed) after_ = later; else presses[presses.Count - 1] = (presses[presses.Count - 1].At, later);
                pressed = true;
            }
            else if (args[i] == "--after" && i + 1 < args.Length && double.TryParse(args[i + 1], NumberStyles.Float, culture, out var seconds)) after = seconds;
            else if (args[i] == "--burst" && i + 1 < args.Length && int.TryParse(args[i + 1], out var count)) burst = Mathf.Max(1, count);
            else if (args[i] == "--gap" && i + 1 < args.Length && double.TryParse(args[i + 1], NumberStyles.Float, culture, out var spacing)) gap = spacing;
        // Only the first --hold counts; its button goes down and is never released, so the
        // pictures show the pressed state.
        var held = Array.IndexOf(args, "--hold");
        if (held >= 0 && held + 1 < args.Length && args[held + 1].Split(',') is { Length: 2 } stay
            && float.TryParse(stay[0], NumberStyles.Float, culture, out var hx)
            && float.TryParse(stay[1], NumberStyles.Float, culture, out var hy))
        {
            var until = Array.IndexOf(args, "--hold-after") is var u && u >= 0 && u + 1 < args.Length
                && double.TryParse(args[u + 1], NumberStyles.Float, culture, out var keep) ? keep : 2;
            var at = new Vector2(hx, hy);
            node.GetTree().CreateTimer(until).Timeout += () =>
            {
                if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree()) return;
                GD.Print($"hold {at.X:0},{at.Y:0}");
                node.GetViewport().PushInput(new InputEventMouseButton
                {
                    ButtonIndex = MouseButton.Left, Pressed = true,
                    Position = at, GlobalPosition = at,
                });
            };
        }
        foreach (var (at, when) in presses)
            node.GetTree().CreateTimer(when).Timeout += () =>
            {
                if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree()) return;
                GD.Print($"click {at.X:0},{at.Y:0}");
                // Click places are given as seen on screen and are mapped through the open chair
                // view, so a turned table gets the press where it appears.
                var meant = FromMyChair.Open is { } turn ? turn.Meant(at) : at;
                // Each click is a press followed by a release at the same place.
                foreach (var press in new[] { true, false })
                    node.GetViewport().PushInput(new InputEventMouseButton
                    {
                        ButtonIndex = MouseButton.Left, Pressed = press,
                        Position = meant, GlobalPosition = meant,
                    });
            };
        if (path is null) return;
        node.GetTree().CreateTimer(after).Timeout += async () =>
        {
            // A timer can fire after the scene has already gone.
            if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree()) return;
            for (var taken = 1; taken <= burst; taken++)
            {
                if (taken > 1)
                    await node.ToSignal(node.GetTree().CreateTimer(gap), SceneTreeTimer.SignalName.Timeout);
                // Each capture waits for a finished draw, so the saved image is a complete frame.
                await node.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                // In a burst the files are numbered from 1, as in "a.png" giving "a-1.png",
                // "a-2.png"; a path without ".png" would keep the same name for every shot.
                var shot = burst == 1 ? path : path.Replace(".png", $"-{taken}.png");
                node.GetViewport().GetTexture().GetImage().SavePng(shot);
                GD.Print("shot " + shot);
            }
            // The application closes after the last picture.
            node.GetTree().Quit();
        };
    }
}
