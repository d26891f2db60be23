using System;
using System.Linq;
using Quamevel.Cards;
using Godot;

namespace Quamevel.Hokm;

/// Every flourish family, shown on its own. Each cell holds one moment on the
/// cloth: the cut, the win, and the card it beat. Without arguments the sheet
/// turns through the families one after another.
///
/// `--phase` sets where the family rests and `--family` names the one shown.
public partial class FlourishSheet : Control
{
    /// <summary>
    /// One cell per moment, left to right; the cell's index also sets its seed and start delay in
    /// Play, so reordering changes how each cell looks.
    /// </summary>
    static readonly (Moment Moment, string Word)[] Cells =
    {
        (Moment.Cut, "the cut"),
        (Moment.Win, "the win"),
        (Moment.Loss, "the card it beat"),
    };

    private Control _beneath, _cards, _over, _words;
    private string _only;
    private float? _still;
    private int _showing;
    private double _shown;

    const double Turn = 4.4;

    public override void _Ready()
    {
        var said = Launch.Said;
        // Stops one short of the end so every flag has a value after it; a flag given as the last
        // argument is ignored.
        for (int c = 0; c + 1 < said.Length; c++)
        {
            if (said[c] == "--family")
                _only = said[c + 1];
            else if (said[c] == "--phase" && float.TryParse(said[c + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float left))
                _still = left;
        }
        // An unknown family name falls back to cycling through all of them, after printing the
        // names that exist.
        if (_only != null && !Flourishes.Families.Contains(_only))
        {
            GD.Print("no family called " + _only + ": " + string.Join(", ", Flourishes.Families));
            _only = null;
        }

        Texture2D ground = Tiles.Ground();
        if (ground != null)
            AddChild(new TextureRect
            {
                Texture = ground,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                MouseFilter = MouseFilterEnum.Ignore,
            });
        else
            AddChild(new ColorRect { Color = Look.Cloth, MouseFilter = MouseFilterEnum.Ignore });
        ((Control)GetChild(0)).SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // The flourishes draw beneath and over the cards on their own layers,
        // and the words stand in front of everything.
        _beneath = Layer();
        _cards = Layer();
        _over = Layer();
        _words = Layer();

        // Only reached with a known name or null, so IndexOf never returns -1 here.
        _showing = _only == null ? 0 : Flourishes.Families.ToList().IndexOf(_only);
        Lay();
        // Every cell is sized from Size, so the whole sheet is laid out again whenever the control
        // changes size.
        Resized += Lay;

        // Runs after the first layout so the screenshot sees the cells already placed.
        Shot.Take(this, said);
    }

    private Control Layer()
    {
        var layer = new Control { MouseFilter = MouseFilterEnum.Ignore };
        layer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(layer);
        return layer;
    }

    public override void _Process(double delta)
    {
        // A single family or a still phase stays where it is.
        if (_only != null || _still != null)
            return;

        _shown += delta;
        // Each family stays up for Turn seconds before the next one is laid out.
        if (_shown < Turn)
            return;

        _shown = 0;
        // Wraps back to the first family after the last.
        _showing = (_showing + 1) % Flourishes.Families.Count;
        Lay();
    }

    private void Lay()
    {
        // QueueFree frees at the end of the frame, so the old nodes stay drawn for the frame in
        // which the new ones are added.
        foreach (var layer in new[] { _beneath, _cards, _over, _words })
            foreach (var node in layer.GetChildren())
                node.QueueFree();

        string family = Flourishes.Families[_showing];
        Vector2 size = Size;
        var slot = new Vector2(size.X / Cells.Length, size.Y);
        // Card faces keep a 1 : 1.4 ratio and scale with the height only; at 600 high a face is 96
        // by 134.4.
        var face = new Vector2(size.Y * 0.16f, size.Y * 0.224f);

        _words.AddChild(Look.Text(family, new Rect2(0, size.Y * 0.04f, size.X, size.Y * 0.1f),
            Mathf.RoundToInt(size.Y * 0.06f), Tiles.Ink, HorizontalAlignment.Center, VerticalAlignment.Center, Look.Bold));

        for (int c = 0; c < Cells.Length; ++c)
        {
            var (moment, word) = Cells[c];
            var middle = new Vector2(slot.X * (c + 0.5f), size.Y * 0.52f);
            var axes = new Vector2(slot.X * 0.46f, size.Y * 0.3f);

            _words.AddChild(Look.Text(word, new Rect2(slot.X * c, size.Y * 0.88f, slot.X, size.Y * 0.08f),
                Mathf.RoundToInt(size.Y * 0.036f), Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Center));

            if (moment == Moment.Cut)
            {
                var was = Put(new Card(Suit.Spades, Rank.Ten), middle, face, false);
                // The cut comes from a point 0.4 of the screen height below the card.
                var above = new Rect2(was.Position + new Vector2(0, size.Y * 0.4f), was.Size);
                Play(family, moment, was, above, middle, axes, c);
            }
            else if (moment == Moment.Win)
            {
                var captured = Put(new Card(Suit.Hearts, Rank.Ace), middle, face, true);
                // The win surrounds the lit card at 1.12 times its size, matching the scale Put
                // gives lit faces.
                var cut = new Rect2(captured.GetCenter() - captured.Size * 0.56f, captured.Size * 1.12f);
                Play(family, moment, cut, cut, middle, axes, c);
            }
            // The winner on the left, lit, and the card it beat on the right.
            else
            {
                // The two faces sit 1.7 face widths apart between centres, leaving a gap of 0.7
                // face width.
                var took = Put(new Card(Suit.Clubs, Rank.King), middle - new Vector2(face.X * 0.85f, 0), face, true);
                var came = Put(new Card(Suit.Diamonds, Rank.Nine), middle + new Vector2(face.X * 0.85f, 0), face, false);
                Play(family, moment, came, took, middle, axes, c);
            }
        }
    }

    /// One card face on the cards layer; returns the rectangle it sits in.
    private Rect2 Put(Card card, Vector2 middle, Vector2 size, bool lit)
    {
        var at = new Rect2(middle - size / 2, size);
        // The returned rectangle is the unscaled one even when the face is drawn enlarged.
        var face = new CardSlot { Card = card, Position = at.Position, Size = size, MouseFilter = MouseFilterEnum.Ignore, Won = lit };
        _cards.AddChild(face);
        if (lit)
        {
            // Scaling around the centre keeps the enlarged face centred on its slot.
            face.PivotOffset = size / 2;
            face.Scale = new Vector2(1.12f, 1.12f);
            face.ZIndex = 10;
        }
        return at;
    }

    private void Play(string family, Moment moment, Rect2 card, Rect2 from, Vector2 middle, Vector2 axes, int cell)
    {
        // A family that has nothing for this moment says so, plainly, rather
        // than leaving the cell looking empty.
        var shown = Flourish.Play(_beneath, _over, family, moment, card, from, middle, axes, Size,
            still: _still,
            seed: (ulong)(7 + cell * 131), wait: _still != null ? 0 : 0.4 + cell * 0.15, loops: true);
        // A null result means the family has nothing for this moment.
        if (shown == null)
        {
            // A fixed 320-pixel box centred on the cell, placed just below the card.
            _words.AddChild(Look.Text("nothing for this moment", new Rect2(middle.X - 160, middle.Y + card.Size.Y * 0.7f, 320, 30),
                16, Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Top));
        }
    }
}
