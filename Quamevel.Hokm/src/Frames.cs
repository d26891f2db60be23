namespace Quamevel.Hokm;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Godot;

// Writes where play spent the time. A frame that misses is written down,
// with its time and the steps named around it, and every second gets a row
// of its own.
//
// It is under its own flag on purpose. Without --frames it is one null test
// and not one byte written.
public partial class Frames : Node {
    private static Frames _one;

    // a frame over this is one somebody could have seen go by
    private const double Missed = 30.333333333333336;

    // a single frame longer than this is a stutter, and counted rather than
    // averaged into a second
    private const double Stutter = 50;

    // a step worth naming is one that takes at least this long; a shorter
    // one is not written
    private const double Long = 2;

    private string _path = string.Empty;
    private readonly StringBuilder _rows = new();
    private readonly StringBuilder _steps = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _last;
    private double _second;
    private int _frames;
    private double _worst;
    private int _slow;
    private int _stutters;
    private double _cpu;
    private double _gpu;
    private int _gen0 = GC.CollectionCount(0);
    private int _gen2 = GC.CollectionCount(2);
    private long _allocated = GC.GetTotalAllocatedBytes();
    private int _lines;
    private long _bytes;
    private readonly Dictionary<string, (int Lines, long Bytes)> _heard = new();

    // An AddChild on the root, not a Node hung in a scene: nothing is added
    // unless --frames is given with the path to write to after it.
    public static void Wake(Node from) {
        // A second Wake does nothing; there is only ever one recorder.
        if (_one != null)
            return;

        var flags = Launch.Said;
        var at = Array.IndexOf(flags, "--frames");
        // If --frames is the last flag, there is no path after it and nothing starts.
        if (at < 0 || at + 1 >= flags.Length)
            return;

        // With Always, it keeps measuring while the tree is paused.
        _one = new Frames { _path = flags[at + 1], ProcessMode = ProcessModeEnum.Always };
        // Deferred, so the node is added at idle time rather than in the middle of the caller's
        // own work.
        from.GetTree().Root.CallDeferred(Node.MethodName.AddChild, _one);
    }

    // numbers are written with a dot decimal, whatever the machine's culture
    private static string Plain(double number, string shape)
        => number.ToString(shape, CultureInfo.InvariantCulture);

    public override void _Ready() {
        // have the viewport's render time measured on the CPU and the GPU
        RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);
        _rows.AppendLine("second,scene,frames,worst_ms,missed,over_50ms,"
            + "cpu_ms,gpu_ms,draw_calls,objects,nodes,gen0,gen2,alloc_kb,lines_in,bytes_in");
        // Without this, the first frame would be measured from when the stopwatch was created.
        _last = _clock.ElapsedTicks;
    }

    // anyone can call this; a line heard is counted by its first word, and
    // only while this is up
    public static void Heard(string line) {
        if (_one is not {} one)
            return;

        // Bytes are counted as UTF-8, not characters: "é" is 2 bytes.
        var bytes = Encoding.UTF8.GetByteCount(line);
        var at = line.IndexOf(' ');
        // A line with no space is counted under its whole text.
        var verb = at < 0 ? line : line[..at];
        one._heard.TryGetValue(verb, out var row);
        // A verb not seen before starts from (0, 0).
        one._heard[verb] = (row.Lines + 1, row.Bytes + bytes);
        one._lines++;
        one._bytes += bytes;
    }

    private static long _stepFrom;

    // starts the clock the next Step is measured from, only while this is up
    public static void Begin() {
        if (_one != null)
            _stepFrom = Stopwatch.GetTimestamp();
    }

    // the call that just returned, given a name and the milliseconds since
    // Begin or the last Step, with the time in the run in front of it. A step
    // under Long (2ms) is not written.
    public static void Step(string name) {
        if (_one is not { } one)
            return;

        var elapsed = Stopwatch.GetElapsedTime(_stepFrom).TotalMilliseconds;
        if (elapsed >= Long)
            one._steps.AppendLine(
                Plain(one._clock.Elapsed.TotalSeconds, "0.00") + ","
                + name + "," + Plain(elapsed, "0.0"));
        // The clock restarts even when the step was too short to write, so the next step never
        // includes this one's time.
        _stepFrom = Stopwatch.GetTimestamp();
    }

    public override void _Process(double delta) {
        var now = _clock.ElapsedTicks;
        // Ticks become milliseconds: with a Frequency of 10,000,000, a gap of 166,667 ticks is
        // 16.7 ms.
        var was = (double)(now - _last) * 1000 / Stopwatch.Frequency;
        _last = now;

        _frames++;
        if (was > _worst)
            _worst = was;
        if (was > Stutter)
            _stutters++;
        // A frame over 50 ms is counted both as missed and as a stutter. One between about 30.3
        // and 50 ms is counted as missed only.
        if (was > Missed) {
            _slow++;
            _steps.AppendLine($"{Plain(_clock.Elapsed.TotalSeconds, "0.00")},FRAME,{Plain(was, "0.0")}");
        }

        // the CPU's share is the viewport's measured render time plus the
        // frame's setup; the GPU's is the viewport's measured render time
        var viewport = GetViewport().GetViewportRid();
        _cpu += RenderingServer.ViewportGetMeasuredRenderTimeCpu(viewport)
            + RenderingServer.GetFrameSetupTimeCpu();
        _gpu += RenderingServer.ViewportGetMeasuredRenderTimeGpu(viewport);

        // The second is the sum of frame times, not wall time read once. A single 1,200 ms frame
        // closes a row by itself, and the 200 ms beyond the second is dropped when this is reset
        // to 0.
        _second += was / 1000;
        if (_second < 1)
            return;

        var gen0 = GC.CollectionCount(0);
        var gen2 = GC.CollectionCount(2);
        var allocated = GC.GetTotalAllocatedBytes();
        _rows.AppendLine(string.Join(',',
            Plain(_clock.Elapsed.TotalSeconds, "0"),
            GetTree().CurrentScene?.Name.ToString() ?? "-",
            _frames,
            Plain(_worst, "0.0"),
            _slow,
            _stutters,
            Plain(_cpu / _frames, "0.00"),
            Plain(_gpu / _frames, "0.00"),
            Plain(Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame), "0"),
            Plain(Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame), "0"),
            Plain(Performance.GetMonitor(Performance.Monitor.ObjectNodeCount), "0"),
            gen0 - _gen0,
            gen2 - _gen2,
            (allocated - _allocated) / 1024,
            _lines,
            _bytes));

        _second = 0;
        _frames = 0;
        _worst = 0;
        _slow = 0;
        _stutters = 0;
        _cpu = 0;
        _gpu = 0;
        (_gen0, _gen2, _allocated) = (gen0, gen2, allocated);
        _lines = 0;
        _bytes = 0;

        Write();
    }

    // written whole every second, so a run that is stopped keeps what it
    // had measured up to its last second
    private void Write() {
        // It is a copy, so the steps and the heard table go below the rows without changing _rows.
        var report = new StringBuilder(_rows.ToString());
        report.AppendLine();
        report.AppendLine("at,step,ms");
        report.Append(_steps);
        report.AppendLine();
        report.AppendLine("heard,lines,bytes");
        foreach (var (verb, row) in _heard.OrderByDescending(pair => pair.Value.Bytes))
            report.AppendLine($"{verb},{row.Lines},{row.Bytes}");
        try {
            // On an IOException this second is skipped, and the next second writes everything
            // again.
            File.WriteAllText(_path, report.ToString());
        } catch (IOException) {
        }
    }
}
