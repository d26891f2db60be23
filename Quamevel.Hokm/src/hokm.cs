/*
 * Batches textured quads into a single triangle-array draw, and keeps a recent downscaled
 * screenshot and a scrubbed log tail for reports. Laid is one shared instance: Begin clears it,
 * Piece queues quads, and Lay draws them through buffers cached per piece count. LastTable holds a
 * viewport image for thirty minutes, serves it as JPEG, and reads the end of the Godot log with
 * addresses and long hex runs masked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;
using FileAccess = Godot.FileAccess;

namespace Quamevel.Hokm;

public sealed record RankSaid(int? Step, int TrialLeft, int? Place, int? Was)
{
    public static readonly RankSaid None = new(null, 0, null, null);
}

public sealed record LadderSaid(string Which, IReadOnlyList<LadderRow> Rows, int Ranked, RankSaid Mine);

public sealed class Laid
{
    /// <summary>
    /// Begin always hands out this one instance and clears it, so a second Begin before Lay
    /// discards the queued pieces.
    /// </summary>
    private static readonly Laid One = new();
    /// <summary>
    /// Buffers are keyed by piece count and reused whenever that many quads are drawn again, so
    /// each distinct count keeps its own arrays.
    /// </summary>
    private readonly Dictionary<int, Sheet> _sheets = new();
    private readonly List<(Vector2 A, Vector2 B, Vector2 C, Vector2 D, Rect2 Region, Color Tint)> _pieces = new();

    private sealed class Sheet
    {
        public readonly Vector2[] Points, Painted;
        public readonly Color[] Shades;
        public readonly int[] Corners;

        public Sheet(int pieces)
        {
            Points = new Vector2[pieces * 4];
            Painted = new Vector2[pieces * 4];
            Shades = new Color[pieces * 4];
            Corners = new int[pieces * 6];
            for (int n = 0; n < pieces; n++)
            {
                // Each quad becomes two triangles sharing the diagonal from its first to third
                // vertex; for example, piece 1 gives indices 4,5,6 and 4,6,7.
                int v = n * 4, i = n * 6;
                Corners[i] = v; Corners[i + 1] = v + 1; Corners[i + 2] = v + 2;
                Corners[i + 3] = v; Corners[i + 4] = v + 2; Corners[i + 5] = v + 3;
            }
        }
    }

    public static Laid Begin()
    {
        One._pieces.Clear();
        return One;
    }

    public void Piece(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Rect2 painted, Color shade)
    {
        _pieces.Add((a, b, c, d, painted, shade));
    }

    public void Lay(CanvasItem on, Texture2D picture)
    {
        if (_pieces.Count == 0) return;
        // The sheet's arrays are exactly this count's size, so every slot is overwritten below and
        // nothing stale is drawn.
        if (!_sheets.TryGetValue(_pieces.Count, out var sheet)) _sheets[_pieces.Count] = sheet = new(_pieces.Count);
        for (int n = 0; n < _pieces.Count; n++)
        {
            var (a, b, c, d, region, shade) = _pieces[n];
            int v = n * 4;
            sheet.Points[v] = a; sheet.Points[v + 1] = b; sheet.Points[v + 2] = c; sheet.Points[v + 3] = d;
            // The region's corners are used directly as UVs, in the order top-left, top-right,
            // bottom-right, bottom-left, to match a, b, c, d.
            sheet.Painted[v] = region.Position;
            sheet.Painted[v + 1] = new Vector2(region.End.X, region.Position.Y);
            sheet.Painted[v + 2] = region.End;
            sheet.Painted[v + 3] = new Vector2(region.Position.X, region.End.Y);
            sheet.Shades[v] = sheet.Shades[v + 1] = sheet.Shades[v + 2] = sheet.Shades[v + 3] = shade;
        }
        RenderingServer.CanvasItemAddTriangleArray(on.GetCanvasItem(), sheet.Corners, sheet.Points,
            sheet.Shades, sheet.Painted, null, null, picture.GetRid());
    }
}

public static class LastTable
{
    private static Image? _picture;
    private static DateTime _at;
    /// <summary>
    /// Once thirty minutes have passed since Keep, this returns null even though the image is still
    /// held.
    /// </summary>
    public static Image? Picture => _picture != null && DateTime.UtcNow - _at < Fresh ? _picture : null;
    public static readonly TimeSpan Fresh = TimeSpan.FromMinutes(30);
    private const int Widest = 960;

    public static void Keep(Viewport viewport)
    {
        try
        {
            var image = viewport.GetTexture().GetImage();
            if (image == null || image.IsEmpty()) return;
            // Only wider images shrink, keeping their aspect ratio; for example, 1920x1080 becomes
            // 960x540.
            if (image.GetWidth() > Widest)
                image.Resize(Widest, Mathf.RoundToInt(image.GetHeight() * (float)Widest / image.GetWidth()),
                    Image.Interpolation.Bilinear);
            _picture = image;
            _at = DateTime.UtcNow;
        }
        catch (Exception e)
        {
            // On failure the earlier picture and its time stay as they were.
            GD.PrintErr("the last table's picture could not be kept: " + e.Message);
        }
    }

    /// <summary>
    /// Returns null when there is no fresh picture.
    /// </summary>
    public static byte[] Jpeg() => Picture?.SaveJpgToBuffer(0.7f);

    public static void Forget() => _picture = null;

    public static byte[] LogTail(int lines = 60)
    {
        try
        {
            if (!FileAccess.FileExists("user://logs/godot.log")) return null;
            var all = FileAccess.GetFileAsString("user://logs/godot.log").Split('\n');
            string tail = Scrubbed(string.Join('\n', all.Skip(Math.Max(0, all.Length - lines))));
            var bytes = System.Text.Encoding.UTF8.GetBytes(tail);
            // Empty text gives null, and only the last 30000 bytes are kept, which can split a
            // UTF-8 character at the start.
            return bytes.Length == 0 ? null : bytes.Length <= 30000 ? bytes : bytes[^30000..];
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Any run without whitespace that contains @ becomes [address] first, then any word of sixteen
    /// or more hex digits becomes [secret].
    /// </summary>
    public static string Scrubbed(string log) =>
        Regex.Replace(Regex.Replace(log, @"\S*@\S*", "[address]"), @"\b[0-9a-fA-F]{16,}\b", "[secret]");

    public static string App => string.IsNullOrEmpty(Stamp.Version) ? "?" : Stamp.Version!;
    public static string Device => $"{OS.GetModelName()}, {OS.GetName()} {OS.GetVersion()}".Trim();
}
