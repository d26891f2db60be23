using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The firm's name, inked letter by letter as each drum tick is released,
/// then a fade to the door. <see cref="TickTime"/> decides the inking;
/// <see cref="Working"/> decides the dip.
/// </summary>
public partial class SplashScreen : Control
{
	private QuamevelMark _mark;
	private Control _square;
	private Control _cover;
	private Node _door;
	private Node _made;
	private static Task _ahead;
	private static ulong _aheadTook;
	private int _lit;
	private int _under;
	private ulong _wholeAt;
	private ulong _layTook;
	private ulong _laidAt;
	private ulong _builtAt;
	private bool _stepping;
	private int _readied;
	private static SplashScreen _up;
	private Action _lifted;
	private float _elapsed;
	private ulong _wokeAt;
	private readonly TextureRect[] _letters = new TextureRect[9];
	private readonly bool[] _sounded = new bool[Ticks];

	// The one draw, read and warmed on a thread, and kept alive until the
	// door has woken.
	private static readonly List<Resource> Held = new();
	public const string Scene = "res://scenes/Splash.tscn";

	/// <summary>The door — the scene the player always wakes at.</summary>
	public const string Then = "res://scenes/Door.tscn";

	/// <summary>The seconds between one drum tick and the next.</summary>
	private const float TickInterval = 0.34f;

	private const float RampUp = 0.09f, Hold = 2.0f, FadeOut = 0.4f, Cold = 0.14f;
	private const int Ticks = 5;

	/// <summary>The square's side, as a share of the screen's short side.</summary>
	private const float Share = 0.86f;

	/// <summary>The cover's canvas layer: above the door while the ink is on the air.</summary>
	private const int Above = 100;

	/// <summary>How many frames the door draws under the cover before the wake.</summary>
	private const int DoorFrames = 2;

	/// <summary>Frames after the wake before the plate comes away.</summary>
	private const int AwakeFrames = 3;

	/// <summary>The ink's own time: one full circling of it.</summary>
	private const float Round = 1.6f;

	private const float Dip = 0.3f, DipShare = 0.4f, DipComes = 0.6f;

	/// <summary>How long, in ms, the door waits for the read-ahead once the
	/// ink has run its time.</summary>
	private const ulong AheadMost = 6000;

	/// <summary>The most a frame may pay, in µs, to build the door: the door is
	/// built and laid in steps while the ink keeps its frames.</summary>
	private const ulong StepBudget = 10000;

	/// <summary>How many rings the work-sweep puts outward.</summary>
	private const int Rings = 4;

	/// <summary>The letters of the band: four for the first word, five for
	/// the second.</summary>
	private static readonly string[] Letters = new[]
	{
		"res://assets/brand/quamevel-word-quamevel-1.png", "res://assets/brand/quamevel-word-quamevel-2.png",
		"res://assets/brand/quamevel-word-quamevel-3.png", "res://assets/brand/quamevel-word-quamevel-4.png",
		"res://assets/brand/quamevel-word-games-1.png", "res://assets/brand/quamevel-word-games-2.png",
		"res://assets/brand/quamevel-word-games-3.png", "res://assets/brand/quamevel-word-games-4.png",
		"res://assets/brand/quamevel-word-games-5.png",
	};
	private static readonly int[] WordLetters = { 4, 5 };
	private static readonly (float Height, float T)[] Setting =
	{
		(0.138f, 0.61f),
		(0.058f, 0.80f),
	};

	public override void _Ready()
	{
		DisplayServer.WindowSetTitle("Hokm: Card Game of Kings");

		Frames.Wake(this);
		Shape.Hold(this);
		FullScreen.Open(this);
		Pointer.Open();
		Reach.Open(this);
		Lift.Hold(this);
		// The game's own keyboard, over every scene, for a field that takes focus while a controller is connected (Look.Field).
		var typing = new CanvasLayer { Layer = 100, Name = "Typing" };
		typing.AddChild(new Typing());
		GetTree().Root.CallDeferred(Node.MethodName.AddChild, typing);

		Session.Hear();
		GoodsPacks.Open();
		GoodsPacks.Want();

		if (Skipped)
		{
			// Deferred once: by the first frame the splash is on the tree and the change runs.
			_leaving = true;
			Callable.From(() => GetTree().ChangeSceneToFile(Then)).CallDeferred();
		}
		else
		{
			_rng.Randomize();
			_up = this;
			// Read the door into the process one thread ahead of the ink, so
			// its first lay needs no disk. The actual lay stays in _Process below.
			if (_ahead == null)
			{
				_ahead = Task.Run(ReadAhead);
			}

			// The black plate and the ink sit above the door at a high layer.
			MouseFilter = MouseFilterEnum.Ignore;
			var screen = new CanvasLayer { Layer = Above };
			AddChild(screen);
			_cover = new Control { MouseFilter = MouseFilterEnum.Stop };
			screen.AddChild(_cover);
			_cover.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
			var plate = new ColorRect { Color = QuamevelMark.Ground, MouseFilter = MouseFilterEnum.Ignore };
			plate.SetAnchorsPreset(LayoutPreset.FullRect);
			_cover.AddChild(plate);

			_square = new Control { MouseFilter = MouseFilterEnum.Ignore };
			_cover.AddChild(_square);

			// The band, drawn through the mark at the lockup's geometry.
			_mark = new QuamevelMark { Lockup = true };
			_square.AddChild(_mark);
			_mark.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

			for (int i = 0; i < Letters.Length; i++)
			{
				_letters[i] = new TextureRect
				{
					Texture = GD.Load<Texture2D>(Letters[i]),
					StretchMode = TextureRect.StretchModeEnum.Scale,
					ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
					MouseFilter = MouseFilterEnum.Ignore,
				};
				_square.AddChild(_letters[i]);
			}

			// Lay reruns on each resize so the square follows the window.
			_cover.Resized += Lay;
			Lay();
			// Shot: write what is on screen before play moves on, like the other capture paths.
			if (Forced)
			{
				Shot.Take(this, Args);
			}
		}
	}

	/// <summary>Clear the static handle if this splash is still the one that
	/// answers, so a later caller does not wait on a dead object.</summary>
	public override void _ExitTree()
	{
		// A newer splash may already own _up; only its own handle is cleared.
		if (ReferenceEquals(_up, this))
		{
			_up = null;
		}
	}

	/// <summary>
	/// Centre the square on the screen's short side and set each letter of
	/// each word at its word's height and line, centred across the square.
	/// </summary>
	private void Lay()
	{
		var size = _cover.Size;
		var side = Mathf.Min(size.X, size.Y) * Share;
		// The square is centred on both axes, so the longer axis keeps equal margins.
		_square.Position = (size - Vector2.One * side) * 0.5f;
		_square.Size = Vector2.One * side;
		int entry = 0;
		for (int band = 0; band < WordLetters.Length; band++)
		{
			var (height, middle) = Setting[band];
			for (int i = 0; i < WordLetters[band]; i++, entry++)
			{
				var tex = _letters[entry].Texture;
				if (tex != null)
				{
					var drawn = tex.GetSize();
					var rise = side * height;
					// Width keeps the letter texture's aspect at the band's height; a 100×200
					// texture at rise 20 gets width 10.
					var scale = rise * drawn.X / drawn.Y;
					_letters[entry].Position = new(
						(side - scale) * 0.5f,
						side * middle);
					_letters[entry].Size = new(scale, rise);
				}
			}
		}
	}

	/// <summary>The launch arguments.</summary>
	private static string[] Args => Launch.All;

	/// <summary>Shot: keep the splash despite a skip flag.</summary>
	private static bool Forced => Args.Contains("--splash");

	/// <summary>Whether the splash itself would be skipped.</summary>
	private static bool Skipped
	{
		get => !Forced && (Args.Contains("--no-splash") || Args.Contains("--shot"));
	}

	/// <summary>The instant a tick is released.</summary>
	private static float TickTime(int tick) => tick * TickInterval;

	/// <summary>Run <c>then</c> once the door is on the air and standing, or
	/// at once if no splash is holding it.</summary>
	public static void WhenLifted(Action then)
	{
		if (_up == null)
		{
			then();
		}
		else
		{
			_up._lifted += then;
		}
	}

	/// <summary>The instant every tick has been released plus the settle — the
	/// firm's name is done with, and anything past it begins the wake.</summary>
	private static float Settled => TickTime(Ticks - 1) + RampUp;

	/// <summary>Report the timings, hand input over and fade the plate away,
	/// then free the splash.</summary>
	private async void Leave()
	{
		// Leave may be called on several frames; only the first runs.
		if (_leaving)
		{
			return;
		}
		_leaving = true;
		var wokeAt = Time.GetTicksMsec();
		GD.Print($"[splash] reading ahead took {_aheadTook} ms; the door took {_layTook} ms to lay, "
			+ $"{_builtAt - _laidAt} ms more to build in steps, {_wokeAt - _builtAt} ms to draw and "
			+ $"stand, {wokeAt - _wokeAt} ms for its first frames alive; the fade begins {wokeAt} ms in");
		// Hand input over the moment the firm's name lifts.
		_cover.MouseFilter = MouseFilterEnum.Ignore;

		var fade = CreateTween();
		fade.TweenProperty(_cover, "modulate:a", 0.0f, FadeOut);
		await ToSignal(fade, Tween.SignalName.Finished);
		QueueFree();
	}

	private bool _leaving;
	private int _awake = -1;

	/// <summary>The next instrument in the round set — a new one every
	/// return, so the loop never sounds the same drum twice running.</summary>
	private readonly RandomNumberGenerator _rng = new();
	private int _lastDrum = -1;

	private void Strike(bool last)
	{
		int next;
		if (last)
		{
			next = _rng.RandiRange(1, 5);
		}
		else
		{
			// Ticks redraw until the drum differs from the last tick's; only ticks record
			// _lastDrum, so the closing drum never affects the next pick.
			do
			{
				next = _rng.RandiRange(1, 5);
			}
			while (next == _lastDrum);
			_lastDrum = next;
		}
		var drum = new AudioStreamPlayer
		{
			Stream = GD.Load<AudioStream>($"res://assets/sound/splash/{(last ? "zang" : "zarb")}-{next}.wav"),
			// The ticks vary a little in pitch; the last stays true.
			PitchScale = last ? 1.0f : 1.0f + _rng.RandfRange(-0.05f, 0.05f),
		};
		AddChild(drum);
		drum.Finished += drum.QueueFree;
		drum.Play();
	}

	public override void _Input(InputEvent @event)
	{
		// Any key, a click, a touch or a pad button wakes it — but only
		// while it is the splash still on the air.
		bool wake = !_leaving && (
			(@event is InputEventKey { Pressed: true, Echo: false }) ||
			(@event is InputEventMouseButton { Pressed: true }) ||
			(@event is InputEventScreenTouch { Pressed: true }) ||
			(@event is InputEventJoypadButton { Pressed: true }));
		if (wake)
		{
			// Fast-forward to the end of the hold.
			_elapsed = Mathf.Max(_elapsed, Settled + 2.0f);
		}
	}

	/// <summary>Let the door run, tell whoever waited that it stands, and
	/// release the read-ahead's resources.</summary>
	private void Wake()
	{
		_awake = 0;
		_wokeAt = Time.GetTicksMsec();
		// _up is cleared before the callbacks run, so a WhenLifted call from inside one runs at
		// once instead of joining a list already taken.
		_up = null;
		if (GodotObject.IsInstanceValid(_door))
		{
			_door.ProcessMode = ProcessModeEnum.Inherit;
		}
		// The list is taken and emptied before invoking, so each waiter runs once.
		var lifted = _lifted;
		_lifted = null;
		lifted?.Invoke();
		// Held is shared with the read-ahead thread, so it is cleared under the same lock it is
		// filled under.
		lock (Held)
		{
			Held.Clear();
		}
	}

	private void MakeTheDoor()
	{
		_made = GD.Load<PackedScene>(Then).Instantiate();
		// Disabled until Wake, so the door draws but runs no processing under the cover.
		_made.ProcessMode = ProcessModeEnum.Disabled;
		// The build is carved into frames: the door is built and laid in steps
		// while the ink keeps its frames, so its work never feels like a hang.
		if (_made is DoorView made)
		{
			made.InSteps = true;
		}
	}

	private void LayTheDoor()
	{
		var tree = GetTree();
		var laying = Time.GetTicksMsec();
		// Laid beside the current scene, never swapped in.
		_door = _made;
		tree.Root.AddChild(_door);
		// The door becomes the current scene while the splash stays under the root, so the cover's
		// layer keeps drawing over it.
		tree.CurrentScene = _door;
		_laidAt = _builtAt = Time.GetTicksMsec();
		_layTook = _laidAt - laying;
		// Stepping is taken from the door's own flag after it is on the tree, so a door that sets
		// InSteps off while laid skips the stepping.
		_stepping = _made is DoorView howLaid && howLaid.InSteps;
	}

	/// <summary>A tick's fade: 0 until it starts, 1 once it has finished.</summary>
	private float Rise(int tick)
	{
		var since = _elapsed - TickTime(tick);
		// Example: 0.045 s after its release a tick is at 0.5, with RampUp 0.09.
		return since <= 0.0f ? 0.0f : Mathf.Clamp(since / RampUp, 0.0f, 1.0f);
	}

	/// <summary>Read the referenced assemblies and the door's faces on a
	/// worker, warm the fonts, and hold what was read until the door has
	/// woken.</summary>
	private static void ReadAhead()
	{
		var ticksAt = Time.GetTicksMsec();
		try
		{
			// A missing or unreadable assembly only wastes its read.
			foreach (var asm in typeof(SplashScreen).Assembly.GetReferencedAssemblies())
			{
				try { Assembly.Load(asm); }
				catch (Exception e) when (e is IOException or BadImageFormatException) { }
			}
			var made = new List<Resource>();
			foreach (var path in Look.Faces.Append(Then))
			{
				if (!ResourceLoader.Exists(path))
				{
					continue;
				}
				var pixels = ResourceLoader.Load(path);
				if (pixels != null)
				{
					made.Add(pixels);
				}
			}

			// Hold the read resources until the door has woken.
			lock (Held)
			{
				// Held before the fonts are warmed, so they stay alive until Wake.
				Held.AddRange(made);
			}
			foreach (var font in made.OfType<Font>())
			{
				font.GetStringSize("Hokm حکم 0123", fontSize: 24);
			}
			Sound.ReadAhead();
		}
		finally
		{
			// How long the read-ahead took.
			_aheadTook = Time.GetTicksMsec() - ticksAt;
		}
	}

	/// <summary>The ring's dip at this instant: a cosine bump through its own
	/// slice of the circle, coming in over <c>DipComes</c> seconds.</summary>
	private float Working(int ring)
	{
		// Before the name is whole there is no dip, only the rise.
		if (_wholeAt == 0)
		{
			return 1.0f;
		}
		var t = (float)(Time.GetTicksMsec() - _wholeAt) / 1000.0f;
		// Each ring's slice of the circle starts 0.2 of a round after the previous ring's, so the
		// dip sweeps outward; with Round 1.6 that is 0.32 s apart.
		var phase = Mathf.PosMod(t / Round - ring * 0.2f, 1.0f);
		if (phase >= DipShare)
		{
			return 1.0f;
		}
		// Over the first DipShare of the phase the bump goes 0 to 1 and back; at phase 0.2 it is
		// 1, so the glow drops to 1 − 0.3 = 0.7 once fully in.
		var bump = 0.5f - 0.5f * Mathf.Cos(phase / DipShare * Mathf.Tau);
		// The dip scales in linearly over DipComes; at t = 0.3 s it has half its depth.
		return 1.0f - Dip * bump * Mathf.Clamp(t / DipComes, 0.0f, 1.0f);
	}

	/// <summary>Ink the letters, sound each tick at its release, then, once
	/// every tick is in and the read-ahead is done or has run out of time,
	/// make, lay and build the door in steps, and wake it.</summary>
	public override void _Process(double delta)
	{
		if (_mark != null)
		{
			for (int ring = 0; ring < Rings; ring++)
			{
				_mark.SetGlow(ring, Rise(ring) * Working(ring));
			}
		}
		// The ring glow keeps updating during the fade; only the timing below stops once leaving.
		if (_leaving)
		{
			return;
		}
		if (_awake >= 0)
		{
			// The plate stays for AwakeFrames frames after the wake, so the door runs its first
			// frames still covered before the fade begins.
			if (++_awake > AwakeFrames)
			{
				Leave();
			}
			return;
		}

		_elapsed += (float)delta;

		for (int letter = 0; letter < _letters.Length; letter++)
		{
			_letters[letter].Modulate = new Color(Cold, Cold, Cold, 1).Lerp(Colors.White, Rise(LetterTick[letter]));
		}

		for (int tick = 0; tick < Ticks; tick++)
		{
			if (!_sounded[tick] && _elapsed >= TickTime(tick))
			{
				_sounded[tick] = true;
				Strike(tick == Ticks - 1);
			}
		}

		if (_elapsed < Settled)
		{
			return;
		}

		if (_door == null)
		{
			// The first frame past Settled only stamps _wholeAt; the read-ahead test waits for a
			// later frame, so _wholeAt is never zero when it is compared against AheadMost.
			if (_lit++ == 0)
			{
				_wholeAt = Time.GetTicksMsec();
			}
			else if (_ahead == null || _ahead.IsCompleted || Time.GetTicksMsec() - _wholeAt >= AheadMost)
			{
				// One readying job per frame: sound first, then a font measure, then make the
				// door, then lay it on the next frame, so no single frame carries more than one of
				// them.
				switch (_readied)
				{
					case 0:
						Sound.Wake();
						_readied = 1;
						break;
					case 1:
						Look.Bold.GetStringSize("Hokm: Card Game of Kings", fontSize: 24);
						_readied = 2;
						break;
					default:
						if (_made == null)
						{
							MakeTheDoor();
						}
						else
						{
							LayTheDoor();
						}
						break;
				}
			}
			return;
		}
		else if (_stepping)
		{
			// Steps run until StepBudget µs have passed, so a step that starts just before the
			// deadline may run past it; the budget bounds when a new step may begin.
			var deadline = Time.GetTicksUsec() + StepBudget;
			while (_stepping && Time.GetTicksUsec() < deadline)
			{
				// A step that returns false, or a door that is not a DoorView, ends the stepping.
				_stepping = _made is DoorView made && made.LayStep();
			}

			if (_stepping)
			{
				return;
			}

			_builtAt = Time.GetTicksMsec();
		}

		// Once the door is laid, the clock is pulled forward to at least Settled plus the real
		// time since the name was whole, so frames spent building count toward the hold even if
		// delta stalled.
		_elapsed = Mathf.Max(_elapsed, Settled + (float)(Time.GetTicksMsec() - _wholeAt) / 1000.0f);

		// The door must draw DoorFrames frames under the cover and the hold must have run before
		// the wake; _under counts only from the first frame after laying and building.
		if (_under++ >= DoorFrames && _elapsed >= Settled + Hold)
		{
			Wake();
		}
	}

	/// <summary>Which tick inks each letter: one per letter of the first
	/// word, the last one for the whole second word.</summary>
	private static readonly int[] LetterTick = { 0, 1, 2, 3, 4, 4, 4, 4, 4 };
}
