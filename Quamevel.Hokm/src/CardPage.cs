/*
 * Shows a full-screen overlay with one card, or a card back alone, beside a panel of its lore
 * text, and removes itself when dismissed. _Ready sizes a face-down CardSlot and a drawn panel
 * from the viewport height, shrinks the lore text to fit, fades the page in and flips the card
 * when one is given. A left tap on the hourglass back turns it; any other tap, and any key press,
 * closes the page. The _closing flag, set once in Close, blocks repeat closes and any further
 * turns.
 */
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

public partial class CardPage: Control
{
	private readonly Card? _card;
	private readonly CardLore.Entry _entry;
	private readonly string _back;
	private bool _closing;
	/// <summary>
	/// Set only when the back carries sand, that is for "limited.hourglass"; otherwise null, and
	/// glass hit tests return false.
	/// </summary>
	private CardSlot _glass;
	/// <summary>
	/// Counts quarter turns; an odd count means the glass lies sideways.
	/// </summary>
	private int _turns;
	private Tween _turning;
	private readonly int _no;

	public CardPage(Card? card, CardLore.Entry entry, string back = null, int no = 0) { this._card = card; _entry = entry; _back = back; _no = no; }

	// A page for a card back alone, with no card face to flip.
	public static CardPage OfBack(string back, int z = 40, int no = 0)
		=> new(null, CardLore.BackOf(back, no), back, no) { ZIndex = z };

	public override void _Ready()
	{
		GoBack.On(this, () => { Close(); return true; });

		Position = Vector2.Zero;
		Size = GetViewportRect().Size;
		MouseFilter = MouseFilterEnum.Stop;
		var view = GetViewportRect().Size;
		var height = view.Y;
		var wide = new Vector2(height * 0.43f, height * 0.6f);
		var card = new Vector2(Mathf.Min(height * 0.78f, view.X * 0.5f), height * 0.44f);
		var gap = height * 0.05f;
		// Centres the slot, gap and panel as one row; at 1920x1080, wide.X is 464.4, card.X is
		// min(842.4, 960) = 842.4 and gap is 54, so x = 279.6.
		var x = (view.X - wide.X - gap - card.X) / 2;

		var side = new CardSlot
		{
			Card = _card.GetValueOrDefault(),
			FaceDown = true,
			Wears = _back,
			WearsNo = _no,
			Size = wide,
			Position = new Vector2(x, (height - wide.Y) / 2),
			MouseFilter = MouseFilterEnum.Ignore,
			Sand = _back == "limited.hourglass" ? new Hourglass.Sand() : null
		};
		AddChild(side);
		if (side.Sand != null)
		{
			_glass = side;
			// Draws the glass above the panel while it rotates.
			side.ZIndex = 1;
		}

		var drawn = new Drawn
		{
			Size = card,
			Position = new Vector2(x + wide.X + gap, (height - card.Y) / 2),
			MouseFilter = MouseFilterEnum.Ignore,
			Paint = Tiles.DrawPanel
		};
		AddChild(drawn);

		var text = card.X * 0.08f;
		var width = card.X - text * 2;
		var name = Quamevel.Hokm.Words.T(_entry.Name);
		if (Quamevel.Hokm.Words.Capitals && name.Length > 0)
			name = Quamevel.Hokm.Words.Capital(name);
		drawn.AddChild(Words(name, Look.Bold, Mathf.RoundToInt(height * 0.055f), Tiles.Ink, new Vector2(text, card.Y * 0.1f), width));
		// Jokers and back-only pages show the plain title; other cards add the house of their
		// suit.
		var title = _card is not { IsJoker: false } face
			? Quamevel.Hokm.Words.T(_entry.Title)
			: Quamevel.Hokm.Words.T("{0}  ·  house of {1}", _entry.Title, CardLore.House(face.Suit));
		drawn.AddChild(Words(title, Look.Serif, Mathf.RoundToInt(height * 0.028f), Tiles.InkSoft, new Vector2(text, card.Y * 0.1f + height * 0.075f), width));

		var line = Quamevel.Hokm.Words.T(_entry.Line);
		var at = new Vector2(text, card.Y * 0.1f + height * 0.14f);
		var ceiling = card.Y - at.Y - text * 0.6f;
		var size = Mathf.RoundToInt(height * 0.031f);
		var floorSize = Mathf.RoundToInt(size * 0.72f);
		// Lowers the size one step at a time until the wrapped text, with 10% spare, fits the
		// space left in the panel, stopping at 72% of the start; at height 1080 that is 33 down to
		// 24.
		while (size > floorSize && Look.Serif.GetMultilineStringSize(line, HorizontalAlignment.Left, width, size).Y * 1.1f > ceiling)
			size--;
		var words = Words(line, Look.Serif, size, Tiles.Ink, at, width, true);
		// Replaces the one-line height set by Words so the wrapped text gets the whole remaining
		// panel.
		words.Size = new Vector2(width, ceiling);
		drawn.AddChild(words);

		Modulate = new Color(1, 1, 1, 0);
		CreateTween().TweenProperty(this, "modulate", Colors.White, 0.15);
		side.Hop(delay: 0.5, rise: 0.6f);
		if (_card != null) side.Flip(delay: 0.45);
	}

	private static Label Words(string text, Font font, int size, Color colour, Vector2 at, float width, bool wrap = false)
	{
		var label = new Label
		{
			Text = text,
			AutowrapMode = wrap ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off,
			Position = at,
			Size = new Vector2(width, size * 1.4f),
			MouseFilter = MouseFilterEnum.Ignore,
			AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled
		};
		label.AddThemeFontOverride("font", font);
		label.AddThemeFontSizeOverride("font_size", size);
		label.AddThemeColorOverride("font_color", colour);
		return label;
	}

	public override void _Draw() => DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.05f, 0.04f, 0.02f, 0.55f));

	public override void _GuiInput(InputEvent @event)
	{
		// A hand cursor over the hourglass shows that it can be turned.
		if (@event is InputEventMouseMotion motion && _glass is not null)
			MouseDefaultCursorShape = OnTheGlass(motion.Position) ? CursorShape.PointingHand : CursorShape.Arrow;
		if (@event is InputEventMouseButton { Pressed: true } button)
		{
			// A left tap on the glass turns it; any other tap closes the page.
			if (button.ButtonIndex == MouseButton.Left && OnTheGlass(button.Position))
				TurnOver();
			else
				Close();
		}
		// Keeps the input from reaching the controls behind the page.
		AcceptEvent();
	}

	private bool OnTheGlass(Vector2 at)
	{
		var side = _glass;
		if (side == null) return false;
		var quarter = _turns % 2 == 1;
		// When sideways, the hit box swaps width and height around the slot's centre.
		var size = quarter ? new Vector2(side.Size.Y, side.Size.X) : side.Size;
		return new Rect2(side.Position + side.Size / 2 - size / 2, size).HasPoint(at);
	}

	// Each tap turns the glass a quarter further; a turn still in flight is cut short.
	private void TurnOver()
	{
		if (_closing || _glass is not { } side || !GodotObject.IsInstanceValid(side)) return;
		_turns++;
		// The target angle is absolute, _turns times a quarter turn, so a turn cut short still
		// ends square.
		_turning?.Kill();
		_turning = CreateTween();
		_turning.TweenProperty(side, "rotation", _turns * Mathf.Pi / 2, 0.4)
			.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		side.Hop(delay: 0.4, rise: 0.25f);
	}

	public override void _UnhandledKeyInput(InputEvent @event)
	{
		if (@event is InputEventKey { Pressed: true })
			Close();
	}

	private void Close()
	{
		if (_closing) return;
		_closing = true;
		var tween = CreateTween();
		tween.TweenProperty(this, "modulate", new Color(1, 1, 1, 0), 0.12);
		// The page frees itself only after the fade has finished.
		tween.TweenCallback(Callable.From(QueueFree));
	}
}
