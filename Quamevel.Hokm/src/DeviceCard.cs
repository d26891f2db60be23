using System.Globalization;
using Godot;
using FileAccess = Godot.FileAccess;

namespace Quamevel.Hokm;

/// <summary>
/// What this copy of the game is running on, as a list of named rows.
/// </summary>
public static class DeviceCard
{
    private const string Plugin = "QuamevelUpdate";
    private const double TabletInches = 7.0;
    private const string Invite = "QuamevelInvite";

    public static System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> About()
    {
        var about = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
        var system = OS.GetName();
        // The update plugin is only looked for on Android; elsewhere phone stays null and every
        // phone question below is skipped.
        var phone = system == "Android" && Engine.HasSingleton(Plugin) ? Engine.GetSingleton(Plugin) : null;
        var screen = DisplayServer.ScreenGetSize();
        int dpi = DisplayServer.ScreenGetDpi();

        about.Put("kind", Kind(system, screen, dpi));
        about.Put("made", Made(system, phone));
        if (system == "Android")
        {
            var invite = Engine.HasSingleton(Invite) ? Engine.GetSingleton(Invite) : null;
            // Was the question allowed AND is the answer yes, right now.
            about.Put("notif", PhoneSide.Knows(invite, "notificationsAllowed") ? invite.Call("notificationsAllowed").AsBool() ? "on" : "off" : null);
            about.Put("push", Push());
        }
        about.Put("by", Asked(phone, "installedBy"));
        about.Put("app", Stamp.Version);
        about.Put("build", Stamp.Number > 0 ? Whole(Stamp.Number) : null);
        about.Put("os", system);
        about.Put("osv", OsVersion(system, phone));
        about.Put("maker", Asked(phone, "maker"));
        var model = OS.GetModelName();
        about.Put("model", model is { Length: > 0 } && model != "GenericDevice" ? model : null);
        about.Put("arch", Engine.GetArchitectureName());
        about.Put("lang", OS.GetLocale());
        about.Put("ram", Ram());
        about.Put("cores", Whole(OS.GetProcessorCount()));
        about.Put("screen", screen.X > 0 && screen.Y > 0 ? Whole(screen.X) + "x" + Whole(screen.Y) : null);
        about.Put("dpi", dpi > 0 ? Whole(dpi) : null);
        float hz = DisplayServer.ScreenGetRefreshRate();
        about.Put("hz", hz > 0 ? Whole((int)System.Math.Round(hz)) : null);
        about.Put("touch", DisplayServer.IsTouchscreenAvailable() ? "yes" : null);
        about.Put("gpu", RenderingServer.GetVideoAdapterName());
        about.Put("cpu", OS.GetProcessorName());
        return about;
    }

    /// <summary>The kind of device: phone or tablet by the screen's diagonal
    /// on mobile, browser on the web, computer otherwise.</summary>
    private static string Kind(string system, Vector2I screen, int dpi) =>
        system == "Android" || system == "iOS"
            ? dpi > 0 && screen.X > 0 && screen.Y > 0 && System.Math.Sqrt((double)screen.X * screen.X + (double)screen.Y * screen.Y) / dpi >= TabletInches
                ? "tablet"
                : "phone"
            : system == "Web" ? "browser" : "computer";

    /// <summary>Where this build came from: the editor, a store, the site,
    /// or a debug or desktop build.</summary>
    private static string Made(string system, GodotObject phone)
    {
        // The editor check comes first so running from the editor never reports a store or site
        // build.
        if (OS.HasFeature("editor"))
        {
            return "editor";
        }

        if (phone != null)
        {
            // An Android build with the plugin is "play" unless the plugin says it was made for
            // the site.
            return PhoneSide.Knows(phone, "madeForTheSite") && phone.Call("madeForTheSite").AsBool() ? "site" : "play";
        }

        if (system == "iOS")
        {
            return "appstore";
        }

        if (Stamp.Store.Length > 0)
        {
            return Stamp.Store;
        }

        // Only a key of exactly 64 characters counts as a site build; any other length falls
        // through.
        if (Stamp.SiteKey.Length == 64)
        {
            return "site";
        }

        return OS.IsDebugBuild() ? "debug" : "desk";
    }

    /// <summary>The OS version, with the API level when the phone reports
    /// one, and with the distribution's name on Linux.</summary>
    private static string OsVersion(string system, GodotObject phone)
    {
        var name = OS.GetVersion();
        // Knows covers a null phone, so this also runs on systems without the plugin.
        if (PhoneSide.Knows(phone, "sdk"))
        {
            int sdk = phone.Call("sdk").AsInt32();
            if (sdk > 0)
            {
                return name + " (API " + Whole(sdk) + ")";
            }
        }

        return system == "Linux" ? OS.GetDistributionName() is { Length: > 0 } distro ? distro + " " + name : name : name;
    }

    private static string Ram()
    {
        var information = OS.GetMemoryInfo();
        long physical = information.TryGetValue("physical", out Variant memory) ? memory.AsInt64() : 0;
        // Bytes to GiB with one optional decimal: 8589934592 gives "8 GB", 6442450944 gives "6
        // GB", 3758096384 gives "3.5 GB". Invariant culture keeps the dot on every locale.
        return physical <= 0 ? null : (physical / (1024.0 * 1024 * 1024)).ToString("0.#", CultureInfo.InvariantCulture) + " GB";
    }

    /// <summary>How push registration went: "kept" or "given" from the saved
    /// answer, else the saved error, else "none".</summary>
    private static string Push()
    {
        // A saved answer beats a saved error; both files are trimmed so a trailing newline does
        // not count as content.
        var got = FileAccess.FileExists("user://push.txt") ? FileAccess.GetFileAsString("user://push.txt").Trim() : string.Empty;
        if (got.Length > 0)
        {
            // Matching the answer this session received means it was kept from before; any other
            // saved text means a new one was given.
            return got == Session.PushSaid ? "kept" : "given";
        }

        var said = FileAccess.FileExists("user://push-error.txt") ? FileAccess.GetFileAsString("user://push-error.txt").Trim() : string.Empty;
        return said is { Length: > 0 } ? said : "none";
    }

    private static string Asked(GodotObject phone, string word) => PhoneSide.Knows(phone, word) ? phone.Call(word).AsString() : null;

    /// <summary>
    /// Invariant culture so numbers never pick up locale digits or separators.
    /// </summary>
    private static string Whole(int number) => number.ToString(CultureInfo.InvariantCulture);

    /// <summary>Adds a row, trimmed, only when there is something to say.</summary>
    private static void Put(this System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> about, string name, string what)
    {
        // Null, empty or blank values leave the row out, so callers pass null for "unknown"
        // instead of a placeholder.
        if (!string.IsNullOrWhiteSpace(what))
        {
            about.Add(new(name, what.Trim()));
        }
    }
}
