using System;
using Quamevel.Hokm.Net;
using Godot;

namespace Quamevel.Hokm
{
    /// <summary>The coat on a seat nameplate. An emblem word names a frame, a
    /// symbol and a ground colour. The field is tinted with the ground, the
    /// symbol is sized for the frame, and the frame closes round both. Missing
    /// art falls back to the name's first letter.</summary>
    public static class Emblem
    {
        public const int MostFrames = 14;
        public const int Symbols = 24;

        /// <summary>How many frames to offer: those whose frame and field art
        /// are both there, counted from the first.</summary>
        public static int Frames
        {
            get
            {
                var count = 0;
                // Counting stops at the first frame missing its frame or field art, so a gap hides
                // every later frame.
                while (count < MostFrames && Frame(count + 1) != null && Field(count + 1) != null)
                    count++;
                return count;
            }
        }

        /// <summary>The three parts of one emblem word. A plain word is not one,
        /// and the caller falls back to the picture the eye already knows.</summary>
        public static bool Read(string emblem, out int frame, out int symbol, out string ground)
        {
            frame = symbol = 0;
            ground = string.Empty;
            // An empty or null word never reaches the parser. On failure the outs stay 0, 0 and
            // empty.
            return emblem is { Length: > 0 } && PatoqLines.IsEmblemWord(emblem, out frame, out symbol, out ground);
        }

        /// <summary>One emblem, spelled the one way it may be spelled.</summary>
        public static string Word(int frame, int symbol, string ground) => $"{frame}.{symbol}.{ground}";

        public static Texture2D Frame(int frame) => Tiles.Patoq("emblem/frame-" + frame);
        public static Texture2D Field(int frame) => Tiles.Patoq("emblem/ground-" + frame);
        public static Texture2D Symbol(int symbol) => Tiles.Patoq("emblem/symbol-" + symbol.ToString("00"));
        public static bool HasFrames => Frame(1) != null && Field(1) != null;
        public static bool HasSymbols => Symbol(1) != null;
        /// <summary>Twelve stock grounds, picked by number.</summary>
        public static readonly Color[] Grounds = { new Color("27408b"), new Color("14747c"),
            new Color("8e2338"), new Color("1f6b47"), new Color("5b2a6b"), new Color("2b2b33"),
            new Color("2f6f9f"), new Color("5a6b1f"), new Color("a2481f"), new Color("8a2f5c"),
            new Color("0f4f4a"), new Color("5a3a22") };
        /// <summary>
        /// A six-character ground is read as a hex colour. Anything else is a stock number counted
        /// from 1 that wraps around: "13" gives the first colour, and text that is not a number
        /// gives the first.
        /// </summary>
        public static Color Ground(string ground) => ground.Length == 6 ? new Color(ground)
            : Grounds[Mathf.PosMod((int.TryParse(ground, out var around) ? around : 1) - 1, Grounds.Length)];
        /// <summary>A colour to wear, from the hue wheel and a depth along it.</summary>
        public static Color Own(float hue, float depth) =>
            Color.FromHsv(hue, 0.72f, Mathf.Lerp(0.62f, 0.22f, depth));
        /// <summary>Where the two sliders of <see cref="Own"/> stand for one colour.</summary>
        public static (float Hue, float Depth) Sliders(Color colour) =>
            (colour.H, Mathf.Clamp(Mathf.InverseLerp(0.62f, 0.22f, colour.V), 0f, 1f));

        /// <summary>One jewel over a centre: its field, then the symbol sized for
        /// the frame that is about to close round it.</summary>
        public static void Draw(CanvasItem on, Vector2 centre, float r, string emblem, string name)
        {
            if (!Read(emblem, out var frame, out var symbol, out var ground))
            {
                PatoqView.DrawMedallion(on, centre, r);
                Letter(on, centre, r, name);
                return;
            }
            var box = new Rect2(centre - new Vector2(r, r), new Vector2(r, r) * 2);
            var frameArt = Frame(frame);
            var field = Field(frame);
            // Frame and field art are used only in pairs. Without both, the ground is drawn as a
            // rimmed disc.
            if (frameArt != null && field != null)
                on.DrawTextureRect(field, Fitted(field, box), false, Ground(ground));
            else
            {
                on.DrawCircle(centre, r, Kit.Edge, true, -1f, true);
                on.DrawCircle(centre, r * 0.92f, Ground(ground), true, -1f, true);
            }
            var glyph = Symbol(symbol);
            if (glyph != null)
            {
                // Symbol fill and drop come from the per-frame tables, with 0.58 and no drop when
                // the frame art is missing.
                var fill = frameArt != null && field != null
                    ? frame is >= 1 and <= MostFrames ? Room[frame - 1] : 0.5f : 0.58f;
                var drop = frameArt != null && field != null ? frame is >= 1 and <= MostFrames ? Drop[frame - 1] : 0f : 0f;
                var size = new Vector2(r, r) * fill * 2;
                on.DrawTextureRect(glyph, Fitted(glyph, new Rect2(
                    centre + new Vector2(0, r * drop) - new Vector2(r, r) * fill, size)), false);
            }
            else Letter(on, centre, r, name);
            // The frame is drawn last, so it covers the edges of the field and the symbol.
            if (frameArt != null && field != null)
                on.DrawTextureRect(frameArt, Fitted(frameArt, box), false);
        }

        private static void Letter(CanvasItem on, Vector2 centre, float r, string name)
        {
            // An empty name shows "?".
            var letter = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?";
            PatoqView.Write(on, Look.Bold, letter, Mathf.RoundToInt(r * 1.1f), Kit.OnNavy,
                centre.X - r, r * 2, centre.Y + r * 0.4f, HorizontalAlignment.Center);
        }

        private static Rect2 Fitted(Texture2D picture, Rect2 box)
        {
            // Fits the picture inside the box keeping its aspect, centred: a 200×100 picture in a
            // 50×50 box draws at 50×25.
            var scale = Mathf.Min(box.Size.X / picture.GetWidth(), box.Size.Y / picture.GetHeight());
            var wanted = new Vector2(picture.GetWidth(), picture.GetHeight()) * scale;
            return new Rect2(box.Position + (box.Size - wanted) / 2, wanted);
        }

        /// <summary>How a table's own notice of an emblem change reads: null
        /// for no notice, empty for a notice of another kind.</summary>
        public static string Note(string text, string handle)
        {
            // Null means the text is no notice at all. Empty means it is a notice of some other
            // kind.
            if (!TalkLines.IsNote(text, out var kind)) return null;
            if (kind != "emblem") return string.Empty;
            return handle is { Length: > 0 } ? Words.T("{0} changed the circle's emblem", handle)
                : Words.T("the circle's emblem was changed");
        }

        // How much of each frame's room the symbol fills, frames 1 to 14, in
        // units of the circle's radius.
        private static readonly float[] Room = { 0.58f, 0.54f, 0.47f, 0.5f, 0.5f, 0.5f, 0.52f,
            0.48f, 0.4f, 0.46f, 0.42f, 0.5f, 0.42f, 0.52f };
        // How far a symbol is carried down past the centre for one frame, in
        // units of the circle's radius.
        private static readonly float[] Drop = { 0f, 0f, 0f, 0f, 0f, 0.08f, 0f,
            0f, 0f, 0f, 0f, 0f, 0.22f, 0f };
    }

}
