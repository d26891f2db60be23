/*
 * Holds the current season: its id, end time, door and name, set by Said or by launch arguments.
 * Open is true while an id is set and the end time is ahead. Id, Name and Door read empty while it
 * is closed. Version rises on each change and on each open or closed flip, so callers can poll for
 * changes.
 */
namespace Quamevel.Hokm;

using System;
using System.Linq;

public static class SeasonNow
{
    static string _id = string.Empty;
    static DateTime _ends;
    static string _door = string.Empty;
    static string _name = string.Empty;

    public static int Version { get; private set; }

    public static bool Open
    {
        get
        {
            // Launch arguments are read on the first read of Open; a season given there replaces
            // anything Said stored before that read.
            FromTheCommandLine();
            var open = _id.Length > 0 && DateTime.UtcNow < _ends;
            // Expiry is only noticed, and counted in Version, when Open is read.
            if (open != _wasOpen) { _wasOpen = open; Version++; }
            return open;
        }
    }

    static bool _wasOpen;
    public static string Id => Open ? _id : string.Empty;
    public static string Name => Open ? _name : string.Empty;
    public static DateTime Ends => _ends;
    public static string Door => Open ? _door : string.Empty;

    public static void Said(string id, long ends, string door, string name)
    {
        // An empty id clears the season, with no Version bump when it was already clear.
        if (id.Length == 0)
        {
            if (_id.Length == 0) return;
            _id = string.Empty; _door = string.Empty; _name = string.Empty; Version++;
            return;
        }
        _id = id; _ends = DateTimeOffset.FromUnixTimeSeconds(ends).UtcDateTime; _door = door; _name = name; Version++;
    }

    static bool _fromTheCommandLine;

    static void FromTheCommandLine()
    {
        if (_fromTheCommandLine) return;
        _fromTheCommandLine = true;
        int i = Array.IndexOf(Launch.Said, "--season");
        // Expects "--season id minutes", optionally followed by a door; a missing id or a minutes
        // value that is not an integer leaves the state as it was.
        if (i < 0 || Launch.Said.ElementAtOrDefault(i + 1) is not { } id || !int.TryParse(Launch.Said.ElementAtOrDefault(i + 2), out var minutes)) return;
        var door = Launch.Said.ElementAtOrDefault(i + 3) is { } d && !d.StartsWith("--", StringComparison.Ordinal) ? d : $"season/{id}-door";
        _id = id; _ends = DateTime.UtcNow.AddMinutes(minutes); _door = door; _name = id;
        Godot.GD.Print($"[season] {id} for {minutes} minutes, door {door}");
    }
}
