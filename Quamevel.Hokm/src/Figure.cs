using Quamevel.Hokm;
using Godot;
using System.Collections.Generic;

namespace Quamevel.Hokm
{
	/// A person at the table, instead of a stand-in.
	///
	/// Built from parts, not painted whole: a head, hair, a top, a mood and
	/// whatever sits on the face or the head, each one a cell the rig knows,
	/// all laid out at one shared base scale.
	///
	/// The figure breathes and blinks on its own; a move such as "nodding",
	/// "thinking", "playing", "gloom" or "cheering" runs one pass and then rests.
	public partial class Figure : Node2D
	{
		private readonly Dictionary<string, string> _wearing = new Dictionary<string, string>
		{
			["heads"] = "base", ["hairs"] = "short", ["tops"] = "base",
			["moods"] = "neutral", ["faces"] = "", ["on-face"] = "", ["on-head"] = "",
		};
		private float _size = 480f;
		private Node2D _skull;   // the head
		private Node2D _mask;    // everything laid on top of it
		private Sprite2D _moodSprite;
		private Vector2 _neck;
		private string _move = "";
		private float _phase;
		private float _age;
		private float _blinkAt = 3f;
		private string _resting = "neutral";

		/// <summary>
		/// Before the node is ready, _Ready does the assembling instead.
		/// </summary>
		public float Size { get => _size; set { _size = value; if (IsNodeReady()) Assemble(); } }

		/// The mood the face goes back to when nothing else is showing.
		public string RestingFace { get => _resting; set { _resting = value; Wear("moods", value); } }

		/// Put a part on a slot, or take the slot back off with "".
		public void Wear(string slot, string part)
		{
			// Unknown slots are ignored, so only the slots listed above can ever be worn.
			if (!_wearing.ContainsKey(slot)) return;
			_wearing[slot] = part ?? "";
			if (IsNodeReady()) Assemble();
		}
		public string Worn(string slot) => _wearing.TryGetValue(slot, out var p) ? p : "";

		/// Dress the whole figure at once.
		public void DressAs(string head, string hair, string top,
			string face, string onFace, string onHead)
		{
			_wearing["heads"] = head ?? "base"; _wearing["hairs"] = hair ?? "short";
			_wearing["tops"] = top ?? "base"; _wearing["faces"] = face ?? "";
			_wearing["on-face"] = onFace ?? ""; _wearing["on-head"] = onHead ?? "";
			if (IsNodeReady()) Assemble();
		}

		/// What the rig offers for a slot, so a shop is a picker and never a guess.
		public static string[] Options(string slot) => Rig.Options(slot);

		public override void _Ready() => Assemble();

		private Sprite2D Piece(string slot, string part)
		{
			if (!Rig.Find(slot, part, out string path, out Rect2 r, out var baseSize)) return null;
			// k turns the rig's base-size units into this figure's size. With a base of 240 and
			// Size 480, k is 2, so a cell 100 wide at base is drawn 200 wide.
			float k = Size / baseSize;
			var tx = GD.Load<Texture2D>(path);
			var natural = tx.GetSize();
			// The scale fits the texture to its cell whatever the texture's own pixel size is. A
			// zero-sized texture side falls back to k alone.
			var scale = new Vector2(natural.X > 0 ? r.Size.X * k / natural.X : k,
									  natural.Y > 0 ? r.Size.Y * k / natural.Y : k);
			return new Sprite2D { Texture = tx, Centered = false, Scale = scale,
				Position = r.Position * k, TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps };
		}

		private void Assemble()
		{
			// QueueFree removes the old parts only at the end of the frame. The mood reference is
			// cleared so it never points at a part being freed.
			foreach (Node child in GetChildren()) child.QueueFree();
			_moodSprite = null;
			_skull = new Node2D(); _mask = new Node2D();

			// THE NECK IS THE PIVOT: the head turns about it, not about its middle.
			_neck = new Vector2(Size / 2f, Size * 0.55f);
			var head = Piece("heads", _wearing["heads"]);
			// The neck sits at the head's horizontal middle, 94% of the way down it. Without a
			// head it keeps the default just above mid-height.
			if (head != null) _neck = head.Position
				+ new Vector2(head.Texture.GetWidth() * head.Scale.X / 2f,
							  head.Texture.GetHeight() * head.Scale.Y * 0.94f);
			_skull.Position = _neck; _mask.Position = _neck;

			if (head != null)
			{
				// Parts are placed relative to the neck, so turning the skull and the mask swings
				// them about the neck.
				head.Position -= _neck;
				_skull.AddChild(head);
			}
			AddChild(_skull);

			// the top, when there is one, goes between the head and what is laid on it
			var body = Piece("tops", _wearing["tops"]);
			// Order of adding is order of drawing: the head, then the top over it, then the mask
			// over both.
			if (body != null) AddChild(body);
			AddChild(_mask);
			// a crown takes the place of the hair
			bool crowned = !string.IsNullOrWhiteSpace(_wearing["on-head"]);

			// then the hair, the mood and everything glued to the face or the head
			foreach (var slot in new[] { "hairs", "moods", "faces", "on-face", "on-head" })
			{
				if (slot == "hairs" && crowned) continue;
				var p = Piece(slot, _wearing[slot]);
				if (p == null) continue;
				if (slot == "moods") _moodSprite = p;
				p.Position -= _neck; _mask.AddChild(p);
			}
		}

		/// Tilt and, for some moves, lift. Kept to the head.
		public void Pose(string move, float phase)
		{
			// Phase runs 0 to 1, so the wave rises from 0 to 1 at 0.5 and falls back to 0 at 1. A
			// whole pass therefore ends with the head level.
			float wave = Mathf.Sin(phase * Mathf.Pi);
			float roll = 0f, nod = 0f, lift = 0f;
			switch (move)
			{
				case "nodding": roll = wave * 0.09f; break;
				case "thinking": nod = wave * 0.07f; break;
				case "playing": roll = wave * 0.05f; lift = wave * Size * 0.012f; break;
				case "gloom": roll = wave * 0.14f; lift = wave * Size * 0.02f; break;
				case "cheering": roll = -wave * 0.1f; lift = -wave * Size * 0.015f; break;
			}
			_skull.Rotation = roll + nod; _mask.Rotation = roll + nod;   // the whole head leans, as one
			Position = new Vector2(Position.X, Position.Y);
			_skull.Position = _neck + new Vector2(0, lift);
			_mask.Position = _neck + new Vector2(0, lift);
		}

		/// A mood that shows for a moment and then goes back to the resting face.
		/// <see cref="Play"/> is the one to use when a pose should run its whole course.
		public void Reflex(string mood, float seconds = 1.6f)
		{
			Wear("moods", mood);
			// A figure outside the tree has no timer. The mood is then worn but never reverts.
			var t = GetTree()?.CreateTimer(seconds, processAlways: true);
			if (t == null) return;
			// The figure may be freed before the timer fires.
			t.Timeout += () => { if (IsInstanceValid(this)) Wear("moods", _resting); };
		}

		/// Run one pass of a move, then rest until the next.
		public void Play(string move) { _move = move; _phase = 0; }

		public override void _Process(double delta)
		{
			_age += (float)delta;
			// The sway is 0.4% of Size, for example ±1.92 px at 480.
			float breath = Mathf.Sin(_age * 1.1f) * Size * 0.004f;   // never stops: it is a body
			_skull.Position = new Vector2(_neck.X, _neck.Y + breath);
			_mask.Position = _skull.Position;

			// a blink, on its own clock - but only while the figure is resting
			if (_age > _blinkAt && _move == "")
			{
				// The next blink comes 3 to 7 seconds after this one.
				_blinkAt = _age + (float)GD.RandRange(3.0, 7.0);
				Reflex("blink", 0.12f);
			}
			if (_move == "") return;

			// one pass over a beat, then resting again
			_phase += (float)delta / 0.9f;
			if (_phase >= 1f)
			{
				// The last Pose at phase 1 leaves the head level before the move is cleared.
				_phase = 0; string move = _move; _move = ""; Pose(move, 1f); return;
			}
			Pose(_move, _phase);
		}
	}
}
