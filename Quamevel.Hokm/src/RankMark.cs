using System;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>
/// Ladder steps are split into a group, which picks the name, colour, art and emblem, and a place
/// within that group, shown as pips or stars.
/// </summary>
public static class RankMark
{
	/// <summary>
	/// Six names, one for each group; this index range must match Colours, the six DrawSign cases
	/// and the "rank-1".."rank-6" art.
	/// </summary>
	public static readonly string[] Names = ["Footman", "Horseman", "Champion", "General", "Vizier", "King"];

	static readonly Color[] Colours =
	[
		new("8a6a45"), new("7d8b99"), new("a2552b"),
		Tiles.Cobalt, new("2e6e52"), new("c9962f"),
	];

	public static string Name(int step)
	{
		// Out-of-range steps are clamped to the ends of the ladder rather than throwing, so a
		// stale step still names a real rank.
		var (g, s) = LadderLines.Of(Mathf.Clamp(step, 0, LadderLines.Steps - 1));
		return Words.T("{0} {1}", Names[g], s);
	}

	public static string RankName(int step) => Words.T(Names[LadderLines.Of(Mathf.Clamp(step, 0, LadderLines.Steps - 1)).RankIndex]);

	public static string Said(RankSaid rank) => rank.Step is { } s ? Name(s) : Words.T("no rank yet");

	public static string AfterGame(RankSaid rank)
	{
		// With no current rank there is nothing to report, and the caller gets an empty string.
		if (rank.Step is not { } now)
			return string.Empty;
		if (rank.Was is not { } was)
			return Words.T("your first rank: {0}", Name(now));
		if (now > was)
			return Words.T("up from {0} to {1}", Name(was), Name(now));
		if (now < was)
			return Words.T("down from {0} to {1}", Name(was), Name(now));
		// The world place is only mentioned when the rank held steady; a rise or fall takes
		// precedence over it.
		return rank.Place is { } place ? Words.T("{0}, {1} in the world", Name(now), place) : Name(now);
	}

	// The painted mark nearly fills its circle. When star art is painted too, the stars stand on a ring just
	// outside the mark, so the room a mark needs above and below grows with them.
	const float PaintedSpan = 1.05f;
	const float StarWide = 0.74f, StarSpread = 0.66f, StarRing = 1.08f;
	/// <summary>
	/// The top room scales the radius by 1.47, which covers the star ring at 1.08 plus the height
	/// of a star.
	/// </summary>
	static readonly float StarReach = 1.47f;
	public static float Over(float r) => Stars ? r * StarReach : r;
	/// <summary>
	/// Without stars, the pips hang below the mark and need more room there (1.35r); with stars,
	/// the space below is nearly the bare mark.
	/// </summary>
	public static float Under(float r) => Stars ? r * 1.04f : r * 1.35f;
	/// <summary>
	/// Stars count as painted only when the first star is present; DrawStars measures every other
	/// star against that one.
	/// </summary>
	static bool Stars => Tiles.Ladder("star-1") is not null;

	static GradientTexture2D? _shadow;

	/// <summary>
	/// Built once on first use and shared by Halo and Draw, which tint it differently.
	/// </summary>
	static GradientTexture2D Shadow => _shadow ??= new()
	{
		Width = 256, Height = 256,
		Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new(0.5f, 0.5f), FillTo = new(1f, 0.5f),
		Gradient = new()
		{
			Colors = [Colors.White, new(1, 1, 1, 0.4f), new(1, 1, 1, 0f)],
			Offsets = [0.68f, 0.84f, 1f],
		},
	};

	public static void Halo(CanvasItem on, Vector2 centre, float r)
	{
		// The gradient stays opaque out to 0.68 of its radius, so dividing by 0.68 makes that
		// opaque core exactly r wide. For example, r = 34 gives reach 50.
		float reach = r / 0.68f;
		on.DrawTextureRect(Shadow, new(centre - new Vector2(reach, reach), reach * 2, reach * 2), false,
			Tiles.Gold with { A = 0.5f });
	}

	public static void Draw(CanvasItem on, Vector2 centre, float r, int? step, bool pips = true, bool dim = false)
	{
		var shade = dim ? new Color(1, 1, 1, 0.45f) : Colors.White;

		// Whatever the size, the mark sits on a round shadow dropped a little below its centre, black by
		// night and ink by day, and fainter when the mark is dimmed.
		float shadeR = r * 1.3f;
		// The shadow has radius 1.3r and its centre sits 0.1r below the mark's centre.
		on.DrawTextureRect(Shadow, new(centre + new Vector2(-shadeR, r * 0.1f - shadeR), shadeR * 2, shadeR * 2), false,
			(Night.On ? Colors.Black : Tiles.DayInk) with { A = dim ? 0.16f : 0.4f });

		(int Group, int Within)? peak = step is { } st ? LadderLines.Of(Mathf.Clamp(st, 0, LadderLines.Steps - 1)) : null;
		// Painted art is looked up by group, as "rank-1".."rank-6", or as "rank-none" when there
		// is no step. Only when that lookup fails is the hand-drawn mark used.
		if (Tiles.Ladder(peak is { } p ? "rank-" + (p.Group + 1) : "rank-none") is { } coat)
		{
			// The painted mark is drawn very nearly to its full size, so the pips sit free on the clear
			// ground around it rather than on the painted rim.
			float d = r * 2f * PaintedSpan;
			on.DrawTextureRect(coat, new(centre - new Vector2(d, d) / 2f, d, d), false, shade);
			if (peak is { } pk && pips)
			{
				if (Stars)
					DrawStars(on, centre, r, pk.Group, pk.Within, shade);
				else
					DrawPips(on, centre, r, pk.Within);
			}
			// The hand-drawn layers are skipped here, and so is the dim paper wash, so the painted
			// art is faded through the tint alone.
			return;
		}

		// Without painted art the mark is drawn by hand.
		if (step is not { } sl)
		{
			// With no rank, the hand-drawn mark is a neutral cream disc with a faint diamond and
			// carries no pips.
			on.DrawCircle(centre, r, Tiles.Cream, antialiased: true);
			on.DrawArc(centre, r * 0.8f, 0, Mathf.Tau, 48, Tiles.InkSoft with { A = 0.25f }, r * 0.14f, true);
			on.DrawArc(centre, r, 0, Mathf.Tau, 48, Tiles.Cobalt, Mathf.Max(1.5f, r * 0.07f), true);
			float s = r * 0.3f;
			on.DrawColoredPolygon(
			[
				centre + new Vector2(0, -s), centre + new Vector2(s * 0.75f, 0),
				centre + new Vector2(0, s), centre + new Vector2(-s * 0.75f, 0),
			], Tiles.Cobalt with { A = 0.5f });
			return;
		}

		var (group, within) = LadderLines.Of(Mathf.Clamp(sl, 0, LadderLines.Steps - 1));
		var colour = Colours[group];
		on.DrawCircle(centre, r, colour, antialiased: true);
		on.DrawCircle(centre, r * 0.82f, colour.Lightened(0.12f), antialiased: true);
		on.DrawArc(centre, r, 0, Mathf.Tau, 48, Tiles.Gold, Mathf.Max(1.5f, r * 0.09f), true);
		on.DrawArc(centre, r * 0.82f, 0, Mathf.Tau, 48, Tiles.Ink with { A = 0.25f }, 1f, true);

		// Group 5, the king, has a gold fill, so cream would not read against it and ink is used
		// instead.
		var sign = group == 5 ? Tiles.Ink : Tiles.Cream;
		DrawSign(on, group, centre, r * 0.55f, sign);
		if (pips)
			DrawPips(on, centre, r, within);

		if (dim) // a paper wash over a mark that is only shown faintly
			on.DrawCircle(centre, r * StarRing, PatoqView.Paper with { A = 0.55f }, antialiased: true);
	}

	static void DrawStars(CanvasItem on, Vector2 centre, float r, int rank, int within, Color tint)
	{
		// The first star sets the width; each rank's star is scaled against it, and the stars fan out
		// along the ring above the mark.
		int full = Tiles.Ladder("star-1").GetWidth();
		// The star art is picked per rank, and a missing star for this rank means no stars are
		// drawn at all.
		var art = Tiles.Ladder("star-" + (rank + 1));
		if (art is null)
			return;
		for (int i = 0; i < within; i++)
		{
			// The stars are centred on the top of the ring, spaced 0.66 radians apart. For
			// example, with within = 3 the angles are -0.66, 0 and 0.66.
			float a = (i - (within - 1) / 2f) * StarSpread;
			var mark = centre + new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * r * StarRing;
			// Widths are relative to star-1, so a larger drawing for a higher rank is drawn larger
			// by the same ratio.
			float w = r * StarWide * art.GetWidth() / full;
			float h = w * art.GetHeight() / art.GetWidth();
			on.DrawTextureRect(art, new(mark.X - w / 2, mark.Y - h / 2, w, h), false, tint);
		}
	}

	static void DrawPips(CanvasItem on, Vector2 centre, float r, int within)
	{
		float pr = r * 0.17f, gap = pr * 2.3f;
		// The pip row hangs just below the rim, with each pip's centre 0.9 of its own radius under
		// the circle's edge.
		float y = centre.Y + r + pr * 0.9f;
		for (int i = 0; i < within; i++)
		{
			// The row is centred horizontally: with within = 2, the pips sit at plus and minus
			// half a gap.
			float px = centre.X + (i - (within - 1) / 2f) * gap;
			var diamond = new Vector2[] { new(px, y - pr), new(px + pr * 0.75f, y), new(px, y + pr), new(px - pr * 0.75f, y) };
			on.DrawColoredPolygon(diamond, Tiles.Gold);
			on.DrawPolyline([.. diamond, diamond[0]], Tiles.Ink with { A = 0.55f }, 1f, true);
		}
	}

	// `Colours` is the mark's fill; the emblem itself paints in whatever leaves it legible against it.
	static void DrawSign(CanvasItem on, int rank, Vector2 c, float s, Color ink)
	{
		// The stroke never falls below 1.5 px, so small marks stay visible.
		float t = Mathf.Max(1.5f, s * 0.16f);
		switch (rank)
		{
			case 0: // footman – a spear
				on.DrawLine(c + new Vector2(0, s), c + new Vector2(0, -s * 0.35f), ink, t, true);
				on.DrawColoredPolygon([
					c + new Vector2(0, -s), c + new Vector2(s * 0.3f, -s * 0.4f),
					c + new Vector2(0, -s * 0.25f), c + new Vector2(-s * 0.3f, -s * 0.4f),
				], ink);
				on.DrawLine(c + new Vector2(-s * 0.3f, -s * 0.2f), c + new Vector2(s * 0.3f, -s * 0.2f), ink, t * 0.8f, true);
				break;
			case 1: // horseman – a stirrup
				on.DrawArc(c + new Vector2(0, s * 0.05f), s * 0.7f, (float)(Math.PI * 0.78), (float)(Math.PI * 2.22),
					24, ink, t * 1.6f, true);
				on.DrawLine(c + new Vector2(-s * 0.95f, s * 0.62f), c + new Vector2(-s * 0.45f, s * 0.62f), ink, t * 1.2f, true);
				on.DrawLine(c + new Vector2(s * 0.45f, s * 0.62f), c + new Vector2(s * 0.95f, s * 0.62f), ink, t * 1.2f, true);
				break;
			case 2: // champion – a rod with a horned head on it
				on.DrawLine(c + new Vector2(0, s), c + new Vector2(0, -s * 0.2f), ink, t * 1.2f, true);
				on.DrawCircle(c + new Vector2(0, s * 0.95f), t * 0.9f, ink, antialiased: true);
				var head = c + new Vector2(0, -s * 0.35f);
				on.DrawCircle(head, s * 0.36f, ink, antialiased: true);
				for (int side = -1; side <= 1; side += 2)
					on.DrawColoredPolygon(
					[
						head + new Vector2(side * s * 0.22f, -s * 0.12f),
						head + new Vector2(side * s * 0.62f, -s * 0.3f),
						head + new Vector2(side * s * 0.72f, -s * 0.68f),
						head + new Vector2(side * s * 0.5f, -s * 0.36f),
						head + new Vector2(side * s * 0.3f, -s * 0.3f),
					], ink);
				break;
			case 3: // general – a flag on a mast
				on.DrawLine(c + new Vector2(-s * 0.55f, s), c + new Vector2(-s * 0.55f, -s), ink, t, true);
				on.DrawColoredPolygon([
					c + new Vector2(-s * 0.5f, -s * 0.95f), c + new Vector2(s * 0.85f, -s * 0.55f), c + new Vector2(-s * 0.5f, -s * 0.1f),
				], ink);
				on.DrawCircle(c + new Vector2(-s * 0.55f, -s), t * 0.8f, ink, antialiased: true);
				break;
			case 4: // vizier – a book-case
				var b = new Rect2(c.X - s * 0.55f, c.Y - s * 0.7f, s * 1.1f, s * 1.4f);
				on.DrawRect(b, ink with { A = 0.9f });
				on.DrawLine(new(b.Position.X - s * 0.15f, b.Position.Y), new(b.End.X + s * 0.15f, b.Position.Y), ink, t * 1.4f, true);
				on.DrawLine(new(b.Position.X - s * 0.15f, b.End.Y), new(b.End.X + s * 0.15f, b.End.Y), ink, t * 1.4f, true);
				for (int i = 1; i <= 3; i++) // the three shelves inside it
				{
					float y = b.Position.Y + b.Size.Y * i / 4f;
					// The shelves are drawn in the vizier's own fill colour, so they read as gaps
					// cut into the ink case.
					on.DrawLine(new(b.Position.X + s * 0.18f, y), new(b.End.X - s * 0.18f, y), Colours[4], t * 0.6f, true);
				}
				break;
			// Any group beyond 4 falls through to the crown, which covers group 5.
			default: // king – a crown
				float w = s;
				var baseY = c.Y + s * 0.55f;
				var crown = new Vector2[]
				{
					new(c.X - w, baseY), new(c.X - w, c.Y - s * 0.45f), new(c.X - w * 0.5f, c.Y + s * 0.05f),
					new(c.X, c.Y - s * 0.8f), new(c.X + w * 0.5f, c.Y + s * 0.05f), new(c.X + w, c.Y - s * 0.45f),
					new(c.X + w, baseY),
				};
				on.DrawColoredPolygon(crown, ink);
				on.DrawCircle(new(c.X, c.Y - s * 0.8f), t * 0.9f, ink, antialiased: true);
				on.DrawCircle(new(c.X - w, c.Y - s * 0.45f), t * 0.7f, ink, antialiased: true);
				on.DrawCircle(new(c.X + w, c.Y - s * 0.45f), t * 0.7f, ink, antialiased: true);
				break;
		}
	}
}
