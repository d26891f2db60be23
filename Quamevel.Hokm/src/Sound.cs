using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Godot;
using FileAccess = Godot.FileAccess;

namespace Quamevel.Hokm;

/// <summary>
/// The sound of the garden. Every sound the apps make is one of these cues, played by name; the file
/// under it is the composer's business, and a cue with no file yet stays quiet.
///
/// Files are found by scanning the folders at run time, so adding one is dropping a file in and
/// starting this again. Names are: stem minus a trailing -N (tap-1.ogg, tap-2.ogg… are takes of
/// one cue); folders are: table, school, ui, garden, music — music and garden play on the Music bus,
/// the rest on SFX; cues.json holds the levels, pitch spread and spacing. Every take starts at 0 dB,
/// and cues.json is there when a note wants them used differently.
///
/// --provesound plays every file once and quits; --importedsound reads only the imported
/// resources, never the source files, so the exported build is what is proven.
/// </summary>
[Godot.ScriptPath("res://scripts/Sound.cs")]
public partial class Sound : Node
{
    const string Root = "res://assets/sound";
    static readonly string[] Families = ["table", "school", "ui", "garden", "music"];
    const int Voices = 8;
    const double Fade = 1.5;   // seconds a music change takes, either way
    const float Silent = -40.0f; // decibels a player has to be at before it is stopped

    /// <summary>True when --mute was given, or when this run is a sandbox run and sound was not asked
    /// for with --sound or --provesound.</summary>
    public static bool Muted { get; } = Args.Contains("--mute")
        || (Args.Contains("--sandbox") && !Args.Contains("--sound") && !Args.Contains("--provesound"));

    // One bank per process, built on first use and added to the root of the tree it is in; an
    // instance left behind after one is freed is noticed and replaced.

    static List<string> Args => [.. Launch.All];
    static Sound _instance;
    static Sound Bank
    {
        get
        {
            // A freed instance is caught by IsInstanceValid and a new bank is built in its place.
            if (_instance != null && GodotObject.IsInstanceValid(_instance)) return _instance;
            // Before the scene tree exists there is no bank, and every cue call becomes a no-op.
            if (Engine.GetMainLoop() is not SceneTree tree) return null;   // no shell yet

            _instance = new Sound { Name = "Sound" };
            // Built before it joins the tree so the bank and _waiting are filled when _Ready runs
            // and flushes them.
            _instance.Build();                                 // before it is in the tree,
            // Deferred because adding a child to the root can fail while the tree is busy setting
            // up nodes.
            tree.Root.CallDeferred(MethodName.AddChild, _instance);    // so its own ready reads the bank
            return _instance;
        }
    }

    /// <summary>Builds the bank now rather than on the first cue.</summary>
    public static void Wake() => _ = Bank;

    // ——— the bank ———

    readonly Dictionary<string, Cue> _cues = [];
    readonly List<AudioStreamPlayer> _voices = [];
    readonly HashSet<string> _missing = [];
    readonly RandomNumberGenerator _rng = new();
    readonly List<Action> _waiting = [];   // deferred calls held until the tree has a place for them

    // The two music players, crossfaded: the new one fades up while the old fades down.
    AudioStreamPlayer _musicA, _musicB;
    readonly Dictionary<AudioStreamPlayer, float> _musicLevel = new();
    AudioStreamPlayer _musicOn;     // the one the cue asks for
    string _musicName;
    ulong _lastTick;

    // While the music is held, a music change made meanwhile is remembered and begins when the
    // music is let go.
    bool _paused, _begun;

    void Build()
    {
        _rng.Randomize();
        // Sound runs while the tree is paused, so dialogs that pause the tree still get their taps
        // and the music still fades.
        ProcessMode = ProcessModeEnum.Always;

        Bus("SFX");
        Bus("Music");
        Session.Hear(null);
        // Mute before the first cue: --mute exists so a screenshot is silent from the start.
        if (Muted) AudioServer.SetBusMute(0, true);
        // A fixed pool of voices: the first free one takes a cue.
        for (int i = 0; i < Voices; i++)
        {
            var voice = new AudioStreamPlayer { Bus = "SFX" };
            AddChild(voice);
            _voices.Add(voice);
        }
        _musicA = new AudioStreamPlayer { Bus = "Music", VolumeDb = Silent };
        _musicB = new AudioStreamPlayer { Bus = "Music", VolumeDb = Silent };
        AddChild(_musicA);
        AddChild(_musicB);
        _lastTick = Time.GetTicksMsec();
        _paused = Session.MusicPaused;

        Load();
        GD.Print($"[sound] {_cues.Count} cues, {_cues.Values.Sum(c => c.Takes.Count)} files",
            Muted ? (Args.Contains("--mute") ? ", muted" : ", muted (sandbox; --sound to hear it)") : "");
    }

    /// <summary>A bus that exists already is not added again.</summary>
    static void Bus(string name)
    {
        // Checked so that a second build does not add duplicate buses.
        if (AudioServer.GetBusIndex(name) >= 0) return;
        AudioServer.AddBus();
        int i = AudioServer.BusCount - 1;
        AudioServer.SetBusName(i, name);
        AudioServer.SetBusSend(i, "Master");
    }

    public override void _Ready()
    {
        foreach (var go in _waiting) go();
        _waiting.Clear();
        // Started after the waiting calls run, so the bank is in the tree for its timers.
        if (Args.Contains("--provesound")) _ = ProveAll();
        GetTree().NodeAdded += Heard;
        // NodeAdded catches buttons made later; this walk covers the ones already there.
        Walk(GetTree().Root);
    }

    void Walk(Node node)
    {
        if (node is BaseButton b) b.Pressed += Tapped;
        foreach (Node child in node.GetChildren()) Walk(child);
    }

    void Heard(Node node)
    {
        if (node is BaseButton b) b.Pressed += Tapped;
        // A page opening gets its own cue.
        if (node is ShopView or MyPage or MyCardsView or BacksPage or TablesPage or PatoqView
            or LadderView or HelpView or HousePage or CupsView or SashView)
            Play("page");
    }

    static void Tapped() => Play("tap");

    /// <summary>Play one of the game's cues, by name. Silence for a name nobody wrote.</summary>
    public static void Play(string cue, float gain = 0f) => Bank?.Start(cue, gain, 0);

    /// <summary>As Play, after a wait in seconds that runs even while the tree is paused.</summary>
    public static void Later(string cue, double seconds, float gain = 0f) => Bank?.Start(cue, gain, seconds);

    /// <summary>Stop every voice on a cue. Used by sounds that end with the event they announce
    /// (move-timer).</summary>
    public static void Stop(string cue)
    {
        if (_instance == null || !GodotObject.IsInstanceValid(_instance)) return;
        if (!_instance._cues.TryGetValue(cue, out var c)) return;
        foreach (var voice in _instance._voices)
            if (voice.Playing && c.Takes.Any(t => t.Stream == voice.Stream)) voice.Stop();
    }

    /// <summary>Whether a cue has a file behind it yet — the proof scenes ask this rather than
    /// hearing silence and wondering whether it was waiting or lost.</summary>
    public static bool Has(string cue) => Bank is { } bank && bank._cues.TryGetValue(cue, out var c) && c.Takes.Count > 0;

    // ——— music ———

    /// <summary>Crossfade to the named music cue; null fades to silence. A cue that names the music
    /// already on air does not restart it; a level given with it moves that music to the level.
    /// </summary>
    public static void Music(string name, float? level = null) => Bank?.SwitchMusic(name, level);

    /// <summary>The music cue running now, or null in silence.</summary>
    public static string MusicOn => _instance is { } s && GodotObject.IsInstanceValid(_instance) ? s._musicName : null;

    /// <summary>Raised once per music run when the song is about to end.</summary>
    public static event Action MusicEnding;

    /// <summary>Whether a sound file has been recorded for this line, so a caller does not claim voice
    /// playback for a line that will be silent.</summary>
    public static bool Recorded(string path) => Bank?.Spoken(path) is not null;

    /// <summary>
    /// Drop the cached readings under a line folder, so the next line read from it is read again.
    /// Drops nothing else.
    /// </summary>
    public static void Forget(string folder)
    {
        if (Made is not { } s) return;
        // Keys are copied to an array first because entries are removed while enumerating.
        foreach (string p in s._spoken.Keys.Where(p => p.StartsWith(folder, StringComparison.Ordinal)).ToArray())
            s._spoken.Remove(p);
    }

    public static bool Speak(string path, double after = 0) => Bank?.Say(path, after) ?? false;

    /// <summary>
    /// Stop anything being read. The generation bump is what keeps a line scheduled with a delay from
    /// being spoken after the silence.
    /// </summary>
    public static void Hush()
    {
        if (Made is not { } s) return;
        s._saying++;
        s._line = null;
        s.Quiet();
    }

    /// <summary>Which file is reading now.</summary>
    public static string Speaking => Made?._line;

    /// <summary>Seconds into the line being read, counted against the clock that plays it.
    /// -1 once the line has ended on its own or nothing is reading.</summary>
    public static double SpeechAt
    {
        get
        {
            if (Made is not { _line: { } } s || !s._lineBegun || s._lineOver || s._speech is not { } p) return -1;
            // The player's own position runs ahead of what is heard by the device buffer — the
            // correction that makes this an exact reading of the line's hand. A held line is silent,
            // and a held clock must not keep running, so the correction is dropped while paused.
            double at = p.GetPlaybackPosition();
            // GetTimeSinceLastMix minus GetOutputLatency aligns the position with what is heard;
            // clamped below at 0 just after the start.
            if (!s._lineHeld) at += AudioServer.GetTimeSinceLastMix() - AudioServer.GetOutputLatency();
            return Math.Max(0, at);
        }
    }

    /// <summary>Whether the line being read has played through — a different fact from nothing being
    /// read.</summary>
    public static bool SpeechOver => Made is { _line: { }, _lineOver: true };

    /// <summary>Hold the line being read where it is, or let it go on.</summary>
    public static bool SpeechHeld
    {
        get => Made is { _line: { } } s && s._lineHeld;
        set
        {
            // Only a line begun and not yet over can be held, so a finished line is never marked
            // held.
            if (Made is not { _line: { }, _lineBegun: true, _lineOver: false } s || s._speech is not { } p) return;
            s._lineHeld = value;
            p.StreamPaused = value;
        }
    }

    /// <summary>
    /// What ReadAhead put aside, taken once: a take read ahead is the one Load uses.
    /// </summary>
    static readonly ConcurrentDictionary<string, AudioStream> Read = new();

    AudioStream Spoken(string path)
    {
        // A missing file is cached as null too, so a silent line is not looked up again on every
        // request.
        if (!_spoken.TryGetValue(path, out var s)) s = _spoken[path] = StreamOf(path);
        return s;
    }

    void Quiet()
    {
        if (_speech == null) return;
        _speech.Stop();
        _speech.StreamPaused = false;   // the next line is not born held
    }

    // A new line puts an end to the one before it.
    const float SpeechGain = 0f;
    int _saying;                       // the generation of the current request
    bool _endingSaid;                  // the ending has been announced for this music run
    string _line;                      // which file is being read, right now
    bool _lineBegun, _lineOver;        // started playing; played through
    bool _lineHeld;                    // paused in the middle
    AudioStreamPlayer _speech;
    readonly Dictionary<string, AudioStream> _spoken = [];

    bool Say(string path, double after)
    {
        AudioStream stream = Spoken(path);
        if (stream is null) return false;     // no file: nothing is played
        // Each request takes a new generation; a delayed or waiting start plays only if no newer
        // request or Hush came between.
        int mine = ++_saying;
        Quiet();                              // the previous line stops
        _line = path;
        // Muted: the line counts as both begun and over at once, so callers waiting on SpeechOver
        // do not hang.
        _lineBegun = _lineOver = Muted;       // muted, there is no moment to measure
        _lineHeld = false;
        GD.Print($"[sound] said {path[(Root.Length + 1)..]}{(Muted ? " (muted)" : "")}");
        if (Muted) return true;
        // A delay waits on a timer that runs while paused; with no delay, a node not yet in the
        // tree queues the start for _Ready.
        if (after > 0) _ = SayLater(() => { if (mine == _saying) Voice(stream); }, after);
        else if (IsInsideTree()) { if (mine == _saying) Voice(stream); }
        else _waiting.Add(() => { if (mine == _saying) Voice(stream); });
        return true;
    }

    async Task SayLater(Action begin, double wait)
    {
        // A timer needs the tree, so a request made before the node joins it waits for Ready
        // first.
        if (!IsInsideTree()) await ToSignal(this, Node.SignalName.Ready);
        await ToSignal(GetTree().CreateTimer(wait, processAlways: true, ignoreTimeScale: true), SceneTreeTimer.SignalName.Timeout);
        begin();
    }

    void Voice(AudioStream stream)
    {
        if (_speech == null)
        {
            _speech = new AudioStreamPlayer { Bus = "SFX", VolumeDb = SpeechGain };
            // The player is made once and reused; Finished marks the line played through, and Stop
            // does not raise it.
            _speech.Finished += () => _lineOver = true;
            AddChild(_speech);
        }
        _speech.Stream = stream;
        _speech.Play();
        _lineBegun = true;
    }

    // ——— building the bank ———

    sealed class Take { public string File = "", Stem = ""; public float Gain; public AudioStream Stream; }

    sealed class Cue
    {
        public string Name = "", Family = "";
        public List<Take> Takes = [];
        public string Bus = "SFX";
        public float Gain, Pitch;            // level offset (dB) and pitch variation (+/– fraction)
        public double Gap = 0.06;            // the shortest an identical cue may follow itself
        public int Last = -1;
        public ulong LastAt;
    }

    /// <summary>A numbered stem: tap-2 is a take of the cue tap.</summary>
    static readonly Regex Numbered = new(@"^(.+)-(\d+)$", RegexOptions.Compiled);

    /// <summary>Under --importedsound only the imported resources are read, never the source files.</summary>
    static bool ImportedOnly => Args.Contains("--importedsound");

    static AudioStream StreamOf(string path)
    {
        // Source files are read directly so a dropped-in file is heard without an import step;
        // other extensions fall to the Ogg loader.
        if (!ImportedOnly && FileAccess.FileExists(path))
        {
            string extension = path.GetExtension().ToLowerInvariant();
            return extension switch
            {
                "wav" => AudioStreamWav.LoadFromFile(path),
                "mp3" => AudioStreamMP3.LoadFromFile(path),
                _ => AudioStreamOggVorbis.LoadFromFile(path),
            };
        }
        // An explicit --importedsound proof deliberately ignores filesystem edits.
        if (!ResourceLoader.Exists(path)) return null;
        return ResourceLoader.Load<AudioStream>(path);
    }

    static IEnumerable<(string family, string sub, string file)> Files()
    {
        foreach (var family in Families)
        {
            string dir = $"{Root}/{family}";
            if (!DirAccess.DirExistsAbsolute(dir)) continue;
            // An exported build may hold only the .import entries; stripping that suffix and
            // Distinct give one path per sound either way. Ordinal order keeps takes in a fixed
            // order.
            var files = DirAccess.GetFilesAt(dir).Select(f => f.EndsWith(".import") ? f[..^".import".Length] : f).Distinct().OrderBy(f => f, StringComparer.Ordinal);
            foreach (string file in files)
                if (file.GetExtension().ToLowerInvariant() is "wav" or "mp3" or "ogg")
                    yield return (family, file, $"{dir}/{file}");
        }
    }

    /// <summary>Hold the music without stopping it; both players stay where they are.</summary>
    public static bool MusicPaused
    {
        get => Session.MusicPaused;
        set
        {
            if (Session.MusicPaused != value) Session.MusicPaused = value;
            Bank?.Hold(value);
        }
    }

    /// <summary>The bank in this process, if one has been built.</summary>
    static Sound Made => _instance != null && GodotObject.IsInstanceValid(_instance) ? _instance : null;

    /// <summary>
    /// Read every sound file now, so building the bank later takes them ready-made.
    /// </summary>
    public static void ReadAhead()
    {
        foreach (var (_, _, path) in Files())
        {
            var s = StreamOf(path);
            if (s != null) Read[path] = s;
        }
    }

    void Load()
    {
        foreach (var (family, file, path) in Files())
        {
            string stem = file.GetBaseName();
            // "tap-2" becomes cue "tap"; a stem with no trailing -N is its own cue.
            string cue = Numbered.Match(stem) is { Success: true } m ? m.Groups[1].Value : stem;
            // TryRemove takes a read-ahead stream once, so it is not kept in Read after the bank
            // holds it.
            AudioStream stream = Read.TryRemove(path, out var cached) ? cached : StreamOf(path);
            if (stream == null) { GD.PushWarning($"[sound] could not read {path}"); continue; }
            // Garden, menu and table- cues loop; music family files do not, so MusicEnding can
            // fire near their end.
            bool lasting = family == "garden" || cue == "menu" || cue.StartsWith("table-");   // plays on: looped
            if (stream is AudioStreamOggVorbis ogg) ogg.Loop = lasting;
            if (stream is AudioStreamMP3 mp3) mp3.Loop = lasting;
            if (stream is AudioStreamWav wav) wav.LoopMode = lasting ? AudioStreamWav.LoopModeEnum.Forward : AudioStreamWav.LoopModeEnum.Disabled;
            if (!_cues.TryGetValue(cue, out var c))
                _cues[cue] = c = new Cue { Name = cue, Family = family, Bus = family is "music" or "garden" ? "Music" : "SFX" };
            c.Takes.Add(new Take { File = file, Stem = stem, Stream = stream });
        }

        // The levels the composer set, if the notes have named some.
        string manifest = $"{Root}/cues.json";
        if (!FileAccess.FileExists(manifest)) return;
        using var doc = JsonDocument.Parse(FileAccess.GetFileAsString(manifest));
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            // Names in cues.json with no files are skipped; a missing key keeps the default.
            if (!_cues.TryGetValue(prop.Name, out var c)) continue;
            var def = prop.Value;
            if (def.TryGetProperty("gain", out var g)) c.Gain = (float)g.GetDouble();
            if (def.TryGetProperty("pitch", out var p)) c.Pitch = (float)p.GetDouble();
            if (def.TryGetProperty("gap", out var gap)) c.Gap = gap.GetDouble();
            if (def.TryGetProperty("gains", out var gains))
                foreach (var prop2 in gains.EnumerateObject())
                {
                    // Per-take gains match by full stem, such as "tap-2", not by file name.
                    var take = c.Takes.FirstOrDefault(t => t.Stem == prop2.Name);
                    if (take != null) take.Gain = (float)prop2.Value.GetDouble();
                }
        }
    }

    void Start(string name, float gain, double delay)
    {
        if (!_cues.TryGetValue(name, out var c) || c.Takes.Count == 0)
        {
            if (_missing.Add(name)) GD.Print($"[sound] no file yet for '{name}'");
            return;
        }
        // One cue cannot be machine-gunned: the same cue again inside its gap is dropped, unless it
        // was asked for with a delay. A take still plays out in full.
        ulong now = Time.GetTicksMsec();
        // Ticks are unsigned; LastAt starts at 0, so the first play always passes. With the
        // default gap of 0.06, a repeat within 60 ms is dropped.
        if (delay == 0 && now - c.LastAt < c.Gap * 1000) return;
        // The time is stamped before the Muted check, so spacing also holds in muted runs.
        c.LastAt = now;
        Take take = Pick(c);
        GD.Print($"[sound] {name} · {take.File}{(Muted ? " (muted)" : "")}");
        if (Muted) return;
        if (delay > 0) _ = VoiceLater(c, take, gain, delay);
        else if (IsInsideTree()) Voice(c, take, gain);
        else _waiting.Add(() => Voice(c, take, gain));
    }

    Take Pick(Cue c)
    {
        if (c.Takes.Count == 1) return c.Takes[0];
        int i;
        // Never the same take twice in a row; with one take the loop would never end, hence the
        // early return above.
        do i = _rng.RandiRange(0, c.Takes.Count - 1); while (i == c.Last);
        return c.Takes[c.Last = i];
    }

    async Task VoiceLater(Cue c, Take take, float gain, double wait)
    {
        if (!IsInsideTree()) await ToSignal(this, Node.SignalName.Ready);
        await ToSignal(GetTree().CreateTimer(wait, processAlways: true, ignoreTimeScale: true), SceneTreeTimer.SignalName.Timeout);
        Voice(c, take, gain);
    }

    void Voice(Cue c, Take take, float gain)
    {
        // All eight busy: the first voice is cut off and reused.
        AudioStreamPlayer voice = _voices.FirstOrDefault(v => !v.Playing) ?? _voices[0];
        voice.Stream = take.Stream;
        voice.Bus = c.Bus;
        voice.VolumeDb = c.Gain + take.Gain + gain;
        // Pitch 0.1 gives a scale drawn from 0.9 to 1.1; no spread leaves the pitch at 1.
        voice.PitchScale = c.Pitch > 0 ? 1 + _rng.RandfRange(-c.Pitch, c.Pitch) : 1;
        voice.Play();
    }

    void SwitchMusic(string name, float? level)
    {
        if (name == _musicName)
        {
            // Same cue: not restarted. A level moves the music on air to that level.
            if (level is { } lv && _musicOn != null)
            {
                _musicLevel[_musicOn] = lv;
                // While held no fade runs, so the level is set directly; when not held _Process
                // moves toward the new level.
                if (_paused) _musicOn.VolumeDb = lv;   // held: the level is there when it is let go
            }
            return;
        }
        _musicName = name;
        if (name == null || !_cues.TryGetValue(name, out var c) || c.Takes.Count == 0)
        {
            if (name != null && _missing.Add(name)) GD.Print($"[sound] no file yet for music '{name}'");
            // Held with no new music: the old player is stopped outright, since no fade runs while
            // held.
            if (_paused) Silence(null);   // held: nothing under it, and the old one is gone
            // Cleared so a later Music call with the same null name and a level does not touch a
            // player that is no longer meant to be on air.
            _musicOn = null;          // what arrives later is a new cue, level or not
            return;
        }
        Take take = Pick(c);
        // Always take the side not on air, so the outgoing player keeps playing and can fade out.
        var next = _musicOn == _musicA ? _musicB : _musicA;
        next.Stream = take.Stream;
        next.Bus = c.Bus;
        _musicLevel[next] = level ?? (c.Gain + take.Gain);
        // The first music after silence, or music chosen while held, starts at its level at once;
        // otherwise it starts at Silent and _Process fades it up while the old one fades down.
        next.VolumeDb = _musicOn == null || _paused ? _musicLevel[next] : Silent;
        GD.Print($"[sound] music {c.Name} · {take.File}{(Muted ? " (muted)" : _paused ? " (held)" : "")}");
        _musicOn = next;
        _begun = false;
        // Held: the new stream is loaded but not started, and _begun stays false so letting go
        // starts it from the top instead of unpausing.
        if (_paused) { Silence(next); return; }   // held: nothing plays, and the side is kept
        if (Muted) return;
        _begun = true;
        if (IsInsideTree()) next.Play(From(next));
        else _waiting.Add(() => next.Play(From(next)));
    }

    /// <summary>
    /// Where a fresh line of music begins: its top, normally — and under the hidden --tune-end
    /// switch, the last stretch of it, so proving the ending does not sit through two hours first.
    /// </summary>
    static float From(AudioStreamPlayer player) =>
        Args.Contains("--tune-end") && player.Stream is { } s ? Mathf.Max(0, (float)s.GetLength() - 8) : 0;

    // ——— holding the music ———

    /// <summary>Stop until let go, and let go where it stopped. The levels are kept as they are
    /// meant to be.</summary>
    void Hold(bool held)
    {
        if (held == _paused) return;
        _paused = held;
        GD.Print($"[sound] music {(held ? "held" : "let go")}{(_musicOn != null && _begun ? $" at {_musicOn.GetPlaybackPosition():0.0}s" : "")}");
        if (held)
        {
            Silence(_musicOn);
            // Only a started player can be paused; pausing an unstarted one would leave nothing to
            // resume.
            if (_musicOn != null && _begun) _musicOn.StreamPaused = true;
            return;
        }
        if (_musicOn is not { } on || Muted) return;
        // Fades were frozen while held, so the level is restored in one step rather than left
        // where the hold found it.
        on.VolumeDb = _musicLevel.GetValueOrDefault(on);
        if (_begun) on.StreamPaused = false;
        else { _begun = true; if (IsInsideTree()) on.Play(From(on)); else _waiting.Add(() => on.Play(From(on))); }
    }

    /// <summary>Stop every music player but the one kept.</summary>
    void Silence(AudioStreamPlayer keep)
    {
        foreach (var p in new[] { _musicA, _musicB })
            if (p != keep) { p.Stop(); p.StreamPaused = false; }   // stopped, and not left paused
    }

    public override void _Process(double _)
    {
        ulong now = Time.GetTicksMsec();
        // Fade volume per frame: the whole span from Silent to 0 dB is covered in Fade seconds.
        // With Fade 1.5 and Silent -40, a 16 ms frame moves 0.016 / 1.5 * 40 ≈ 0.43 dB. Wall-clock
        // ticks are used, so the fade keeps time while the tree is paused or time-scaled.
        float step = (now - _lastTick) / 1000f / (float)Fade * -Silent;
        // The tick is taken even while held, so letting go does not spend the whole held time as
        // one giant fade step.
        _lastTick = now;
        if (_paused) return;   // held: the fades resume when the music is let go
        // Say the ending once per music run, when less than 1.6 s of the song is left.
        if (_musicOn is { Playing: true, Stream: { } s } && s.GetLength() - _musicOn.GetPlaybackPosition() < 1.6)
        {
            if (!_endingSaid) { _endingSaid = true; MusicEnding?.Invoke(); }
        }
        else _endingSaid = false;
        foreach (var p in new[] { _musicA, _musicB })
            if (p.Playing) { float to = p == _musicOn ? _musicLevel.GetValueOrDefault(p) : Silent; p.VolumeDb = Mathf.MoveToward(p.VolumeDb, to, step); if (p != _musicOn && p.VolumeDb <= Silent + 0.1f) p.Stop(); }
    }

    /// <summary>
    /// Proves the bank: every file the game plays, one at a time, named as it goes — entire, for the
    /// short cues, and a stretch in for the songs.
    /// </summary>
    async Task ProveAll()
    {
        await ToSignal(GetTree().CreateTimer(0.5, processAlways: true, ignoreTimeScale: true), SceneTreeTimer.SignalName.Timeout);
        foreach (var cue in _cues.Values.OrderBy(c => Array.IndexOf(Families, c.Family)).ThenBy(c => c.Name, StringComparer.Ordinal))
            foreach (var take in cue.Takes)
            {
                bool lasting = cue.Family == "music" || cue.Family == "garden";
                // Songs play 4 s; short cues play in full, at least 0.2 s, with 0.5 s between.
                double span = lasting ? 4 : Math.Max(0.2, take.Stream.GetLength());
                GD.Print($"[provesound] {cue.Name} · {take.File} · {take.Stream.GetLength():0.00}s · {cue.Gain + take.Gain:+0.0;-0.0} dB");
                Voice(cue, take, 0);
                await ToSignal(GetTree().CreateTimer(span + 0.5, processAlways: true, ignoreTimeScale: true), SceneTreeTimer.SignalName.Timeout);
                // Songs would play on, so their voices are cut before the next file.
                if (lasting) foreach (var v in _voices) v.Stop();
            }
        GD.Print("[provesound] done");
        GetTree().Quit();
    }
}
