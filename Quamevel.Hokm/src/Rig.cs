/*
 * Lists the avatar rig's part folders, reads each folder's boxes.json sheet and gathers the part
 * names each slot offers, keeping every result in static caches so later calls skip the disk.
 * Folders is the base listing that Options and Find walk. Both of those pick folders whose name
 * equals the slot or starts with the slot plus a hyphen, and both ask Sheet for the parsed JSON.
 * Find turns one part into its png path, its rectangle in the sheet and the sheet's cell width.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using G = Godot.Collections;
using FileAccess = Godot.FileAccess;

namespace Quamevel.Hokm;

/// <summary>
/// The avatar rig's part folders and sheets, read from disk once and cached.
/// </summary>
public static class Rig
{
    public const string Root = "res://assets/skins/rooftop/rig";
    public static readonly string[] Slots = { "heads", "tops", "moods", "faces", "on-face", "on-head" };

    /// <summary>
    /// Null until the first Folders call. After that it holds the sorted listing, which may be
    /// empty.
    /// </summary>
    private static string[] _folders;
    private static readonly Dictionary<string, G.Dictionary> Sheets = new();
    private static readonly Dictionary<string, string[]> Choices = new();

    /// <summary>The rig's part folders, in ordinal order.</summary>
    public static string[] Folders()
    {
        // The listing is read only once. Folders added on disk later are not seen.
        if (_folders != null) { return _folders; }
        var found = new List<string>();
        using (var dir = DirAccess.Open(Root))
        {
            // If the root cannot be opened, an empty array is cached, so the open is not tried
            // again.
            if (dir != null) { foreach (var one in dir.GetDirectories()) { found.Add(one); } }
            found.Sort(System.StringComparer.Ordinal);
            _folders = found.ToArray();
        }
        return _folders;
    }

    /// <summary>The sheet a folder keeps about its pictures, or null.</summary>
    public static G.Dictionary Sheet(string folder)
    {
        // Only sheets that parsed are cached. A folder with no file or bad JSON is read again on
        // every call.
        if (Sheets.TryGetValue(folder, out var kept)) { return kept; }
        var file = Root + "/" + folder + "/boxes.json";
        if (!FileAccess.FileExists(file)) { return null; }
        using var stream = FileAccess.Open(file, FileAccess.ModeFlags.Read);
        var info = Json.ParseString(stream.GetAsText());
        if (info.VariantType != Variant.Type.Dictionary) { return null; }
        var sheet = info.AsGodotDictionary();
        Sheets[folder] = sheet;
        return sheet;
    }

    /// <summary>The part names a slot offers, sorted, with "base" first.</summary>
    public static string[] Options(string slot)
    {
        if (Choices.TryGetValue(slot, out var kept)) { return kept; }
        var found = new List<string>();
        foreach (var folder in Folders())
        {
            // Matches "heads" and "heads-2" for the slot "heads", but not "headset".
            if (folder != slot && !folder.StartsWith(slot + "-")) { continue; }
            var sheet = Sheet(folder);
            if (sheet == null || !sheet.ContainsKey("parts")) { continue; }
            foreach (var name in sheet["parts"].AsGodotDictionary().Keys) { found.Add(name.AsString()); }
        }
        // A part named in several matching folders is listed once.
        found = found.Distinct().ToList();
        found.Sort(System.StringComparer.Ordinal);
        var at = found.IndexOf("base");
        // When "base" is absent (-1) or already first (0), the order is left alone.
        if (at > 0) { found.RemoveAt(at); found.Insert(0, "base"); }
        return Choices[slot] = found.ToArray();
    }

    /// <summary>One part's image file, its region in the sheet and the sheet's cell width.</summary>
    public static bool Find(string slot, string part, out string file, out Rect2 box, out float cell)
    {
        file = string.Empty; box = default; cell = 1f;
        if (string.IsNullOrWhiteSpace(part)) { return false; }
        foreach (var folder in Folders())
        {
            // Folders are tried in ordinal order, so the first folder holding both the png and a
            // sheet entry for the part wins.
            if (folder != slot && !folder.StartsWith(slot + "-")) { continue; }
            var path = $"{Root}/{folder}/{part}.png";
            if (!ResourceLoader.Exists(path)) { continue; }
            var sheet = Sheet(folder);
            if (sheet == null || !sheet.ContainsKey("parts")) { continue; }
            var parts = sheet["parts"].AsGodotDictionary();
            if (!parts.ContainsKey(part)) { continue; }
            var a = parts[part].AsGodotDictionary();
            var grid = sheet["cell"].AsGodotDictionary();
            file = path;
            box = new Rect2((float)a["x"].AsDouble(), (float)a["y"].AsDouble(), (float)a["w"].AsDouble(), (float)a["h"].AsDouble());
            cell = (float)grid["w"].AsDouble();
            return true;
        }
        return false;
    }
}
