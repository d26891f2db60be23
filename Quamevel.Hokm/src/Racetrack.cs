using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// A long, narrow field drawn without stretching: a ring's round ends and the whole
/// middle strip, repeated as many times as it takes. Whatever the length in between,
/// nothing is bigger or rounder than it is on the shortest.
/// </summary>
public static class Racetrack
{
    // The share of the width, either side of the middle, that is repeated along the straight.
    private const float Slice = 0.035f;
    private const float Runs = 0.3f;
    private const float Ends = 0.3f;
    private const float Medal = 0.15f;

    /// <summary>Draw the ring into <paramref name="on"/> within <paramref name="rect"/>.</summary>
    /// <param name="around">The transform the canvas is drawing through, restored after each mirrored piece.</param>
    /// <param name="warp">A curving mat: the ring drawn whole, point by point through the bend.</param>
    public static void Draw(CanvasItem on, Texture2D ring, Rect2 rect, Transform2D? around = null, Func<Vector2, Vector2> warp = null)
    {
        if (warp != null)
        {
            Warped(on, ring, rect, false, warp);
            return;
        }
        var move = around ?? Transform2D.Identity;
        float width = ring.GetWidth();
        float height = ring.GetHeight();
        float scale = rect.Size.Y / height;
        // Both ends together, at that scale.
        float ends = width * scale;
        // The one-pixel allowance means a field barely longer than both ends is drawn whole rather
        // than as a strip a fraction of a pixel long.
        if (rect.Size.X <= ends + 1f)
        {
            // One pair of ends is all there is room for: stretch it, if it must be.
            on.DrawTextureRect(ring, rect, false);
            return;
        }
        float half = width / 2f;
        // The ends stop Slice of the width short of the centre on each side, so the repeated strip
        // is taken from a band 2·Slice wide around the middle.
        float outer = half - (width * Slice);
        // Only the top 30% and bottom 70–100% of the height are repeated. The rows between them
        // are left for the medal and the centre of the ring.
        float corner = height * 0.3f;
        float bottom = height * 0.7f;
        float cut = width * 0.3f;
        // The left end: cap, top edge and bottom edge up to the middle strip.
        Piece(on, ring, new Rect2(0f, 0f, cut, height), rect.Position, scale);
        Piece(on, ring, new Rect2(cut, 0f, outer - cut, corner), rect.Position + new Vector2(cut * scale, 0f), scale);
        Piece(on, ring, new Rect2(cut, bottom, outer - cut, height - bottom), rect.Position + new Vector2(cut * scale, bottom * scale), scale);
        // The right end, the same way, against the far edge.
        float right = rect.End.X - ends;
        Piece(on, ring, new Rect2(width - cut, 0f, cut, height), new Vector2(right + ((width - cut) * scale), rect.Position.Y), scale);
        Piece(on, ring, new Rect2(width - outer, 0f, outer - cut, corner), new Vector2(right + ((width - outer) * scale), rect.Position.Y), scale);
        Piece(on, ring, new Rect2(width - outer, bottom, outer - cut, height - bottom), new Vector2(right + ((width - outer) * scale), rect.Position.Y + (bottom * scale)), scale);
        // The middle section alone, down both sides, to whatever length is left.
        float from = rect.Position.X + (outer * scale);
        float middle = right + ((width - outer) * scale) - from;
        float cutting = width * Slice * 2f;
        // Full lengths, an odd number of them: the reversed ones rebuild the strip the
        // other way, and it must end the way it began to meet the right end.
        int laps = Mathf.Max(1, Mathf.RoundToInt(middle / (cutting * scale)));
        if (laps % 2 == 0)
            laps++;
        float shown = middle / laps;
        for (int lap = 0; lap < laps; lap++)
        {
            float landing = from + (lap * shown);
            bool backwards = lap % 2 == 1;
            foreach (var band in new[] { (0f, corner), (bottom, height) })
            {
                float top = band.Item1;
                float bottomLine = band.Item2;
                var piece = new Rect2(outer, top, cutting, bottomLine - top);
                // Half a pixel of overlap, so a rounding fraction cannot leave a gap.
                var place = new Rect2(landing - 0.5f, rect.Position.Y + (top * scale), shown + 1f, (bottomLine - top) * scale);
                if (backwards)
                {
                    // The mirror maps x to (2·left + width) − x, which flips this piece within its
                    // own place, so the reversed strip lands exactly where the plain one would
                    // have.
                    on.DrawSetTransformMatrix(move * Mirror((place.Position.X * 2f) + place.Size.X));
                    on.DrawTextureRectRegion(ring, place, piece);
                    // The transform is restored at once, so later pieces are not mirrored.
                    on.DrawSetTransformMatrix(move);
                }
                else
                    on.DrawTextureRectRegion(ring, place, piece);
            }
        }
        // And the medal at its middle, never stretched either.
        float medal = height * Medal;
        // The medal is a square of side 2·Medal·height around the ring's centre. With a height of
        // 200 that is a 60-pixel square.
        var mark = new Rect2(half - medal, height / 2f - medal, medal * 2f, medal * 2f);
        on.DrawTextureRectRegion(ring, new Rect2(rect.GetCenter() - (mark.Size * scale / 2f), mark.Size * scale), mark);
    }

    /// <summary>
    /// Each cache is keyed by the source texture and is filled only on the main thread, either
    /// directly or by the store step that Unlining hands back.
    /// </summary>
    private static readonly Dictionary<Texture2D, Texture2D> KnownUnlined = [];
    private static readonly Dictionary<Texture2D, Texture2D> KnownCloth = [];

    /// <summary>
    /// The field from its own pieces: an end, mirrored for the far one, the run repeated
    /// along the straight between them, never stretched whatever the distance, and the
    /// medal at the middle.
    /// </summary>
    /// <param name="around">The transform the canvas is drawing through, restored after the mirrored end.</param>
    /// <param name="warp">A curving mat: the field drawn along whatever curve the mat takes.</param>
    /// <param name="turned">Draws the run along the second arm upside down.</param>
    /// <param name="field">A cloth laid under the path between the ends.</param>
    /// <returns>Whether the field was drawn; the caller keeps its flat ring when not.</returns>
    public static bool Draw(CanvasItem on, Texture2D end, Texture2D run, Texture2D medal, Rect2 rect, Transform2D? around = null, Func<Vector2, Vector2> warp = null, bool turned = false, bool seamless = false, Texture2D field = null)
    {
        var move = around ?? Transform2D.Identity;
        // A null Fit means the end could not be measured, so nothing is drawn and the caller falls
        // back.
        if (Fit(end, run, rect) is not (var scale, var ease, _, _))
            return false;
        // Arms is known to be non-null here, because Fit has just succeeded on the same end.
        var (start, close) = Arms(end).Value;
        // The cloth, behind the ends as well.
        if (field != null)
            Field(on, field, end, run, rect, warp);
        float width = end.GetWidth() * scale * ease;
        // Each end is clipped to at most half the field plus half a pixel, so the two ends on a
        // short field meet without overlapping far.
        float fit = Mathf.Min(1f, ((rect.Size.X / 2f) + 0.5f) / width);
        // Seamless ends gain three quarters of a pixel, so they cover the join where no faded edge
        // will be drawn.
        float slice = (width * fit) + (seamless ? 0.75f : 0f);
        var near = new Rect2(rect.Position, new Vector2(slice, rect.Size.Y));
        var far = new Rect2(rect.End.X - slice, rect.Position.Y, slice, rect.Size.Y);
        var clip = new Rect2(0f, 0f, end.GetWidth() * fit, end.GetHeight());
        if (warp == null)
        {
            on.DrawTextureRectRegion(end, near, clip);
            on.DrawSetTransformMatrix(move * Mirror((far.Position.X * 2f) + far.Size.X));
            on.DrawTextureRectRegion(end, far, clip);
            on.DrawSetTransformMatrix(move);
        }
        else
        {
            Warped(on, end, near, false, warp, fit);
            Warped(on, end, far, true, warp, fit);
        }
        int pass = 0;
        foreach (var (band, spine) in new[] { start, close })
        {
            // With turned set, only the second arm, the close one, is flipped upside down.
            bool back = turned && pass++ == 1;
            float from = rect.Position.X + (spine * scale * ease);
            float length = rect.Size.X - (spine * scale * ease * 2f);
            float measured = run.GetWidth() * (band.Y - band.X) * scale / run.GetHeight();
            // Too short a gap for a quarter of a run gets none at all.
            int laps = length < measured * 0.25f ? 0 : Mathf.Max(1, Mathf.RoundToInt(length / measured));
            float at = rect.Position.Y + (band.X * scale);
            float span = (band.Y - band.X) * scale;
            float repeat = span / run.GetHeight();
            if (laps > 0)
            {
                // The same run, over and over, spread evenly over the whole gap.
                float shown = length / laps;
                // The faded edges are scaled to match however the runs were stretched. With no
                // runs, they keep the run's own proportions.
                repeat = shown / run.GetWidth();
                for (int lap = 0; lap < laps; lap++)
                    Pictured(run, new Rect2(from + (lap * shown) - 0.5f, at, shown + 1f, span), back);
            }
            // The run's faded edges, either side of the runs or of the gap's middle.
            if (!seamless || (laps > 0 && !turned))
                if (Seams(run) is (var takeOff, var putOn, var wide))
                {
                    float across = wide * repeat;
                    float before = laps > 0 ? from : from + (length / 2f);
                    float after = laps > 0 ? from + length : before;
                    Pictured(takeOff, new Rect2(before - across, at, across + 0.5f, span), back);
                    Pictured(putOn, new Rect2(after - 0.5f, at, across + 0.5f, span), back);
                }
        }
        // The medal at the middle, sized to the field's height and never stretched.
        if (medal is not null)
        {
            var marked = new Vector2(medal.GetWidth(), medal.GetHeight());
            // The medal's longer side is made 22% of the field height, and its aspect ratio is
            // kept.
            marked *= (rect.Size.Y * 0.22f) / Mathf.Max(marked.X, marked.Y);
            Pictured(medal, new Rect2(rect.GetCenter() - (marked / 2f), marked));
        }
        return true;
        // A picture laid straight, or through the mat's bend when there is one.
        void Pictured(Texture2D picture, Rect2 place, bool over = false)
        {
            if (warp == null)
                on.DrawTextureRect(picture, over ? new Rect2(place.Position, new Vector2(place.Size.X, -place.Size.Y)) : place, false);
            else
                Warped(on, picture, place, false, warp, 1f, over);
        }
    }

    /// <summary>
    /// The piece with its lines scrubbed out, once; the piece itself when its pixels
    /// cannot be read or there are no lines to scrub.
    /// </summary>
    public static Texture2D Unlined(Texture2D piece, bool end)
    {
        if (KnownUnlined.TryGetValue(piece, out var clean))
            return clean;
        var image = Unline(piece.GetImage(), end);
        // A null result from Unline is cached as the piece itself, so a piece that cannot be read
        // is never tried again.
        return KnownUnlined[piece] = image is not null ? ImageTexture.CreateFromImage(image) : piece;
    }

    /// <summary>
    /// The same job as <see cref="Unlined"/>, split in two: a working to run off the main
    /// thread, handing back what stores its answers on the main one, together with the
    /// measurements the drawing will ask of it. <see langword="null"/> for nothing there to do.
    /// </summary>
    public static Func<Action> Unlining(Texture2D piece, bool end)
    {
        // Returns null for a piece already cached, and also for a null piece, so the caller has
        // nothing to schedule.
        if (piece is null || KnownUnlined.ContainsKey(piece))
            return null;
        return () =>
        {
            var first = piece.GetImage();
            var image = Unline(first, end);
            // ImageTexture is made here, in the off-thread working; only the dictionaries are
            // written back on the main thread.
            var made = image is null ? piece : ImageTexture.CreateFromImage(image);
            // The measurements, read once here, so the drawing never scans the pixels itself.
            var view = image ?? first;
            var reach = end && view is not null ? ReachOf(view) : null;
            var arms = reach is not null ? ArmsOf(view, reach) : null;
            (Texture2D TakeOff, Texture2D PutOn, int Width)? seams = !end && view is not null ? SeamsOf(view) : null;
            return () =>
            {
                // TryAdd keeps whichever answer landed first, so a second working for the same
                // piece cannot overwrite it.
                KnownUnlined.TryAdd(piece, made);
                // The measurements are keyed by the scrubbed texture, because that is what Unlined
                // returns and so what the drawing asks about next.
                if (end)
                    KnownReach.TryAdd(made, reach);
                if (end)
                    KnownArms.TryAdd(made, arms);
                if (!end)
                    KnownSeams.TryAdd(made, seams);
            };
        };
    }

    // The image is written to, so a compressed one is decompressed first; one that cannot
    // be read gives no answer at all.
    private static Image Unline(Image image, bool end)
    {
        Image answer = null;
        if (image is not null)
            if (!image.IsEmpty() && (!image.IsCompressed() || image.Decompress() == Error.Ok))
            {
                image.ClearMipmaps();
                image.Convert(Image.Format.Rgba8);
                int width = image.GetWidth(), height = image.GetHeight();
                byte[] px = image.GetData();
                // The lightness of one pixel, from 0 to 1.
                float Light(int column, int row)
                {
                    int p = (row * width + column) * 4;
                    int top = Math.Max(px[p], Math.Max(px[p + 1], px[p + 2])), bottom = Math.Min(px[p], Math.Min(px[p + 1], px[p + 2]));
                    // This is HSL lightness: (max + min) / 2 over the 0–255 channels, giving a
                    // result from 0 to 1.
                    return (top + bottom) / 510f;
                }
                // How far across the lines lie, from the edge in.
                int Line(int along, int from, int way)
                {
                    int width = 0;
                    // At most 8 rows are checked. The first row ends the line at a lightness of
                    // 0.3 and later rows at 0.45, so a dark edge pixel still counts as a line.
                    for (int deep = from; deep >= 0 && deep < height && width < 8; deep += way, width++)
                        if (Light(along, deep) >= (width == 0 ? 0.3f : 0.45f))
                            break;
                    return width;
                }
                if (end is false)
                {
                    int centre = width / 2, top = 0, bottom = height - 1;
                    // Pixels with alpha at or below 128 are treated as transparent margin and
                    // skipped before the line is measured.
                    while (top < height / 2 && px[(top * width + centre) * 4 + 3] <= 128)
                        top++;
                    while (bottom > height / 2 && px[(bottom * width + centre) * 4 + 3] <= 128)
                        bottom--;
                    int down = top + Line(centre, top, 1), left = height - 1 - bottom + Line(centre, bottom, -1);
                    // The run is trimmed only if some line was found and more than 8 rows would be
                    // left.
                    if (down + left > 0 && height - down - left > 8)
                    {
                        var bare = image.GetRegion(new Rect2I(0, down, width, height - down - left));
                        bare.GenerateMipmaps(false);
                        answer = bare;
                    }
                }
                else
                {
                    // The lines are measured just inside the right face, then eaten out of
                    // the end's opaque area by as far as they reach.
                    int centre = width - 2, top = 0;
                    while (top < height / 2 && px[(top * width + centre) * 4 + 3] <= 128)
                        top++;
                    int reach = top < height / 2 ? Line(centre, top, 1) : 0;
                    if (reach > 0)
                    {
                        // The opaque area is eroded one pixel beyond the line's reach, so the
                        // line's soft edge goes with it.
                        int widened = reach + 1;
                        var alpha = new byte[width * height];
                        var mid = new byte[width * height];
                        for (int i = 0; i < alpha.Length; i++)
                            alpha[i] = px[(i * 4) + 3];
                        // Across, then up and down: each one's own neighbourhood, so the
                        // two together shrink the opaque area by a box.
                        for (int row = 0; row < height; row++)
                            for (int at = 0; at < width; at++)
                            {
                                // Columns closer than widened to the left edge become transparent.
                                // The right edge is not treated the same way, so the face against
                                // the run stays opaque.
                                var value = at - widened < 0 ? (byte)0 : (byte)255;
                                for (int beside = Math.Max(at - widened, 0); beside <= Math.Min(at + widened, width - 1) && value > 0; beside++)
                                    value = Math.Min(value, alpha[(row * width) + beside]);
                                mid[(row * width) + at] = value;
                            }
                        for (int sure = 0; sure < height; sure++)
                            for (int at = 0; at < width; at++)
                            {
                                // Rows within widened of the top or bottom always become
                                // transparent.
                                var value = sure - widened < 0 || sure + widened > height - 1 ? (byte)0 : (byte)255;
                                for (int deep = Math.Max(sure - widened, 0); deep <= Math.Min(sure + widened, height - 1) && value > 0; deep++)
                                    value = Math.Min(value, mid[(deep * width) + at]);
                                // Only alpha is written back; colour is kept under the eroded
                                // area.
                                px[(sure * width + at) * 4 + 3] = value;
                            }
                        var zero = Image.CreateFromData(width, height, false, Image.Format.Rgba8, px);
                        zero.GenerateMipmaps(false);
                        answer = zero;
                    }
                }
            }
        return answer;
    }

    /// <summary>
    /// A canvas shader that fades a picture out along its top and bottom edges.
    /// </summary>
    public static Shader SoftEdge => _softEdge ??= new Shader { Code = """

        shader_type canvas_item;
        void fragment() {
            float soft = max(fwidth(UV.y) * 1.5, 0.0001);
            COLOR.a *= smoothstep(0.0, soft, UV.y) * smoothstep(0.0, soft, 1.0 - UV.y);
        }
        """ };

    private static Shader _softEdge;

    /// <summary>
    /// A picture within <paramref name="place"/>, bent by <paramref name="warp"/> the way
    /// a curving mat is: the whole place in small pieces, each moved through the bend.
    /// <paramref name="mirrored"/> flips it across, <paramref name="over"/> flips it upside
    /// down, and <paramref name="part"/> is how much of its width is used.
    /// </summary>
    private static void Warped(CanvasItem on, Texture2D picture, Rect2 place, bool mirrored, Func<Vector2, Vector2> warp, float part = 1f, bool over = false)
    {
        // The grid uses cells of about 20 pixels, from 1 to 48 per side, so a long field is capped
        // at 49×49 vertices.
        int across = Mathf.Clamp(Mathf.CeilToInt(place.Size.X / 20f), 1, 48);
        int down = Mathf.Clamp(Mathf.CeilToInt(place.Size.Y / 20f), 1, 48);
        var vertices = new Vector2[(across + 1) * (down + 1)];
        var uvs = new Vector2[vertices.Length];
        var colours = new Color[vertices.Length];
        for (int row = 0; row <= down; row++)
            for (int column = 0; column <= across; column++)
            {
                int point = row * (across + 1) + column;
                var stand = new Vector2((float)column / across, (float)row / down);
                vertices[point] = warp(place.Position + (place.Size * stand));
                // part limits U to the used share of the picture's width, matching the clip of a
                // shortened end.
                uvs[point] = new Vector2((mirrored ? 1f - stand.X : stand.X) * part, over ? 1f - stand.Y : stand.Y);
                colours[point] = Colors.White;
            }
        var corners = new int[across * down * 6];
        int slot = 0;
        for (int row = 0; row < down; row++)
            for (int column = 0; column < across; column++)
            {
                int top = row * (across + 1) + column;
                int bottom = top + across + 1;
                corners[slot++] = top;
                corners[slot++] = top + 1;
                corners[slot++] = bottom + 1;
                corners[slot++] = top;
                corners[slot++] = bottom + 1;
                corners[slot++] = bottom;
            }
        // Each cell is split into two triangles: top-left, top-right, bottom-right, then top-left,
        // bottom-right, bottom-left.
        RenderingServer.CanvasItemAddTriangleArray(on.GetCanvasItem(), corners, vertices, colours, uvs, null, null, picture.GetRid(), -1);
    }

    /// <summary>
    /// How a field fits between two ends, measured through the end's own pixels.
    /// <see langword="null"/> for an end whose pixels cannot be read — the caller keeps
    /// its flat ring then.
    /// </summary>
    private static (float Scale, float Ease, int Laps, float Shown)? Fit(Texture2D end, Texture2D run, Rect2 rect)
    {
        if (Arms(end) is not (var start, _))
            return null;
        float scale = rect.Size.Y / end.GetHeight();
        float measured = (start.Rows.Y - start.Rows.X) * scale;
        float span = run.GetWidth() * measured / run.GetHeight();
        float width = start.Spine * scale;
        // As many whole runs as fit between the two ends.
        int laps = Mathf.Max(0, Mathf.RoundToInt((rect.Size.X - width * 2f) / span));
        // What the ends are scaled by so that they fill the rest.
        float ease = (rect.Size.X - laps * span) / (width * 2f);
        return (scale, ease, laps, span);
    }

    /// <summary>The scale <see cref="Fit"/> gives the ends; 1 for an end whose pixels
    /// cannot be read.</summary>
    public static float Ease(Texture2D end, Texture2D run, Rect2 rect)
        => Fit(end, run, rect) is (_, var ease, _, _) ? ease : 1f;

    /// <summary>
    /// The path the field's middle runs between the pictured ends: the edge of the end's
    /// opaque area, a row at a time, down one side and back along the mirrored other,
    /// so the path is a closed outline. <see langword="null"/> for an end that cannot be
    /// measured — the caller lays them along the ring's middle instead.
    /// </summary>
    public static Vector2[] Inside(Texture2D end, Texture2D run, Rect2 rect)
    {
        if (Fit(end, run, rect) is not (var scale, var ease, _, _)
            || Reach(end) is not { } reach)
            return null;
        var (start, close) = Arms(end).Value;
        float across = scale * ease;
        // The path runs from just below the top arm's rows to just above the bottom arm's rows.
        int first = (int)start.Rows.Y, last = (int)close.Rows.X - 1;
        if (last <= first)
            return null;
        // At most about 64 rows along the path.
        int stride = Mathf.Max(1, (last - first) / 64);
        var bottom = new List<Vector2>();
        for (int row = first; ; row = Mathf.Min(row + stride, last))
        {
            // One past the rightmost opaque column is the inner edge of the end. A row with none
            // gives 0 there, so the path falls back to the left edge.
            bottom.Add(rect.Position + new Vector2((reach[row] + 1) * across, row * scale));
            if (row == last)
                break;
        }
        var ribbon = new List<Vector2>(bottom);
        for (int rising = bottom.Count - 1; rising >= 0; rising--)
            ribbon.Add(new Vector2(rect.End.X - (bottom[rising].X - rect.Position.X), bottom[rising].Y));
        return ribbon.ToArray();
    }

    // The cloth, tiled mirrored into one sheet once, laid under the path between the ends.
    private static void Field(CanvasItem on, Texture2D field, Texture2D end, Texture2D run, Rect2 rect, Func<Vector2, Vector2> warp)
    {
        var path = Inside(end, run, rect);
        // Fewer than three points cannot form a polygon.
        if (path == null || path.Length <= 2)
            return;
        if (!KnownCloth.TryGetValue(field, out var cloth))
        {
            var image = field.GetImage();
            if (image.IsCompressed())
                image.Decompress();
            image.Convert(Image.Format.Rgba8);
            int width = image.GetWidth();
            int height = image.GetHeight();
            // Alternate tiles are flipped across and up, so the tiles meet edge to matching edge
            // with no seams in the 6×3 sheet.
            var sheet = Image.CreateEmpty(width * 6, height * 3, false, Image.Format.Rgba8);
            for (int row = 0; row < 3; row++)
                for (int column = 0; column < 6; column++)
                {
                    var tile = (Image)image.Duplicate(false);
                    if (column % 2 == 1)
                        tile.FlipX();
                    if (row % 2 == 1)
                        tile.FlipY();
                    sheet.BlitRect(tile, new Rect2I(0, 0, width, height), new Vector2I(column * width, row * height));
                }
            sheet.GenerateMipmaps(false);
            cloth = KnownCloth[field] = ImageTexture.CreateFromImage(sheet);
        }
        var low = path[0];
        var high = path[0];
        foreach (var point in path)
        {
            low = new Vector2(Mathf.Min(low.X, point.X), Mathf.Min(low.Y, point.Y));
            high = new Vector2(Mathf.Max(high.X, point.X), Mathf.Max(high.Y, point.Y));
        }
        var centre = (low + high) / 2f;
        var half = (high - low) / 2f;
        // A few pixels larger all round, so no seam shows along the ends.
        var grow = new Vector2(1f + 3f / Mathf.Max(1f, half.X), 1f + 3f / Mathf.Max(1f, half.Y));
        var points = new Vector2[path.Length];
        var uvs = new Vector2[path.Length];
        for (int i = 0; i < path.Length; i++)
        {
            var at = centre + (path[i] - centre) * grow;
            // The UVs span the grown bounds from 0 to 1, so the whole sheet is stretched over the
            // path's box.
            uvs[i] = (at - (centre - half * grow)) / (half * grow * 2f);
            points[i] = warp == null ? at : warp(at);
        }
        on.DrawPolygon(points, new[] { Colors.White }, uvs, cloth);
    }

    // Each picture measured once, on its own pixels.
    private static readonly Dictionary<Texture2D, int[]> KnownReach = [];
    private static readonly Dictionary<Texture2D, (Texture2D TakeOff, Texture2D PutOn, int Width)?> KnownSeams = [];
    private static readonly Dictionary<Texture2D, ((Vector2 Rows, float Spine) Start, (Vector2 Rows, float Spine) Close)?> KnownArms = [];

    // The rightmost opaque column of each row, -1 for a row with none.
    private static int[] Reach(Texture2D end)
        => KnownReach.TryGetValue(end, out var known) ? known : KnownReach[end] = end.GetImage() is { } piece ? ReachOf(piece) : null;

    private static int[] ReachOf(Image image)
    {
        if (image.IsCompressed())
            image.Decompress();
        int width = image.GetWidth(), height = image.GetHeight();
        var reach = new int[height];
        for (int row = 0; row < height; row++)
        {
            reach[row] = -1;
            // Each row is scanned from the right, so the first opaque pixel found is the rightmost
            // one. The threshold is alpha above one half.
            for (int down = width - 1; down >= 0; down--)
                if (image.GetPixel(down, row).A > 0.5f)
                {
                    reach[row] = down;
                    break;
                }
        }
        return reach;
    }

    private static Transform2D Mirror(float across) => new(0f, new Vector2(-1f, 1f), 0f, new Vector2(across, 0f));

    /// <summary>
    /// The run's two edges, fading in and out, with the width of each — made once per run.
    /// </summary>
    private static (Texture2D TakeOff, Texture2D PutOn, int Width)? Seams(Texture2D run)
        => KnownSeams.TryGetValue(run, out var known) ? known : KnownSeams[run] = run.GetImage() is { } piece ? SeamsOf(piece) : null;

    private static (Texture2D TakeOff, Texture2D PutOn, int Width) SeamsOf(Image image)
    {
        if (image.IsCompressed())
            image.Decompress();
        image.Convert(Image.Format.Rgba8);
        int width = image.GetWidth(), height = image.GetHeight();
        // As wide as the medal's share of the height, at least 4 pixels and never more
        // than a quarter of the run.
        int wide = Mathf.Clamp(Mathf.RoundToInt(height * Medal), 4, width / 4);
        Texture2D Fade(int from, bool rising)
        {
            var face = image.GetRegion(new Rect2I(from, 0, wide, height));
            for (int column = 0; column < wide; column++)
            {
                float rises = rising ? (column + 0.5f) / wide : 1f - ((column + 0.5f) / wide);
                for (int across = 0; across < height; across++)
                {
                    var colour = face.GetPixel(column, across);
                    face.SetPixel(column, across, new Color(colour.R, colour.G, colour.B, colour.A * rises));
                }
            }
            face.ClearMipmaps();
            face.GenerateMipmaps(false);
            return ImageTexture.CreateFromImage(face);
        }
        // takeOff is the run's right edge fading out and goes before the runs; putOn is its left
        // edge fading in and goes after them.
        return (Fade(width - wide, true), Fade(0, false), wide);
    }

    /// <summary>
    /// Where the run meets the end, in the top half and the bottom half: the rows the
    /// end's outermost column covers, and the column just past it. <see langword="null"/>
    /// for an end whose pixels cannot be read, or that reaches less than half across.
    /// </summary>
    private static ((Vector2 Rows, float Spine) Start, (Vector2 Rows, float Spine) Close)? Arms(Texture2D end)
        => KnownArms.TryGetValue(end, out var known) ? known : KnownArms[end] = end.GetImage() is { } piece && Reach(end) is { } reach ? ArmsOf(piece, reach) : null;

    private static ((Vector2 Rows, float Spine) Start, (Vector2 Rows, float Spine) Close)? ArmsOf(Image image, int[] reach)
    {
        if (image.IsCompressed())
            image.Decompress();
        int width = image.GetWidth(), height = image.GetHeight();
        (Vector2 Rows, float Spine)? Lines(int from, int to)
        {
            int outermost = -1;
            for (int row = from; row < to; row++)
                outermost = Mathf.Max(outermost, reach[row]);
            // An arm that never reaches half the width is not treated as an end.
            if (outermost < width / 2)
                return null;
            int start = -1, rolled = -1;
            for (int row = from; row < to; row++)
                if (image.GetPixel(outermost, row).A > 0.5f)
                {
                    if (start < 0)
                        start = row;
                    // rolled stays one past the last opaque row, so Rows spans from the first to
                    // the last opaque row, including any gaps between them.
                    rolled = row + 1;
                }
            return start >= 0 ? (new Vector2(start, rolled), outermost + 1) : null;
        }
        return Lines(0, height / 2) is { } start && Lines(height / 2, height) is { } close ? (start, close) : null;
    }

    private static void Piece(CanvasItem on, Texture2D ring, Rect2 region, Vector2 at, float s)
    {
        if (region.Size.X <= 0 || region.Size.Y <= 0)
            return;

        on.DrawTextureRectRegion(ring, new Rect2(at, region.Size * s), region);
    }
}
