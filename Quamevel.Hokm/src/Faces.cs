using System.Collections.Generic;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// Where the eyes of each face in Avatars is, as part of the avatar — measured off each image's alpha: the innermost eye
/// pixel, midway up the dark, which for the bolt and the chip is the glint the eye is drawn round. Moods follow the face,
/// at whatever size it is drawn.
/// </summary>
public static class Faces
{
    /// <summary>The faces in the set, each measured the same way.</summary>
    private static readonly Dictionary<string, Eyes> Measured = new()
    {
        ["bolt"] = new(0.420f, 0.575f, 0.31f), ["chip"] = new(0.417f, 0.578f, 0.342f), ["gear"] = new(0.408f, 0.567f, 0.308f),
        ["spring"] = new(0.417f, 0.572f, 0.463f), ["iraj"] = new(0.442f, 0.572f, 0.375f),
        ["m1"] = new(0.425f, 0.578f, 0.405f), ["m2"] = new(0.433f, 0.583f, 0.382f), ["m3"] = new(0.442f, 0.600f, 0.382f),
        ["m4"] = new(0.417f, 0.572f, 0.387f), ["m5"] = new(0.428f, 0.588f, 0.337f), ["m6"] = new(0.433f, 0.595f, 0.377f),
        ["w1"] = new(0.425f, 0.578f, 0.372f), ["w2"] = new(0.425f, 0.578f, 0.378f), ["w3"] = new(0.425f, 0.592f, 0.413f),
        ["w4"] = new(0.417f, 0.578f, 0.395f), ["w5"] = new(0.405f, 0.572f, 0.357f), ["w6"] = new(0.430f, 0.595f, 0.370f),
    };

    private static readonly Eyes Anyone = new(0.425f, 0.580f, 0.38f);

    private static readonly Color Anger = new(0.85f, 0.08f, 0.06f);
    private static readonly Color Juice = new(0.76f, 0.12f, 0.09f); // pomegranate
    private static readonly Color Pulp = new(0.88f, 0.3f, 0.22f);
    private static readonly Color Blush = new(0.95f, 0.36f, 0.46f);
    private static readonly Color Warm = new(1f, 0.45f, 0.22f);
    private static readonly Color Seed = new(0.94f, 0.82f, 0.48f);
    private static readonly Color Gold = new(0.98f, 0.78f, 0.25f);

    /// <summary>Where the eyes are — two spans across the centre, and the level, all as fractions of the frame.</summary>
    public readonly record struct Eyes(float Left, float Right, float Y);

    /// <summary>The eyes of a face, by its file name — so a face that was not measured still has eyes.</summary>
    public static Eyes Of(Texture2D avatar)
    {
        // A null avatar looks up the empty name, so it gets the same default eyes as an unmeasured
        // face.
        var name = avatar == null ? string.Empty : avatar.ResourcePath.GetFile().GetBaseName();
        return Measured.GetValueOrDefault(name, Anyone);
    }

    /// <summary>
    /// The moods themselves, and nothing of the face besides — for what follows the face's eyes but is never on the face:
    /// the board draws its own face, whoever it is dealt.
    /// </summary>
    public static void Draw(CanvasItem on, Texture2D avatar, Vector2 centre, Vector2 radii, float closer,
        IReadOnlyDictionary<string, int> moods, float time, Vector2 shift)
    {
        // Without a texture a 1×1 size stands in, so the oval fit still has a size to work from.
        var (from, seen) = Tiles.InOval(avatar == null ? Vector2.One : avatar.GetSize(), radii, closer);
        // Maps a point given as a fraction of the image into canvas space. It first takes the part
        // of the image that is shown in the oval, then maps that part's 0..1 range onto centre ±
        // radii. A point at the middle of the shown part lands on the centre.
        Vector2 At(float x, float z) => centre + ((new Vector2(x, z) - from) / seen - new Vector2(0.5f, 0.5f)) * 2 * radii;
        var eyes = Of(avatar);
        var left = At(eyes.Left, eyes.Y);
        var right = At(eyes.Right, eyes.Y);
        // Span is the distance between the eyes in canvas pixels, and every mark sized by it
        // scales with the drawn face. With eyes at 0.42 and 0.575 on a face 200 pixels across, it
        // is about 31 pixels, if the whole image is shown.
        var span = right.X - left.X;
        var mid = (left + right) / 2;
        var face = new Face(on, centre, radii, left, right, span, mid, time, shift);

        // One face carries every mood the side carries at once, each at its highest level.
        var faces = new Dictionary<string, int>();
        foreach (var (mood, level) in moods)
        {
            var what = Throwables.FeelingOf(mood);
            // Several moods can share one feeling, so each feeling keeps only the highest level
            // among them. Feelings without a level read as 0 and draw nothing.
            faces[what] = Mathf.Max(faces.GetValueOrDefault(what), level);
        }
        var tea = faces.GetValueOrDefault("tea");
        var flower = faces.GetValueOrDefault("flower");
        var tomato = faces.GetValueOrDefault("tomato");
        var slipper = faces.GetValueOrDefault("slipper");
        var shower = faces.GetValueOrDefault("shower");

        // Level 3 turns the warm glow red and stronger. The glow sits below the eyes, under the
        // cheeks.
        if (tea >= 1) face.Soft(mid + new Vector2(0, 0.45f * span), new Vector2(1.05f, 1.4f) * span,
            tea >= 3 ? new Color(0.95f, 0.25f, 0.15f) : Warm, tea >= 3 ? 0.42f : 0.3f);
        // The anger pool is drawn after the tea pool and a little larger, so when both are present
        // it covers the warm one.
        if (slipper >= 3) face.Soft(mid + new Vector2(0, 0.45f * span), new Vector2(1.1f, 1.45f) * span, Anger, 0.36f);
        if (flower >= 1) face.Cheeks(Blush, 0.42f);
        // Marks are drawn in the order they should stack, later ones on top: the smear goes under
        // the drips, and the drips go under the specks.
        if (tomato >= 3) face.Smear();
        if (tomato >= 2) face.Drips();
        if (tomato >= 1) face.Specks();
        if (flower >= 2) face.Rim(Blush, 0.75f, 0.88f, false);
        if (shower >= 1) face.Rim(Gold, 0.7f + 0.2f * Mathf.Sin(time * Mathf.Tau * 0.6f), 0.82f, false);
        if (slipper >= 1) face.Rim(Anger, 0.55f + 0.3f * Mathf.Sin(time * Mathf.Tau * 1.1f), 0.94f, true);
        if (flower >= 2) face.HeartsOnTheRim();
        if (slipper >= 2) face.RedEyes();
        if (shower >= 2) face.Glints();
        if (tea >= 2) face.Sweat(tea >= 3 ? 2 : 1);
        // Steam appears at level 3 of either feeling. Slipper takes precedence, giving a greyish
        // steam instead of white.
        if (slipper >= 3 || tea >= 3) face.Steam(slipper >= 3 ? new Color(0.9f, 0.88f, 0.86f) : Colors.White);
        if (flower >= 3) face.RisingHearts();
        if (shower >= 3) face.RisingStars();
        // Every mark that sets its own transform puts it back to the plain shift, and this is the
        // last reset. Later drawing on the same item relies on it.
        on.DrawSetTransform(shift, 0, Vector2.One);
    }

    /// <summary>One face's marks — state, not children, because the face is redrawn whole every frame.</summary>
    private readonly record struct Face(CanvasItem On, Vector2 Centre, Vector2 Radii,
        Vector2 Left, Vector2 Right, float Span, Vector2 Mid, float Time, Vector2 Shift)
    {
        /// <summary>A soft pool — a few rings, each a fraction larger and fainter, so it reads as light and not as a sticker.</summary>
        public void Soft(Vector2 at, Vector2 radii, Color colour, float strength)
        {
            // Strength is shared out across the rings, so the overlapping centre adds up to about
            // the given strength and the edge shows only a quarter of it.
            const int Rings = 4;
            for (var i = 0; i < Rings; i++)
            {
                // Ring scales run 1, 0.8, 0.6 and 0.4.
                var scale = 1 - i * 0.2f;
                // The y scale makes the circle an ellipse of the given radii. The shift is added
                // because this transform replaces the one the caller set.
                On.DrawSetTransform(at + Shift, 0, new Vector2(1, radii.Y / radii.X));
                On.DrawCircle(Vector2.Zero, radii.X * scale, colour with { A = strength / Rings }, antialiased: true);
            }

            On.DrawSetTransform(Shift, 0, Vector2.One);
        }

        /// <summary>Round on the cheeks, under the eyes — the standard blush, by its place.</summary>
        public void Cheeks(Color colour, float strength)
        {
            var drop = new Vector2(0, 0.78f * Span);
            var out_ = new Vector2(0.1f * Span, 0);

            Soft(Left + drop - out_, new Vector2(0.3f, 0.2f) * Span, colour, strength);
            Soft(Right + drop + out_, new Vector2(0.3f, 0.2f) * Span, colour, strength);
        }

        /// <summary>An outline, in from the silhouette — thick and glowing for the shoe, thin and warm for the shower.</summary>
        public void Rim(Color colour, float alpha, float inset, bool thick)
        {
            // 73 points for 72 segments. The last point repeats the first, which closes the ring.
            var ring = new Vector2[73];
            for (var i = 0; i <= 72; i++)
            {
                var angle = Mathf.Tau * i / 72;
                // Multiplying the unit circle by Radii and then by inset places the ring on a
                // scaled copy of the face's oval.
                ring[i] = Centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * Radii * inset;
            }

            var width = Radii.X * (thick ? 0.075f : 0.045f);
            // First a wider, fainter pass as the glow, then the full line on top of it.
            On.DrawPolyline(ring, colour with { A = alpha * 0.35f }, width * 2.2f, true);
            On.DrawPolyline(ring, colour with { A = alpha }, width, true);
        }

        /// <summary>Red at the eyes — a wide blot behind each, which is what “red eyes” reads from.</summary>
        public void RedEyes()
        {
            foreach (var eye in new[] { Left, Right })
            {
                On.DrawSetTransform(eye + Shift, 0, new Vector2(1, 0.62f));
                On.DrawCircle(Vector2.Zero, 0.26f * Span, Anger with { A = 0.22f }, antialiased: true);
                On.DrawCircle(Vector2.Zero, 0.17f * Span, Anger with { A = 0.38f }, antialiased: true);
            }

            On.DrawSetTransform(Shift, 0, Vector2.One);
        }

        /// <summary>Pomegranate in the white around the face — a wide, uneven scatter, so it reads as specks in the fur and not a cloud.</summary>
        public void Specks()
        {
            const int Count = 13;
            for (var i = 0; i < Count; i++)
            {
                // The steady step of about 0.48 rad covers roughly 6.3 rad across 13 specks, so
                // they go about once round. The sine term keeps the gaps uneven.
                var angle = i * 0.483f + Mathf.Sin(i * 7.1f) * 0.2f;
                var reach = 0.86f + 0.07f * Mathf.Sin(i * 3.3f);
                var at = Centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * Radii * reach;
                var size = Radii.X * (0.030f + 0.022f * Mathf.Abs(Mathf.Sin(i * 5.7f)));
                On.DrawCircle(at, size, Juice with { A = 0.9f }, antialiased: true);
            }
        }

        /// <summary>
        /// Dark red running down from the top of the rim, with a brighter leading edge — it has been somewhere, and is slow
        /// about it. A few strands, at different lengths, so it reads as dripping and not as a beard.
        /// </summary>
        public void Drips()
        {
            float[] across = { -0.42f, 0.04f, 0.36f };
            float[] drops = { 0.34f, 0.22f, 0.42f };
            for (var i = 0; i < across.Length; i++)
            {
                var start = across[i];
                // This starts each strand on the top edge of the oval at that fraction across: y =
                // -Ry·√(1−x²), pulled in slightly. The across fractions must stay within ±1, or
                // the square root fails.
                var from = Centre + new Vector2(start * Radii.X, -Radii.Y * Mathf.Sqrt(1 - start * start) * 0.97f);
                var length = Radii.Y * drops[i];
                var width = Radii.X * 0.075f;

                // The strand — tapering and swaying as it goes.
                var pts = new Vector2[24];
                Vector2 last = from;
                for (var k = 0; k < 12; k++)
                {
                    // Divided by 11, so the last point reaches t = 1, the full length.
                    var t = k / 11f;
                    var sway = Mathf.Sin(t * Mathf.Pi * 1.3f + i * 1.7f) * width * 0.45f;
                    var p = from + new Vector2(sway, t * length);
                    // The half-width tapers from 0.62 to 0.32 of the width along the strand, with
                    // a slight ripple.
                    var reach = width * (0.62f - 0.30f * t) * (1 + 0.12f * Mathf.Sin(t * 9 + i));
                    pts[k] = p - new Vector2(reach, 0);
                    pts[23 - k] = p + new Vector2(reach, 0);
                    last = p;
                }

                On.DrawColoredPolygon(pts, Juice with { A = 0.88f });

                // The bead at the top, rounder than the line it hangs from.
                On.DrawSetTransform(from + Shift, 0, new Vector2(1.6f, 0.8f));
                On.DrawCircle(Vector2.Zero, width * 0.9f, Juice with { A = 0.88f }, antialiased: true);
                On.DrawSetTransform(Shift, 0, Vector2.One);

                // A leading drip at the end, with a light glint — it is what moves. Wrapped, so it falls again and again.
                const float Interval = 0.45f;
                // Phase repeats through 0..1 every 1/0.45 s, about 2.2 s. Each strand is offset so
                // they don't fall together.
                var phase = ((Time * Interval) + i * 0.37f) % 1;
                // The fall grows with phase², so the drip speeds up like a falling drop.
                var at = last + new Vector2(0, width * 1.4f * phase * phase);
                On.DrawCircle(at, width * (0.42f + 0.30f * phase), Juice with { A = 0.9f * (1 - phase * phase * 0.6f) }, antialiased: true);
                On.DrawCircle(at + new Vector2(-width * 0.12f, -width * 0.12f), width * 0.1f, new Color(1, 0.8f, 0.75f, 0.6f), antialiased: true);
            }
        }

        /// <summary>A pomegranate smear below the eyes — a wide patch, a brighter one inside it, and a few seeds.</summary>
        public void Smear()
        {
            var centre = Mid + new Vector2(0, 1.05f * Span);
            const int Points = 18;
            var halo = new Vector2[Points];
            var mark = new Vector2[Points];
            for (var i = 0; i < Points; i++)
            {
                var angle = Mathf.Tau * i / Points;
                var wobble = 1 + 0.16f * Mathf.Sin(i * 2.7f) + 0.08f * Mathf.Sin(i * 5.3f);
                var offset = new Vector2(Mathf.Cos(angle) * 0.95f, Mathf.Sin(angle) * 0.50f) * Span * wobble;
                halo[i] = centre + offset;
                // The inner patch is 55% of the halo, lifted a little, so its brighter part sits
                // toward the top.
                mark[i] = centre + offset * 0.55f + new Vector2(0, -0.05f * Span);
            }

            On.DrawColoredPolygon(halo, Juice with { A = 0.82f });
            On.DrawColoredPolygon(mark, Pulp with { A = 0.85f });
            On.DrawCircle(centre + new Vector2(-0.22f, -0.05f) * Span, 0.045f * Span, Seed, antialiased: true);
            On.DrawCircle(centre + new Vector2(0.18f, 0.06f) * Span, 0.04f * Span, Seed, antialiased: true);
            On.DrawCircle(centre + new Vector2(0.02f, -0.14f) * Span, 0.035f * Span, Seed, antialiased: true);
        }

        /// <summary>Hearts on the rim — a few, at fixed places round it.</summary>
        public void HeartsOnTheRim()
        {
            foreach (var a in new[] { -135f, -45f, 60f })
            {
                var angle = Mathf.DegToRad(a);
                Heart(Centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * Radii * 0.88f, Radii.X * 0.20f, Blush with { A = 0.95f });
            }
        }

        /// <summary>A heart at a time, rising and fading, a third of a period apart.</summary>
        public void RisingHearts()
        {
            const int Count = 3;
            for (var i = 0; i < Count; i++)
            {
                // The 1/Count offset spaces the hearts evenly through the cycle. The sine alpha
                // fades each one in and out, so the wrap at phase 1 can't be seen.
                var phase = (Time * 0.35f + (float)i / Count) % 1;
                // i − 1 places the three hearts left, centre and right. They start below the eyes
                // and end well above them.
                var at = Mid + new Vector2((i - 1) * 0.55f * Span + Mathf.Sin(phase * 7 + i) * 0.12f * Span,
                    (0.9f - phase * 2.4f) * Span);
                Heart(at, Span * (0.20f + 0.08f * phase), Blush with { A = 0.9f * Mathf.Sin(phase * Mathf.Pi) });
            }
        }

        /// <summary>Beads at the temple, falling slowly, fading as they go.</summary>
        public void Sweat(int beads)
        {
            const float Interval = 0.3f;
            for (var i = 0; i < beads; i++)
            {
                var phase = (Time * Interval + i * 0.5f) % 1;
                // The first bead is on the right and every other bead on the left, so the function
                // is meant for one or two beads.
                var side = i == 0 ? 1f : -1f;
                var at = Mid + new Vector2(side * 0.72f * Span, (-0.45f + phase * 0.6f) * Span);
                var size = 0.1f * Span;
                // The bead stays fully visible until phase reaches 2/3, then fades to nothing just
                // as it wraps.
                var fade = Mathf.Min(1, (1 - phase) * 3);

                On.DrawColoredPolygon(new[]
                {
                    at + new Vector2(-size * 0.8f, 0), at + new Vector2(0, -size * 2.1f), at + new Vector2(size * 0.8f, 0),
                }, new Color(0.78f, 0.9f, 1f, 0.9f * fade));
                On.DrawCircle(at, size, new Color(0.78f, 0.9f, 1f, 0.9f * fade), antialiased: true);
                On.DrawArc(at, size, 0, Mathf.Pi, 12, new Color(0.3f, 0.5f, 0.75f, 0.5f * fade), 1.2f, true);
                On.DrawCircle(at + new Vector2(-size * 0.3f, -size * 0.3f), size * 0.28f, Colors.White with { A = 0.9f * fade }, antialiased: true);
            }
        }

        /// <summary>Rising plumes at the brow, on both sides — since steam does not arrive one at a time.</summary>
        public void Steam(Color colour)
        {
            var brow = Mid - new Vector2(0, 1.15f * Span);
            for (var side = -1; side <= 1; side += 2)
            {
                // The right side is offset, so the two sides are not moving together.
                const int Plumes = 3;
                const float Interval = 0.8f;
                for (var i = 0; i < Plumes; i++)
                {
                    // Offsetting one side by 0.17 of a cycle keeps the two sides from rising in
                    // step.
                    var phase = (Time * Interval + (float)i / Plumes + (side > 0 ? 0.17f : 0)) % 1;
                    var at = brow + new Vector2(side * (0.45f + phase * 0.25f) * Span, -phase * 0.7f * Span);
                    var size = Span * (0.13f + 0.20f * phase);
                    var fade = Mathf.Sin(phase * Mathf.Pi);
                    // A darker, larger disc behind each puff gives it an edge on a pale face.
                    On.DrawCircle(at, size * 1.18f, new Color(0.35f, 0.30f, 0.26f, 0.30f * fade), antialiased: true);
                    On.DrawCircle(at, size, colour with { A = 0.92f * fade }, antialiased: true);
                    On.DrawCircle(at + new Vector2(-size * 0.3f, -size * 0.3f), size * 0.45f, Colors.White with { A = 0.6f * fade }, antialiased: true);
                }
            }
        }

        /// <summary>A pulsing star at each eye — the catchlights.</summary>
        public void Glints()
        {
            const float Interval = 1.4f;
            var pulse = 0.75f + 0.25f * Mathf.Sin(Time * Mathf.Tau * Interval);
            foreach (var eye in new[] { Left, Right })
                Star(eye + new Vector2(0.06f, -0.05f) * Span, 0.16f * Span * pulse, new Color(1, 0.97f, 0.8f, 0.95f));
        }

        /// <summary>Four stars on their way up, spaced and at different phases.</summary>
        public void RisingStars()
        {
            const int Count = 4;
            for (var i = 0; i < Count; i++)
            {
                var phase = (Time * 0.4f + (float)i / Count) % 1;
                // i − 1.5 spreads the four stars evenly around the middle.
                var at = Mid + new Vector2((i - 1.5f) * 0.45f * Span + Mathf.Sin(phase * 6 + i) * 0.10f * Span,
                    (0.8f - phase * 2.4f) * Span);
                Star(at, Span * (0.14f + 0.06f * phase), Gold with { A = 0.95f * Mathf.Sin(phase * Mathf.Pi) });
            }
        }

        private void Star(Vector2 at, float size, Color colour)
        {
            var points = new Vector2[8];
            for (var i = 0; i < 8; i++)
            {
                // Starting at −π/2 puts the first point straight up. Even points are the tips and
                // odd points are the inner corners at 0.28 of the size.
                var angle = Mathf.Tau * i / 8 - Mathf.Pi / 2;
                var reach = i % 2 == 0 ? size : size * 0.28f;
                points[i] = at + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * reach;
            }

            On.DrawColoredPolygon(points, colour);
        }

        private void Heart(Vector2 at, float size, Color colour)
        {
            // Two lobes and a downward triangle. The triangle's top edge sits inside the lobes so
            // no gap shows between them.
            On.DrawCircle(at + new Vector2(-0.26f, -0.12f) * size, 0.30f * size, colour, antialiased: true);
            On.DrawCircle(at + new Vector2(0.26f, -0.12f) * size, 0.30f * size, colour, antialiased: true);
            On.DrawColoredPolygon(new[]
            {
                at + new Vector2(-0.54f, -0.02f) * size, at + new Vector2(0.54f, -0.02f) * size, at + new Vector2(0, 0.62f) * size,
            }, colour);
        }
    }
}
