using System.Linq;
using Godot;

namespace Quamevel.Hokm;

// The canned phrases, poured into the Hokm house. A phrase is heard on this phone, and during
// a trick it rides the round and is heard at every seat once the trick is taken. Lines of
// text and twelve picture reactions to hold while one is open.
public partial class Phrases : Control
{
	[Signal] public delegate void ChosenEventHandler(string token);

	// token -> the text it stands for.
	static readonly System.Collections.Generic.Dictionary<string, string> Sentences =
		new()
		{
			["nice"] = "well played", ["hurry"] = "hurry up", ["again"] = "again?",
			["sorry"] = "sorry", ["tea"] = "tea break?", ["gg"] = "GG",
			["quamevel-game"] = "Quamevel Game", ["quamevel-luck"] = "Quamevel luck",
			["quamevel-one"] = "Quamevel one", ["hello"] = "hello everyone",
			["thanks"] = "thank you", ["bravo"] = "hats off",
			["what-a-round"] = "what a round!", ["oh-no"] = "oh no",
			["good-luck"] = "good luck", ["well-fought"] = "well fought",
			["close"] = "that was close", ["bad-luck"] = "bad luck",
			["easy"] = "easy, easy", ["thinking"] = "let me think",
			["no-way"] = "no way", ["goodbye"] = "goodbye",
			["welcome"] = "welcome", ["cheers"] = "to your health",
			["moment"] = "one moment", ["kot-coming"] = "I smell a kot",
			["be-back"] = "we will be back", ["pure-luck"] = "pure luck",
			["master"] = "you are a master", ["yes"] = "yes!",
			["ouch"] = "ouch", ["no-hard-feelings"] = "no hard feelings",
			["next-ours"] = "the next round is ours", ["fun"] = "this is fun",
			["good-night"] = "good night",
		};

	static readonly System.Collections.Generic.Dictionary<string, string> Pictures =
		new()
		{
			["e-laugh"] = "😂", ["e-clap"] = "👏", ["e-cry"] = "😭", ["e-fire"] = "🔥",
			["e-love"] = "😍", ["e-cool"] = "😎", ["e-angry"] = "😡", ["e-think"] = "🤔",
			["e-shock"] = "😱", ["e-thumb"] = "👍", ["e-sleep"] = "😴", ["e-party"] = "🎉",
		};

	static readonly int Rows = 4;
	/// <summary>
	/// 464 wide (12*2 + 216*2 + 8) and 332 tall (24 + 56 + 12 + 4*44 + 3*6 + 6 + 40). Rows must be
	/// declared above this line, since static readonly fields initialize in textual order; the
	/// consts are compile-time.
	/// </summary>
	public static readonly Vector2 Extent =
		new(Edge * 2 + Column * 2 + 8, Edge * 2 + Face + 2 * Gap + Rows * Row + (Rows - 1) * Gap + Gap + Note);

	private const float Edge = 12, Column = 216, Row = 44, Gap = 6, Face = 56, Note = 40;
	private System.Collections.Generic.IReadOnlyList<string> _held;

	public static bool Knows(string token)
		=> Sentences.ContainsKey(token) || Pictures.ContainsKey(token);
	/// <summary>
	/// An unknown token yields an empty string rather than failing.
	/// </summary>
	public static string TextOf(string token)
		=> Sentences.TryGetValue(token, out string s) ? s
			: Pictures.TryGetValue(token, out string p) ? p : string.Empty;
	/// <summary>
	/// Looks up by displayed text, not token, scanning all twelve values.
	/// </summary>
	public static bool IsPicture(string text) => Pictures.ContainsValue(text);

	// A hand's lines, drawn at random.
	public static System.Collections.Generic.IReadOnlyList<string> Drawn()
		=> Quamevel.Hokm.Net.SayLines.Draw(System.Random.Shared);

	public override void _Ready()
	{
		Size = Extent;
		MouseFilter = MouseFilterEnum.Stop;
	}

	// Stand over the table with what the deal drew. Only the reactions a round allows are
	// touched, and only the six the space can carry of them.
	public void Hold(System.Collections.Generic.IReadOnlyList<string> held)
	{
		// The same tokens in the same order keep the existing buttons, so repeated calls with an
		// unchanged hand don't rebuild.
		if (_held != null && _held.SequenceEqual(held)) return;
		_held = held;
		// QueueFree removes the old children at the end of the frame, so they still count as
		// children until then.
		foreach (var n in GetChildren()) n.QueueFree();

		// Keeps the order of held and drops tokens that aren't pictures. Past six, the rest are
		// never shown.
		var faces = held.Where(Pictures.ContainsKey).Take(6).ToList();
		// The slot width always splits the row into six, whatever faces.Count is: (464 - 24 - 30)
		// / 6 ≈ 68.3.
		float slot = (Extent.X - Edge * 2 - (6 - 1) * Gap) / 6;
		for (int i = 0; i < faces.Count; i++)
			Stand(faces[i], Pictures[faces[i]], 28,
				new Rect2(Edge + i * (slot + Gap), Edge, slot, Face));
		// Past eight sentences, the rest are dropped; eight fill the Rows = 4 rows two per row.
		var sentences = held.Where(Sentences.ContainsKey).Take(8).ToList();
		float y = Edge + Face + 2 * Gap;
		for (int i = 0; i < sentences.Count; i++)
			Stand(sentences[i], Sentences[sentences[i]], 16,
				new Rect2(Edge + i % 2 * (Column + 8), y + i / 2 * (Row + Gap), Column, Row));
		var n2 = new Label()
		{
			Text = Words.T("Said while a trick is open, it is heard when the trick is taken."),
			Position = new Vector2(Edge, Extent.Y - Edge - Note + 6),
			Size = new Vector2(Extent.X - 2 * Edge, Note - 6),
			HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
			AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore,
		};
		n2.AddThemeFontOverride("font", Look.Serif); n2.AddThemeFontSizeOverride("font_size", 13);
		n2.AddThemeColorOverride("font_color", Tiles.InkSoft);
		AddChild(n2);
	}

	// One button for one token; pressing it emits Chosen with that token.
	private void Stand(string token, string text, int size, Rect2 where)
	{
		var b = Kit.Quiet(text, size);
		b.Position = where.Position; b.Size = where.Size;
		// Each lambda captures its own token, so every button reports the one it was built for.
		b.Pressed += () => EmitSignal(SignalName.Chosen, token);
		AddChild(b);
	}

	/// <summary>
	/// Draws the panel slip behind the buttons over the whole Size.
	/// </summary>
	public override void _Draw() => DrawStyleBox(Kit.Slip(14), new Rect2(Vector2.Zero, Size));
}
