/*
 * Plays recorded voice lines for lessons, chosen by the string constants of the given school type,
 * and keeps track of which recording is its own. Say stops anything this voice started and plays
 * at once; Then queues a line that Tick starts once nothing of ours is speaking; Rest readies a
 * line for replay without playing it. Find turns a line into a kebab-case file name, checks it
 * against the per-language said.json, and prefers the argument-specific recording over the general
 * one. Word marks from that map drive the highlighted word in DrawSaid.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Godot;
using Godot.NativeInterop;
using Color = Godot.Color;
using FileAccess = Godot.FileAccess;
using Font = Godot.Font;
using StringName = Godot.StringName;

namespace Quamevel.Hokm;
public sealed class LessonVoice(string folder, System.Type school) {
	readonly Dictionary<string, Kept> _recorded = [];
	readonly Queue<(string Line, object[] Args)> _waiting = new();
	string? _path;
	double[]? _marks;
	Dictionary<string, string>? _files;
	/// <summary>
	/// Maps each string constant's value to the kebab-case name of its first field, so constants
	/// sharing one text share one recording; built once on first use.
	/// </summary>
	Dictionary<string, string> Files => _files ??= (from constant in school.GetFields(BindingFlags.Public | BindingFlags.Static)
		where constant is {IsLiteral: true, FieldType: var type} && type == typeof(string)
		group constant by (string)constant.GetRawConstantValue() into named select named).ToDictionary(group => group.Key,
		group => Kebab(group.First().Name));
	/// <summary>
	/// Puts a hyphen before a capital that follows a lowercase letter or digit: WellPlayed becomes
	/// well-played, Round2Won becomes round2-won.
	/// </summary>
	static string Kebab(string name) => Regex.Replace(name, "([a-z0-9])([A-Z])", "$1-$2").ToLowerInvariant();
	public void Say(string line, params object[] args) { Hush(); Speak(line, args); }
	// say it when the line before it is heard all the way
	public void Then(string line, params object[] args) => _waiting.Enqueue((line, args));
	public void Rest(string line, params object[] args) { Hush(); if (Find(line, args) is var (path, marks)) (_path, _marks) = (path, marks); }
	public void Hush() {
		_waiting.Clear();
		if (_path != null && Sound.Speaking == _path) Sound.Hush();
		_path = null; _marks = null;
	}
	// one line is over, the next can begin
	public void Tick() {
		// Must be called repeatedly, as each call starts at most one queued line and only when
		// ours is not speaking.
		if (_waiting.Count == 0 || Speaking) return;
		var (line, args) = _waiting.Dequeue();
		Speak(line, args);
	}
	/// <summary>
	/// Path and marks are kept only if playback started, so a line that fails to play is never
	/// taken as ours.
	/// </summary>
	void Speak(string line, params object[] args) { if (Find(line, args) is var (path, marks) && Sound.Speak(path)) (_path, _marks) = (path, marks); }
	public bool Has => _path != null;
	/// <summary>
	/// A non-negative forced position keeps the line counted as speaking; otherwise it is over once
	/// another sound plays or the speech ends.
	/// </summary>
	public bool Over => Has && SchoolVoice.Forced < 0 && (Sound.Speaking != _path || Sound.SpeechOver);
	public bool Speaking => Has && !Over;
	public bool Held => Speaking && Sound.SpeechHeld;
	// tap starts a finished line again, holds the one speaking, again carries on
	public void Press() { if (_path == null) return; if (Over) { Sound.Speak(_path); return; } Sound.SpeechHeld = !Sound.SpeechHeld; }
	public void DrawSaid(CanvasItem on, Font font, Vector2 first, string text, HorizontalAlignment align, float wide, int size, Color ink)
		=> SchoolVoice.DrawMarked(on, font, first, text, align, wide, size, ink,
			Speaking ? SchoolVoice.WordAt(_marks, SchoolVoice.CountOf(text), SchoolVoice.Forced >= 0 ? SchoolVoice.Forced : Sound.SpeechAt) : -1);
	public Button Key() => SchoolVoice.KeyFor(Press, () => Over, () => Held);
	public void Place(Button key, Rect2 bubble, float size, bool shown) => SchoolVoice.PlaceKey(key, bubble, size, shown && Has);
	(string Path, double[]? Marks)? Find(string line, object[] args) {
		if (!Files.TryGetValue(line, out var file)) return null;
		// the recorded lines are listed in said.json beside the recordings
		var code = Words.Code; var root = "res://assets/sound/voice/" + folder + "/" + code;
		var kept = RecordedIn(code, root);
		if (kept == null || !kept.Lines.TryGetValue(file, out var recorded)) return null;
		// A recording whose saved text differs from the current translation of the line is not
		// used.
		if (recorded != Words.T(line)) return null;
		// not applicable versions fall back to the general one
		var versions = args.Length == 0 ? null : file + "-" + string.Join('-', args.Select(Plain));
		foreach (var version in new[]{versions, file}) if (version != null
		 && Sound.Recorded(root + "/" + version + ".ogg")) return (root + "/" + version + ".ogg", kept.Marks.GetValueOrDefault(version));
		return null;
	}
	static string Plain(object? arg) => arg is string text ? text.ToLowerInvariant().Replace(' ', '-') : Convert.ToString(arg, CultureInfo.InvariantCulture) ?? string.Empty;
	Kept RecordedIn(string code, string root) {
		if (_recorded.TryGetValue(code, out var kept)) return kept;
		Kept? found = null;
		var map = root + "/said.json";
		if (FileAccess.FileExists(map)) {
			found = new();
			using var parsed = JsonDocument.Parse(FileAccess.GetFileAsString(map));
			if (parsed.RootElement.TryGetProperty("lines", out var lines))
				foreach (var said in lines.EnumerateObject()) found.Lines[said.Name] = said.Value.GetString() ?? string.Empty;
			if (parsed.RootElement.TryGetProperty("marks", out var marks))
				foreach (var cut in marks.EnumerateObject())
					found.Marks[cut.Name] = [.. cut.Value.EnumerateArray().Select(mark => mark.GetDouble())];
		}
		// A missing map caches null as well, so that language code is not looked up again.
		return _recorded[code] = found;
	}
	sealed class Kept { public readonly Dictionary<string, string> Lines = []; public readonly Dictionary<string, double[]> Marks = []; }
}
