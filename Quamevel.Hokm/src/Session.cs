using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Quamevel.Cards;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

// Who this device's person is, and where the House is. One secret per
// device, kept with the name.
public static class Session
{
    /// <summary>
    /// Holds the chosen path after the first use, so whether the sandbox file is used is fixed for
    /// the rest of the process.
    /// </summary>
    private static string _file;
    /// <summary>
    /// Default server address, used whenever the stored one is blank or fails MayBeTheHouse.
    /// </summary>
    private const string Somewhere = "wss://house.example/table";
    private static string File
    {
        get
        {
            // The sandbox path contains "/sandbox/", which is the check Keep uses to create that
            // folder before saving.
            return _file ??= Launch.Said.Contains("--sandbox")
                ? "user://sandbox/player.cfg"
                : "user://player.cfg";
        }
    }

    /// <summary>
    /// Lazy caches of stored strings: each is filled on first read, updated by its setter and reset
    /// to null by ForgetThePerson so the next read goes back to the file.
    /// </summary>
    private static string _name;
    private static string _secret;
    private static string _server;
    private static string _skin;
    private static string _face;
    private static string _firstFace;
    private static string _email;
    private static string _signedInAs;
    /// <summary>
    /// Kept as the raw stored text so an empty string can mean "count unknown", which NamesLeft
    /// reports as null.
    /// </summary>
    private static string _namesLeft;

    /// <summary>
    /// Must match the length of TableTunes, because TableTune indexes that array with values
    /// 1..Tunes.
    /// </summary>
    public const int Tunes = 3;

    public const int Welcome = 500;

    /// <summary>
    /// Volatile so a write on one thread is seen by reads on others; the Server setter resets it to
    /// false on every call, even one that is then rejected.
    /// </summary>
    public static volatile bool Strayed;

    /// <summary>
    /// Null is a real result here (no purse stored), so _purseRead rather than a null check marks
    /// whether the file has been read.
    /// </summary>
    private static long? _purse;
    private static bool _purseRead;
    /// <summary>
    /// FreeChestsKept caps the waiting count at FreeChestPile and adds one chest every
    /// FreeChestEvery minutes after the first timer ends.
    /// </summary>
    public const int FreeChestPile = 3;
    public const int FreeChestEvery = 480;

    /// <summary>
    /// Caches for BigIndex and CardSize; ForgetThePerson does not reset these two.
    /// </summary>
    private static bool? _bigIndex;
    private static float? _cardSize;

    private static SortPrefs _sorting;
    private static string _clock;

    private static IReadOnlyList<string> _tray;

    /// <summary>
    /// Set through DoorGame and cleared by the LastGame setter; while it is null, DoorGame follows
    /// LastGame.
    /// </summary>
    private static string _doorTurned;
    public static string Name
    {
        // Reads as an empty string when no name was ever stored, which Known treats as unknown.
        get => _name ??= Kept("name", string.Empty);
        // The value is trimmed before it is cached and stored, so a null value throws here.
        set => Keep("name", _name = value.Trim());
    }

    public static string Email
    {
        get => _email ??= Kept("email", string.Empty);
        set => Keep("email", _email = value.Trim());
    }
    public static string SignedInAs
    {
        get => _signedInAs ??= Kept("signed", string.Empty);
        set => Keep("signed", _signedInAs = value.Trim());
    }
    /// <summary>
    /// Any non-empty stored "signed" value counts as signed in; the value itself is not checked.
    /// </summary>
    public static bool SignedIn => SignedInAs.Length > 0;

    public static int? NamesLeft
    {
        get
        {
            _namesLeft ??= Kept("names-left", string.Empty);
            // Blank or unparsable text reads as null, so "unknown" stays distinct from a real
            // count of 0.
            return int.TryParse(_namesLeft, out int said) ? said : null;
        }
        // Null is stored as an empty string, which reads back as null.
        set => Keep("names-left", _namesLeft = value?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// A guest may always rename; a signed-in person may unless the count is exactly 0, so an
    /// unknown (null) count still allows it.
    /// </summary>
    public static bool MayRename => !SignedIn || NamesLeft != 0;

    public static string Secret
    {
        get
        {
            _secret ??= Kept("secret", string.Empty);
            // A blank or whitespace-only stored value counts as missing and a new one is made.
            if (!string.IsNullOrWhiteSpace(_secret)) return _secret;
            // Generated once and saved right away, so later reads return the same value until
            // ForgetThePerson(true) drops both the key and the cache.
            _secret = Ritual.NewNumber();
            Keep("secret", _secret);
            return _secret;
        }
    }

    public static string Server
    {
        get
        {
            _server ??= Kept("server", string.Empty);
            // A rejected or blank stored address is replaced by Somewhere only in memory; the file
            // keeps the old text.
            if (string.IsNullOrWhiteSpace(_server) || !MayBeTheHouse(_server)) _server = Somewhere;
            return _server;
        }
        set
        {
            Strayed = false;

            // A blank choice resets to the default address; anything else is trimmed before the
            // check.
            string chosen = string.IsNullOrWhiteSpace(value) ? Somewhere : value.Trim();

            // A rejected address leaves both the cache and the file unchanged and only logs the
            // error.
            if (!MayBeTheHouse(chosen))
            {
                GD.PrintErr($"{chosen} is not where the house may be, and was not kept");
                return;
            }

            Keep("server", _server = chosen);
        }
    }

    /// <summary>
    /// In a sandbox launch every address is accepted; otherwise Lines.IsHouse decides.
    /// </summary>
    public static bool MayBeTheHouse(string address) =>
        Launch.Sandbox || Lines.IsHouse(address);

    public static float Sound
    {
        // Parsed with the invariant culture so "0.50" reads the same in every locale; text that
        // will not parse means full volume, and parsed values are clamped to 0..1.
        get => float.TryParse(
            Kept("sound", "1"), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
            ? Mathf.Clamp(v, 0f, 1f)
            : 1f;
        set
        {
            // The stored text is rounded to two places, for example 0.337 is stored as "0.34", but
            // Hear gets the unrounded clamped value.
            float wanted = Mathf.Clamp(value, 0f, 1f);
            Keep("sound", wanted.ToString("0.00", CultureInfo.InvariantCulture));
            Hear(wanted);
        }
    }

    // Every level reads once onto the audio server's own buses, rather than
    // each cue measuring itself against the slider at the moment it starts.
    public static void Hear(float? loud = null)
    {
        // With no argument the stored master level is used, so callers that only changed music or
        // effects can call Hear() to reapply everything.
        float wanted = loud ?? Sound;
        // Bus 0 is muted at or below 0.001 instead of being set to a decibel value.
        AudioServer.SetBusMute(0, wanted <= 0.001f);
        // Max keeps LinearToDb away from zero, where the result would be negative infinity; the
        // floor of 0.001 comes out near -60 dB.
        AudioServer.SetBusVolumeDb(0, Mathf.LinearToDb(Mathf.Max(wanted, 0.001f)));
        // While music is muted the bus gets 0, but the stored music level is left as it was so
        // unmuting restores it.
        Bus("Music", MusicMuted ? 0f : Music);
        Bus("SFX", Effects);
    }

    private static void Bus(string name, float level)
    {
        // GetBusIndex returns -1 for a bus name not in the layout, and then the level is dropped
        // without an error.
        int bus = AudioServer.GetBusIndex(name);
        if (bus < 0) return;
        AudioServer.SetBusMute(bus, level <= 0.001f);
        AudioServer.SetBusVolumeDb(bus, Mathf.LinearToDb(Mathf.Max(level, 0.001f)));
    }

    public static float Music
    {
        get => Level("music");
        set
        {
            // Stored clamped and rounded to two places, for example 1.2 is stored as "1.00".
            Keep("music", Mathf.Clamp(value, 0f, 1f)
                .ToString("0.00", CultureInfo.InvariantCulture));
            // Turning music up is itself the one obvious way back out of
            // having left it off.
            if (value > 0.001f && MusicMuted) Keep("music-muted", "no");
            // Hear rereads every level from the file, so it runs after the new value is saved.
            Hear();
        }
    }

    public static float Effects
    {
        get => Level("effects");
        set
        {
            Keep("effects", Mathf.Clamp(value, 0f, 1f)
                .ToString("0.00", CultureInfo.InvariantCulture));
            Hear();
        }
    }

    /// <summary>
    /// Shared reader for the music and effects levels: missing or unparsable text means 1, and
    /// parsed values are clamped to 0..1.
    /// </summary>
    private static float Level(string key) => float.TryParse(
            Kept(key, "1"), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
            ? Mathf.Clamp(v, 0f, 1f)
            : 1f;

    public static int TableTune
    {
        // Gives the 1-based position of the cue in TableTunes; the "menu" cue is valid in TuneList
        // but not in TableTunes, so it reads as 0.
        get => Array.IndexOf(TableTunes, TableTuneCue) + 1;
        // Values outside 1..Tunes fall back to 1, for example 2 selects "table-two" and 7 selects
        // "table-one".
        set => TableTuneCue = TableTunes[(value is >= 1 and <= Tunes ? value : 1) - 1];
    }

    public static string TableTuneCue
    {
        get
        {
            // A stored cue counts only if it appears in TuneList.
            string given = Kept("table-tune-cue", "");
            if (Array.IndexOf(TuneList, given) >= 0) return given;
            // Without a valid cue, the numeric "table-tune" key is used when it is 1..Tunes, for
            // example "3" gives "table-three"; anything else gives the first table tune.
            return int.TryParse(Kept("table-tune", "1"), out int legacy) && legacy is >= 1 and <= Tunes
                ? TableTunes[legacy - 1]
                : TableTunes[0];
        }
        // An unknown cue is stored as "table-one" rather than rejected.
        set => Keep("table-tune-cue",
            Array.IndexOf(TuneList, value) >= 0 ? value : TableTunes[0]);
    }

    public static string DoorTuneCue
    {
        get
        {
            string given = Kept("door-tune-cue", "");
            // The door falls back to TuneList[0], "menu", where the table falls back to
            // "table-one".
            return Array.IndexOf(TuneList, given) >= 0 ? given : TuneList[0];
        }
        set => Keep("door-tune-cue",
            Array.IndexOf(TuneList, value) >= 0 ? value : TuneList[0]);
    }

    public static bool MusicPaused
    {
        get => Kept("music-paused", "no") == "yes";
        set => Keep("music-paused", value ? "yes" : "no");
    }

    public static bool MusicThrough
    {
        get => Kept("music-through", "no") == "yes";
        set => Keep("music-through", value ? "yes" : "no");
    }

    public static bool MusicSmall
    {
        get => Kept("music-small", "no") == "yes";
        set => Keep("music-small", value ? "yes" : "no");
    }

    public static bool MusicMuted
    {
        get => Kept("music-muted", "no") == "yes";
        // Hear runs after the write so the music bus picks up the new mute state at once.
        set
        {
            Keep("music-muted", value ? "yes" : "no");
            Hear();
        }
    }

    /// <summary>
    /// Always the built-in default address, whatever is stored under "server".
    /// </summary>
    public static string Home => Somewhere;

    public static bool Known => !string.IsNullOrWhiteSpace(Name);

    /// <summary>
    /// These auto-properties live only in memory; they are not written to the file and start empty
    /// on each run.
    /// </summary>
    public static ITableSource Source { get; set; }
    public static bool Relaid { get; set; }

    public static long? BackToCircle { get; set; }
    public static long? CupsOpen { get; set; }
    public static string DoorSays { get; set; }
    public static bool ToTheCup { get; set; }

    public static long? Purse
    {
        get
        {
            // Read from the "shop" section once; unparsable or missing text caches null.
            if (!_purseRead)
            {
                _purse = long.TryParse(Kept("purse", string.Empty, "shop"), out long last)
                    ? last
                    : (long?)null;
                _purseRead = true;
            }
            return _purse;
        }
        set
        {
            // The coin sound plays only when both the old and the new amounts are numbers and
            // differ, so going from null to a value is silent. The global:: prefix is needed
            // because inside Session the name Sound means the volume property.
            if (Purse is long before && value is long now && before != now)
                global::Quamevel.Hokm.Sound.Play("coin", 0f);

            // Cache and read flag are set before saving, so a later get does not reread the file.
            _purse = value;
            _purseRead = true;
            Keep("purse", value?.ToString() ?? string.Empty, "shop");
        }
    }

    public static RankSaid Rank
    {
        // Passing null as the game reads the plain "rank" key that is not tied to any game.
        get => RankOf(null);
        set => KeepRank(null, value);
    }

    /// <summary>
    /// Unknown games, null included, use the bare key; a game accepted by GameLines.IsGame gets a
    /// prefix, for example game "g" and key "rank" give "g-rank".
    /// </summary>
    private static string BoardKey(string game, string key) =>
        !GameLines.IsGame(game) ? key : $"{game}-{key}";

    public static RankSaid RankOf(string game)
    {
        // Text that LadderLines.IsMine cannot parse reads as no rank; its last output is discarded
        // and the fourth RankSaid field is always null here.
        if (!LadderLines.IsMine(Kept(BoardKey(game, "rank"), string.Empty, "shop"), out int? step,
            out int trial, out int? place, out _))
            return null;

        return new RankSaid(step, trial, place, null);
    }

    /// <summary>
    /// A null rank is stored as an empty string, which RankOf then reads as null.
    /// </summary>
    public static void KeepRank(string game, RankSaid value) => Keep(
        BoardKey(game, "rank"),
        value == null ? string.Empty : LadderLines.Mine(value.Step, value.TrialLeft, value.Place, null),
        "shop");

    public static int? RankPlace => RankPlaceOf(null);
    public static int? RankPlaceOf(string game)
    {
        // Stored as "rank|place". The place counts only when the saved rank equals LadderLines.Of
        // applied to the current rank step, so a place saved for an earlier rank reads as null
        // once the rank moves; for example "4|12" gives 12 only while that first value is 4.
        string[] kept = Kept(BoardKey(game, "rank-place"), string.Empty, "shop").Split('|');
        if (kept.Length != 2
            || !int.TryParse(kept[0], out int step)
            || !int.TryParse(kept[1], out int number)
            || RankOf(game)?.Step is not int now
            || LadderLines.Of(now).Item1 != step)
            return null;

        return number;
    }

    public static void RankPlaceSaid(int rank, int? place) => RankPlaceSaid(null, rank, place);
    /// <summary>
    /// A null place clears the entry instead of storing "rank|".
    /// </summary>
    public static void RankPlaceSaid(string game, int rank, int? place) =>
        Keep(BoardKey(game, "rank-place"), place is int number
            ? $"{rank}|{number}"
            : string.Empty,
            "shop");

    public static FarrSaid Farr
    {
        get => FarrOf(null);
        set => KeepFarr(null, value);
    }

    /// <summary>
    /// Stored text that FarrLines.IsMine rejects reads as null rather than as zeros.
    /// </summary>
    public static FarrSaid FarrOf(string game) =>
        FarrLines.IsMine(Kept(BoardKey(game, "farr"), string.Empty, "shop"), out int farr, out int peak, out int idle)
            ? new FarrSaid(farr, peak, idle)
            : null;

    public static void KeepFarr(string game, FarrSaid value) =>
        Keep(BoardKey(game, "farr"),
            value == null ? string.Empty : FarrLines.Mine(value.Farr, value.Peak, value.Idle),
            "shop");

    public static RoadSaid Road
    {
        get => RoadOf(null);
        set => KeepRoad(null, value);
    }

    public static RoadSaid RoadOf(string game)
    {
        List<RoadStop> stops = [];
        RoadStop read = default;
        // Pieces are separated by '|', empty ones are skipped, and each is parsed by
        // FarrLines.IsStop into the shared read variable; pieces it rejects are left out.
        foreach (string piece in Kept(BoardKey(game, "road"), string.Empty, "shop")
                     .Split('|', StringSplitOptions.RemoveEmptyEntries))
            if (FarrLines.IsStop(piece, ref read))
                stops.Add(read);

        // A road is returned only when exactly LadderLines.Steps stops parsed, ordered by Step; a
        // partial or overlong list reads as null.
        return stops.Count == LadderLines.Steps
            ? new RoadSaid(stops.OrderBy(stop => stop.Step).ToArray())
            : null;
    }

    public static void KeepRoad(string game, RoadSaid value) => Keep(
        BoardKey(game, "road"),
        value == null ? string.Empty : string.Join('|', value.Stops.Select(FarrLines.Stop)),
        "shop");

    public static void BoardsForgotten()
    {
        // new string[1] adds a single null game, so the bare keys are cleared as well as the
        // prefixed key of each game in GameLines.Games.
        foreach (string game in new string[1].Concat(GameLines.Games))
        {
            KeepRank(game, null);
            KeepFarr(game, null);
            KeepRoad(game, null);
        }
    }

    public static void FreeChestsSaid(int waiting, int minutes)
    {
        // The save time is kept in Unix seconds so FreeChestsKept can work out what has arrived
        // since.
        string saved = $"{waiting}|{minutes}|{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        Keep("free", saved, "shop");
    }

    /// <summary>
    /// Goes through the time-aware reader, so the count includes chests that have arrived since the
    /// save.
    /// </summary>
    public static int FreeChestsWaiting => FreeChestsKept is (int waiting, _) ? waiting : 0;

    public static IReadOnlyList<string> FreeChestsComing
    {
        // A '|'-separated list; empty pieces are dropped, so an empty stored string reads as no
        // entries.
        get => Kept("coming", string.Empty, "shop").Split('|', StringSplitOptions.RemoveEmptyEntries);
        set => Keep("coming", string.Join('|', value), "shop");
    }

    public static IReadOnlyList<(long Id, string Kind)> GivenChests
    {
        // Each entry is "id kind" with entries separated by '|'; an entry without exactly two
        // non-empty parts or with a non-numeric id is dropped, so a kind containing a space does
        // not survive a round trip.
        get => Kept("given", string.Empty, "shop").Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Select(one =>
            {
                string[] part = one.Split(' ');
                return part is [{ Length: > 0 } idPart, { Length: > 0 } kind]
                    && long.TryParse(idPart, out long id)
                    ? ((long Id, string Kind)?)(id, kind)
                    : null;
            })
            .OfType<(long, string)>()
            .ToArray();
        set => Keep("given", string.Join('|', value.Select(gift => $"{gift.Id} {gift.Kind}")), "shop");
    }

    public static IReadOnlyList<string> OwnedFaces
    {
        get => Kept("faces", string.Empty, "shop").Split('|', StringSplitOptions.RemoveEmptyEntries);
        // Only names accepted by FaceArt.IsWorld are stored, without duplicates and in ordinal
        // order, so the stored order is not the order the faces were added.
        set => Keep("faces", string.Join('|',
            value.Where(FaceArt.IsWorld).Distinct().Order(StringComparer.Ordinal)), "shop");
    }

    public static void OwnFace(string face, bool fresh = false)
    {
        // Each use of OwnedFaces rereads the file, and the setter's filter still applies to the
        // appended face.
        if (OwnedFaces.Contains(face)) return;

        OwnedFaces = OwnedFaces.Append(face).ToArray();
        // Only a fresh face is marked as a new look, and only after the owned list is saved.
        if (fresh) LookCame("face", face);
    }

    /// <summary>
    /// Entries are "kind:name" separated by '|', in the "look" section.
    /// </summary>
    public static IReadOnlyList<string> NewLooks =>
        Kept("new", string.Empty, "look").Split('|', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Keeps the entries of one kind and strips the prefix, for example "face:moon" with kind
    /// "face" gives "moon".
    /// </summary>
    public static IReadOnlyList<string> NewLooksOf(string kind) =>
        [.. NewLooks.Where(one => one.StartsWith(kind + ":", StringComparison.Ordinal))
            .Select(one => one[(kind.Length + 1)..])];

    public static void LookCame(string kind, string name)
    {
        string marked = kind + ":" + name;
        var kept = NewLooks;
        // Empty names and entries already listed are ignored, so repeated calls never add
        // duplicates.
        if (name.Length == 0 || kept.Contains(marked)) return;
        Keep("new", string.Join('|', kept.Append(marked)), "look");
    }

    public static void LooksSeen(string kind, string name = null)
    {
        var kept = NewLooks;
        // With no name every entry of the kind is removed; with a name only the exact "kind:name"
        // entry goes.
        string[] rest = [.. kept.Where(one => name == null
            ? !one.StartsWith(kind + ":", StringComparison.Ordinal)
            : one != kind + ":" + name)];
        // The file is written only when something was actually removed.
        if (rest.Length != kept.Count) Keep("new", string.Join('|', rest), "look");
    }

    public static bool ShelfKnown
    {
        // True only while signed in and the stored owner equals the current SignedInAs, so it
        // reads false after the account changes.
        get => SignedIn && Kept("shelf-of", string.Empty, "look") == SignedInAs;
        set => Keep("shelf-of", value ? SignedInAs : string.Empty, "look");
    }

    public static IReadOnlyList<string> FlourishesOwned
    {
        get => Kept("flourishes", string.Empty, "shop").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Space-separated; entries for which FlourishLines.Short gives null are dropped and
        // duplicates removed before saving.
        set => Keep("flourishes", string.Join(' ',
            value.Where(owned => FlourishLines.Short(owned) != null).Distinct()), "shop");
    }

    public static IReadOnlyList<WornCard> FlourishesWorn
    {
        // Entries FlourishLines.Read cannot turn into a WornCard are dropped by OfType, which also
        // removes nulls.
        get => Kept("flourishes-worn", string.Empty, "look")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(FlourishLines.Read)
            .OfType<WornCard>()
            .ToArray();
        // Cards that FlourishLines.Write cannot turn into a string are left out of the stored
        // text.
        set => Keep("flourishes-worn",
            string.Join(' ', value.Select(FlourishLines.Write).OfType<string>()),
            "look");
    }

    public static bool FlourishesUntold
    {
        get => Kept("flourishes-untold", string.Empty, "look") == "yes";
        set => Keep("flourishes-untold", value ? "yes" : string.Empty, "look");
    }

    public static bool TableCorners
    {
        // Any stored text except "no" counts as on, so a missing key means on.
        get => Kept("table-corners", "yes", "look") != "no";
        set => Keep("table-corners", value ? "yes" : "no", "look");
    }

    public static bool TableSeated
    {
        get => Kept("table-seated", "yes", "look") != "no";
        set => Keep("table-seated", value ? "yes" : "no", "look");
    }

    public static bool TableFromChair
    {
        get => Kept("table-from-chair", "no", "look") == "yes";
        set => Keep("table-from-chair", value ? "yes" : "no", "look");
    }

    public static string Theme
    {
        get => Kept("theme", string.Empty, "look");
        set => Keep("theme", value, "look");
    }

    public static bool FlourishesCalm
    {
        get => Kept("flourishes-calm", string.Empty, "look") == "yes";
        set => Keep("flourishes-calm", value ? "yes" : string.Empty, "look");
    }

    public static int FreeChestMinutes => FreeChestsKept is (_, int wait) ? wait : 0;

    public static (int Waiting, int Minutes)? FreeChestsKept
    {
        get
        {
            // Stored as "waiting|minutes|savedAt"; any other shape reads as null.
            string[] parts = Kept("free", string.Empty, "shop").Split('|');
            if (parts.Length != 3
                || !int.TryParse(parts[0], out int waiting)
                || !int.TryParse(parts[1], out int _done)
                || !long.TryParse(parts[2], out long at))
                return null;

            // Whole minutes since the save, rounded down by integer division.
            long elapsed = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - at) / 60;
            // Until the saved timer runs out, the count is unchanged and only the minutes shrink;
            // a stored minutes value of 0 or less returns the saved count with 0 minutes however
            // long ago it was saved.
            if (_done <= 0 || elapsed < _done)
                return (waiting, (int)Math.Max(0, _done - elapsed));

            // One chest arrives when the saved timer ends and one more every FreeChestEvery
            // minutes after that, up to FreeChestPile. Example: waiting 1, minutes 30, saved 100
            // minutes ago gives progress 70, count 2 and 410 minutes left; saved 600 minutes ago
            // gives progress 570 and count 3, which is capped, so 0 minutes.
            long progress = elapsed - _done;
            int now = (int)Math.Min(FreeChestPile, waiting + 1 + progress / FreeChestEvery);
            return now >= FreeChestPile
                ? (now, 0)
                : (now, (int)(FreeChestEvery - progress % FreeChestEvery));
        }
    }

    public static string Skin
    {
        get => _skin ??= Kept("skin", string.Empty, "look");
        set => Keep("skin", _skin = value.Trim(), "look");
    }
    public static string Face
    {
        get => _face ??= Kept("face", string.Empty, "look");
        set
        {
            // Choosing a face also clears its "new" mark.
            Keep("face", _face = value.Trim(), "look");
            LooksSeen("face", _face);
        }
    }
    public static string FirstFace
    {
        get => _firstFace ??= Kept("first-face", string.Empty, "look");
        set => Keep("first-face", _firstFace = value.Trim(), "look");
    }

    public static void PersonIs(string who, bool sameHands = false)
    {
        who = who.Trim();
        // When no previous person is recorded, the current SignedInAs counts as the previous one.
        string last = Kept("of", SignedInAs, "faces");
        // Switching to the same person does nothing, so the shelf is not rewritten.
        if (last == who) return;

        // Saves the outgoing person's face state as "face|first|owned,owned" under a shelf key
        // derived from their name.
        Keep(Shelf(last), $"{Face}|{FirstFace}|{string.Join(',', OwnedFaces)}", "faces");
        Keep("of", who, "faces");
        // New-look marks and invite fields belong to one person, so they are cleared on every
        // switch.
        Keep("new", string.Empty, "look");
        InvitedBy = string.Empty;
        InviteEarned = 0;

        // With sameHands the current face and owned faces carry over to the new person and only
        // FirstFace is cleared.
        if (sameHands)
        {
            FirstFace = string.Empty;
        }
        else
        {
            // A person with no shelf gets "||", three empty parts, so Face, FirstFace and
            // OwnedFaces all start empty.
            string[] kept = Kept(Shelf(who), "||", "faces").Split('|');
            Face = kept[0];
            FirstFace = kept.Length > 1 ? kept[1] : string.Empty;
            OwnedFaces = kept.Length > 2
                ? kept[2].Split(',', StringSplitOptions.RemoveEmptyEntries)
                : [];
            // Loading a shelf clears FaceUntold; the sameHands branch leaves it as it was.
            FaceUntold = false;
        }
    }

    public static bool FaceUntold
    {
        get => Kept("face-untold", string.Empty, "look") == "yes";
        set => Keep("face-untold", value ? "yes" : string.Empty, "look");
    }

    public static void FaceFromAccount(string face)
    {
        FaceUntold = false;
        // Names FaceArt.IsName rejects are ignored, but FaceUntold has already been cleared.
        if (!FaceArt.IsName(face)) return;
        if (FaceArt.IsWorld(face))
            OwnFace(face);
        // Skipping an unchanged face avoids a file write and the LooksSeen pass in the Face
        // setter.
        if (Face == face) return;

        Face = face;
    }

    /// <summary>
    /// An empty name maps to "guest"; any other name maps to the first 16 hex characters of the
    /// SHA-256 of its lowercased UTF-8 bytes, so names that differ only in case share a shelf.
    /// </summary>
    private static string Shelf(string who) =>
        who.Length == 0
            ? "guest"
            : Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(who.ToLowerInvariant())))[..16];

    /// <summary>
    /// The empty skin counts as owned without any stored flag.
    /// </summary>
    public static bool OwnsSkin(string skin) =>
        skin.Length == 0 || Kept("owns-" + skin, string.Empty, "look") == "yes";

    public static void UnlockSkin(string skin) => Keep("owns-" + skin, "yes", "look");

    public static string Throne
    {
        get => Kept("throne", string.Empty, "look");
        set
        {
            // Trimmed before storing, and the same trimmed name is marked as seen.
            Keep("throne", value.Trim(), "look");
            LooksSeen("throne", value.Trim());
        }
    }

    public static bool OwnsThrone(string set) => Kept("throne-" + set, string.Empty, "look") == "yes";

    public static void UnlockThrone(string set, bool fresh = false)
    {
        // Only a fresh unlock of a throne not yet owned is marked as a new look, so unlocking
        // again never marks it twice.
        if (fresh && !OwnsThrone(set)) LookCame("throne", set);
        Keep("throne-" + set, "yes", "look");
    }

    public static bool ThroneUntold
    {
        get => Kept("throne-untold", string.Empty, "look") == "yes";
        set => Keep("throne-untold", value ? "yes" : string.Empty, "look");
    }

    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits, '-', '.' and '_', for example "gold_2" but not "gold
    /// 2"; the account methods use it before a name becomes part of a config key.
    /// </summary>
    public static bool IsGoodsName(string name)
    {
        int length = name.Length;
        return length is > 0 and <= 64
            && name.All(letter => char.IsAsciiLetterOrDigit(letter)
                || letter is '-' or '.' or '_');
    }

    public static void ThroneFromAccount(string set, string everybodys, int no = 0)
    {
        // An empty set passes this check and goes on to the comparison below.
        if (set.Length > 0 && !IsGoodsName(set)) return;
        ThroneUntold = false;
        // The set equal to everybodys clears Throne instead of unlocking it.
        if (set == everybodys)
        {
            Throne = string.Empty;
            return;
        }
        UnlockThrone(set);
        // A number outside 1..999, such as the default 0, is ignored, so an earlier stored number
        // remains.
        SetThroneNo(set, no);
        Throne = set;
    }

    public static int ThroneNo(string set) =>
        int.TryParse(Kept("throneno-" + set, string.Empty, "look"), out int no) && no is >= 1 and <= 999
            ? no : 0;

    public static void SetThroneNo(string set, int no)
    {
        // Out-of-range numbers are dropped without storing anything.
        if (no is < 1 or > 999) return;
        Keep("throneno-" + set, no.ToString(CultureInfo.InvariantCulture), "look");
    }

    public static int TableNo(string table) =>
        int.TryParse(Kept("tableno-" + table, string.Empty, "look"), out int no) && no is >= 1 and <= 999
            ? no : 0;

    public static void SetTableNo(string table, int no)
    {
        if (no is < 1 or > 999) return;
        Keep("tableno-" + table, no.ToString(CultureInfo.InvariantCulture), "look");
    }

    public static string Back
    {
        get => Kept("back", string.Empty, "look");
        set
        {
            Keep("back", value.Trim(), "look");
            LooksSeen("back", value.Trim());
        }
    }
    public static bool OwnsBack(string back) => Kept("back-" + back, string.Empty, "look") == "yes";
    public static void UnlockBack(string back, bool fresh = false)
    {
        if (fresh && !OwnsBack(back)) LookCame("back", back);
        Keep("back-" + back, "yes", "look");
    }

    public static int BackNo(string back) =>
        int.TryParse(Kept("backno-" + back, string.Empty, "look"), out int no) && no is >= 1 and <= 999
            ? no : 0;

    public static void SetBackNo(string back, int no)
    {
        if (no is < 1 or > 999) return;
        Keep("backno-" + back, no.ToString(CultureInfo.InvariantCulture), "look");
    }
    public static string Deck
    {
        get => Kept("deck", string.Empty, "look");
        set
        {
            Keep("deck", value.Trim(), "look");
            // CardArt.Rewear is called only after the new deck is saved.
            CardArt.Rewear();
        }
    }
    public static bool OwnsDeck(string deck) => Kept("deck-" + deck, string.Empty, "look") == "yes";
    public static void UnlockDeck(string deck)
    {
        Keep("deck-" + deck, "yes", "look");
        CardArt.Rewear();
    }

    public static bool DeckUntold
    {
        get => Kept("deck-untold", string.Empty, "look") == "yes";
        set => Keep("deck-untold", value ? "yes" : string.Empty, "look");
    }

    public static void DeckFromAccount(string deck)
    {
        if (deck.Length > 0 && !IsGoodsName(deck)) return;
        DeckUntold = false;
        // "fereydun" is stored as the empty deck, and no unlock flag is written for it.
        if (deck == "fereydun")
        {
            Deck = string.Empty;
            return;
        }
        UnlockDeck(deck);
        Deck = deck;
    }

    public static string PassSeason
    {
        get => Kept("pass-season", string.Empty, "pass");
        set => Keep("pass-season", value, "pass");
    }

    public static DateTime? PassCloses
    {
        // Stored as Unix seconds and read back as a UTC DateTime; missing or unparsable text reads
        // as null.
        get => long.TryParse(Kept("pass-closes", string.Empty, "pass"), out long at)
            ? DateTimeOffset.FromUnixTimeSeconds(at).UtcDateTime
            : null;
        // SpecifyKind relabels the value as UTC without converting it, so callers must pass UTC
        // times; a local time would be stored off by its offset.
        set => Keep("pass-closes", value is DateTime at
            ? new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc))
                .ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)
            : string.Empty, "pass");
    }

    public static DateTime? PassEnds
    {
        get => long.TryParse(Kept("pass-ends", string.Empty, "pass"), out long at)
            ? DateTimeOffset.FromUnixTimeSeconds(at).UtcDateTime
            : null;
        set => Keep("pass-ends", value is DateTime at
            ? new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc))
                .ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)
            : string.Empty, "pass");
    }

    public static int Flames
    {
        // Missing or unparsable text reads as 0.
        get => int.TryParse(Kept("flames", "0", "pass"), out int flames) ? flames : 0;
        set => Keep("flames", value.ToString(CultureInfo.InvariantCulture), "pass");
    }

    public static int LanternsWaiting
    {
        get => int.TryParse(Kept("lanterns-waiting", "0", "pass"), out int waiting) ? waiting : 0;
        set => Keep("lanterns-waiting", value.ToString(CultureInfo.InvariantCulture), "pass");
    }

    public static bool BackUntold
    {
        get => Kept("back-untold", string.Empty, "look") == "yes";
        set => Keep("back-untold", value ? "yes" : string.Empty, "look");
    }

    public static void BackFromAccount(string back, string everybodys, int no = 0)
    {
        BackUntold = false;
        // Only the value equal to everybodys clears Back; any other name, empty included, is
        // unlocked and chosen.
        if (back == everybodys)
        {
            Back = string.Empty;
            return;
        }
        UnlockBack(back);
        SetBackNo(back, no);
        Back = back;
    }

    public static string Table
    {
        get => Kept("table", string.Empty, "look");
        set
        {
            Keep("table", value.Trim(), "look");
            LooksSeen("table", value.Trim());
        }
    }

    public static bool OwnsTable(string table) => Kept("table-" + table, string.Empty, "look") == "yes";

    public static void UnlockTable(string table, bool fresh = false)
    {
        if (fresh && !OwnsTable(table)) LookCame("table", table);
        Keep("table-" + table, "yes", "look");
    }

    public static int SmokeOf(string table) =>
        int.TryParse(Kept("smoke-" + table, string.Empty, "look"), out int smoke) && smoke is >= 0 and <= 100
            ? smoke : -1;

    public static void SetSmoke(string table, int smoke)
    {
        // Stored without a range check; a value outside 0..100 reads back as -1.
        Keep("smoke-" + table, smoke.ToString(CultureInfo.InvariantCulture), "look");
    }

    public static bool TableUntold
    {
        get => Kept("table-untold", string.Empty, "look") == "yes";
        set => Keep("table-untold", value ? "yes" : string.Empty, "look");
    }
    public static void TableFromAccount(string table, string everybodys, int smoke = -1, int no = 0)
    {
        if (table.Length > 0 && !IsGoodsName(table)) return;
        TableUntold = false;
        // An empty name, "-" or everybodys all resolve to everybodys, so smoke for the default
        // table is kept under that key.
        string set = table == everybodys || table is "" or "-" ? everybodys : table;
        // A smoke of -1 means none was given, so the stored level is left alone.
        if (smoke != -1) SetSmoke(set, smoke);
        if (set == everybodys)
        {
            Table = string.Empty;
            return;
        }
        UnlockTable(table);
        SetTableNo(table, no);
        Table = table;
    }

    public static bool PlayedAlone
    {
        get => Kept("played-alone", string.Empty, "player") == "yes";
        set => Keep("played-alone", value ? "yes" : string.Empty, "player");
    }

    public static string SoloGame
    {
        get => Kept("solo", string.Empty, "player");
        set => Keep("solo", value, "player");
    }

    public static bool TellsTheStory
    {
        // Any stored text except "off" counts as on.
        get => Kept("story", "on", "player") != "off";
        set => Keep("story", value ? "on" : "off", "player");
    }

    public static bool BigIndex
    {
        // The --big-index launch flag forces true on the first read, whatever is stored; after
        // that the cache answers until the setter changes it.
        get => _bigIndex ??= Launch.Said.Contains("--big-index") || Kept("big-index", "off", "player") == "on";
        set
        {
            _bigIndex = value;
            Keep("big-index", value ? "on" : "off", "player");
        }
    }

    public static float CardSize
    {
        get
        {
            // Parsed with the invariant culture and clamped to 1..1.3; unparsable text gives 1.
            return _cardSize ??= float.TryParse(Kept("card-size", "1", "player"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                ? Mathf.Clamp(value, 1f, 1.3f)
                : 1f;
        }
        set
        {
            // The clamped value is cached and stored with two places, for example 1.5 is stored as
            // "1.30".
            Keep("card-size", (_cardSize = Mathf.Clamp(value, 1f, 1.3f)).Value.ToString(
                "0.00", CultureInfo.InvariantCulture), "player");
        }
    }

    public static bool FullScreen
    {
        // Anything other than "window" means full screen, so a missing key means full screen.
        get => Kept("screen", "full") != "window";
        set => Keep("screen", value ? "full" : "window");
    }

    public static bool OnePress
    {
        // Any stored text except "two" means one press.
        get => Kept("keys-press", "one", "player") != "two";
        set => Keep("keys-press", value ? "one" : "two", "player");
    }

    public static int TeaChapter
    {
        get => int.TryParse(Kept("tea-chapter", "0", "player"), out int last) ? last : 0;
        set => Keep("tea-chapter", value.ToString(CultureInfo.InvariantCulture), "player");
    }

    public static bool CupMail
    {
        get => Kept("cup-mail", "on", "player") != "off";
        set => Keep("cup-mail", value ? "on" : "off", "player");
    }

    public static int CupsEntered(string game) =>
        int.TryParse(Kept("cups-in-" + game, "0", "player"), out int kept) ? kept : 0;

    public static int CupsOn(string game) =>
        int.TryParse(Kept("cups-on-" + game, "0", "player"), out int kept) ? kept : 0;

    public static void CountCups(string game, int entered, int on)
    {
        // Written to the "player" section, the default, which is where CupsEntered and CupsOn read
        // from.
        Keep("cups-in-" + game, entered.ToString());
        Keep("cups-on-" + game, on.ToString());
    }

    public static long NoticePutAway
    {
        get => long.TryParse(Kept("notice-put-away", "0", "player"), out long epoch) ? epoch : 0;
        set => Keep("notice-put-away", value.ToString(CultureInfo.InvariantCulture), "player");
    }

    public static string NewerToldOn
    {
        get => Kept("newer-told-on", string.Empty, "player");
        set => Keep("newer-told-on", value, "player");
    }

    public static int BuildSeen
    {
        get => int.TryParse(Kept("build-seen", "0", "player"), out int seen) ? seen : 0;
        set => Keep("build-seen", value.ToString(CultureInfo.InvariantCulture), "player");
    }

    public static string UpdateAskedOn
    {
        get => Kept("update-asked-on", string.Empty, "player");
        set => Keep("update-asked-on", value, "player");
    }

    public static string UpdateBad
    {
        get => Kept("update-bad", string.Empty, "player");
        set => Keep("update-bad", value, "player");
    }

    public static string GuideMet
    {
        get => Kept("met", string.Empty, "guide");
        set => Keep("met", value, "guide");
    }

    public static bool GuideQuiet
    {
        get => Kept("quiet", string.Empty, "guide") == "yes";
        set => Keep("quiet", value ? "yes" : string.Empty, "guide");
    }

    public static string GuideQuietHeard
    {
        get => Kept("quiet-heard", string.Empty, "guide");
        set => Keep("quiet-heard", value, "guide");
    }

    public static int GuideSaid
    {
        get => int.TryParse(Kept("said", "0", "guide"), out int was) ? was : 0;
        set => Keep("said", value.ToString(CultureInfo.InvariantCulture), "guide");
    }

    public static bool RunTold
    {
        get => Kept("run-told", string.Empty, "player") == "yes";
        set => Keep("run-told", value ? "yes" : string.Empty, "player");
    }

    public static bool ShelemRunTold
    {
        get => Kept("shelem-run-told", string.Empty, "player") == "yes";
        set => Keep("shelem-run-told", value ? "yes" : string.Empty, "player");
    }

    public static int TalkUnread
    {
        get => int.TryParse(Kept("talk-unread", "0", "player"), out int said) ? said : 0;
        set => Keep("talk-unread", value.ToString());
    }

    public static int HelpUnread
    {
        get => int.TryParse(Kept("help-unread", "0", "player"), out int said) ? said : 0;
        set => Keep("help-unread", value.ToString());
    }

    public static string PushSaid
    {
        get => Kept("push-said", string.Empty, "player");
        set => Keep("push-said", value, "player");
    }

    public static bool PushDeclined
    {
        get => Kept("push-declined", "0", "player") == "1";
        set => Keep("push-declined", value ? "1" : "0", "player");
    }

    /// <summary>
    /// Stored as "code|how|from". A missing code or how reads null, and an empty from reads
    /// null.
    /// </summary>
    public static (string Code, string How, string From)? PendingInvite
    {
        get
        {
            string[] kept = Kept("invite-pending", string.Empty).Split('|');
            return kept.Length < 2 || kept[0].Length == 0
                ? null
                : (kept[0], kept[1],
                    kept.Length > 2 && kept[2].Length > 0 ? kept[2] : null);
        }
        // A null From is written as an empty string, which the getter reads back as null.
        set => Keep("invite-pending",
            value is { } one
                ? $"{one.Code}|{one.How}|{one.From}"
                : string.Empty);
    }

    public static string InvitedBy
    {
        get => Kept("invited-by", string.Empty, "player");
        set => Keep("invited-by", value, "player");
    }

    public static int InviteEarned
    {
        get => int.TryParse(Kept("invite-earned", "0", "player"), out int earned) ? earned : 0;
        // Written to the default "player" section, the same section the getter reads.
        set => Keep("invite-earned", value.ToString());
    }

    public static bool InviteLooked
    {
        // The getter reads the default "player" section, the same one the setter names.
        get => Kept("invite-looked", "no") == "yes";
        set => Keep("invite-looked", value ? "yes" : "no", "player");
    }

    /// <summary>
    /// Held in memory only; nothing here saves it.
    /// </summary>
    public static string FriendInvite { get; set; }

    public static string Invite
    {
        get
        {
            string kept = Kept("invite", string.Empty, "player");
            // An empty stored value reads as null; a null value is stored as empty.
            return kept != null && kept.Length > 0 ? kept : null;
        }
        set => Keep("invite", value ?? string.Empty);
    }

    public static int RoadWalked
    {
        // Uses the "road" key of the "player" section, separate from the per-game "road" keys in
        // "shop".
        get => int.TryParse(Kept("road", "0", "player"), out int steps) ? steps : 0;
        set => Keep("road", value.ToString(), "player");
    }

    public static string Language
    {
        get
        {
            string kept = Kept("language", "en", "look");
            // Any stored text shorter than 2 or longer than 12 characters falls back to "en".
            bool tame = kept != null && kept.Length is >= 2 and <= 12;
            return tame ? kept : "en";
        }
        set => Keep("language", string.IsNullOrWhiteSpace(value)
            ? "en" : value.Trim(), "look");
    }

    public static SortPrefs Sorting
    {
        // Parsed once by SortPrefs.Read and then cached; the setter and SortingFromAccount replace
        // the cache.
        get => _sorting ??= SortPrefs.Read(Kept("sorting", string.Empty, "look"));
        set
        {
            _sorting = value;
            Keep("sorting", value.ToString(), "look");
            // Every local change is flagged until the account sends back the same value.
            SortingUntold = true;
        }
    }

    public static bool SortingUntold
    {
        get => Kept("sorting-untold", string.Empty, "look") == "yes";
        set => Keep("sorting-untold", value ? "yes" : string.Empty, "look");
    }

    public static void SortingFromAccount(SortPrefs prefs)
    {
        // While a local change is flagged, the account value does not replace it; a matching value
        // only clears the flag. Values are compared through ToString.
        if (SortingUntold)
        {
            if (prefs.ToString() == Sorting.ToString()) SortingUntold = false;
            return;
        }

        // Without a pending local change the account value is adopted, but not flagged.
        _sorting = prefs;
        Keep("sorting", prefs.ToString(), "look");
    }

    public static string Clock
    {
        get => _clock ??= Kept("clock", string.Empty, "look");
        set
        {
            _clock = value;
            Keep("clock", value, "look");
            // Only a non-empty zone is flagged as a local change; setting an empty zone clears the
            // flag.
            ClockUntold = value.Length > 0;
        }
    }

    public static bool ClockUntold
    {
        get => Kept("clock-untold", string.Empty, "look") == "yes";
        set => Keep("clock-untold", value ? "yes" : string.Empty, "look");
    }

    public static void ClockFromAccount(string zone)
    {
        // Same merge rule as SortingFromAccount: a flagged local zone wins until the account
        // reports the same zone.
        if (ClockUntold)
        {
            if (zone == Clock) ClockUntold = false;
            return;
        }

        // An unchanged zone skips the file write.
        if (zone == Clock) return;
        _clock = zone;
        Keep("clock", zone, "look");
    }

    public static IReadOnlyList<string> Tray
    {
        get => _tray ??= TrayOf(Kept("tray", string.Empty, "look"));
        set
        {
            // The list is normalised by ThrowLines.Fine before caching, and the stored word comes
            // from that normalised list.
            _tray = ThrowLines.Fine(value);
            Keep("tray", ThrowLines.TrayWordOf(_tray), "look");
            TrayUntold = true;
            // An in-memory counter that goes up on each change and restarts at 0 on each run.
            TrayVersion++;
        }
    }

    public static int TrayVersion { get; private set; }

    private static IReadOnlyList<string> TrayOf(string word)
    {
        // Null, empty and "-" mean no tray; otherwise the comma-separated items are filtered by
        // Throwables.IsWithheld before normalising.
        IReadOnlyList<string> fine = word is null || word.Length == 0 || word == "-"
            ? Array.Empty<string>()
            : ThrowLines.Fine(word.Split(',').Where(thing => !Throwables.IsWithheld(thing)));
        // A tray that ends up empty falls back to ThrowLines.FirstFour, so the result is never
        // empty unless that list is.
        return fine.Count > 0 ? fine : ThrowLines.FirstFour;
    }

    public static bool TrayUntold
    {
        get => Kept("tray-untold", string.Empty, "look") == "yes";
        set => Keep("tray-untold", value ? "yes" : string.Empty, "look");
    }

    public static void TrayFromAccount(IReadOnlyList<string> things)
    {
        // Runs the account list through the same word and TrayOf steps as the stored value, so
        // both sides are compared in the same form.
        string word = ThrowLines.TrayWordOf(TrayOf(ThrowLines.TrayWordOf(things)));
        if (TrayUntold)
        {
            // While a local change is flagged, a matching account tray only clears the flag and a
            // different one is ignored.
            if (word == ThrowLines.TrayWordOf(Tray)) TrayUntold = false;
            return;
        }

        _tray = TrayOf(word);
        Keep("tray", word, "look");
        TrayVersion++;
    }

    /// <summary>
    /// Memory-only stock counts keyed by exact item name; nothing here saves them.
    /// </summary>
    private static readonly Dictionary<string, int> Stock = new(StringComparer.Ordinal);
    public static int StockVersion { get; private set; }
    /// <summary>
    /// An item with no entry reads as 0.
    /// </summary>
    public static int StockOf(string thing) => Stock.GetValueOrDefault(thing);
    public static void StockSaid(string thing, int left)
    {
        // A count of 0 or less removes the entry, so only positive counts are ever stored.
        if (left > 0) Stock[thing] = left;
        else Stock.Remove(thing);
        // The version goes up on every call, even one that changes nothing.
        StockVersion++;
    }

    public static void StockForgotten()
    {
        Stock.Clear();
        StockVersion++;
    }

    public static int? LastPrice
    {
        // Zero, negative, missing or unparsable prices read as null.
        get => int.TryParse(Kept("last-price", string.Empty, "player"), out int cost) && cost > 0
            ? cost
            : null;
        set => Keep("last-price", value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            "player");
    }

    public static string Taught
    {
        get => Kept("taught", string.Empty, "player");
        set => Keep("taught", value, "player");
    }

    public static string SchoolDone
    {
        get => Kept("done", string.Empty, "school");
        set => Keep("done", value, "school");
    }

    public static bool HasSeal
    {
        get => Kept("seal", string.Empty, "school") == "yes";
        set => Keep("seal", value ? "yes" : string.Empty, "school");
    }

    public static string PasurSchoolDone
    {
        get => Kept("pasur-done", string.Empty, "school");
        set => Keep("pasur-done", value, "school");
    }

    public static string LastGame
    {
        get => Kept("game", "hokm", "player");
        set
        {
            Keep("game", value, "player");
            // Clearing the override makes DoorGame follow the newly chosen game.
            _doorTurned = null;
        }
    }

    public static string DoorGame
    {
        // A game chosen at the door overrides the saved last game until LastGame is set again.
        get => _doorTurned ?? LastGame;
        set => _doorTurned = value;
    }

    public static Vector2? DoorFan
    {
        get
        {
            // Stored as two invariant-culture numbers separated by a space; any other shape reads
            // as null.
            string[] kept = Kept("door-fan", string.Empty, "player").Split(' ');
            return kept.Length == 2
                && float.TryParse(kept[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(kept[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                    ? new(x, y)
                    : null;
        }
        // Written with up to four decimals, for example (0.5, -1.25) is stored as "0.5 -1.25".
        set => Keep("door-fan", value is Vector2 fan
            ? string.Create(CultureInfo.InvariantCulture, $"{fan.X:0.####} {fan.Y:0.####}")
            : string.Empty, "player");
    }

    public static string ShelemSchoolDone
    {
        get => Kept("shelem-done", string.Empty, "school");
        set => Keep("shelem-done", value, "school");
    }

    public static bool HasShelemSeal
    {
        get => Kept("shelem-seal", string.Empty, "school") == "yes";
        set => Keep("shelem-seal", value ? "yes" : string.Empty, "school");
    }

    public static bool ShelemJokers
    {
        get => Kept("shelem-jokers", "yes", "player") != "no";
        set => Keep("shelem-jokers", value ? "yes" : "no", "player");
    }

    // Whether the first-game pop-up has been shown on this device yet.
    public static bool ShelemJokersTold
    {
        get => Kept("shelem-jokers-told", string.Empty, "player") == "yes";
        set => Keep("shelem-jokers-told", value ? "yes" : string.Empty, "player");
    }

    public static bool ShelemByRank
    {
        get => Kept("shelem-sort", string.Empty, "player") == "rank";
        // Only "rank" reads as true, so a missing key means sort by suit.
        set => Keep("shelem-sort", value ? "rank" : "suit", "player");
    }

    public static bool KhabisByRank
    {
        get => Kept("khabis-sort", string.Empty, "player") == "rank";
        set => Keep("khabis-sort", value ? "rank" : "suit", "player");
    }

    public static int KhabisPlayers
    {
        // Values outside 2..4 or unparsable text read as 4; the setter stores any value and the
        // range is applied on reading.
        get => int.TryParse(Kept("khabis-players", "4", "player"), out int players)
            && players is >= 2 and <= 4 ? players : 4;
        set => Keep("khabis-players", value.ToString(CultureInfo.InvariantCulture), "player");
    }

    public static bool HasPasurSeal
    {
        get => Kept("pasur-seal", string.Empty, "school") == "yes";
        set => Keep("pasur-seal", value ? "yes" : string.Empty, "school");
    }

    public static string KhabisSchoolDone
    {
        get => Kept("khabis-done", string.Empty, "school");
        set => Keep("khabis-done", value, "school");
    }

    public static bool HasKhabisSeal
    {
        get => Kept("khabis-seal", string.Empty, "school") == "yes";
        set => Keep("khabis-seal", value ? "yes" : string.Empty, "school");
    }

    public static string SealChosen
    {
        // The "seal" key in the "honour" section, separate from the school seal flag; an empty
        // value reads as null.
        get => Kept("seal", string.Empty, "honour") is { Length: > 0 } seal ? seal : null;
        set => Keep("seal", value ?? string.Empty, "honour");
    }

    public static IReadOnlyList<(string Name, int No)> SealsWorn
    {
        // Entries are "name number" separated by '+'; only positive numbers count, and at most
        // three entries are returned.
        get => Kept("worn", string.Empty, "honour").Split('+')
            .Select(one =>
            {
                string[] parts = one.Split(' ');
                return parts is [{ Length: > 0 } name, _]
                    && int.TryParse(parts[1], out int no) && no > 0
                    ? (name, no)
                    : ((string, int)?)null;
            })
            .OfType<(string Name, int No)>().Take(3).ToArray();
        // Only the first three are stored, matching the reading limit.
        set => Keep("worn", string.Join('+',
            value.Take(3).Select(worn => $"{worn.Name} {worn.No}")), "honour");
    }

    /// <summary>
    /// The first worn seal, or null when none are worn.
    /// </summary>
    public static (string Name, int No)? SealWorn => SealsWorn is [var one, ..] ? one : null;

    public static int DecreesDone
    {
        get => int.TryParse(Kept("done", "0", "honour"), out int done) ? done : 0;
        set => Keep("done", value.ToString(), "honour");
    }

    public static int DecreesActive
    {
        get => int.TryParse(Kept("active", "0", "honour"), out int owed) ? owed : 0;
        set => Keep("active", value.ToString(), "honour");
    }

    public static int CircleAsks
    {
        get => int.TryParse(Kept("asks", "0", "circle"), out int asks) ? asks : 0;
        set => Keep("asks", value.ToString(), "circle");
    }

    public static string Motto
    {
        // "?" marks that no motto is stored, so an empty motto that was set reads back as "", not
        // null.
        get => Kept("motto", "?", "profile") is string said && said != "?" ? said : null;
        set => Keep("motto", value ?? "?", "profile");
    }

    public static IReadOnlyList<(string Game, int LevelCount)> BadgeChestsAsked
    {
        // Entries are "game count" separated by '+'; malformed entries and non-positive counts are
        // dropped, and duplicate pairs are merged.
        get => Kept("chests", string.Empty, "honour").Split('+')
            .Select(one =>
            {
                string[] parts = one.Split(' ');
                return parts is [{ Length: > 0 } game, _]
                    && int.TryParse(parts[1], out int count) && count > 0
                    ? ((string, int)?)(game, count)
                    : null;
            })
            .OfType<(string, int)>().Distinct().ToArray();
        set => Keep("chests", string.Join('+',
            value.Distinct().Select(asked => $"{asked.Game} {asked.LevelCount}")), "honour");
    }

    public static bool LetterStale
    {
        get => Kept("stale", string.Empty, "honour") == "yes";
        set => Keep("stale", value ? "yes" : string.Empty, "honour");
    }

    public static void ForgetThePerson(bool andTheDevice)
    {
        // keep is the current file; fresh starts empty and receives only the keys listed in
        // TheDevices.
        ConfigFile keep = new();
        ConfigFile fresh = new();
        // If the file cannot be loaded nothing is copied, and the new file holds only the guest
        // name.
        if (keep.Load(File) == Error.Ok)
            foreach ((string section, string[] family) in TheDevices)
                foreach (string key in family)
                {
                    // Forgetting the device also drops the secret, so the next read of Secret
                    // generates a new one.
                    if (andTheDevice && key == "secret") continue;
                    if (keep.HasSectionKey(section, key))
                        fresh.SetValue(section, key, keep.GetValue(section, key));
                }

        // Every other section and key is discarded when this file overwrites the old one.
        fresh.SetValue("player", "name", "Guest");
        fresh.Save(File);
        // Caches are cleared only after saving, so the next read of each returns the rewritten
        // file's value, for example Name reads "Guest".
        _name = null;
        _email = null;
        _signedInAs = null;
        _namesLeft = null;
        _face = null;
        _firstFace = null;
        _skin = null;
        _purse = null;
        _purseRead = false;
        _sorting = null;
        _clock = null;
        _tray = null;
        if (andTheDevice) _secret = null;
        StockForgotten();
    }

    /// <summary>
    /// Each call loads the whole file again; a missing file or key returns otherwise. The cast
    /// expects a string, which is what Keep always stores.
    /// </summary>
    private static string Kept(string key, string otherwise, string section = "player")
    {
        ConfigFile config = new();
        return config.Load(File) == Error.Ok
            ? (string)config.GetValue(section, key, otherwise)
            : otherwise;
    }

    private static void Keep(string key, string value, string section = "player")
    {
        // The sandbox folder may not exist yet, and saving into a missing folder would fail.
        if (File.Contains("/sandbox/"))
        {
            DirAccess.MakeDirRecursiveAbsolute(
                ProjectSettings.GlobalizePath("user://sandbox"));
        }
        ConfigFile config = new();
        // The load result is ignored, so a missing file simply starts empty and is created by the
        // save; every call rewrites the whole file.
        config.Load(File);
        config.SetValue(section, key, value);
        config.Save(File);
    }

    /// <summary>
    /// The table cues, which are TuneList without "menu"; TableTune and TableTuneCue index this
    /// with 1..Tunes.
    /// </summary>
    private static readonly string[] TableTunes = ["table-one", "table-two", "table-three"];

    /// <summary>
    /// The first entry, "menu", is the default for DoorTuneCue.
    /// </summary>
    public static readonly string[] TuneList = ["menu", "table-one", "table-two", "table-three"];

    public static IReadOnlyList<(Core.Seat Seat, string Wore)> LastTable
    { get; set; } = [];

    /// <summary>
    /// The per-device keys ForgetThePerson carries into the rewritten file, grouped by section;
    /// "secret" is left out when the device is forgotten as well.
    /// </summary>
    private static readonly Dictionary<string, string[]> TheDevices = new(StringComparer.Ordinal)
    {
        ["player"] = ["secret", "server", "sound", "story", "taught",
            "played-alone", "solo",
            "tea-chapter"],
        ["look"] = ["language", "skin", "flourishes-calm"],
        ["school"] = ["done", "seal",
            "pasur-done", "pasur-seal"],
        ["guide"] = ["met", "quiet", "said"],
    };
}
