namespace Quamevel.Hokm;

using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;

// The Android back key. A screen registers a step for it; the registration is dropped when
// the screen leaves the tree, and a press goes to the newest visible screen that answers it.
public static class GoBack
{
    static readonly List<(Node Screen, Func<bool> Step)> Steps = new();

    // Whether the step now answering was asked for by the system's own key.
    public static bool FromPhone { get; private set; }

    // Registers a screen's step, replacing any it had before.
    public static void On(Node screen, Func<bool> step)
    {
        Steps.RemoveAll(one => one.Screen == screen);
        Steps.Add((screen, step));
        screen.TreeExiting += () => Steps.RemoveAll(one => one.Screen == screen);
    }

    // Tries each registered step, newest first, until one answers.
    public static bool Step(bool phone)
    {
        FromPhone = phone;
        try
        {
            for (int i = Steps.Count - 1; i >= 0; i--)
            {
                (Node screen, Func<bool> step) = Steps[i];
                if (!GodotObject.IsInstanceValid(screen) || !screen.IsInsideTree())
                {
                    Steps.RemoveAt(i);
                    continue;
                }

                if (screen is CanvasItem shown && !shown.IsVisibleInTree())
                {
                    continue;   // A hidden screen does not answer.
                }

                if (step())
                {
                    return true;
                }

                i = Math.Min(i, Steps.Count);   // A step may unhook others.
            }

            return false;
        }
        finally
        {
            FromPhone = false;
        }
    }

    // Presses back at the seconds given after `--back` ("3,20") and logs whether anyone answered.
    public static void Rehearse(Node root)
    {
        int flag = Array.IndexOf(Launch.Said, "--back");
        if (flag < 0 || flag + 1 >= Launch.Said.Length)
        {
            return;
        }

        foreach (string spot in Launch.Said[flag + 1].Split(','))
        {
            if (!double.TryParse(spot, NumberStyles.Float, CultureInfo.InvariantCulture, out double after))
            {
                continue;
            }

            root.GetTree().CreateTimer(after, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += () =>
            {
                if (!GodotObject.IsInstanceValid(root) || !root.IsInsideTree())
                {
                    return;
                }

                int steps = Steps.Count;
                GD.Print($"back at {after}: {steps} listening, {(Step(phone: true) ? "answered" : "nobody answered")}");
            };
        }
    }
}
