using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// One tournament drawn as a circle: the first round's players round the rim,
/// each later round on a ring further in, and the final as a medal in the
/// middle. A line runs from every chair up to the table it goes on to; the
/// chosen player's road is drawn in blue. The draw can be replayed step by
/// step, zoomed and panned, and a side panel tells about the chosen player,
/// table or the final. `Mini` draws the same picture small, without controls.
///
/// Every angle in here is radians from the top, clockwise.
public partial class CupCircle : Control
{
	public WiredTable.Bracket Bracket { get; set; }
	public CupSaid Cup { get; set; }
	public CircleState State { get; set; } = new();
	private readonly List<(Vector2 Point, float Reach, Action Act)> _hits = [];
	private readonly Dictionary<int, Vector2> _fingers = [];
	public bool Mini { get; set; }
	public float H { get; set; }
	public float Safe { get; set; }
	public Action Opened { get; set; }
	public Action Closed { get; set; }

	private Control _area, _side;
	private Vector2? _downAt;
	private float _moved;
	private ulong _sideOpened;

	private static readonly Color Road = new("6fa8ff");
	private static readonly Color Beat = new("e24b4a");
	private static readonly Color Dim = new(0.96f, 0.9f, 0.75f, 0.28f);
	private const float Middle = 500f; // the middle of the drawing's own square
	private const float Rim = 446f;    // where the first round's faces stand
	private const float Medal = 66f;   // the final's medal
	private const float Most = 8f;     // the deepest zoom

	private int Rounds
	{
		get {
			// The bracket's own count wins; otherwise the widest round the
			// entries fill, and one ring for each halving below it.
			if (this.Bracket is { Head.Rounds: > 0 and var asked })
				return asked;
			// Scans every power of two from 4 up to Cap and keeps the largest one no bigger than
			// Entered. With Cap 64 and 37 entered, deep ends at 32.
			var deep = 0; // the widest round a list that long fills
			for (var round = 4; round <= this.Cup.Cap; round *= 2)
				if (round <= this.Cup.Entered) deep = round;
			// Fewer than four entries fill no table at all, so no rings are drawn and Paint
			// returns at once.
			if (deep < 4) return 0;
			// The count includes the widest round itself: deep 32 halves to 16, 8 and 4, which
			// gives 4 rounds.
			var rounds = 1; // each halving below the widest gets its own ring
			for (var left = deep; left > 4; left /= 2)
				rounds++;
			return rounds;
		}
	}

	/// <summary>
	/// The first round seats four to a table and every later round halves the table count. Four
	/// rounds therefore seat 4 &lt;&lt; 3 = 32 players.
	/// </summary>
	private int Players => this.Rounds == 0 ? 0 : 4 << (this.Rounds - 1);
	/// <summary>
	/// With 32 players, round 1 has 8 tables, round 2 has 4, round 3 has 2 and round 4 has the 1
	/// final.
	/// </summary>
	private int TablesIn(int round) => this.Players / 4 >> (round - 1);

	private IReadOnlyList<Knot> Knots => this.Bracket?.Knots ?? [];
	private bool Over => this.Bracket?.Head.State == "done";
	/// <summary>
	/// A null step means "show everything", so a live view with no replay in progress always shows
	/// the whole list.
	/// </summary>
	private int Step => this.State.Step ?? this.Knots.Count;
	private static string Me => Lines.Handle(Session.Name);

	/// The drawing as it stands at the current step. A knot past the step
	/// shows only once both of its feeders are done, and then as waiting,
	/// without a score.
	private Dictionary<(int, int), Knot> AsItStands()
	{
		var shown = new Dictionary<(int, int), Knot>();
		// The knots are taken in list order, so a later round's knot only sees its feeders when
		// they come earlier in the list.
		for (var index = 0; index < this.Knots.Count; index++)
		{
			var knot = this.Knots[index];
			// Knots before the step are shown exactly as stored, score included.
			if (index < this.Step)
				shown[(knot.Round, knot.Number)] = knot;
			else if (knot.Round == 1 || shown.TryGetValue((knot.Round - 1, knot.Number * 2 - 1), out var above)
				&& above.State == "done" && shown.TryGetValue((knot.Round - 1, knot.Number * 2), out var below)
				&& below.State == "done")
				shown[(knot.Round, knot.Number)] = knot with { State = "waiting", A = 0, B = 0 };
		}
		return shown;
	}

	private static KnotChair[] Four(Knot knot) => [knot.A1, knot.A2, knot.B1, knot.B2];
	/// <summary>
	/// A chair matches a player only when both the account and the name match.
	/// </summary>
	private static bool Same(KnotChair chair, (long, string) who) => chair.Account == who.Item1 && chair.Name == who.Item2;
	/// <summary>
	/// A1 and A2 are taken as the winning pair of a done knot, and B1 and B2 as the losing pair.
	/// </summary>
	private static bool Went(Knot knot, (long, string) who) => knot.State == "done" && (Same(knot.A1, who) || Same(knot.A2, who));
	private static bool At(Knot knot, (long, string) who) => Four(knot).Any(chair => Same(chair, who));

	/// Whose road is followed: an explicit choice wins outright; otherwise the
	/// player themselves, when they appear in the drawing at all. None once a
	/// table or the middle is chosen.
	private (long, string)? RoadOf(Dictionary<(int, int), Knot> shown)
	{
		// A chosen player always wins over a chosen table or the middle, which is why ChoosePlayer
		// clears those two.
		if (this.State.Player is { } chosen) return chosen;
		if (this.State.Table is not null || this.State.Middle) return null;
		var me = Me;
		// The player is matched by name only, and the first chair with that handle supplies the
		// account.
		foreach (var chair in shown.Values.SelectMany(Four))
			if (chair.Name == me) return (chair.Account, chair.Name);
		return null;
	}

	/// A point from the top of the drawing, clockwise, `radius` from the middle.
	private static Vector2 Point(float angle, float radius)
		=> new(Middle + radius * Mathf.Sin(angle), Middle - radius * Mathf.Cos(angle));

	/// The radius of one ring, read off how many of them there are. Round 1
	/// stays on the outside; the final's is none at all.
	private float Ring(int round)
	{
		// The final, and any round beyond it, has no ring and sits in the middle at radius 0.
		if (round >= this.Rounds) return 0f;
		// The rings spread evenly from 352 down to 116. With 4 rounds, round 1 sits at 352, round
		// 2 at 234 and round 3 at 116. With only 2 rounds, round 1 stays at 352.
		return this.Rounds > 2
			? 352f - 236f * (round - 1) / (this.Rounds - 2)
			: 352f;
	}

	/// <summary>
	/// This wraps an angle into the range from -π to π, so an arc takes the short way round the
	/// circle.
	/// </summary>
	private static float Turn(float angle) => (float)Math.IEEERemainder(angle, 2 * Math.PI);
	/// <summary>
	/// Tables sit at the middle of equal slices. With 4 tables, table 1 is at π/4, which is 45°
	/// clockwise from the top.
	/// </summary>
	private float Angle(int round, int number) => (number - 0.5f) / this.TablesIn(round) * Mathf.Tau;
	/// <summary>
	/// Slots are numbered from 0, and each face sits at the middle of its slice of the rim.
	/// </summary>
	private float SlotAngle(int slot) => (slot + 0.5f) / this.Players * Mathf.Tau;

	/// Faces shrink as the rim fills.
	private float FaceRadius => Mathf.Min(34f, Mathf.Pi * Rim / Mathf.Max(1, this.Players) * 0.84f);

	/// A knot's own radius: sized off the ring's spacing so the tables fit
	/// without touching, and grown into the medal for the last one.
	private float KnotRadius(int round)
		=> round < this.Rounds
			? Mathf.Clamp(this.Ring(round) * Mathf.Pi / this.TablesIn(round) * 0.5f, 7f, 30f)
			: Medal;

	/// A round-one table's own four, laid one to each rim point, by seat.
	private static KnotChair[] Rimmed(Knot knot) => Four(knot);

	/// A line from a table to the one it feeds: out along its own angle, round
	/// an arc between the two rings, then in to the parent. `parentRadius` 0
	/// means it goes into the middle medal.
	private static void Elbow(CanvasItem on, float childAngle, float childRadius, float parentAngle,
		float parentRadius, Color colour, float width)
	{
		// Where the line turns to run between the two rings — 45% of the way
		// along.
		var turn = parentRadius > 0f ? parentRadius + (childRadius - parentRadius) * 0.45f : Mathf.Min(childRadius * 0.55f, 96f);
		on.DrawLine(Point(childAngle, childRadius), Point(childAngle, turn), colour, width, true);
		if (parentRadius <= 0f)
		{
			on.DrawLine(Point(childAngle, turn), new Vector2(Middle, Middle), colour, width, true);
			return;
		}
		// Godot measures arc angles from the +X axis, while angles here start at the top, so a
		// quarter turn is taken off.
		var from = Mathf.Min(childAngle, parentAngle) - Mathf.Pi / 2;
		var to = Mathf.Max(childAngle, parentAngle) - Mathf.Pi / 2;
		on.DrawArc(new Vector2(Middle, Middle), turn,
			from, to, Mathf.Max(3, (int)((to - from) * turn / 6f)), colour, width, true);
		on.DrawLine(Point(parentAngle, turn), Point(parentAngle, parentRadius), colour, width, true);
	}

	/// The gap between two lanes meeting one knot.
	private float LaneGap(int round)
		=> Mathf.Clamp(this.KnotRadius(round) * 0.3f, 2.5f, 6f);

	/// One chair's own line into a knot. Each of the four chairs meeting a
	/// knot gets a lane of its own, a gap apart, so the lines never run on top
	/// of each other; the turning radius is staggered the same way.
	private void Lane(CanvasItem on, float fromAngle, float fromRadius, float toAngle, float toRadius,
		int lane, int round, Color colour, float width)
	{
		if (toRadius <= 0f)
		{
			// Nothing past the medal: straight in to its edge.
			on.DrawLine(Point(fromAngle, fromRadius), Point(fromAngle, 67f), colour, width, true);
			return;
		}
		var gap = this.LaneGap(round);
		// Each lane lands at its own angle, fanned out around the knot by lane index from -1.5 to
		// 1.5 gaps. Turn takes the short way from the chair's angle.
		var facing = fromAngle + Turn(toAngle + (lane - 1.5f) * gap / toRadius - fromAngle);
		// The lane order is flipped when approaching from the other side, so the inner lane turns
		// at the inner radius and the lines do not cross.
		var inner = fromAngle < facing ? lane : 3 - lane;
		// The turn is 45% of the way out from the knot, staggered by one gap for each lane.
		var cornerRadius = toRadius + (fromRadius - toRadius) * 0.45f + (inner - 1.5f) * gap;
		on.DrawLine(Point(fromAngle, fromRadius), Point(fromAngle, cornerRadius), colour, width, true);
		var from = Mathf.Min(fromAngle, facing) - Mathf.Pi / 2;
		var to = Mathf.Max(fromAngle, facing) - Mathf.Pi / 2;
		on.DrawArc(new Vector2(Middle, Middle), cornerRadius, from, to,
			Mathf.Max(3, (int)((to - from) * cornerRadius / 6f)), colour, width, true);
		on.DrawLine(Point(facing, cornerRadius), Point(facing, toRadius), colour, width, true);
	}

	/// How one chair's line looks: the followed road in blue unless it lost
	/// here, faint while the table is unplayed, fainter for those who went
	/// out, gold for those who went through.
	private (Color Colour, float Width) LaneLook(Knot? at, KnotChair chair, (long, string)? road)
	{
		var who = (chair.Account, chair.Name);
		// Losing at a done knot overrides everything else, including the followed road.
		var lost = at is { State: "done" } knot && !Went(knot, who);
		if (road is { } followed && Same(chair, followed) && !lost)
			return (this.Mini ? Tiles.Cobalt : Road, 2.6f);
		if (at is not { State: "done" })
			return (this.Mini ? new Color(Tiles.Ink, 0.55f) : new Color(0.96f, 0.9f, 0.75f, 0.6f), 1.5f);
		if (!Went(at.Value, who))
			return (this.Mini ? new Color(Tiles.Ink, 0.2f) : new Color(0.96f, 0.9f, 0.75f, 0.22f), 1.3f);
		return (this.Mini ? new Color("b8893a") : Tiles.Gold, 2f);
	}

	private static bool Lost(Knot? at, KnotChair chair)
		=> at is { State: "done" } knot && !Went(knot, (chair.Account, chair.Name));

	/// The two faces shown at a played knot: their radius, and the half-angle
	/// between them either side of the knot.
	private (float Radius, float Offset) Pair(int round)
	{
		var reach = this.KnotRadius(round) * 0.72f;
		// The second value is an angle: an arc length divided by the ring's radius. It is floored
		// at 1 so the final, whose ring is 0, never divides by zero.
		return (reach, (reach + this.KnotRadius(round) * 0.14f) / Mathf.Max(1f, this.Ring(round)));
	}

	/// The order the two winners sit at a knot: round one by seat; after that
	/// by the order they arrived in, so their lines do not cross.
	private (KnotChair Far, KnotChair Few) Through(Knot knot, Dictionary<(int, int), Knot> shown)
	{
		if (knot.Round == 1) return (knot.A1, knot.A2);
		var lanes = this.Arrivals(knot, shown);
		// A chair that did not arrive through a feeder sorts last, because 9 is past any lane from
		// 0 to 3.
		int From(KnotChair chair) { var index = lanes.FindIndex(one => one.Chair == chair); return index < 0 ? 9 : index; }
		// Ties keep A1 first.
		return From(knot.A2) >= From(knot.A1) ? (knot.A1, knot.A2) : (knot.A2, knot.A1);
	}

	/// The played table one round below that a chair came through, and the
	/// angle of its face there.
	private (int Feeder, float Offset)? CameFrom(KnotChair chair, int round,
		Dictionary<(int, int), Knot> shown)
	{
		foreach (var knot in shown.Values)
		{
			// Any done table in the previous round counts, not only the two that feed this knot,
			// which is why Far exists.
			if (knot.Round != round - 1 || knot.State != "done") continue;
			if (knot.A1 != chair && knot.A2 != chair) continue;
			var (far, _) = this.Through(knot, shown);
			var (_, offset) = this.Pair(round - 1);
			var feederAngle = this.Angle(round - 1, knot.Number);
			// The chair's face at the feeder sits offset before or after that feeder's angle,
			// depending on whether it is the first or second winner there.
			return (knot.Number, far == chair ? feederAngle - offset : feederAngle + offset);
		}
		return null;
	}

	/// Who comes up into a knot, from which angle, ordered round the circle
	/// from the knot's own angle, with a lane each in that order.
	private List<(KnotChair Chair, float Angle, int Lane)> Arrivals(Knot knot, Dictionary<(int, int), Knot> shown)
	{
		var at = this.Angle(knot.Round, knot.Number);
		return Four(knot).Select(chair => (chair, came: this.CameFrom(chair, knot.Round, shown)))
			.Where(one => one.came is not null)
			.OrderBy(one => Turn(one.came.Value.Offset - at))
			.Select((one, lane) => (one.chair, one.came.Value.Offset, lane))
			.ToList();
	}

	/// Whether a chair reached a knot from a table that does not feed it.
	private bool Far(KnotChair chair, int round, int number, Dictionary<(int, int), Knot> shown)
		=> this.CameFrom(chair, round, shown) is { } came && (came.Feeder + 1) / 2 != number;

	/// One chair's own line as a chord — a quadratic Bézier from `(fromAngle,
	/// fromRadius)` to its lane at the knot. `toRadius` 0 means it runs into
	/// the medal.
	private void Chord(CanvasItem on, float fromAngle, float fromRadius, float toAngle, float toRadius,
		int lane, int round, Color colour, float width)
	{
		var gap = this.LaneGap(round);
		// When the line runs into the medal there are no lanes, so the chord ends straight in at
		// its own angle.
		var at = toRadius > 0f ? toAngle + (lane - 1.5f) * gap / toRadius : fromAngle; // at the lane's own turn line
		var radius = toRadius > 0f ? toRadius : 67f;
		var from = Point(fromAngle, fromRadius);
		var to = Point(at, radius);
		// The control point sits halfway round and well inside the shallower
		// of the two rings, so the whole thing bulges inwards.
		var control = Point(fromAngle + Turn(at - fromAngle) / 2f, Mathf.Min(fromRadius, radius) * 0.55f);
		const int segments = 24;
		var points = new Vector2[segments + 1];
		for (var step = 0; step <= segments; step++)
		{
			var t = step / (float)segments;
			var pull = 1f - t;
			// This is the standard quadratic Bézier: (1-t)²·from + 2(1-t)t·control + t²·to.
			points[step] = pull * pull * from + 2f * pull * t * control + t * t * to;
		}
		on.DrawPolyline(points, colour, width, true);
	}

	public override void _Ready()
	{
		this.MouseFilter = MouseFilterEnum.Stop;
		// Tables already played when the view opens do not rise again.
		if (this.Bracket is not null && this.State.SeenDone is null)
			this.State.SeenDone = [.. this.Knots.Where(knot => knot.State == "done")
				.Select(knot => (knot.Round, knot.Number))];
		if (this.Mini)
		{
			this._area = new Drawn
			{
				Size = this.Size,
				// Clicks go through to this control, which opens the full view.
				MouseFilter = MouseFilterEnum.Ignore,
				Paint = this.Paint,
			};
			this.AddChild(this._area);
			return;
		}
		// The back gesture closes the view, and returning true marks it as handled.
		GoBack.On(this, () => { this.Closed?.Invoke(); return true; });
		var height = this.H;
		this.AddChild(Kit.Back(height, this.Safe, () => this.Closed?.Invoke()));
		var edge = Kit.BackAt(height, this.Safe).X + Kit.BackSize(height).X;
		this.AddChild(new Drawn
		{
			Position = new Vector2(edge + height * 0.03f, 0),
			Size = new Vector2(this.Size.X - edge - height * 0.06f - this.Safe, height * 0.13f),
			MouseFilter = MouseFilterEnum.Ignore,
			Paint = (on, s) =>
			{
				var along = Words.Along(HorizontalAlignment.Left);
				PatoqView.Write(on, Look.Bold, this.Cup.Shown, Mathf.RoundToInt(height * 0.045f), Tiles.Gold,
					0, s.X * 0.6f, height * 0.085f, along);
				PatoqView.Write(on, Look.Serif, this.Where(), Mathf.RoundToInt(height * 0.026f), Kit.OnNavy,
					s.X * 0.6f, s.X * 0.4f, height * 0.085f, Words.Along(HorizontalAlignment.Right));
			},
		});

		// The drawing, with its own zoom and pan, plus a side panel saying where
		// the player is.
		var (bracket, side, replay) = this.Rooms();
		this._area = new Drawn
		{
			Position = bracket.Position,
			Size = bracket.Size,
			ClipContents = true, // nothing of the bracket leaks past its column
			MouseFilter = MouseFilterEnum.Stop,
			Paint = this.Paint,
		};
		this._area.GuiInput += this.Pressed;
		this.AddChild(this._area);

		// The zoom buttons, stacked in the drawing's lower corner.
		foreach (var (mark, press, at) in new[] { ("+", new Action(() => this.ZoomBy(1.5f, bracket.Size / 2)), 0),
			("−", new Action(() => this.ZoomBy(1 / 1.5f, bracket.Size / 2)), 1), ("○", new Action(this.Whole), 2) })
		{
			var size = height * 0.06f;
			var where = new Vector2(
				Words.Rtl ? bracket.Position.X + height * 0.015f : bracket.End.X - size - height * 0.015f,
				bracket.End.Y - (3 - at) * (size + height * 0.012f));
			this.AddChild(this.Round(new Rect2(where, new Vector2(size, size)), mark, press));
		}

		this.AddChild(this.Side(side)); // first, so the replay below always sits on top of it
		if (replay is { } control) this.AddReplay(control);
	}

	/// Where each part of the room goes: the drawing on the reading start, the
	/// panel on the other side, and a replay bar under the drawing once the
	/// cup is over.
	private (Rect2 Bracket, Rect2 Side, Rect2? Replay) Rooms()
	{
		var height = this.H;
		var bar = height * 0.13f;
		var foot = this.Size.Y - height * 0.03f;
		var wide = Mathf.Clamp(this.Size.X * 0.3f, height * 0.5f, height * 0.75f);
		var margin = this.Safe + height * 0.03f;
		var middle = this.Size.X - margin * 2 - wide - height * 0.03f;
		// The replay bar only takes space when the cup is finished and has knots to step through.
		var skip = this.Over && this.Knots.Count > 0 ? height * 0.08f : 0f;
		// In right-to-left layouts the drawing and the panel swap sides.
		var start = Words.Rtl ? margin + wide + height * 0.03f : margin;
		var other = Words.Rtl ? margin : this.Size.X - margin - wide;
		return (new Rect2(start, bar, middle, foot - bar - skip),
			new Rect2(other, bar, wide, foot - bar),
			skip > 0
				? new Rect2(start, foot - skip + height * 0.015f, middle, skip - height * 0.015f)
				: null);
	}

	public override void _Draw()
	{
		if (this.Mini) return;
		Kit.DrawGround(this, this.Size, "cups");
		this.DrawRect(new Rect2(Vector2.Zero, this.Size), new Color(0.04f, 0.07f, 0.17f, 0.78f));
	}

	/// Keeps live tables and rising faces moving, and steps the replay on.
	public override void _Process(double delta)
	{
		if (this._area is not null
			&& (this.Knots.Any(knot => knot.State == "playing")
				|| this.State.Rose.Values.Any(at => Time.GetTicksMsec() - at < 1200)))
			this._area.QueueRedraw();
		if (this._side is not null && Time.GetTicksMsec() - this._sideOpened < 2600)
			// Only while the panel's opening animation is still running.
			this._side.QueueRedraw();
		if (!this.State.Playing) return;
		this.State.Since += delta;
		// The first beat is the tables coming up empty, shorter than the rest.
		if (this.State.Since < (this.Step == 0 ? 0.4 : 0.9))
			return;
		this.State.Since = 0;
		this.State.Step = this.Step + 1;
		// Once the step reaches the end it is set back to null, which means "show all", and the
		// replay stops.
		if (this.Step >= this.Knots.Count)
		{
			// Stay at the end: a finished replay just stops.
			this.State.Step = null;
			this.State.Playing = false;
		}
		this.QueueRedrawAll();
	}

	/// This control and every drawn child, repainted in one step.
	private void QueueRedrawAll()
	{
		this.QueueRedraw();
		foreach (var child in this.GetChildren())
			if (child is CanvasItem drawn) drawn.QueueRedraw();
	}

	/// The drawing's scale and offset within a room: the room's smaller side
	/// as a square, centred, with the current zoom and pan applied on top —
	/// the same for the drawn surface and the taps on it.
	private (float Scale, Vector2 Origin) Laid(Vector2 room)
	{
		var square = Mathf.Min(room.X, room.Y);
		// The drawing's own square is 1000 units wide, so the scale maps 2·Middle onto the room's
		// smaller side.
		var scale = square / Middle / 2;
		var origin = (room - new Vector2(square, square)) / 2;
		// The mini view neither zooms nor pans.
		return this.Mini
			? (scale, origin)
			: (scale * this.State.Zoom, origin * this.State.Zoom + this.State.Pan);
	}

	private void Paint(CanvasItem on, Vector2 room)
	{
		// The hit areas are rebuilt on every paint, so a tap always matches what was last drawn.
		this._hits.Clear();
		if (this.Rounds == 0) return;
		var (scale, origin) = this.Laid(room);
		on.DrawSetTransform(origin, 0, new Vector2(scale, scale));
		var shown = this.AsItStands();
		var road = this.RoadOf(shown);
		var idle = this.Mini ? new Color(Tiles.Ink, 0.3f) : Dim;
		var blue = this.Mini ? Tiles.Cobalt : Road;
		// Both of the losing pair at every played table: their faces are dimmed.
		var seatedByName = new HashSet<(long, string)>();
		foreach (var knot in shown.Values.Where(knot => knot.State == "done"))
			Four(knot)[2..]
				.ToList().ForEach(chair => seatedByName.Add((chair.Account, chair.Name)));

		var now = Time.GetTicksMsec();
		// Tables that have come in since the view was last seen rise once.
		if (this.State.SeenDone is { } seen && this.State.Step is null)
			foreach (var knot in shown.Values.Where(knot => knot.State == "done" && !seen.Contains((knot.Round, knot.Number))))
			{
				seen.Add((knot.Round, knot.Number));
				this.State.Rose[(knot.Round, knot.Number)] = now;
			}
		// So does the table the replay has just reached.
		if (this.State.Step is int stepped && stepped > 0 && stepped <= this.Knots.Count
			&& this.Knots[stepped - 1] is { State: "done" } fresh && !this.State.Rose.ContainsKey((fresh.Round, fresh.Number)))
			this.State.Rose[(fresh.Round, fresh.Number)] = now;

		for (var round = 1; round <= this.Rounds; round++)
		{
			for (var number = 1; number <= this.TablesIn(round); number++)
			{
				var at = this.Angle(round, number);
				var present = shown.TryGetValue((round, number), out var knot);
				var dd = present ? knot : (Knot?)null;

				// Where the lines into this knot stop: just outside its disc.
				var knotRadius = this.KnotRadius(round);
				// Lines stop just outside the knot. For a played knot they stop at 95% of its
				// radius, so they meet the winners' faces.
				var arrival = round >= this.Rounds ? 0f : this.Ring(round) + (present && knot.State == "done" ? knotRadius * 0.95f : knotRadius);
				if (round == 1)
				{
					// Round one: each chair's line comes in from its face on
					// the rim.
					var chairs = present ? Rimmed(knot) : null;
					for (var slot = 0; slot < 4; slot++)
					{
						var (colour, width) = chairs is not null
							? this.LaneLook(dd, chairs[slot], road)
							: (idle, 1.4f);
						this.Lane(on, this.SlotAngle((number - 1) * 4 + slot), Rim - this.FaceRadius,
							at, arrival, slot, round, colour, width);
					}
					continue;
				}

				var (reach, drop) = this.Pair(round - 1);
				// Lines out of the previous round start just inside the faces that sit on that
				// ring.
				var lower = this.Ring(round - 1) - reach * 0.9f;

				// A table that is in: every chair that came up into it, save
				// those who lost here.
				if (present)
					foreach (var (chair, angle, lane) in this.Arrivals(knot, shown))
					{
						// A chair that lost here draws no line in, which leaves only the winners'
						// roads visible.
						if (Lost(dd, chair)) continue;
						var (colour, width) = this.LaneLook(dd, chair, road);
						if (this.Far(chair, round, number, shown))
							this.Chord(on, angle, lower, at, arrival, lane, round, colour, width);
						else
							this.Lane(on, angle, lower, at, arrival, lane, round, colour, width);
					}

				// A table not in yet: a faint elbow from each unplayed feeder,
				// or the two winners' lanes from a played one.
				for (var feeder = 0; feeder < 2; feeder++)
				{
					var fedNumber = number * 2 - 1 + feeder;
					// A feeder that has not been played draws an elbow only when this knot is not
					// yet shown either.
					if (!shown.TryGetValue((round - 1, fedNumber), out var fed) || fed.State != "done")
					{
						if (!present)
							Elbow(on, this.Angle(round - 1, fedNumber), this.Ring(round - 1) - this.KnotRadius(round - 1), at, arrival, idle, 1.4f);
					}
					else if (!present)
					{
						var (first, second) = this.Through(fed, shown);
						var from = this.Angle(round - 1, fedNumber);
						var (firstColour, firstWidth) = this.LaneLook(null, first, road);
						var (secondColour, secondWidth) = this.LaneLook(null, second, road);
						// A played feeder's two winners take lanes 0 and 1 for the first feeder,
						// and lanes 2 and 3 for the second.
						this.Lane(on, from - drop, lower, at, arrival, feeder * 2, round, firstColour, firstWidth);
						this.Lane(on, from + drop, lower, at, arrival, feeder * 2 + 1, round, secondColour, secondWidth);
					}
				}
			}
		}
		// The faces on the rim, drawn over the lines.
		for (var number = 1; number <= this.TablesIn(1); number++)
		{
			if (!shown.TryGetValue((1, number), out var knot))
			{
				for (var slot = 0; slot < 4; slot++)
					on.DrawArc(Point(this.SlotAngle((number - 1) * 4 + slot), Rim), this.FaceRadius,
						0, Mathf.Tau, 32, idle, 1.5f, true);
				continue;
			}
			var chairs = Rimmed(knot);
			for (var slot = 0; slot < 4; slot++)
			{
				var chair = chairs[slot];
				this.Face(on, chair, Point(this.SlotAngle((number - 1) * 4 + slot), Rim), this.FaceRadius,
					seatedByName.Contains((chair.Account, chair.Name)),
					road is { } who && Same(chair, who), blue);
			}
		}
		for (var round = 1; round < this.Rounds; round++)
		{
			for (var number = 1; number <= this.TablesIn(round); number++)
			{
				var key = (round, number);
				var present = shown.TryGetValue(key, out var knot);
				var center = Point(this.Angle(round, number), this.Ring(round));
				var radius = this.KnotRadius(round);
				var watched = this.State.Table is { } picked && picked.Item1 == key.Item1 && picked.Item2 == key.Item2;
				if (present && knot.State == "done")
				{
					var (reach, drop) = this.Pair(round);
					var angle = this.Angle(round, number);
					// A played table is hit across the span of both winner faces.
					this._hits.Add((center, reach * 2 + radius * 0.3f, () => this.ChooseTable(key)));

					if (watched)
						on.DrawArc(center, reach * 2 + radius * 0.3f, 0, Mathf.Tau, 48, blue, 3, true);

					// A table that has just come in: its two winners rise
					// outward and settle back into place.
					var roseAt = this.State.Rose.TryGetValue(key, out var when) ? Mathf.Clamp(1f - (now - when) / 1100f, 0f, 1f) : 0f;
					var rise = (center - new Vector2(Middle, Middle)).Normalized() * radius * 3 * roseAt * roseAt;
					var (far, few) = this.Through(knot, shown);
					this.Face(on, far, Point(angle - drop, this.Ring(round)) + rise, reach, false, road is { } handle && Same(far, handle), blue);
					this.Face(on, few, Point(angle + drop, this.Ring(round)) + rise, reach, false, road is { } handle2 && Same(few, handle2), blue);

					var numeralSize = Mathf.Max(11, radius * 0.85f);
					if (knot.A + knot.B > 0)
						this.Score(on, $"{knot.A}:{knot.B}", Point(angle, round == this.Rounds - 1 ? this.Ring(round) + reach + numeralSize * 0.95f : this.Ring(round) - reach - numeralSize * 0.8f),
							numeralSize);
					continue;
				}

				// Not played yet: an open disc, red while it is being played.
				this._hits.Add((center, radius * 1.3f, () => this.ChooseTable(key)));
				var underway = present && knot.State == "playing";
				on.DrawCircle(center, radius, underway ? Kit.EnamelCrimson : (this.Mini ? Kit.EnamelNavy : new Color(0.09f, 0.14f, 0.31f, 0.95f)), true, -1, true);

				on.DrawArc(center, radius, 0, Mathf.Tau, 40,
					watched ? blue : (underway ? Kit.OnNavy : Dim), watched ? 4 : 1.5f, true);
				if (underway)
				{
					// A ring that pulses outward once every 1.6s, and the
					// score so far.
					var pulse = (now % 1600) / 1600f;
					on.DrawArc(center, radius * (1 + pulse * 0.9f), 0, Mathf.Tau, 40,
						Beat with { A = 1 - pulse }, 3, true);
					this.Label(on, $"{knot.A}:{knot.B}", center + new Vector2(0, radius * 0.3f), Mathf.Max(8, radius * 0.78f), Kit.OnNavy);
				}
				else if (present && road is { } chosen && At(knot, chosen))
					on.DrawCircle(center, radius * 0.45f, blue, true, -1, true);
			}
		}

		this.Final(on, shown, road, blue, now);
		on.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
	}

	/// The middle: a medal while the final is to be played, with its two
	/// winners either side of the crown once it has been.
	private void Final(CanvasItem on, Dictionary<(int, int), Knot> shown, (long, string)? road, Color blue, ulong now)
	{
		var center = new Vector2(Middle, Middle);
		var lastStep = shown.TryGetValue((this.Rounds, 1), out var final);
		var wonIt = lastStep && final.State == "done";
		var playing = lastStep && final.State == "playing";
		this._hits.Add((center, Medal, this.ChooseMiddle));
		if (playing)
		{
			// A ring that pulses outward once every 1.6s.
			var pulse = (now % 1600) / 1600f;
			on.DrawArc(center, Medal * (1 + pulse * 0.35f), 0, Mathf.Tau, 64,
				Beat with { A = 1 - pulse }, 4, true);
		}
		on.DrawCircle(center, Medal, wonIt ? Tiles.Cream : (this.Mini ? Kit.EnamelNavy : new Color(0.09f, 0.14f, 0.31f, 0.95f)), true, -1, true);
		on.DrawArc(center, Medal, 0, Mathf.Tau, 64, this.State.Middle ? blue : Tiles.Gold, 3, true);
		var size = Medal * (wonIt ? 1.5f : 1.2f);
		// Once the final is won the crown sits above the medal; before that it sits on it.
		var origin = wonIt ? center - new Vector2(0, Medal + size * 0.25f) : center - new Vector2(0, size * 0.1f);
		// The single | here is a non-short-circuit or on two bools. Either result gives full
		// opacity.
		CupsView.DrawCrownPiece(on, origin, size, wonIt | playing ? 1 : 0.6f);
		if (wonIt)
		{
			var (far, few) = this.Through(final, shown);
			this.Face(on, far, center + new Vector2(Medal * 0.42f, Medal * 0.08f),
				Medal * 0.4f, false, road is { } who && Same(far, who), blue);
			this.Face(on, few, center + new Vector2(-Medal * 0.42f, Medal * 0.08f),
				Medal * 0.4f, false, road is { } who2 && Same(few, who2), blue);
		}
		else if (playing)
			this.Label(on, $"{final.A}:{final.B}", center + new Vector2(0, Medal * 0.62f), Medal / 3, Kit.OnNavy);
	}

	private void Face(CanvasItem on, KnotChair chair, Vector2 at, float radius, bool isOut, bool onRoad, Color blue)
	{
		var portrait = chair.HasFace ? chair.Face : Tiles.PortraitFor(chair.Name);
		Look.DrawAvatar(on, at, radius, chair.Name.Replace('\u00A0', ' '), FaceArt.Of(portrait), false);
		if (isOut)
			on.DrawCircle(at, radius, new Color(0.08f, 0.08f, 0.1f, 0.55f), true, -1, true);
		if (onRoad) on.DrawArc(at, radius, 0, Mathf.Tau, 40, blue, 4, true);
		var who = (chair.Account, chair.Name);
		// Faces are inserted at the front, so Press tries them before the tables and the medal
		// they overlap.
		this._hits.Insert(0, (at, radius, () => this.ChoosePlayer(who))); // nearest-first — last in, tried first
	}

	private void Label(CanvasItem on, string text, Vector2 at, float size, Color colour)
	{
		var line = Words.Digits(text);
		var font = Look.Bold;
		var one = Mathf.Max(6, Mathf.RoundToInt(size));
		var width = font.GetStringSize(line, fontSize: one).X;
		on.DrawString(font, new Vector2(at.X - width / 2, at.Y), line, fontSize: one, modulate: colour);
	}

	private void Score(CanvasItem on, string text, Vector2 centre, float size)
	{
		var line = Words.Digits(text);
		var font = Look.Bold;
		var one = Mathf.Max(6, Mathf.RoundToInt(size));
		var width = font.GetStringSize(line, fontSize: one).X;
		var height = one * 1.3f;
		var box = new StyleBoxFlat { BgColor = Kit.EnamelNavy, BorderColor = Tiles.Gold, AntiAliasing = true };
		box.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(height * 0.07f)));
		box.SetCornerRadiusAll(Mathf.RoundToInt(height / 2));
		on.DrawStyleBox(box, new Rect2(centre.X - width / 2 - height * 0.4f, centre.Y - height / 2, width + height * 0.8f, height));
		// This centres the digits vertically on the given point.
		var baseline = (font.GetAscent(one) - font.GetDescent(one)) / 2;
		on.DrawString(font, new Vector2(centre.X - width / 2, centre.Y + baseline), line, fontSize: one,
			modulate: Kit.OnNavy);
	}

	private void ChoosePlayer((long, string) who)
	{
		this.State.Player = who;
		this.State.Table = null;
		this.State.Middle = false;
		this.QueueRedrawAll();
		this.Rebuilt();
	}

	private void ChooseTable((int, int) key)
	{
		this.State.Table = key;
		this.State.Player = null;
		this.State.Middle = false;
		this.QueueRedrawAll();
		this.Rebuilt();
	}

	private void ChooseMiddle()
	{
		this.State.Middle = true;
		this.State.Player = null;
		this.State.Table = null;
		this.QueueRedrawAll();
		this.Rebuilt();
	}

	/// The side panel reflects the current choice, so it is rebuilt on every
	/// change.
	private void Rebuilt()
	{
		if (this.Mini) return;
		// The old panel is freed and a new one built, because Side bakes its content in when it is
		// created.
		this._side?.QueueFree();
		this.AddChild(this.Side(this.Rooms().Side));
	}

	private void Pressed(InputEvent input)
	{
		switch (input)
		{
			case InputEventMouseButton { ButtonIndex: MouseButton.WheelUp, Pressed: true } wheel:
				this.ZoomBy(1.15f, wheel.Position);
				this.AcceptEvent();
				break;
			case InputEventMouseButton { ButtonIndex: MouseButton.WheelDown, Pressed: true } wheel:
				this.ZoomBy(1 / 1.15f, wheel.Position);
				this.AcceptEvent();
				break;
			case InputEventMagnifyGesture pinch:
				this.ZoomBy(pinch.Factor, pinch.Position);
				this.AcceptEvent();
				break;
			case InputEventScreenTouch touch:
				if (touch.Pressed) this._fingers[touch.Index] = touch.Position;
				else this._fingers.Remove(touch.Index);
				break;
			// The extra condition on the finger count lets single-finger drags fall through to the
			// mouse-motion case.
			case InputEventScreenDrag drag when this._fingers.Count >= 2 && this._fingers.ContainsKey(drag.Index):
				// Two fingers pinch: the change in their distance zooms, and
				// the gesture never counts as a tap.
				var other = this._fingers.First(each => each.Key != drag.Index).Value;
				var was = this._fingers[drag.Index].DistanceTo(other);
				this._fingers[drag.Index] = drag.Position;
				var now = drag.Position.DistanceTo(other);
				if (was > 1) this.ZoomBy(now / was, (drag.Position + other) / 2);
				// This pushes the movement past the tap threshold of 6, so lifting a finger after
				// a pinch never presses.
				this._moved += 10;
				this.AcceptEvent();
				break;
			case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } press:
				this._downAt = press.Position;
				this._moved = 0;
				break;
			case InputEventMouseMotion motion when this._downAt is not null && this._fingers.Count < 2
				&& (motion.ButtonMask & MouseButtonMask.Left) != 0:
				// Two fingers belong to the pinch, never to a drag.
				this._moved += motion.Relative.Length();
				// Panning is only possible when zoomed in, because at zoom 1 Hold pins the pan to
				// zero.
				if (this._moved > 6 && this.State.Zoom > 1.001f)
				{
					this.State.Pan += motion.Relative;
					this.Hold();
					this._area?.QueueRedraw();
				}
				break;
			case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } release when this._downAt is not null:
				this._downAt = null;
				if (this._moved > 6) break; // that was a drag, not a press
				this.Press(release.Position);
				break;
		}
	}

	/// The first hit area under a press, in the drawing's own units.
	private void Press(Vector2 at)
	{
		if (this._area is null) return;
		var (scale, origin) = this.Laid(this._area.Size);
		// This undoes the same scale and offset that Paint used, which turns the press into the
		// drawing's units.
		var local = (at - origin) / scale;
		var hit = this._hits.FirstOrDefault(one => one.Point.DistanceTo(local) <= one.Reach);
		hit.Act?.Invoke();
	}

	public override void _GuiInput(InputEvent input)
	{
		if (this.Mini && input is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false })
		{
			this.Opened?.Invoke();
			this.AcceptEvent();
		}
	}

	private void ZoomBy(float factor, Vector2 about)
	{
		var next = Mathf.Clamp(this.State.Zoom * factor, 1f, Most);
		// Holding the point under the cursor still is what makes a zoom read
		// as "in here", not "everything got bigger at once".
		this.State.Pan = about - (about - this.State.Pan) * (next / this.State.Zoom);
		this.State.Zoom = next;
		this.Hold();
		this._area?.QueueRedraw();
	}

	private void Whole()
	{
		this.State.Zoom = 1f;
		this.State.Pan = Vector2.Zero;
		this._area?.QueueRedraw();
	}

	private void Hold()
	{
		if (this._area is null) return; // nothing yet to bound its pan against
		var room = this._area.Size;
		this.State.Pan = new Vector2(
			Mathf.Clamp(this.State.Pan.X, room.X - room.X * this.State.Zoom, 0),
			Mathf.Clamp(this.State.Pan.Y, room.Y - room.Y * this.State.Zoom, 0));
	}

	/// The round control — a circle with `mark` on it: plus, minus and circle
	/// for zooming, and play or pause for the replay.
	private Button Round(Rect2 where, string mark, Action press)
	{
		var holder = new Button
		{
			Position = where.Position,
			Size = where.Size,
			FocusMode = FocusModeEnum.None,
			MouseDefaultCursorShape = CursorShape.PointingHand,
		};
		var empty = new StyleBoxEmpty();
		foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
			holder.AddThemeStyleboxOverride(state, empty);
		var height = this.H;
		holder.AddChild(new Drawn
		{
			Size = where.Size,
			MouseFilter = MouseFilterEnum.Ignore,
			Paint = (on, s) =>
			{
				var mid = s / 2;
				on.DrawCircle(mid, s.X / 2, new Color(0.09f, 0.14f, 0.31f, 0.9f), true, -1, true);
				on.DrawArc(mid, s.X / 2 - 1, 0, Mathf.Tau, 40, Tiles.Gold with { A = 0.7f }, 1.5f, true);
				var arm = s.X * 0.22f; // the pause bars' and the play triangle's half height
				switch (mark)
				{
					case "▶":
						on.DrawColoredPolygon([mid + new Vector2(-arm * 0.7f, -arm), mid + new Vector2(arm, 0), mid + new Vector2(-arm * 0.7f, arm)], Kit.OnNavy);
						break;
					case "II":
						on.DrawRect(new Rect2(mid + new Vector2(-arm * 0.8f, -arm), new Vector2(arm * 0.55f, arm * 2)), Kit.OnNavy);
						on.DrawRect(new Rect2(mid + new Vector2(arm * 0.25f, -arm), new Vector2(arm * 0.55f, arm * 2)), Kit.OnNavy);
						break;
					default:
						var font = Mathf.RoundToInt(height * 0.032f);
						var width = Look.Bold.GetStringSize(mark, fontSize: font).X;
						on.DrawString(Look.Bold, new Vector2(mid.X - width / 2, mid.Y + font * 0.36f),
							mark, fontSize: font, modulate: Kit.OnNavy);
						break;
				}
			},
		});
		holder.Pressed += press;
		return holder;
	}

	/// The replay bar: a play/pause button and a groove to seek along.
	private void AddReplay(Rect2 bar)
	{
		var height = this.H;
		var size = bar.Size.Y * 0.8f;
		var button = this.Round(new Rect2(new Vector2(Words.Rtl ? bar.End.X - size : bar.Position.X,
			bar.Position.Y + (bar.Size.Y - size) / 2), new Vector2(size, size)),
			this.State.Playing ? "II" : "▶", () =>
		{
			if (this.State.Playing)
				this.State.Playing = false;
			else
			{
				// Pressing play at the end restarts the replay from the empty bracket.
				if (this.Step >= this.Knots.Count) this.State.Step = 0;
				this.State.Playing = true;
				this.State.Since = 0;
			}
			QueueRedrawAll();
		});
		this.AddChild(button);
		var slider = new Rect2(Words.Rtl ? bar.Position.X : bar.Position.X + size + height * 0.025f,
			bar.Position.Y, bar.Size.X - size - height * 0.025f, bar.Size.Y);
		var groove = new Drawn
		{
			Position = slider.Position,
			Size = slider.Size,
			MouseFilter = MouseFilterEnum.Stop,
			Paint = (on, s) =>
			{
				var mid = s.Y / 2;
				var edge = this.Knots.Count == 0 ? 1f : (float)this.Step / this.Knots.Count;
				var start = Words.Rtl ? s.X : 0; // the played part fills from wherever the stepping starts
				var mark = Words.Rtl ? s.X - s.X * edge : s.X * edge;
				on.DrawLine(new Vector2(0, mid), new Vector2(s.X, mid), Dim, height * 0.008f, true);
				on.DrawLine(new Vector2(start, mid), new Vector2(mark, mid), Tiles.Gold, height * 0.008f, true);
				on.DrawCircle(new Vector2(mark, mid), height * 0.014f, Tiles.Gold, true, -1, true);
			},
		};
		groove.GuiInput += input =>
		{
			// A press or a drag along the groove seeks there and stops the
			// replay.
			float spoken;
			switch (input)
			{
				case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } press:
					spoken = press.Position.X;
					break;
				case InputEventMouseMotion { ButtonMask: MouseButtonMask.Left } drag:
					spoken = drag.Position.X;
					break;
				default:
					return;
			}
			var edge = Mathf.Clamp(spoken / groove.Size.X, 0, 1);
			if (Words.Rtl) edge = 1 - edge;
			var at = Mathf.RoundToInt(edge * this.Knots.Count);
			this.State.Playing = false;
			// Seeking to the very end gives a null step, which is the same as the live view.
			this.State.Step = at < this.Knots.Count ? at : null;
			this.QueueRedrawAll();
		};
		this.AddChild(groove);
	}

	private string RoundName(int round)
		=> round < this.Rounds ? round == this.Rounds - 1 ? Words.T("semi-final")
			: round == this.Rounds - 2 ? Words.T("quarter-final") : Words.T("round {0}", Words.N(round))
		: Words.T("the final");

	private string TableName(int round, int number)
		=> round < this.Rounds
			? Words.T("{0} · {1}", this.RoundName(round), Words.T("table {0}", Words.N(number)))
			: this.RoundName(round);

	/// Where the cup has got to, in a few words for the header.
	private string Where()
	{
		if (this.Bracket is not { } said) return Words.T("asking the house about its tournaments");
		return said.Head.State switch
		{
			"done" => Words.T("finished"),
			"playing" when said.Head.Round > 0 && said.Knots.Any(knot => knot.Round == said.Head.Round && knot.State == "playing")
				=> Words.T("{0} · {1}", this.RoundName(said.Head.Round), Words.T("being played")),
			"playing" when said.Head.Round > 0 => Words.T("{0} · {1}", this.RoundName(said.Head.Round), Words.T("waiting")),
			_ => Words.T("not drawn yet"),
		};
	}

	private static string Shown(string name) => name == "-" ? "" : name.Replace('\u00A0', ' ');

	/// What winning the cup is worth, one row each: the coins each champion
	/// takes, a numbered prize, the champions' badge and the jar. Drawn down
	/// the panel from `y`; returns where it ends.
	private float Prizes(CanvasItem on, Vector2 s, float y, float pad, bool taken, float since)
	{
		var h = this.H;
		// Each champion's share is the entry fee times the number of players times the Champion
		// percentage, plus that share of the jar. For example, 10 × 32 × 25 / 100 gives 80.
		var each = this.Cup.Entry * (long)this.Players * this.Cup.Champion / 100 + this.Cup.JarTo(this.Cup.Champion);
		Texture2D victory = null;
		if (this.Cup.Prize is { } offer)
		{
			var back = Backs.Of(offer.Good);
			victory = back is not null ? Backs.Picture(back) : CupsView.ThronePicture(offer.Good);
		}
		(CupPrized Offered, Texture2D Picture)? prize = this.Cup.Prize is { } offered && this.Players >= offered.Least && victory is not null
			? (offered, victory) : null;
		var rows = new List<Action<Rect2, Rect2>>();
		var plain = Mathf.RoundToInt(h * 0.022f);
		var along = Words.Along(HorizontalAlignment.Left);
		// Name on top, reading on the line below it.
		void Line(Rect2 text, string top, string bottom, Color colour, int size)
		{
			PatoqView.Write(on, Look.Bold, top, size, colour, text.Position.X, text.Size.X,
				text.Position.Y + text.Size.Y * (bottom.Length > 0 ? 0.48f : 0.62f), along);
			if (bottom.Length > 0)
				PatoqView.Write(on, Look.Serif, bottom, plain, Tiles.InkSoft, text.Position.X, text.Size.X,
					text.Position.Y + text.Size.Y * 0.84f, along);
		}
		if (each > 0)
			rows.Add((icon, text) =>
			{
				CupsView.DrawHeap(on, new Vector2(icon.GetCenter().X, icon.End.Y), icon.Size.X, 5, icon.Size.Y);
				// Once the cup is taken the sum counts up from nothing.
				var earned = taken ? Mathf.Clamp((since - 0.2f) / 1.4f, 0, 1) : 1;
				// The sum eases out with a cubic curve over 1.4s, starting after 0.2s.
				var paid = (long)Math.Round(each * (1 - Mathf.Pow(1 - earned, 3)));
				Line(text, Words.Digits(paid.ToString(System.Globalization.CultureInfo.InvariantCulture)),
					Words.T("each champion"), Tiles.Gold, Mathf.RoundToInt(h * 0.04f));
			});
		if (prize is { } numbered)
		{
			rows.Add((icon, text) =>
			{
				var tall = icon.Size.Y;
				var across = tall * 0.68f;
				var frame = new Rect2(icon.GetCenter() - new Vector2(across, tall) / 2, new Vector2(across, tall));
				on.DrawTextureRect(numbered.Picture, frame, false);
				on.DrawRect(frame, new Color("c8962e"), false, 1.5f);
				// Once the cup is taken a gleam sweeps across the card once.
				var gleam = taken ? (since - 0.6f) / 1.6f : -1;
				if (gleam > 0 && gleam < 1)
				{
					var sweep = new Rect2(frame.Position.X - across * 0.3f + gleam * across * 1.6f,
						frame.Position.Y, across * 0.22f, tall).Intersection(frame);
					if (sweep.Size.X > 0)
						on.DrawRect(sweep, new Color(1, 1, 1, 0.55f * Mathf.Sin(gleam * Mathf.Pi)));
				}
				var numbers = numbered.Offered.Numbers;
				Line(text, Words.T("{0} No. {1} or No. {2}", CupsView.PrizeName(numbered.Offered.Good),
					Words.N(numbers[0]), Words.N(numbers[1])),
					numbered.Offered.Table ? Words.T("the runners-up: No. {0} or No. {1}",
						Words.N(numbers[2]), Words.N(numbers[3])) : "", Tiles.Ink, plain);
			});
		}
		if (this.Players >= 8)
			rows.Add((icon, text) =>
			{
				BadgeArt.Draw(on, icon.GetCenter(), icon.Size.Y * 0.46f, "champion", 3);
				Line(text, Words.T("the champions' badge"), "", Tiles.Ink, plain);
			});
		if (this.Cup.JarPays && Tiles.Cups("jar") is { } jar)
			rows.Add((icon, text) =>
			{
				// Scaled to height, keeping the jar's own shape.
				var jarHeight = icon.Size.Y;
				var jarWidth = jarHeight * jar.GetWidth() / jar.GetHeight();
				on.DrawTextureRect(jar, new Rect2(icon.GetCenter() - new Vector2(jarWidth, jarHeight) / 2,
					new Vector2(jarWidth, jarHeight)), false);
				Line(text, this.Cup.FromJar > 0 ? Words.T("{0} from the jar", Words.N(this.Cup.FromJar)) : Words.T("weekly jar"),
					"", Tiles.Ink, plain);
			});
		var step = h * 0.07f;
		for (var at = 0; at < rows.Count; at++)
		{
			// Rows rise in one at a time once the cup is taken.
			var lift = taken ? Mathf.Clamp((since - at * 0.15f) / 0.5f, 0, 1) : 1;
			var line = new Rect2(pad, y + (1 - lift) * h * 0.015f, s.X - pad * 2, step);
			var card = new StyleBoxFlat
			{
				BgColor = taken ? new Color(0.62f, 0.45f, 0.12f, 0.45f * lift)
					: new Color(1, 1, 1, 0.05f),
				BorderColor = new Color("c8962e") with { A = (taken ? 0.85f : 0.45f) * lift },
				AntiAliasing = true,
			};
			card.SetBorderWidthAll(1);
			card.SetCornerRadiusAll(Mathf.RoundToInt(h * 0.012f));
			on.DrawStyleBox(card, line);
			// The icon sits on the outer edge, the text beside it.
			var icon = new Rect2(Words.Rtl ? line.End.X - step * 1.1f - h * 0.01f : line.Position.X + h * 0.01f,
				line.Position.Y + step * 0.1f, step * 1.1f, step * 0.8f);
			var text = new Rect2(Words.Rtl ? line.Position.X + h * 0.015f : icon.End.X + h * 0.015f, line.Position.Y,
				line.Size.X - step * 1.1f - h * 0.04f, step);
			if (lift > 0.05f) rows[at](icon, text);
			y += step + h * 0.012f;
		}
		return y + h * 0.01f;
	}

	/// A four-pointed spark: tips and inner dips alternating around `at`.
	private static void Spark(CanvasItem on, Vector2 at, float reach, Color colour)
	{
		var points = new Vector2[8];
		for (var one = 0; one < 8; one++)
		{
			var direction = one * (Mathf.Pi / 4) - Mathf.Pi / 2;
			points[one] = at + new Vector2(Mathf.Cos(direction), Mathf.Sin(direction)) * reach * (one % 2 == 0 ? 1 : 0.32f);
		}
		on.DrawColoredPolygon(points, colour);
	}

	/// The side panel, telling about the chosen table, the followed player or
	/// the final, in the rectangle `Rooms` gave it.
	private Control Side(Rect2 where)
	{
		var height = this.H;
		var shown = this.AsItStands();
		var holder = new Drawn { Position = where.Position, Size = where.Size, MouseFilter = MouseFilterEnum.Ignore };
		this._side = holder;
		// This key records the choice, so rebuilding for the same choice does not restart the
		// opening animation.
		var state = $"{this.State.Player}|{this.State.Table}|{this.State.Middle}";
		if (this.State.SideFor != state) // a new choice reopens the panel, but only once
		{
			this.State.SideFor = state;
			this.State.SideAt = Time.GetTicksMsec();
		}
		this._sideOpened = this.State.SideAt;
		holder.Paint = (on, s) =>
		{
			Kit.DrawPanel(on, new Rect2(Vector2.Zero, s), height, 0.11f);
			var pad = height * 0.04f;
			var wide = s.X - pad * 2;
			var y = pad + height * 0.04f;
			var label = Mathf.RoundToInt(height * 0.034f);
			var plain = Mathf.RoundToInt(height * 0.026f);
			var along = Words.Along(HorizontalAlignment.Left);
			void Line(string text, Font font, int size, Color colour, HorizontalAlignment align)
			{
				PatoqView.Write(on, font, text, size, colour, pad, wide, y, align);
				y += size * 1.55f;
			}
			// One side of a table: a face and name for each of its two, or one
			// when both chairs are the same player.
			void Chairs(KnotChair one, KnotChair other, bool won)
			{
				var face = height * 0.03f;
				// When both chairs of one side are the same player, one face is shown instead of
				// two.
				var seats = one.Account == other.Account && one.Name == other.Name
					? new[] { (one, 0) }
					: new[] { (one, 0), (other, 1) };
				foreach (var (chair, index) in seats)
				{
					var x = Words.Rtl ? s.X - pad - face - index * wide / 2 : pad + face + index * wide / 2;
					Look.DrawAvatar(on, new Vector2(x, y), face, Shown(chair.Name),
						FaceArt.Of(chair.HasFace ? chair.Face : Tiles.PortraitFor(chair.Name)), false);
					var left = Words.Rtl ? pad + (1 - index) * wide / 2 : x + face * 1.4f;
					PatoqView.Write(on, won ? Look.Bold : Look.Serif, Shown(chair.Name), plain, Tiles.Ink,
						left, wide / 2 - face * 2.6f, y + plain * 0.35f, along);
				}
				y += face * 2.6f;
			}

			if (this.State.Table is { } key)
			{
				Line(this.TableName(key.Item1, key.Item2), Look.Bold, label, Kit.PaperInk, along);
				if (!shown.TryGetValue(key, out var knot))
				{
					Line(Words.T("not drawn yet"), Look.Serif, plain, Tiles.InkSoft, along);
					return;
				}
				var wonIt = knot.State == "done";
				Line(wonIt ? Words.T("done") : knot.State == "playing" ? Words.T("being played") : Words.T("waiting"),
					Look.Serif, plain, Tiles.InkSoft, along);
				y += height * 0.02f;
				Chairs(knot.A1, knot.A2, wonIt);
				Line(knot.State == "waiting" ? "·" : Words.Digits($"{knot.A} : {knot.B}"), Look.Bold, label, Kit.PaperInk, HorizontalAlignment.Center);
				Chairs(knot.B1, knot.B2, false);
				if (wonIt)
				{
					if (knot.A1.Account == knot.A2.Account && knot.A1.Name == knot.A2.Name)
						Line(key.Item1 >= this.Rounds ? Words.T("{0} won it", Shown(knot.A1.Name)) : Words.T("{0} went through", Shown(knot.A1.Name)),
							Look.Serif, plain, Tiles.Ink, along);
					else
						Line(key.Item1 >= this.Rounds ? Words.T("{0} and {1} won it", Shown(knot.A1.Name), Shown(knot.A2.Name))
							: Words.T("{0} and {1} went through", Shown(knot.A1.Name), Shown(knot.A2.Name)), Look.Serif, plain, Tiles.Ink, along);
				}
				if (key.Item1 < this.Rounds)
					Line(Words.T("the two who win it go on to: {0}", this.TableName(key.Item1 + 1, (key.Item2 + 1) / 2)),
						Look.Serif, plain, Tiles.InkSoft, along);
				return;
			}

			if (this.RoadOf(shown) is { } who)
			{
				if (!this.State.Middle)
				{
					var seen = shown.Values.SelectMany(Four).FirstOrDefault(chair => Same(chair, who));
					// The face is smaller while the cup is live or the player has won, to leave
					// room for the prize rows.
					var standing = shown.TryGetValue((this.Rounds, 1), out var final) && Went(final, who)
							|| this.Bracket?.Head.State == "playing";
					var face = standing ? height * 0.058f : height * 0.075f;
					var champion = shown.TryGetValue((this.Rounds, 1), out var won) && Went(won, who);
					var knockedOut = shown.Values.Any(at => at.State == "done" && At(at, who) && !Went(at, who));
					var hopeful = !champion && !knockedOut && this.Bracket?.Head.State == "playing";
					var opened = (float)(Time.GetTicksMsec() - this._sideOpened) / 1000;
					if (champion)
					{
						// A glow behind the face, and a ribbon that drops in.
						for (var glow = 0; glow < 6; glow++)
							on.DrawCircle(new Vector2(s.X / 2, y + height * 0.07f + face), face * (2.1f - glow * 0.18f), new Color(1, 0.84f, 0.4f, 0.05f), true, -1, true);
						var span = Mathf.Min(s.X * 0.6f, height * 0.3f);
						var thick = height * 0.05f;
						var grown = Mathf.Clamp(opened / 0.6f, 0, 1);
						var left = (s.X - span) / 2;
						var top = pad * 0.5f - (1 - grown) * height * 0.03f;
						on.DrawColoredPolygon([
							new Vector2(left, top), new Vector2(left + span, top), new Vector2(left + span * 0.94f, top + thick / 2),
							new Vector2(left + span, top + thick), new Vector2(left, top + thick), new Vector2(left + span * 0.06f, top + thick / 2),
						], new Color(0.87f, 0.7f, 0.33f, grown));
						PatoqView.Write(on, Look.Bold, Words.T("Crowned"), Mathf.RoundToInt(height * 0.03f), new Color("3b2508") with { A = grown },
							left, span, top + thick * 0.72f, HorizontalAlignment.Center);
						y += height * 0.07f;
						CupsView.DrawCrownPiece(on, new Vector2(s.X / 2, y - face * 0.05f), face * 1.4f, grown);
						y += face * 0.25f;
					}
					// The player's own face — their picture when they have one,
					// a portrait picked by name otherwise.
					var portrait = seen.HasFace ? seen.Face : Tiles.PortraitFor(who.Item2);
					Look.DrawAvatar(on, new Vector2(s.X / 2, y + face), face, Shown(who.Item2), FaceArt.Of(portrait), false);
					if (champion)
						on.DrawArc(new Vector2(s.X / 2, y + face), face + 2, 0, Mathf.Tau, 64, new Color("f3d27a"), 4, true);
					y += face * 2 + height * 0.05f;
					Line(who.Item2 == CupCircle.Me ? Words.T("you") : Shown(who.Item2), Look.Bold, label, Kit.PaperInk, HorizontalAlignment.Center);
					if (champion || hopeful)
					{
						if (hopeful)
							Line(who.Item2 == CupCircle.Me ? Words.T("if you take the cup") : Words.T("if they take the cup"), Look.Bold, plain, Tiles.Gold, HorizontalAlignment.Center);
						y = this.Prizes(on, s, y, pad, champion, opened);
					}

					// Sparks falling down the panel when the cup is taken.
					if (champion)
						for (var at = 0; at < 7; at++)
						{
							var grown = (opened - at * 0.18f) / 2.2f;
							if (grown <= 0 || grown >= 1) continue;
							var spark = new Vector2(s.X * (0.08f + at * 0.13f), height * 0.02f + grown * height * 0.5f);
							Spark(on, spark, height * 0.008f, new Color("f3d27a") with { A = grown < 0.15f ? grown / 0.15f : 1 - grown });
						}
					// One line per round the player has sat at a table in.
					for (var round = 1; round <= this.Rounds; round++)
					{
						var theKnot = shown.Values.Where(knot => knot.Round == round && At(knot, who))
							.Cast<Knot?>().FirstOrDefault();
						// The rows stop at the first round where the player has no table.
						if (theKnot is not { } me) break;
						var (mark, colour) = me.State switch
						{
							"done" when Went(me, who) => (round == this.Rounds ? Words.T("won it") : Words.T("went through"),
								Night.Pick(new Color("2f6b2f"), new Color("7fcfa8"))),
							"done" => (Words.T("went out"), Tiles.RedInk),
							"playing" => (Words.T("being played"), Tiles.Ink),
							_ => (Words.T("waiting"), Tiles.Ink),
						};
						Line(Words.T("{0}: {1}", this.TableName(round, me.Number), mark), Look.Serif, plain, colour, along);
					}
					return;
				}
			}

			// The middle — the final.
			CupsView.DrawCrownPiece(on, new Vector2(s.X / 2, y + height * 0.05f), height * 0.16f, 1f);
			y += height * 0.15f;
			Line(this.RoundName(this.Rounds), Look.Bold, label, Kit.PaperInk, HorizontalAlignment.Center);
			if (!shown.TryGetValue((this.Rounds, 1), out var last))
			{
				Line(Words.T("not drawn yet"), Look.Serif, plain, Tiles.InkSoft, HorizontalAlignment.Center);
				return;
			}
			y += height * 0.02f;
			Chairs(last.A1, last.A2, last.State == "done");
			if (last.State == "done")
			{
				Line(Words.T("{0} and {1} won it", Shown(last.A1.Name), Shown(last.A2.Name)), Look.Serif, plain, Tiles.Ink, along);
				return;
			}
			Line(last.State == "waiting" ? "·" : Words.Digits($"{last.A} : {last.B}"), Look.Bold, label, Kit.PaperInk, HorizontalAlignment.Center);
			Chairs(last.B1, last.B2, false);
		};
		return holder;
	}
}
