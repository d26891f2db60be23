using Godot;
using System;

namespace Quamevel.Hokm;

/// <summary>
/// Art packs the build may not carry. At boot, a pack fetched earlier is mounted. A pack that is still
/// missing is asked for once from the goods site and kept with the game's user data.
/// </summary>
public static partial class GoodsPacks
{
    const string Home = "https://goods.example";
    const string Imported = ".godot/imported/";
    /// <summary>
    /// Pack files larger than 80 MiB (80 shifted left by 20 bits is 83,886,080 bytes) count as too
    /// big.
    /// </summary>
    const long Most = 80L << 20;
    const int MostFiles = 4000;
    /// <summary>
    /// Each pack is named together with a file the build holds only when it carries that pack.
    /// Whether that probe exists decides whether the pack is fetched or mounted at all.
    /// </summary>
    static readonly (string Pack, string Probe)[] Known =
    {
        ("thrones", "res://assets/skins/fereydun/thrones/iwan/throne-tall.png"),
        ("tables", "res://assets/skins/fereydun/tables/carpet-ground.jpg"),
        ("flourishes", "res://assets/skins/fereydun/flourishes/seals/mace.png"),
        ("backs", "res://assets/backs/carpet-heris.jpg"),
    };

    /// <summary>The places the game carries images from, as each build writes the source names.</summary>
    static readonly string[] Places = { "assets/backs/", "assets/skins/fereydun/tables/",
                                        "assets/skins/fereydun/thrones/", "assets/skins/fereydun/flourishes/" };
    static readonly object Lock = new();
    static readonly System.Collections.Generic.HashSet<string> Opened = new();

    /// <summary>Where carried packs are kept; the sandbox keeps its own.</summary>
    static string Kept => Launch.Sandbox ? "user://sandbox/goods" : "user://goods";
    static bool _asking;
    /// <summary>
    /// Built is worked out once and kept. Mount reads it before its first pack is loaded, so the
    /// packs mounted later never make their own probes count as built in.
    /// </summary>
    static System.Collections.Generic.HashSet<string> _built;
    static bool Carried(string pack) => Built.Contains(pack);
    static System.Collections.Generic.HashSet<string> Built
        => _built ??= System.Linq.Enumerable.ToHashSet(
            System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(Known, (known) => ResourceLoader.Exists(known.Probe)),
                (known) => known.Pack));

    /// <summary>At boot: the newest carried file of each pack the build lacks is mounted, and the others are deleted.</summary>
    public static void Open()
    {
        string folder = ProjectSettings.GlobalizePath(Kept);
        if (!System.IO.Directory.Exists(folder))
            return;
        foreach ((string pack, _) in Known)
        {
            if (Carried(pack))
                continue;
            // The newest file comes first, because ordering is by last write time, descending.
            // Only that file is offered to Mount. Older files, and a newest file that fails to
            // mount, are deleted. A file that cannot be deleted is left where it is.
            string[] thoughts = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.OrderByDescending(System.IO.Directory.GetFiles(folder, $"{pack}-*.pck"), System.IO.File.GetLastWriteTimeUtc));
            for (int i = 0; i < thoughts.Length; i++)
            {
                if (i == 0 && Mount(thoughts[i]))
                    continue;
                try { System.IO.File.Delete(thoughts[i]); }
                catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>At boot: each pack that is not carried is asked for once, from the site given on the command line or from the home site.</summary>
    public static void Want()
    {
        if (System.Linq.Enumerable.All(Known, (known) => Carried(known.Pack))) return;
        // The check and the set happen under the lock, so two callers still start only one
        // background fetch for the process. _asking is never cleared, so a failed fetch is not
        // retried until the next launch.
        lock (Lock) { if (_asking) return; _asking = true; }
        string[] said = Launch.Said;
        int givenToken = System.Array.IndexOf(said, "--goods-site");
        // A trailing slash is trimmed so paths can be joined onto the origin. If the flag is the
        // last token, it has no value and the home site is used.
        string origin = givenToken >= 0 && givenToken + 1 < said.Length ? said[givenToken + 1].TrimEnd('/') : Home;
        string folder = ProjectSettings.GlobalizePath(Kept);
        // An empty version is sent as "0", so the agent string always has a version field, for
        // example "Hokm/0 (build 12)".
        string agent = $"Hokm/{(Stamp.Version.Length > 0 ? Stamp.Version : "0")} (build {Stamp.Number})";
        // The lacking packs are worked out on the calling thread, before Task.Run, so the
        // background task never looks at Carried itself.
        string[] lacking = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(Known, (known) => !Carried(known.Pack)), (known) => known.Pack));
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try { await Bring(origin, folder, lacking, agent); }
            catch (Exception error) when (error is System.Net.Http.HttpRequestException or OperationCanceledException
                or System.Text.Json.JsonException or System.Collections.Generic.KeyNotFoundException or InvalidOperationException or FormatException
                or System.IO.IOException or System.IO.InvalidDataException or System.UnauthorizedAccessException)
            { GD.Print($"[goods] the packs were not fetched: {error.GetType().Name}: {error.Message}"); }
        });
    }

    /// <summary>
    /// Fetches the site's list of packs, then each lacking pack it names: a pack too big is refused,
    /// one whose sum does not match what came is dropped, and one that came whole is kept under its
    /// sum and mounted on the main thread.
    /// </summary>
    static async System.Threading.Tasks.Task Bring(string origin, string folder, string[] lacking, string agent)
    {
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(agent);
        // The list names each pack with its file, its size and its SHA-256 sum:
        // { "thrones": { "file": "thrones.pck", "size": 123, "sum": "ab12..." }, ... }
        using var list = System.Text.Json.JsonDocument.Parse(await http.GetStringAsync($"{origin}/packs.json"));
        System.IO.Directory.CreateDirectory(folder);
        foreach (string pack in lacking)
        {
            if (!list.RootElement.TryGetProperty(pack, out var said)) continue;
            string file = said.GetProperty("file").GetString() ?? throw new FormatException($"{pack} names no file");
            long size = said.GetProperty("size").GetInt64();
            string sum = (said.GetProperty("sum").GetString() ?? string.Empty).ToLowerInvariant();
            if (sum.Length != 64) throw new FormatException($"{pack} has no sum");
            if (size <= 0 || size > Most) { GD.Print($"[goods] {pack} is too big to fetch"); continue; }
            string place = FileOf(folder, pack, sum);
            if (!System.IO.File.Exists(place))
            {
                string part = place + ".part";
                await using (var from = await http.GetStreamAsync($"{origin}/{Uri.EscapeDataString(file)}"))
                await using (var to = System.IO.File.Create(part))
                {
                    var buffer = new byte[81920];
                    long got = 0;
                    int read;
                    while ((read = await from.ReadAsync(buffer)) > 0)
                    {
                        got += read;
                        if (got > Most) throw new System.IO.InvalidDataException($"{pack} is bigger than it said");
                        await to.WriteAsync(buffer.AsMemory(0, read));
                    }
                }
                string came;
                await using (var read = System.IO.File.OpenRead(part))
                    came = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(read)).ToLowerInvariant();
                if (came != sum)
                {
                    System.IO.File.Delete(part);
                    throw new System.IO.InvalidDataException($"{pack} did not come whole");
                }
                System.IO.File.Move(part, place, true);
            }
            // Mounting and forgetting the art caches touch the engine, so they run on the main thread.
            string kept = place;
            Callable.From(() => Came(folder, pack, kept)).CallDeferred();
        }
    }

    /// <summary>
    /// Whether a pack file holds only goods: a Godot pack, not encrypted, of at most MostFiles files,
    /// each under one of the Places the game carries images from or among the imported files.
    /// </summary>
    static bool Plain(string file)
    {
        try
        {
            var info = new System.IO.FileInfo(file);
            if (!info.Exists || info.Length > Most) return false;
            using var read = new System.IO.BinaryReader(info.OpenRead());
            if (read.ReadUInt32() != 0x43504447) return false;          // "GDPC"
            uint format = read.ReadUInt32();
            read.ReadUInt32(); read.ReadUInt32(); read.ReadUInt32();     // the engine's version
            if (format < 2) return false;
            uint flags = read.ReadUInt32();
            if ((flags & 1) != 0) return false;                          // an encrypted directory
            read.ReadUInt64();                                           // where the files begin
            if (format >= 3)
            {
                // Later packs keep their directory elsewhere and say where.
                long directory = (long)read.ReadUInt64();
                read.BaseStream.Position = directory;
            }
            else
            {
                read.BaseStream.Position += 16 * 4;                      // reserved
            }
            uint count = read.ReadUInt32();
            if (count > MostFiles) return false;
            for (uint i = 0; i < count; i++)
            {
                int length = read.ReadInt32();
                if (length <= 0 || length > 4096) return false;
                string path = System.Text.Encoding.UTF8.GetString(read.ReadBytes(length)).TrimEnd('\0');
                if (path.StartsWith("res://")) path = path["res://".Length..];
                read.ReadUInt64(); read.ReadUInt64(); read.ReadBytes(16); read.ReadUInt32();
                if (path.Contains("..")) return false;
                if (!path.StartsWith(Imported) && !System.Linq.Enumerable.Any(Places, path.StartsWith)) return false;
            }
            return true;
        }
        catch (Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The file a pack is kept in, named after the first sixteen characters of its sum.</summary>
    static string FileOf(string folder, string pack, string sum) => System.IO.Path.Combine(folder, $"{pack}-{sum[..16]}.pck");

    /// <summary>Mount a carried pack, make the art caches forget what they loaded, and delete the pack's other files that are not opened.</summary>
    static void Came(string folder, string pack, string place)
    {
        if (!Mount(place)) return;
        // The caches are cleared so that art already loaded from the build or from an older pack
        // is loaded again from the newly mounted one.
        Backs.Forget(); Tiles.Forget(); Thrones.Forget(); FlourishArt.Forget(); FlourishSeal.Forget(); Brought.Forget();
        foreach (string older in System.IO.Directory.GetFiles(folder, $"{pack}-*.pck"))
        {
            if (System.IO.Path.GetFullPath(older) == System.IO.Path.GetFullPath(place)) continue;
            // A file that is still mounted in this process is kept even though it is older,
            // because deleting it would pull the data out from under the live mount.
            if (System.Linq.Enumerable.Any(Opened, (opened) => System.IO.Path.GetFullPath(opened) == System.IO.Path.GetFullPath(older))) continue;
            try { System.IO.File.Delete(older); }
            catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException) { }
        }
    }

    /// <summary>Mount a pack file once, if it holds only goods.</summary>
    static bool Mount(string file)
    {
        // The check is on the exact path string, so the same file given through a different path
        // would be mounted again.
        if (Opened.Contains(file)) return true;
        _ = Built;
        if (!Plain(file)) { GD.Print($"[goods] {System.IO.Path.GetFileName(file)} is not a pack of goods and is not opened"); return false; }
        if (!ProjectSettings.LoadResourcePack(file)) { GD.Print($"[goods] {System.IO.Path.GetFileName(file)} could not be opened"); return false; }
        Opened.Add(file);
        GD.Print($"[goods] {System.IO.Path.GetFileName(file)} is opened");
        return true;
    }
}
