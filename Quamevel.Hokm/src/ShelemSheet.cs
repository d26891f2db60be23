/*
 * Shows the end of a hand as an overlay: a dimmed cover, a paper panel drawn by Paint, and buttons
 * below it. While the game goes on (Winner is null), a main button, a corner cross and a
 * left-button release on the overlay all lead to one Next signal. Once the game is over, "again"
 * (or "go to the tournament") and "the door" buttons take their place. The public properties are
 * read when the node enters the tree, so they must be set before it is added. _Process ages the
 * sheet so the bar and rows grow in, and it rebuilds the "again" button if Cup changes later.
 */
using System.Linq;
using Godot;
using Quamevel.Shelem.Core;

namespace Quamevel.Hokm;

/// <summary>
/// The end of a hand: the bid, the points taken against it, and each
/// side's score for the round and the game.
/// </summary>
public partial class ShelemSheet : Control
{
	/// <summary>The sheet was closed to go on.</summary>
	[Signal] public delegate void NextEventHandler();
	/// <summary>"Play again" was pressed.</summary>
	[Signal] public delegate void AgainEventHandler();
	/// <summary>"The door" was pressed.</summary>
	[Signal] public delegate void DoorEventHandler();
	/// <summary>"Go to the tournament" was pressed.</summary>
	[Signal] public delegate void CupsEventHandler();

	/// <summary>The game belongs to a tournament, and "again" leads back to it.</summary>
	public bool Cup { get; set; }
	/// <summary>What was said over the bout's final game.</summary>
	public string? CupSaid { get; set; }
	/// <summary>
	/// Team numbers index Round's Points, Delta and Scores, and the other side is taken as 1 -
	/// MyTeam, so teams are 0 and 1.
	/// </summary>
	public RoundResult Round { get; set; }
	public int MyTeam { get; set; }
	/// <summary>The winning team, only when the game is over.</summary>
	public int? Winner { get; set; }
	public int GameTo { get; set; }
	public string DeclarerName { get; set; } = string.Empty;
	public Texture2D? Mark { get; set; }
	/// <summary>
	/// The bar's full length; both the declarer's take and the bid are drawn as fractions of it.
	/// </summary>
	public int AllPoints { get; set; } = 165;
	public bool Online { get; set; }
	/// <summary>
	/// When set, the sheet grows taller by SayingRoom and the text shows once the rows have
	/// settled.
	/// </summary>
	public string? Saying { get; set; }
	/// <summary>
	/// Puts a seal at the head of the saying and indents the text past it.
	/// </summary>
	public bool Seal { get; set; }

	private static readonly Color Made = new("7fd18b");
	private static readonly Color Short = new("f07c6c");
	private static readonly Color Gold = new("c8962e");

	/// <summary>
	/// Null while the game goes on; only then is there no "again" button for _Process to rebuild.
	/// </summary>
	private Button? _again;
	private Drawn? _paper;
	/// <summary>
	/// Seconds since the sheet first processed; the bar, rows and saying are timed from it.
	/// </summary>
	private double _age;
	/// <summary>
	/// Keeps Next to a single emission when the button, the cross and a click all call Close.
	/// </summary>
	private bool _closed;
	/// <summary>
	/// Kept from _Ready so LayAgain can build the button again in the same place and size.
	/// </summary>
	private Vector2 _againAt;
	private Vector2 _button;
	private int _letters;
	/// <summary>
	/// The Cup value the current "again" button was built with.
	/// </summary>
	private bool _againForTheCup;

	/// <summary>
	/// Twelve percent of the viewport height, or nothing without a saying.
	/// </summary>
	private float SayingRoom(float h) => Saying is null ? 0 : h * 0.12f;

	public override void _Ready()
	{
		// Stop lets _GuiInput receive clicks on the overlay and keeps them from reaching what lies
		// beneath.
		MouseFilter = MouseFilterEnum.Stop;
		var h = GetViewportRect().Size.Y;
		var w = GetViewportRect().Size.X;

		// Ignore lets clicks fall through the cover to this control, where _GuiInput treats them
		// as a close.
		var cover = new ColorRect { Color = new Color(0, 0, 0, 0.45f), MouseFilter = MouseFilterEnum.Ignore };
		cover.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(cover);

		// A saying under the numbers makes the sheet taller.
		var size = new Vector2(h * 1.1f, h * 0.62f + SayingRoom(h));
		var at = new Vector2((w - size.X) / 2, (h - size.Y) / 2);

		// The paper stops clicks on itself, so only a click on the dimmed area around it closes
		// the sheet.
		_paper = new Drawn { Position = at, Size = size, MouseFilter = MouseFilterEnum.Stop,
			Paint = Paint };
		AddChild(_paper);

		var button = new Vector2(size.X * 0.34f, h * 0.075f);
		var letters = Mathf.RoundToInt(h * 0.032f);
		// The buttons' row sits one button height plus a small margin above the paper's bottom
		// edge.
		var y = at.Y + size.Y - button.Y - h * 0.035f;
		if (Winner is null)
		{
			// Online the sheet only closes, since the next round is not started from here.
			var next = Kit.Button(Online ? "close" : "next round", button, letters, Kit.Kind.Main);
			next.Position = new Vector2(at.X + (size.X - button.X) / 2, y);
			next.Pressed += Close;
			AddChild(next);
			// The cross in the corner closes the sheet too.
			var n = h * 0.06f;
			var cross = Tiles.RoundPiece("button", n, DrawCross);
			// The cross goes in the leading corner: on the left for right-to-left text, otherwise
			// on the right.
			cross.Position = new Vector2(Words.Rtl ? at.X + h * 0.02f : at.X + size.X - n - h * 0.02f,
				at.Y + h * 0.02f);
			cross.Pressed += Close;
			AddChild(cross);
		}
		else
		{
			// "Again" sits just left of centre and "the door" just right, leaving a gap of 0.03 of
			// the viewport height between them.
			_againAt = new Vector2(at.X + size.X / 2 - button.X - h * 0.015f, y);
			_button = button;
			_letters = letters;
			LayAgain();
			var door = Kit.Button("the door", button, letters, Kit.Kind.Plain);
			door.Position = new Vector2(at.X + size.X / 2 + h * 0.015f, y);
			door.Pressed += () => EmitSignal(SignalName.Door);
			AddChild(door);
		}
	}

	private void Close()
	{
		if (_closed) return;
		_closed = true;
		Sound.Play("tap");
		EmitSignal(SignalName.Next);
	}

	public override void _GuiInput(InputEvent @event)
	{
		// Only the release of the left button counts, and only before the game is over.
		if (Winner is null && @event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false })
		{
			AcceptEvent();
			Close();
		}
	}

	/// <summary>Two strokes, in ink.</summary>
	internal static void DrawCross(CanvasItem on, Vector2 size)
	{
		// Each stroke spans 40% of the piece's width through its centre, at least two pixels
		// thick.
		var r = size.X * 0.2f;
		var mid = size / 2;
		var width = Mathf.Max(2f, size.X * 0.08f);
		on.DrawLine(mid - new Vector2(r, r), mid + new Vector2(r, r), Tiles.Cream, width, true);
		on.DrawLine(mid + new Vector2(-r, r), mid + new Vector2(r, -r), Tiles.Cream, width, true);
	}

	/// <summary>Lays the "again" button, which leads to the tournament when there is a cup.</summary>
	private void LayAgain()
	{
		// The old button is freed so that only one stays when the label changes.
		_again?.QueueFree();
		_againForTheCup = Cup;
		_again = Kit.Button(Cup ? "go to the tournament" : "again", _button, _letters, Kit.Kind.Main);
		_again.Position = _againAt;
		_again.Pressed += () => EmitSignal(Cup ? SignalName.Cups : SignalName.Again);
		AddChild(_again);
	}

	/// <summary>The sheet redraws while its numbers grow in.</summary>
	public override void _Process(double delta)
	{
		_age += delta;
		// _again is only set once the game is over, so a cup that appears then relabels the
		// button.
		if (_again is not null && Cup != _againForTheCup) LayAgain();
		// Redrawing stops after two seconds; the bar has grown by 0.8 s and the saying appears
		// after 0.6 s.
		if (_age < 2) _paper!.QueueRedraw();
	}

	private void Paint(CanvasItem on, Vector2 size)
	{
		var h = GetViewportRect().Size.Y;
		Kit.DrawPanel(on, new Rect2(Vector2.Zero, size), h, 0.11f);
		var ink = Kit.PaperInk;
		var quiet = ink with { A = 0.7f };

		var side = Round.DeclarerTeam;
		var mine = side == MyTeam;
		// A finished game names the winner; otherwise a sweep reads "Shelem!", and failing that
		// the line says whether the declaring side made its bid.
		var topLine = Winner is { } won
			? Words.T(won == MyTeam ? "we won" : "they won")
			: Round.Sweep ? Words.T("Shelem!") : Words.T(Round.Made ? (mine ? "We made the bid" : "They made the bid")
				: mine ? "We fell short" : "They fell short");
		on.DrawString(Look.Bold, new Vector2(0, h * 0.08f), topLine, HorizontalAlignment.Center,
			size.X, Mathf.RoundToInt(h * 0.05f), Round.Made ? ink : Short);

		// Over the bout's last game, what was said is the whole reading
		// of it — it takes the line the bid would have.
		if (Winner is not null && CupSaid is { Length: > 0 } last)
		{
			var wide = size.X * 0.92f;
			on.DrawString(Look.Bold, new Vector2((size.X - wide) / 2, h * 0.125f), last,
				HorizontalAlignment.Center, wide, Look.Fits(Look.Bold, last, Mathf.RoundToInt(h * 0.028f), wide),
				ink);
		}
		else
		{
			var bid = Words.T("{0} bid {1}", DeclarerName, Words.N(Round.Bid));
			var size0 = Mathf.RoundToInt(h * 0.03f);
			var width = Look.Serif.GetStringSize(bid, HorizontalAlignment.Left, -1, size0).X;
			var markSize = Mark is null ? 0f : h * 0.045f;
			// The bid text and its mark, plus the gap between them, are centred together.
			var x = (size.X - width - markSize - (markSize > 0 ? h * 0.012f : 0)) / 2;
			if (Mark is { } mark)
			{
				// For right-to-left text the mark follows the text, so x moves past the mark only
				// for left-to-right text.
				var px = Words.Rtl ? x + width + h * 0.012f : x;
				// The mark's top is raised by 78% of its size so it sits on the text's baseline.
				on.DrawTextureRect(mark, new Rect2(px, h * 0.128f - markSize * 0.78f, markSize, markSize),
					false);
				if (!Words.Rtl) x += markSize + h * 0.012f;
			}
			on.DrawString(Look.Serif, new Vector2(x, h * 0.128f), bid, HorizontalAlignment.Left, -1,
				size0, ink);
		}

		// How many of the hand's points the declarer took, against the bid.
		var barLeft = size.X * 0.08f;
		var barRight = size.X * 0.92f;
		var barY = h * 0.165f;
		var barH = h * 0.03f;
		var bar = new Rect2(barLeft, barY, barRight - barLeft, barH);
		on.DrawRect(bar, ink with { A = 0.12f });
		// Grows from 0 to 1 over 0.8 s; at 0.4 s the fill is half of its final length.
		var grow = Mathf.Clamp((float)_age / 0.8f, 0, 1);
		var took = Round.Points[side];
		// Clamped, so a take above AllPoints fills the bar only once; for example, 120 of 165 at
		// full growth fills about 73%.
		var reached = Mathf.Clamp(took / (float)System.Math.Max(1, AllPoints), 0, 1) * grow;
		// For right-to-left text the fill grows from the bar's right end.
		var fill = new Rect2(Words.Rtl ? bar.End.X - bar.Size.X * reached : bar.Position.X,
			barY, bar.Size.X * reached, barH);
		on.DrawRect(fill, Round.Made ? Made : Short);
		on.DrawRect(bar, ink with { A = 0.5f }, false, Mathf.Max(1f, h * 0.002f));
		// The bid stands on the bar, so the reader sees by how much.
		var bid2 = (float)Round.Bid / System.Math.Max(1, AllPoints);
		var x2 = Words.Rtl ? bar.End.X - bar.Size.X * bid2 : bar.Position.X + bar.Size.X * bid2;
		on.DrawLine(new Vector2(x2, barY - h * 0.012f), new Vector2(x2, barY + barH + h * 0.012f),
			Gold, Mathf.Max(2f, h * 0.005f), true);
		var beat = Words.T(Round.Made ? "made {0} of {1}" : "only {0} of {1}", Words.N(took), Words.N(Round.Bid));
		on.DrawString(Look.Bold, new Vector2(0, barY + barH + h * 0.04f), beat, HorizontalAlignment.Center,
			size.X, Mathf.RoundToInt(h * 0.024f), Round.Made ? Made : Short);

		// The points, this round, and the game — and who asked for what.
		var small = Mathf.RoundToInt(h * 0.03f);
		var pointsWide = size.X * 0.24f;
		var columns = new[] { size.X * 0.44f, size.X * 0.64f, size.X * 0.84f };
		// The columns are mirrored for right-to-left text.
		if (Words.Rtl) columns = [.. columns.Select(column => size.X - column)];
		var cellWide = size.X * 0.2f;
		var head = h * 0.3f;
		var heads = new[] { "points", "this round", "the game" };
		for (var column = 0; column < 3; column++)
			on.DrawString(Look.Serif, new Vector2(columns[column] - cellWide / 2, head), Words.T(heads[column]),
				HorizontalAlignment.Center, cellWide, Mathf.RoundToInt(h * 0.024f),
				quiet);
		head += small * 1.6f;

		for (var row = 0; row < 2; row++)
		{
			// Row 0 fades in between 0.2 s and 0.4 s and row 1 between 0.4 s and 0.6 s; while row
			// 0 is still hidden, row 1 is too, hence the break.
			var appear = Mathf.Clamp((float)_age * 5 - row - 1, 0, 1);
			if (appear <= 0) break;
			var team = row == 0 ? MyTeam : 1 - MyTeam;
			var usFont = row == 0 ? Look.Bold : Look.Serif;
			var tint = (row == 0 ? ink : quiet) with { A = appear };
			var change = Round.Delta[team];
			// The declaring side's row also carries the hakem label.
			var name2 = Words.T(row == 0 ? "us" : "them") + (team == side ? " · " + Words.T("hakem") : string.Empty);
			on.DrawString(usFont, new Vector2(Words.Rtl ? size.X - barLeft - pointsWide : barLeft, head), name2,
				Words.Along(HorizontalAlignment.Left), pointsWide,
				small,
				tint);
			on.DrawString(usFont, new Vector2(columns[0] - cellWide / 2, head), Words.N(Round.Points[team]),
				HorizontalAlignment.Center, cellWide,
				small,
				tint);
			// A gain is green and a loss red; no change keeps the row's own tint.
			var changeTint = change > 0 ? Made with { A = appear } : change < 0 ? Short with { A = appear } : tint;
			on.DrawString(Look.Bold, new Vector2(columns[1] - cellWide / 2, head), Signed(change),
				HorizontalAlignment.Center, cellWide,
				small,
				changeTint);
			var sum = Round.Scores[team];
			// The minus sign is written outside the formatted number, which is given the absolute
			// value.
			var sumText = (sum < 0 ? "-" : string.Empty) + Words.N(System.Math.Abs(sum));
			on.DrawString(Look.Bold, new Vector2(columns[2] - cellWide / 2, head),
				sumText, HorizontalAlignment.Center,
				cellWide, small, tint);
			head += small * 1.7f;
		}

		var note = GameTo == 1 ? Words.T("one round decides it")
			: Words.T("first side to {0} takes the game", GameTo);
		on.DrawString(Look.Serif, new Vector2(0, head + small * 0.3f), note, HorizontalAlignment.Center,
			size.X, Mathf.RoundToInt(h * 0.024f), quiet);
		head += small * 1.2f;

		// The saying under the numbers, once they have settled —
		// with the seal at its head when there is one.
		if (Saying is { } said && _age * 5 > 3)
		{
			var marking = Seal ? h * 0.1f : 0f;
			var restingsize = Mathf.RoundToInt(h * 0.027f);
			var restings = head;
			if (Seal) ShelemSchool.DrawSeal(on, new Vector2(barLeft + marking * 0.45f, restings + marking * 0.4f),
				marking * 0.42f);
			// The text wraps within the paper's margins, less the seal's room, to at most three
			// lines.
			on.DrawMultilineString(Look.Serif, new Vector2(barLeft + marking, restings + restingsize),
				said, Words.Along(HorizontalAlignment.Left), size.X - barLeft * 2 - marking,
				restingsize, 3, ink);
		}
	}

	/// <summary>
	/// For example, 5 gives "+5", -3 gives "-3" and 0 gives "0" with no sign.
	/// </summary>
	private static string Signed(int number) =>
		(number > 0 ? "+" : number < 0 ? "-" : string.Empty) + Words.N(System.Math.Abs(number));
}
