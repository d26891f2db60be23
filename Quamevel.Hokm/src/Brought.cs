namespace Quamevel.Hokm;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Godot.Bridge;

public readonly record struct Fetch(string[] Files = null, Action Warm = null, Func<Func<Action>> Apart = null, string Name = null);

// Bringing things to the moment the screen wants them, so nothing is loaded because someone guessed it would be needed.
//
// Files are read on the engine's loader threads, Apart runs on a worker task and hands back what to finish on the main thread, and Warm runs on the main thread once everything else is in.
//
// Come holds what the reads brought (null where nothing could be read), Reading what is still on the way, and Warmed the keys that are done.
public partial class Brought: Drawn
{
  private static readonly Dictionary<string, Resource> Come = new();
  private static readonly List<string> Reading = new();
  private static readonly HashSet<string> Warmed = new();
  private Task<Action> _apart;
  private const int AtOnce = 2;
  private static int _working;
  private const ulong AFrame = 4000;
  private static ulong _frame;
  private static ulong _spent;
  private Control _tell;
  private static ReadAhead _ahead;

  public Fetch What { get; init; }
  public bool Here { get; private set; }

  private string[] Files => What.Files ?? [];
  private Action Warm => What.Warm;
  private Func<Func<Action>> Apart => What.Apart;

  // Drops the entries for files that could not be read, so the next bring asks the engine again.
  public static void Forget()
  {
    foreach (var c in Come.Where(kept => kept.Value == null).Select(kept => kept.Key).ToArray()) Come.Remove(c);
  }

  // Name keys a fetch across appearances; without one the joined file list does.
  private string Key => KeyOf(What);

  /// <summary>
  /// A fetch with neither Name nor Files has an empty key, which Has treats as already here.
  /// </summary>
  private static string KeyOf(Fetch what) => what.Name ?? string.Join('|', what.Files ?? []);

  // An empty key counts as already here.
  public static bool Has(Fetch what)
  {
    var key = KeyOf(what);
    return key.Length == 0 || Warmed.Contains(key);
  }

  // Only what is not already here is ever handed over, so no child is added to bring nothing.
  public static void For(Control on, Fetch what)
  {
    if (Has(what)) return;
    on.AddChild(new Brought() { What = what, Size = on.Size, MouseFilter = Control.MouseFilterEnum.Ignore, _tell = on });
  }

  public override void _Ready()
  {
    // Nothing to fetch, or a key already warmed, makes the node done from the start, and it never
    // processes.
    Here = Files.Length == 0 && Warm == null && Apart == null || Warmed.Contains(Key);
    SetProcess(!Here);
  }

  // Works only while visible on screen, and stops for the frame once the frame's budget is spent. When done, it redraws itself, the control it was brought for and that control's children.
  public override void _Process(double delta)
  {
    if (!IsVisibleInTree() || !GetGlobalRect().Intersects(GetViewportRect())) return;
    Settle();
    var ready = true;
    foreach (var file in Files) ready &= Got(file);
    // Nothing is warmed until every file has come back, even as null, and any running Apart has
    // finished.
    if (_apart is { IsCompleted: false } || !ready) return;
    var frame = Engine.GetProcessFrames();
    // The budget resets on the first call of each new frame; AFrame is in microseconds, so 4000
    // allows about 4 ms per frame.
    if (frame != _frame) { _frame = frame; _spent = 0; }
    // A node that starts when 3900 µs are spent may still run past 4000, since the check comes
    // before the work.
    if (_spent >= AFrame) return;
    var left = Time.GetTicksUsec();
    // Only one Apart runs at a time across all nodes; the task starts here and the frame ends, so
    // its result is finished on a later frame.
    if (Apart != null && _apart == null) { if (_working > 0) return; _working++; _apart = Task.Run(Apart()); _spent += Time.GetTicksUsec() - left; return; }
    // The slot is given back only once the task has completed, so the counter never goes below
    // what is still running.
    if (_apart != null) _working--;
    // A faulted or cancelled Apart is skipped, but Warm still runs and the key is still marked
    // done.
    if (_apart is { IsCompletedSuccessfully: true }) _apart.Result();
    Warm?.Invoke();
    _spent += Time.GetTicksUsec() - left;
    if (Key.Length > 0) Warmed.Add(Key);
    Here = true;
    SetProcess(false);
    QueueRedraw();
    if (_tell is not { } held) return;
    held.QueueRedraw();
    foreach (var child in held.GetChildren()) if (child is CanvasItem ch) ch.QueueRedraw();
  }

  // A read that lost its resource keeps a null entry, and a null entry is an answer already given.
  private static void Settle()
  {
    // Walking backwards keeps the indexes valid while settled entries are removed.
    for (var i = Reading.Count - 1; i >= 0; i--)
    {
      var status = ResourceLoader.LoadThreadedGetStatus(Reading[i]);
      if (status == ResourceLoader.ThreadLoadStatus.InProgress) continue;
      // Anything but Loaded, failed or invalid alike, is stored as null, so it counts as read and
      // is not asked for again until Forget.
      Come[Reading[i]] = status == ResourceLoader.ThreadLoadStatus.Loaded ? ResourceLoader.LoadThreadedGet(Reading[i]) : null;
      Reading.RemoveAt(i);
    }
  }

  // One parentless node at a time, deferred onto the root, reads the rest of the list one file after another.
  public static void Ahead(Node from, IEnumerable<string> files)
  {
    if (_ahead != null) return;
    var left = files.Where(file => !Come.ContainsKey(file)).ToList();
    if (left.Count == 0) return;
    _ahead = new ReadAhead { Left = left };
    // Deferred because adding a child to the root can fail while the tree is busy with a frame.
    from.GetTree().Root.CallDeferred(Node.MethodName.AddChild, _ahead);
  }

  // Only ever called by the one read-ahead node; clearing the field is the whole cleanup it needs.
  internal static bool AheadTurn(List<string> left)
  {
    Settle();
    // The read-ahead waits until every read is settled, so it never takes a slot a visible element
    // could use first.
    if (Reading.Count > 0) return true;
    while (left.Count > 0 && Come.ContainsKey(left[0])) left.RemoveAt(0);
    if (left.Count > 0) { Got(left[0]); return true; }
    _ahead = null;
    return false;
  }

  public override void _ExitTree()
  {
    // A node that leaves before finishing gives back its Apart slot, or no other Apart could ever
    // start.
    if (_apart != null && !Here) _working--;
    SetProcess(false);
  }

  // Two reads at a time; a file that does not exist or cannot be requested is answered with null at once.
  private static bool Got(string file)
  {
    if (Come.ContainsKey(file)) return true;
    // A file already on the way, or every slot in use, waits for a later frame rather than being
    // asked twice.
    if (Reading.Contains(file) || Reading.Count >= AtOnce) return false;
    if (ResourceLoader.Exists(file) && ResourceLoader.LoadThreadedRequest(file) == Error.Ok) { Reading.Add(file); return false; }
    Come[file] = null;
    return true;
  }
}

// Late rather than lazy: the texture is not read until first asked, and the fetch that brings it is built once.
public sealed class Late(string name, Func<Texture2D> read)
{
  private Fetch? _fetch;
  public Fetch Fetch
  {
    // Running read under Listing records the paths it touches, which become the files to bring;
    // read is called again later as Warm.
    get => _fetch ??= new Fetch(Listing.Of(() => read()), () => read(), null, name);
  }

  /// <summary>
  /// Before the key is warmed this gives null rather than reading on the main thread.
  /// </summary>
  public Texture2D Now => Brought.Has(Fetch) ? read() : null;
}

// Collects the names of the files a read touches, each once.
//
// The previous list is put back after the read, so a listing can run inside another.
public static class Listing
{
  private static List<string> _seen;

  public static bool On => _seen != null;

  public static void Saw(string path)
  {
    // Only valid inside Of, where _seen is set; outside it _seen is null.
    if (ResourceLoader.Exists(path) && !_seen.Contains(path)) _seen.Add(path);
  }

  public static string[] Of(System.Action read)
  {
    var before = _seen;
    _seen = [];
    try { read(); return _seen.ToArray(); }
    finally { _seen = before; }
  }
}

// Reads the files left in its list a turn per frame and frees itself when none are left.
public partial class ReadAhead: Node
{
  public List<string> Left { get; init; } = new();

  public override void _Process(double delta)
  {
    if (!Brought.AheadTurn(Left)) QueueFree();
  }
}
