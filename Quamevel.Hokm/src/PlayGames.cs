using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Quamevel.Hokm.Net;
using FileAccess = Godot.FileAccess;

namespace Quamevel.Hokm;

/// <summary>
/// Hands earned badges over to Google Play as achievements, when the phone has the plugin.
/// Without it, nothing is sent.
/// </summary>
public static class PlayGames
{
    // The name of the plugin, and the file mapping badge steps to achievement ids.
    const string Plugin = "QuamevelPlay";

    const string File = "res://assets/play-games.json";

    // The badge steps that count as achievements.
    static readonly int[] Steps = { 1, 4 };

    static bool _looked;

    static GodotObject? _phone;

    static Dictionary<string, string> _ids = new Dictionary<string, string>();

    // What this session has got as far as; and what's already gone off to the phone.
    static readonly HashSet<string> Reached = new HashSet<string>();

    static readonly HashSet<string> Opened = new HashSet<string>();

    /// <summary>If there's Google Play on this phone at all.</summary>
    public static bool There
    {
        get
        {
            Look();
            return _phone != null && State != "none";
        }
    }

    /// <summary>Signed in to Play.</summary>
    public static bool In => State == "in";

    /// <summary>Sign-in is under way.</summary>
    public static bool Asking => State == "asking";

    static string State
    {
        get
        {
            Look();
            // With no plugin the state reads as "none", so In and Asking are false and There is
            // false.
            return _phone?.Call("state").AsString() ?? "none";
        }
    }

    /// <summary>Records the standing of each badge given.</summary>
    public static void Hold(IEnumerable<BadgeRow> badges)
    {
        foreach (var one in badges)
        {
            Hold(one.Id, one.Step);
        }
    }

    /// <summary>Record a standing and send on whatever the player has got as far as.</summary>
    public static void Hold(string badge, int step)
    {
        foreach (var said in Steps)
        {
            if (step >= said)
            {
                // A badge at step 4 holds both "badge.1" and "badge.4", so reaching a higher step
                // also unlocks the lower achievement.
                Reached.Add($"{badge}.{said}");
            }
        }

        Tell();
    }

    /// <summary>Tell Play anything newly opened.</summary>
    public static void Tell()
    {
        // Reached and Opened only grow, and every id added to Opened first came through Reached,
        // so equal counts mean nothing is left to send. Until signed in, nothing is moved to
        // Opened, so badges reached earlier still go out after sign-in.
        if (Reached.Count == Opened.Count || !In)
        {
            return;
        }

        foreach (var said in Reached)
        {
            // Opened.Add comes first so a badge with no achievement id is still marked as handled
            // and is never looked up again.
            if (Opened.Add(said) && _ids.TryGetValue(said, out var id))
            {
                _phone.Call("unlock", id);
            }
        }
    }

    /// <summary>Sign in if you haven't.</summary>
    public static void SignIn()
    {
        if (There && !In)
        {
            _phone.Call("signIn");
        }
    }

    /// <summary>Show my achievements from Play.</summary>
    public static void Show()
    {
        if (In)
        {
            _phone.Call("show");
        }
    }

    static void Look()
    {
        if (_looked)
        {
            return;
        }

        // Set before any check, so the plugin and the file are looked at once per run, even when
        // the look fails.
        _looked = true;

        // Only Android with the plugin's singleton has anything to call.
        if (OS.GetName() != "Android" || !Engine.HasSingleton(Plugin))
        {
            return;
        }

        try
        {
            using var feed = JsonDocument.Parse(FileAccess.GetFileAsString(File));
            if (feed.RootElement.TryGetProperty("achievements", out var badges) && badges.ValueKind == JsonValueKind.Object)
            {
                _ids = badges.EnumerateObject().Where(one => one.Value.ValueKind == JsonValueKind.String)
                    .ToDictionary(one => one.Name, one => one.Value.GetString());
            }
        }
        catch (JsonException)
        {
        }

        // The phone is only kept when some badge maps to an id; a missing or empty mapping leaves
        // everything treating Play as absent.
        if (_ids.Count > 0)
        {
            _phone = Engine.GetSingleton(Plugin);
        }
    }
}
