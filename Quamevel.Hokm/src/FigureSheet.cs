using Quamevel.Hokm;
using Godot;

namespace Quamevel.Hokm
{
	/// <summary>
	/// Every pose a figure can be shown in, six to a row, each labelled with
	/// what it stands for, so the whole set can be checked in one shot.
	/// </summary>
	public partial class FigureSheet : Control
	{
		static readonly (string move, string said)[] Poses =
		{
			// moves at the table
			("", "resting"), ("thinking", "my turn"), ("playing", "plays a card"),
			("nod", "took the trick"), ("arms-up", "gave a kot"), ("head-in-hands", "took a kot"),
			("crowned", "made hakem"),
			// words
			("applause", "well played"), ("impatient", "hurry up"), ("that-was-mine", "that was mine"),
			("again", "again?"), ("sorry", "sorry"), ("tea", "tea break?"),
			// things thrown or given
			("slippered", "a slipper"), ("tomatoed", "a tomato"),
			("given-tea", "a tea"), ("flowered", "a flower"),
		};
		static readonly Color Ground = new Color("4a2f5c");
		static readonly Color Ink = new Color("f4ecd8");

		public override void _Ready()
		{
			// --head picks the head every figure on the sheet wears
			string head = "base";
			var f = Launch.Said;
			// The value is consumed with ++i, so it is never read as a flag itself.
			for (int i = 0; i < f.Length; i++) if (f[i] == "--head" && i + 1 < f.Length) head = f[++i];

			var screen = GetViewportRect().Size;
			// Seventeen poses at six to a row make three rows.
			int rows = Mathf.CeilToInt(Poses.Length / 6f);
			var cell = new Vector2(screen.X / 6f, (screen.Y - 30) / rows);
			// A figure takes 74% of the cell height, which leaves room for its label underneath.
			float size = cell.Y * 0.74f;

			for (int i = 0; i < Poses.Length; i++)
			{
				var (move, said) = Poses[i];
				// Rows start 20 px down. The cell height already holds back 30 px of the screen.
				var at = new Vector2(i % 6 * cell.X, 20 + i / 6 * cell.Y);
				var figure = new Figure();
				AddChild(figure);
				figure.Size = size;
				figure.Wear("heads", head);
				figure.Position = at + new Vector2((cell.X - size) / 2f, 0);
				// Processing is off so breathing and blinking cannot move a figure away from its
				// pose before the shot.
				figure.SetProcess(false);

				// settled at the end of the pass, except a card being played, caught mid-lift
				figure.Pose(move, move == "playing" ? 0.45f : 1f);

				// The label sits 2 px under the figure and is 22 px tall.
				AddChild(Look.Text(said, new Rect2(at.X, at.Y + size + 2, cell.X, 22), 14, Ink));
			}

			Shot.Take(this, f);
			// and a further shot for each --figures path
			for (int i = 0; i < f.Length; i++) if (f[i] == "--figures" && i + 1 < f.Length)
					Shot.Take(this, new[] { "--shot", f[i + 1], "--after", "1.5" });
		}

		public override void _Draw()
			=> DrawRect(new Rect2(Vector2.Zero, GetViewportRect().Size), Ground);
	}
}
