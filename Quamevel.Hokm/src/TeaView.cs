using System;
using System.Linq;
using Quamevel.Hokm.Core;
using Godot;

namespace Quamevel.Hokm;

public partial class TeaView : Control
{
    private readonly WiredTable _source;
    private readonly Func<TableLayout> _layout;

    private int _poured;
    private int _chapter;
    private string? _trouble;
    private double _troubleLeft;
    private Rect2 _enough;   // where "no more story" sits, if it is showing
    private Rect2 _board;    // the whole dish, where it has been carried to
    private Vector2 _moved;  // how far it has been dragged from where the host put it

    private const string Closing = "And now, back to the table.";

    /// A launch may ask for tea on its own, once, with `--ask-tea`.
    private bool _askOnItsOwn = Launch.Said.Contains("--ask-tea");

    /// A launch may move the board by an offset in viewport pixels, `--tea-moved x,y`.
    private static Vector2 MovedForAPicture()
    {
        int at = Array.IndexOf(Launch.Said, "--tea-moved");
        if (at < 0 || at + 1 >= Launch.Said.Length) return Vector2.Zero;

        string[] part = Launch.Said[at + 1].Split(',');
        return part.Length == 2 && float.TryParse(part[0], out float x) && float.TryParse(part[1], out float y)
            ? new Vector2(x, y)
            : Vector2.Zero;
    }

    public TeaView(WiredTable source, Func<TableLayout> layout)
    {
        _source = source;
        _layout = layout;
        _poured = source.TeaPoured;
        _moved = MovedForAPicture();

        /// The hit tests are made in _Input, so the mount itself ignores the mouse
        /// and an empty board never shadows what lies under it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        /// A mount is not a Control laid out by a parent but one handed straight to
        /// the viewport, so it owns its own full-screen frame.
        Position = Vector2.Zero;
        Size     = GetViewportRect().Size;

        /// A new pour starts the next chapter, when there is a break and the story is told.
        if (_source.TeaPoured != _poured)
        {
            _poured  = _source.TeaPoured;
            _chapter = 0;
            // A pour with no asker, or with the story stopped, leaves _chapter at 0 and shows the
            // plain side message instead.
            if (_source.TeaAsker.HasValue && Session.TellsTheStory)
            {
                // Chapters run 1 to Chapters.Length and wrap, so with seven chapters a stored 7
                // gives 7 % 7 + 1 = 1 and a stored 0 gives 1. Zero stays reserved for "no story
                // showing".
                _chapter = Session.TeaChapter % Chapters.Length + 1;
                // Kept on the session rather than here, so the next break goes on from this
                // chapter even if this view is rebuilt.
                Session.TeaChapter = _chapter;
            }
        }

        // Cleared before asking, so a launch flag asks for tea at most once, and only when the
        // table allows it.
        if (_askOnItsOwn && _source.MayAskForTea)
        {
            _askOnItsOwn = false;
            _source.AskForTea();
        }

        if (_source.TeaTrouble != _trouble)
        {
            _trouble     = _source.TeaTrouble;
            // A new trouble message is shown for three and a half seconds; a cleared one hides at
            // once.
            _troubleLeft = _trouble == null ? 0 : 3.5;
        }
        else if (_troubleLeft > 0) _troubleLeft -= delta;

        /// With no break standing there is no board to hold.
        if (!_source.TeaAsker.HasValue)
        {
            // Drops a hold that was in progress when the break ended, so a later motion cannot
            // move a board that is gone.
            _held = false;
        }

        QueueRedraw();
    }

    // --------------------------------------------- carrying the board about -----

    private bool _held;       // the hand is down on the board itself
    private bool _carried;    // it has travelled far enough to have been carried
    private Vector2 _heldAt;  // where, so the still and the trail can be told apart
    private Vector2 _heldFrom;

    public override void _Input(InputEvent @event)
    {
        Vector2? point;
        bool? down;

        if (@event is InputEventMouseButton button)
        {
            if (button.ButtonIndex != MouseButton.Left) return;
            point = button.Position;
            down = button.Pressed;
        }
        else if (@event is InputEventScreenTouch touch)
        {
            point = touch.Position;
            down = touch.Pressed;
        }
        else if (@event is InputEventMouseMotion motion)
        {
            /// A motion that no longer reports the left button while held is a
            /// release that was missed.
            if (_held && !motion.ButtonMask.HasFlag(MouseButtonMask.Left)) { _held = false; return; }

            if (!_held) return;

            point = motion.Position;
            down = null;
        }
        else if (@event is InputEventScreenDrag drag)
        {
            if (!_held) return;
            point = drag.Position;
            down = null;
        }
        else return;
        Vector2 p = (Vector2)point;

        // Hit tests compare against _board and _enough, which are in this control's local space,
        // while Covered works in the event's viewport position.
        Vector2 local = GetGlobalTransform().AffineInverse() * p;

        if (down == true)
        {
            // The press is taken only on the drawn board, only during a break, and only when no
            // control with a higher ZIndex stops the mouse there.
            if (!_source.TeaAsker.HasValue || !_board.HasPoint(local) || Covered(p)) return;
            // The hold keeps both the press point and the offset at that moment, so dragging sets
            // the offset from the start of the hold and errors never add up over many motions.
            Vector2 at = local, from = _moved;
            _held = true;
            _carried = false;
            _heldAt = at;
            _heldFrom = from;
            GetViewport().SetInputAsHandled();
        }
        else if (_held)
        {
            /// Handled even off the dish - a release anywhere ends the carrying.
            GetViewport().SetInputAsHandled();

            if (down == null)
            {
                /// A still hold moves nothing until it has travelled eight pixels.
                if (!_carried && local.DistanceTo(_heldAt) < 8) return;
                _carried = true;
                // Dragging 30 pixels right from an offset of (10, 0) gives (40, 0); _Draw then
                // clamps it to keep the board on screen.
                _moved = _heldFrom + (local - _heldAt);
                return;
            }

            _held = false;

            /// A release that has not carried the board and lands on "no more story"
            /// ends the story.
            if (_carried || !_enough.HasArea() || !_enough.Grow(8).HasPoint(local)) return;

            Session.TellsTheStory = false;
            // The chapter goes at once so the next draw shows the plain message without waiting
            // for a new pour.
            _chapter = 0;
        }
    }

    /// Whether a control drawn above this one takes the press at that point.
    private bool Covered(Vector2 point)
    {
        return GetParent().GetChildren().OfType<Control>().Any(over =>
            over != this && over.ZIndex > ZIndex && Takes(over, point));
    }

    /// A control takes the press where it stops the mouse, or where a child of it does.
    private static bool Takes(Control control, Vector2 point)
    {
        if (!control.Visible) return false;
        // Only Stop counts as taking the press; Pass and Ignore controls let it through. Hidden
        // controls and everything beneath them are skipped.
        if (control.MouseFilter == Control.MouseFilterEnum.Stop && control.GetGlobalRect().HasPoint(point)) return true;
        return control.GetChildren().OfType<Control>().Any(child => Takes(child, point));
    }

    public override void _Draw()
    {
        // Cleared on every draw so a board or link that is no longer drawn can never be hit.
        _enough = new Rect2();
        _board  = new Rect2();

        // Nothing is drawn while tea has no length per break.
        if (_source.TeaEach <= 0) return;

        Seat me = _source.View.Me;
        TableLayout layout = _layout();

        if (_source.TeaAsked is Seat asked)
            DrawBubble(layout, TableLayout.PlaceFromMe(asked, me, _source.View.Direction), Words.T("asked for tea"));

        if (_source.TeaAsker is Seat teaAsker)
        {
            DrawBreak(layout, me, teaAsker);
            return;
        }

        if (_troubleLeft > 0 && _trouble is string trouble)
            DrawBubble(layout, 0, Words.T(trouble));
    }

    /// The dish, with what is in it, and the people out at the rim of the table.
    private void DrawBreak(TableLayout layout, Seat me, Seat asker)
    {
        // The length is held at one second or more so the reading slices below never divide by
        // zero.
        double length    = Math.Max(1, _source.TeaLength), left = _source.TeaLeft;
        double elapsed   = length - left;

        /// The people walk out from the table centre over the first second, easing out.
        float travel = Mathf.Clamp((float)elapsed / 1.0f, 0, 1);
        // Ease-out: at half a second travel is 0.5 and eased is 0.75.
        float eased  = 1 - (1 - travel) * (1 - travel);
        for (int place = 0; place < 4; place++)
        {
            Rect2 plate = layout.Plate(place);

            Vector2 rim;
            if (TableLayout.Corners)
            {
                // In the corner layout a plate left of centre sends its figure out to the right,
                // and one right of centre to the left.
                bool right = plate.GetCenter().X < layout.Width / 2;
                rim = new Vector2(right ? plate.End.X + layout.Height * 0.045f : plate.Position.X - layout.Height * 0.045f,
                                  plate.GetCenter().Y);
            }
            else rim = (place == 0 || place == 2)
                ? new Vector2(plate.End.X + layout.Height * 0.045f, plate.GetCenter().Y)
                : new Vector2(plate.GetCenter().X, plate.End.Y + layout.Height * 0.03f);

            Throwables.Draw(this, "tea", "face", layout.TableCentre.Lerp(rim, eased), layout.Height * 0.075f);
        }

        int size = FontSize(layout);

        Rect2 panel = new();
        Texture2D? chapter = _chapter > 0 ? Tiles.Chapter(_chapter) : null;
        float pad = layout.Height * 0.008f;

        /// The chapter's picture stands below the top clear, the dish above the player's cards.
        float roof = layout.TopClear + layout.Height * 0.02f;
        // A hand of zero cards is measured as one so the floor still sits above where a card would
        // be.
        float floor = layout.MyCard(0, Math.Max(1, _source.View.Hand.Count)).Position.Y - layout.Height * 0.015f;

        string words;
        Rect2 paged;

        if (_chapter > 0)
        {
            /// Read line by line over the break, the closing line in its last fifth.
            int reading = Math.Min(4, (int)(elapsed / (length / 5)));
            words = Words.T(reading < 4 ? Chapters[_chapter - 1][reading] : Closing);

            float wide = Godot.Mathf.Min(layout.Height * 0.42f * 1.5f, layout.Width * 0.62f);

            float Tall(string line) => (Look.Serif.GetMultilineStringSize(Words.T(line),
                HorizontalAlignment.Left, wide - size * 1.6f, size,
                -1, TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound)).Y;

            /// Measured from the tallest line the chapter will have to show.
            float reads = Chapters[_chapter - 1].Append(Closing).Max(Tall) + size * 3.1f;

            // The picture keeps a 3:2 shape and shrinks its height until the tallest line of text
            // still fits between it and the floor.
            float jwide = Mathf.Min(wide / 1.5f, floor - roof - reads - layout.Height * 0.012f);

            wide = jwide * 1.5f;
            panel = new Rect2(new Vector2(layout.Width / 2 - wide / 2, roof), wide, jwide);

            // The text plate is never narrower than the picture above it.
            float page = Mathf.Max(wide, Mathf.Min(layout.Width * 0.5f, layout.Height * 0.9f));

            float reading_height = Look.Serif.GetMultilineStringSize(words,
                HorizontalAlignment.Left, page - size * 1.6f, size,
                -1, TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).Y;

            // Grown again if the line shown now, on the wider page, is taller than the measure
            // taken at the picture's width.
            reads = Mathf.Max(reads, reading_height + size * 3.1f);

            paged = new Rect2(layout.Width / 2 - page / 2, panel.End.Y + layout.Height * 0.012f, page, reads);
        }
        else
        {
            words = Words.T(Seats.TeamOf(asker) == Seats.TeamOf(me)
                ? "Tea for our side. The table rests."
                : "Tea for their side. The table rests.");

            float wide = Godot.Mathf.Min(layout.Height * 0.62f, layout.Width * 0.5f);
            float reading_height = Look.Serif.GetMultilineStringSize(words,
                HorizontalAlignment.Left, wide - size * 1.6f, size,
                -1, TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).Y;

            paged = new Rect2(layout.TableCentre - new Vector2(wide / 2, reading_height / 2 + size * 1.5f), wide,
                reading_height + size * 3.1f);
        }

        /// The whole board is kept on screen however far it is carried.
        Rect2 whole = chapter is null ? paged : paged.Merge(panel.Grow(pad));
        // Each bound is pinned through zero, so a board too large for the safe area can still rest
        // where the host put it instead of the clamp range inverting.
        _moved = new Vector2(
            Mathf.Clamp(_moved.X, Mathf.Min(0f, layout.Safe - whole.Position.X), Mathf.Max(0f, Size.X - layout.Safe - whole.End.X)),
            Mathf.Clamp(_moved.Y, Mathf.Min(0f, layout.Safe - whole.Position.Y), Mathf.Max(0f, Size.Y - layout.Safe - whole.End.Y)));
        // Stored in local space for the hit test in _Input.
        _board = new Rect2(whole.Position + _moved, whole.Size);

        paged.Position += _moved;
        panel.Position += _moved;

        if (chapter is { })
        {
            StyleBoxFlat plaque = new()
            {
                BgColor = Tiles.DayCobalt,
                ShadowColor = new Color(0, 0, 0, 0.45f),
                ShadowSize = 16,
            };
            DrawStyleBox(plaque, panel.Grow(pad));
            DrawTextureRect(chapter, panel, false);
        }

        DrawPlate(paged, words, size);
        int pagination = Mathf.RoundToInt(size * 0.72f);
        float tickBase = paged.End.Y - size * 0.55f;
        // Whole seconds, as minutes and two-digit seconds: 75.9 seconds left reads 1:15.
        string leftText = Words.Digits($"{(int)(left) / 60}:{(int)(left) % 60:00}");
        DrawString(Look.Bold, new Vector2(paged.Position.X, tickBase),
            leftText, HorizontalAlignment.Right, paged.Size.X - size * 0.8f, pagination, Tiles.InkSoft);

        if (_chapter > 0)
            _enough = Link(Words.T("no more story"), paged.Position.X + size * 0.8f, tickBase, pagination, Tiles.RedInk);
    }

    /// The underlined "no more story" line, and where it may be pressed.
    private Rect2 Link(string words, float x, float baseline, int size, Color colour)
    {
        float wide = Look.Serif.GetStringSize(words, HorizontalAlignment.Left, -1, size).X;
        DrawString(Look.Serif, new Vector2(x, baseline), words,
            HorizontalAlignment.Left, -1, size, colour);
        DrawLine(new Vector2(x, baseline + size * 0.15f), new Vector2(x + wide, baseline + size * 0.15f),
            new Color(colour, 0.6f), 1);
        // The hit box spans from a full size above the baseline to 0.3 of a size below it, taking
        // in the underline.
        return new Rect2(x, baseline - size, wide, size * 1.3f);
    }

    private void DrawBubble(TableLayout layout, int place, string text)
    {
        if (TableLayout.Corners)
        {
            (Rect2 rect, float size, bool up) = layout.Said(place, SeatPlate.SaidPlate(text, layout.SaidSize));
            SeatPlate.DrawSaid(this, rect, size, up, text, layout.SaidSize, 1f);
            return;
        }

        int size2 = Mathf.RoundToInt(FontSize(layout) * 0.8f);
        float wide = Look.Serif.GetStringSize(text, HorizontalAlignment.Left, -1, size2).X + size2 * 1.6f;
        Rect2 seat = layout.Plate(place);

        Vector2 at = place switch
        {
            0 => new Vector2(seat.GetCenter().X - wide / 2, seat.Position.Y - size2 * 2.4f),       // above the plate
            2 => new Vector2(seat.GetCenter().X - wide / 2, seat.End.Y + size2 * 0.6f),            // below the plate
            1 => new Vector2(seat.Position.X - wide - size2 * 0.4f, seat.GetCenter().Y - size2),   // to its left
            _ => new Vector2(seat.End.X + size2 * 0.4f, seat.GetCenter().Y - size2),               // to its right
        };

        // Bubbles stay a text size further inside than the layout's safe margin.
        float safe = layout.Safe + size2;
        at = new Vector2(Mathf.Clamp(at.X, safe, Size.X - safe - wide),
                         Mathf.Clamp(at.Y, safe, Size.Y - safe - size2 * 2));
        Rect2 pane = new(at, wide, size2 * 2);

        StyleBoxFlat glass = new()
        {
            BgColor = Tiles.Plaque,
            BorderColor = Tiles.Cobalt,
            AntiAliasing = true,
        };
        glass.SetBorderWidthAll(2);
        glass.SetCornerRadiusAll(Mathf.RoundToInt(size2 * 0.5f));
        DrawStyleBox(glass, pane);
        DrawString(Look.Serif, new Vector2(pane.Position.X, pane.Position.Y + size2 * 1.35f),
            text, HorizontalAlignment.Center, pane.Size.X, size2, Tiles.Ink);
    }

    /// The plaque for the break's words. `box` is the plaque itself; the words are
    /// laid down inside it, padded from its edges.
    private void DrawPlate(Rect2 box, string text, int size)
    {
        StyleBoxFlat glass = new()
        {
            BgColor = Tiles.Plaque,
            BorderColor = Tiles.Cobalt,
            ShadowColor = new Color(0, 0, 0, 0.35f),
            ShadowSize = 10,
            ShadowOffset = new Vector2(0, 4),
            AntiAliasing = true,
        };
        glass.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(size * 0.12f)));
        glass.SetCornerRadiusAll(Mathf.RoundToInt(size * 0.5f));
        DrawStyleBox(glass, box);

        float inner = size * 0.8f;
        DrawMultilineString(Look.Serif,
            new Vector2(box.Position.X + inner, box.Position.Y + inner + size * 0.9f),
            text, Words.Along(HorizontalAlignment.Left), box.Size.X - inner * 2, size,
            -1, Tiles.Ink);
    }

    /// The text size the break and every bubble use.
    private static int FontSize(TableLayout layout) => Mathf.RoundToInt(layout.Height * 0.028f);

    /// The tales told over the breaks, one chapter a break, in turn.
    private static readonly string[][] Chapters =
    {
        new[]
        {
            "In those days Zahhak sat on the throne of Iran, and two snakes grew from his shoulders.",
            "He dreamed that a boy called Fereydun would one day bring him down, and he sent his men to find him.",
            "The boy's mother, Faranak, carried him to a meadow where a wonderful cow named Barmayeh grazed.",
            "The cow fed him, and the child grew strong where no soldier thought to look.",
        },
        new[]
        {
            "Kaveh was a blacksmith, and Zahhak's men had taken his sons away one after another.",
            "When they came for the last one, Kaveh walked into the palace and shouted in front of the whole court.",
            "Outside, he tied his leather apron to a spear, and the whole city followed it to Fereydun.",
            "That apron became the banner of Iran, and the star on the back of these cards is its star.",
        },
        new[]
        {
            "Fereydun rode to the tyrant's city with an ox-headed mace his smiths had made for him.",
            "He took the palace and set free the two sisters Zahhak kept there, Shahrnaz and Arnavaz.",
            "He raised the mace over Zahhak, but Sorush came to him and said: do not strike, bind him.",
            "So he chained him deep inside Mount Damavand, and sat on the throne himself.",
        },
        new[]
        {
            "Fereydun had three sons, and before he divided the world he wanted to know them.",
            "He came at them on the road as a dragon, breathing fire.",
            "Salm, the eldest, turned back. Tur, the second, charged at it.",
            "Iraj stood his ground and said: we are the sons of Fereydun, stand aside. That day their father named them.",
        },
        new[]
        {
            "When the old king grew tired, he divided the world among his sons.",
            "Rum in the west went to Salm, and Turan in the east went to Tur.",
            "And Iran, the heart of the world, went to Iraj the youngest, with his father's own crown.",
            "Look at the table: Rum on the left, Turan past the river on the right, and Iran in the quiet middle where the cards fall.",
        },
        new[]
        {
            "Salm and Tur could not bear that the youngest had the best of the world.",
            "They wrote to their father: take the crown from Iraj, or we come with an army.",
            "Iraj said: I do not want a crown that costs me a brother. I will go to them myself.",
            "He rode out alone, with no sword, to give them his crown with his own hands.",
        },
        new[]
        {
            "Iraj never came home, and the old king's beard turned whiter than it had ever been.",
            "From Iraj's line a boy was born, and they named him Manuchehr.",
            "When Manuchehr grew up, he rode against Salm and Tur and took back what had been lost.",
            "Old Fereydun set the crown on his head with his own hands, and the tale of the three brothers came to its end.",
        },
    };
}
