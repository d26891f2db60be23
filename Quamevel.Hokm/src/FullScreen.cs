using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// Filling the screen, and whether to: only on desktop builds, not
/// when run as a phone, and not for screenshots.
/// </summary>
public static class FullScreen
{
    /// <summary>
    /// Any of these flags means the window size or mode was chosen from the command line, so
    /// fullscreen is not forced over it.
    /// </summary>
    private static readonly string[] Placed =
    {
        "--resolution", "--position", "--windowed", "-w", "--headless",
    };

    public static bool AtADesk
    {
        get
        {
            string os = OS.GetName();
            // Only Windows and macOS count as a desk, and --phone turns even those into a phone.
            return (os == "Windows" || os == "macOS")
                && !System.Array.Exists(Launch.Said, said => said == "--phone");
        }
    }

    /// <summary>
    /// Goes fullscreen at the desk when it was chosen before, unless the
    /// run is for a screenshot or was given a window placement from the
    /// command line.
    /// </summary>
    public static void Open(Node node)
    {
        if (!AtADesk || !Session.FullScreen) return;
        // Launch.Said is searched for --shot, while Launch.All is searched for the placement
        // flags.
        if (System.Array.Exists(Launch.Said, said => said == "--shot")
            || System.Linq.Enumerable.Any(Launch.All, said =>
                System.Array.Exists(Placed, said.Equals))) return;
        Set(node, true);
    }

    /// <summary>
    /// From the gear at the desk: kept for next time after.
    /// </summary>
    public static void Choose(Node node, bool on)
    {
        // The choice is stored before the mode is set, so it holds for next time.
        Session.FullScreen = on;
        Set(node, on);
    }

    private static void Set(Node node, bool on)
    {
        node.GetTree().Root.Mode = on
            ? Window.ModeEnum.Fullscreen
            : Window.ModeEnum.Windowed;
    }
}
