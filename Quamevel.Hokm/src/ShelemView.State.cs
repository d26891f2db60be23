/*
 * Holds the view state of a four-seat card table: arrays sized four for per-seat slots, plates,
 * marks and sayings, arrays sized two for piles, book counts and shown scores and tricks, and
 * card-keyed lookups for slots and landing. The helpers start a new table or leave, gather screen
 * rectangles of visible plates and buttons into _barred, list the card slots and draw the table
 * ring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Net;
using Quamevel.Shelem.Core;
using Godot;

namespace Quamevel.Hokm
{
	public partial class ShelemView : Control
	{
		private readonly CardSlot[] _earlySlots = new CardSlot[4];
		private readonly bool[] _earlyGoing = new bool[4];
		private readonly bool[] _earlyLanding = new bool[4];
		private readonly IReadOnlyList<WornCard>?[] _wornWarmed
			= new IReadOnlyList<WornCard>?[4];
		private int[] _bookMade = new int[2];
		private IReadOnlyList<string> _sayings = Phrases.Drawn();
		private readonly List<CardSlot>[] _piles = { new(), new() };
		private readonly List<(int Seat, Card Card)> _thisTrick = new(4);
		private List<(int Player, Card Card)> _lastTrick = new();
		private readonly Dictionary<(int, int), (Vector2? At, int Quarters)> _kept = new();
		private readonly Dictionary<(int Seat, int Value), Vector2> _lain = new();
		private readonly List<Rect2> _barred = new();
		private ulong _barredAt = ulong.MaxValue;
		private readonly Dictionary<Card, CardSlot> _runSlots = new();
		private readonly List<Card> _runOrder = new();
		private readonly List<(int Team, Card Card)> _taken = new();
		private readonly Dictionary<Card, ulong> _landsAt = new();
		private readonly HashSet<Card> _straight = new();
		private readonly Dictionary<Card, CardSlot> _mine = new();
		private readonly List<CardSlot>[] _theirs
			= Enumerable.Range(0, 4).Select(_ => new List<CardSlot>()).ToArray();
		private readonly List<CardSlot> _widow = new(), _laid = new(), _trick = new();
		private readonly SeatPlate[] _plates = new SeatPlate[4];
		private readonly Drawn[] _marks = new Drawn[4];
		private readonly string?[] _said = new string?[4];
		private readonly List<RoundResult> _rounds = new();
		private readonly int[] _shownScores = new int[2];
		private readonly int[] _shownTricks = new int[2];
		private readonly HashSet<Card> _layingDown = new();
		private string _place = "tile";
		private readonly List<Card> _arrived = new();

		internal static readonly (float, float)[] Knock =
		{
			(0f, 12f), (-7f, -8f), (6f, 5f), (-4f, -3f), (2f, 2f), (-1f, -1f),
		};

		private static readonly Color PlaqueDark = new(0.36f, 0.22f, 0.05f, 1f);
		private static readonly Color PlaqueGold = new(0.86f, 0.65f, 0.2f, 1f);
		private static readonly Color PlaqueLight = new(0.98f, 0.87f, 0.52f, 1f);
		private static readonly Color PlaqueField = new(0.95f, 0.82f, 0.5f, 1f);
		private static readonly Color PlaqueEnamel = new(0.09f, 0.55f, 0.55f, 1f);
		private static readonly Color PlaqueInk = new(0.45f, 0.08f, 0.06f, 1f);

		private static readonly string[] Houses = { "Fereydun", "Tur", "Iraj", "Salm" };

		private string BothNames(int first, int second)
			=> Words.T("{0} and {1}", new object[] { _table.NameOf(first), _table.NameOf(second) });

		/// <summary>
		/// Asks the table for another game; with none it leaves through ToTheDoor, otherwise it
		/// stores the result in Next before reloading the scene, which rebuilds this view.
		/// </summary>
		private void PlayAgain()
		{
			var again = _table.Again();
			if (again == null)
			{
				ToTheDoor();
				return;
			}
			Next = again;
			GetTree().ReloadCurrentScene();
		}

		/// <summary>
		/// Walks the node tree recursively. The _cards subtree and any hidden CanvasItem are
		/// skipped along with their children. Seat plates, buttons and hokm plates are barred whole
		/// without descending, and every other node is descended into.
		/// </summary>
		private void BarUnder(Node from, ref Barring barring)
		{
			foreach (var child in from.GetChildren())
			{
				if (ReferenceEquals(child, _cards))
					continue;
				if (child is CanvasItem item && !item.Visible)
					continue;
				if (child is SeatPlate or BaseButton or HokmPlate)
					Bar((Control)child, ref barring);
				else
					BarUnder(child, ref barring);
			}
		}

		/// <summary>
		/// Nodes that are freed, queued for deletion or not visible in the tree add nothing.
		/// </summary>
		private void Bar(Control thing, ref Barring barring)
		{
			if (!IsInstanceValid(thing) || thing.IsQueuedForDeletion() || !thing.IsVisibleInTree())
				return;
			// Maps all four corners through barring.into and the global transform and grows a rect
			// around them, so a rotated control still gets an axis-aligned box; a 100x40 control
			// turned 90 degrees gives a 40x100 box.
			var into = barring.into * thing.GetGlobalTransform();
			var box = new Rect2(into * Vector2.Zero, Vector2.Zero)
				.Expand(into * new Vector2(thing.Size.X, 0f))
				.Expand(into * thing.Size)
				.Expand(into * new Vector2(0f, thing.Size.Y));
			if (thing is SeatPlate)
				box = _layout.PlateDrawn(box);
			// Drops boxes with no area and boxes larger than barring.most; with most at 10000, a
			// 200x60 box (12000) is dropped.
			if (box.Size.X <= 0f || box.Size.Y <= 0f || box.Size.X * box.Size.Y > barring.most)
				return;
			_barred.Add(box);
		}

		/// <summary>
		/// Lists only direct CardSlot children of _cards, which must already be set.
		/// </summary>
		private IEnumerable<CardSlot> Slots() => _cards!.GetChildren().OfType<CardSlot>();

		/// <summary>
		/// Fills the whole size rect using the current _place, which starts as "tile".
		/// </summary>
		private void DrawTheRing(CanvasItem canvas, Vector2 size)
			=> Tables.DrawRing(canvas, _place, new Rect2(Vector2.Zero, size), null, null, true,
				Tables.NoOnTheTable(_place));
	}
}
