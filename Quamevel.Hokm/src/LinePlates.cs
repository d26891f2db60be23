/*
 * Holds a fixed table of where the notices sit on each named table picture, keyed by the art's
 * name. Every position and size is a fraction of the picture's width or height, so the same
 * figures fit any rendered size. Callers look a layout up by name through Of and get null for art
 * that has no entry. Once the picture's pixel size is known, a Plate's Wells turns its two name
 * plates into slightly larger boxes. Separately, No reads the launch arguments each time it is
 * asked and yields the requested table number, or 0.
 */
namespace Quamevel.Hokm;

using System.Collections.Generic;
using Godot;

/// <summary>
/// Where the notices sit on each table's art, as fractions of the picture: the bar's top and foot,
/// the setting point and its reach, the two name plates, the rounds line, the numeral cartouche,
/// and whether the plate is dark.
/// </summary>
public static class LinePlates
{
    /// <summary>The highest table number --tableno accepts.</summary>
    public const int Edition = 100;

    /// <summary>
    /// Every field is a fraction of the picture: x values of its width and y values of its height.
    /// Cobalt and Crimson are the two name plates; in each entry below they share Y, width and
    /// height and differ only in X. Being a readonly record struct, a Plate is copied by value and
    /// compares field by field.
    /// </summary>
    public readonly record struct Plate(float BarTop, float BarFoot, Vector2 Setting, float Reach,
        Rect2 Cobalt, Rect2 Crimson, float Rounds, Rect2 Cartouche, bool Dark)
    {
        /// <summary>
        /// A cartouche with zero width, which is what default gives, counts as no numeral, and so
        /// does a negative width. Each entry in the table below passes default, so this is false
        /// for all of them.
        /// </summary>
        public bool Numbered => Cartouche.Size.X > 0; // whether the plate has a numeral cartouche
        /// <summary>
        /// picture is the art's size in pixels. The result holds Cobalt's box first and Crimson's
        /// second, each in the same fractional units as the plate itself.
        /// </summary>
        public Rect2[] Wells(Vector2 picture) // each player's name plate, with a little margin around it
        {
            // The margin is 16% of the Cobalt plate's height measured in pixels, and Crimson
            // reuses the same margin, so both grown boxes stay equal in size while the plates
            // share a height. For a 1000 by 500 picture and ostorlab's height of 0.2326, run is
            // 0.2326 × 500 × 0.16 ≈ 18.6 pixels.
            float run = Cobalt.Size.Y * picture.Y * 0.16f;
            // Dividing that pixel length by each axis turns it back into fractions. This keeps the
            // margin the same number of pixels across and down, even on a picture that is not
            // square. With 1000 by 500, the 18.6 pixels becomes about (0.0186, 0.0372).
            Vector2 overhang = new(run / picture.X, run / picture.Y);
            // Each box moves back by the margin and grows by twice it, so it gains the margin on
            // every side. On the 1000 by 500 picture, ostorlab's Cobalt at (0.2671, 0.2569) sized
            // (0.1407, 0.2326) becomes about (0.2485, 0.2197) sized (0.1779, 0.3070). A new array
            // is built on every call.
            return [new Rect2(Cobalt.Position - overhang, Cobalt.Size + overhang * 2), new Rect2(Crimson.Position - overhang, Crimson.Size + overhang * 2)];
        }
    }

    /// <summary>
    /// Keyed with the default string comparer, so a lookup must match the name exactly, case
    /// included: "Ostorlab" finds nothing. The values in each entry follow the Plate constructor's
    /// order. The table is built once, when the class is first used, and the shown code only reads
    /// it afterwards.
    /// </summary>
    private static readonly Dictionary<string, Plate> Plates = new()
    {
        ["ostorlab"] = new Plate(0.1528f, 0.6007f, new Vector2(0.500f, 0.375f), 0.3646f,
            new Rect2(0.2671f, 0.2569f, 0.1407f, 0.2326f),
            new Rect2(0.5921f, 0.2569f, 0.1407f, 0.2326f),
            0.1543f, default, true),
        ["aineh"] = new Plate(0.0987f, 0.6447f, new Vector2(0.5f, 0.3701f), 0.3602f,
            new Rect2(0.2684f, 0.2599f, 0.1366f, 0.2171f), new Rect2(0.5949f, 0.2599f, 0.1366f, 0.2171f), 0.1601f, default, false),
        ["azar"] = new Plate(0.1546f, 0.5493f, new Vector2(0.5f, 0.3503f), 0.3470f,
            new Rect2(0.2801f, 0.2533f, 0.1332f, 0.1908f), new Rect2(0.5867f, 0.2533f, 0.1332f, 0.1908f), 0.1588f, default, true),
        ["simorgh"] = new Plate(0.1318f, 0.6791f, new Vector2(0.5f, 0.4037f), 0.3970f,
            new Rect2(0.2773f, 0.3074f, 0.1230f, 0.1858f), new Rect2(0.5997f, 0.3074f, 0.1230f, 0.1858f), 0.1642f, default, false),
        ["jam"] = new Plate(0.1445f, 0.6914f, new Vector2(0.500f, 0.4160f), 0.4082f,
            new Rect2(0.2887f, 0.2930f, 0.1160f, 0.2266f), new Rect2(0.5953f, 0.2930f, 0.1160f, 0.2266f), 0.1661f, default, true),
        ["daryaenur"] = new Plate(0.1208f, 0.6375f, new Vector2(0.500f, 0.3771f), 0.3646f,
            new Rect2(0.3378f, 0.2708f, 0.0899f, 0.2083f), new Rect2(0.5723f, 0.2708f, 0.0899f, 0.2083f), 0.1881f, default, true),
        ["zomorrod"] = new Plate(0.1507f, 0.6287f, new Vector2(0.500f, 0.3879f), 0.3879f,
            new Rect2(0.3012f, 0.2868f, 0.1117f, 0.1912f), new Rect2(0.5871f, 0.2868f, 0.1117f, 0.1912f), 0.1710f, default, true),
        ["chehelsotun"] = new Plate(0.1655f, 0.6268f, new Vector2(0.500f, 0.3944f), 0.3873f,
            new Rect2(0.3402f, 0.2711f, 0.0683f, 0.2465f), new Rect2(0.5915f, 0.2711f, 0.0683f, 0.2465f), 0.1902f, default, false),
        ["derafsh"] = new Plate(0.2052f, 0.6493f, new Vector2(0.500f, 0.4254f), 0.4216f,
            new Rect2(0.3320f, 0.3246f, 0.0833f, 0.1978f), new Rect2(0.5847f, 0.3246f, 0.0833f, 0.1978f), 0.1850f, default, true),
        ["ganj"] = new Plate(0.1384f, 0.6295f, new Vector2(0.500f, 0.3817f), 0.3728f,
            new Rect2(0.3594f, 0.2679f, 0.0727f, 0.2188f), new Rect2(0.5679f, 0.2679f, 0.0727f, 0.2188f), 0.1972f, default, true),
        ["saat"] = new Plate(0.1445f, 0.5898f, new Vector2(0.500f, 0.3652f), 0.3496f,
            new Rect2(0.3329f, 0.2461f, 0.0979f, 0.2266f), new Rect2(0.5692f, 0.2461f, 0.0979f, 0.2266f), 0.1840f, default, true),
        ["bisheh"] = new Plate(0.2130f, 0.7917f, new Vector2(0.5003f, 0.5046f), 0.4861f,
            new Rect2(0.3327f, 0.3889f, 0.0820f, 0.2593f), new Rect2(0.5853f, 0.3889f, 0.0820f, 0.2593f), 0.1859f, default, true),
        ["ghar"] = new Plate(0.1316f, 0.8947f, new Vector2(0.5003f, 0.5000f), 0.4912f,
            new Rect2(0.2991f, 0.2237f, 0.1089f, 0.5789f), new Rect2(0.5921f, 0.2237f, 0.1089f, 0.5789f), 0.1768f, default, true),
        ["zahhak"] = new Plate(0.1295f, 0.5893f, new Vector2(0.500f, 0.3571f), 0.3527f,
            new Rect2(0.3777f, 0.2500f, 0.0628f, 0.2098f), new Rect2(0.5594f, 0.2500f, 0.0628f, 0.2098f), 0.2054f, default, true),
        ["keyvan"] = new Plate(0.1169f, 0.6201f, new Vector2(0.500f, 0.3669f), 0.3636f,
            new Rect2(0.2730f, 0.2597f, 0.1345f, 0.2143f), new Rect2(0.5926f, 0.2597f, 0.1345f, 0.2143f), 0.1611f, default, true),
        ["carpet"] = new Plate(0.1484f, 0.8487f, new Vector2(0.5003f, 0.4970f), 0.4970f,
            new Rect2(0.2351f, 0.3620f, 0.1392f, 0.2760f), new Rect2(0.6257f, 0.3620f, 0.1392f, 0.2760f), 0.1538f, default, true),
        ["khatam"] = new Plate(0.1520f, 0.8480f, new Vector2(0.500f, 0.500f), 0.4970f,
            new Rect2(0.2399f, 0.3891f, 0.1284f, 0.2584f), new Rect2(0.6324f, 0.3891f, 0.1284f, 0.2584f), 0.1551f, default, true),
        ["turquoise"] = new Plate(0.1433f, 0.8662f, new Vector2(0.4997f, 0.4984f), 0.4952f,
            new Rect2(0.2365f, 0.3694f, 0.1426f, 0.2771f), new Rect2(0.6216f, 0.3694f, 0.1426f, 0.2771f), 0.1534f, default, true),
        ["garden"] = new Plate(0.1681f, 0.8466f, new Vector2(0.4997f, 0.500f), 0.4971f,
            new Rect2(0.2324f, 0.2714f, 0.1399f, 0.3953f), new Rect2(0.6270f, 0.2714f, 0.1399f, 0.3953f), 0.1512f, default, true),
        ["manuscript"] = new Plate(0.1975f, 0.8088f, new Vector2(0.5007f, 0.5016f), 0.4984f,
            new Rect2(0.2405f, 0.3856f, 0.1358f, 0.2226f), new Rect2(0.6243f, 0.3856f, 0.1358f, 0.2226f), 0.1506f, default, false),
        ["night"] = new Plate(0.1567f, 0.8464f, new Vector2(0.4997f, 0.5016f), 0.4984f,
            new Rect2(0.2345f, 0.3699f, 0.1399f, 0.2821f), new Rect2(0.6257f, 0.3699f, 0.1399f, 0.2821f), 0.1510f, default, true),
        ["qalamkar"] = new Plate(0.1380f, 0.8528f, new Vector2(0.500f, 0.500f), 0.4969f,
            new Rect2(0.2345f, 0.3804f, 0.1432f, 0.2331f), new Rect2(0.6223f, 0.3804f, 0.1432f, 0.2331f), 0.1527f, default, false),
        ["copper"] = new Plate(0.1340f, 0.8598f, new Vector2(0.4997f, 0.5016f), 0.4953f,
            new Rect2(0.2378f, 0.3738f, 0.1365f, 0.2648f), new Rect2(0.6277f, 0.3738f, 0.1365f, 0.2648f), 0.1550f, default, false),
        ["termeh"] = new Plate(0.1424f, 0.8697f, new Vector2(0.500f, 0.500f), 0.4939f,
            new Rect2(0.2331f, 0.3970f, 0.1365f, 0.2212f), new Rect2(0.6270f, 0.3970f, 0.1365f, 0.2212f), 0.1537f, default, true),
        ["stone"] = new Plate(0.1574f, 0.8338f, new Vector2(0.4997f, 0.5015f), 0.4956f,
            new Rect2(0.2405f, 0.3819f, 0.1277f, 0.2362f), new Rect2(0.6297f, 0.3819f, 0.1277f, 0.2362f), 0.1555f, default, false),
        ["hashtpa"] = new Plate(0.1553f, 0.8295f, new Vector2(0.4997f, 0.5000f), 0.5000f,
            new Rect2(0.2671f, 0.3371f, 0.1366f, 0.3144f), new Rect2(0.5956f, 0.3371f, 0.1366f, 0.3144f),
            0.1609f, default, true),
        ["gharch"] = new Plate(0.1356f, 0.8644f, new Vector2(0.5003f, 0.5f), 0.4873f,
            new Rect2(0.2828f, 0.3644f, 0.1250f, 0.2754f), new Rect2(0.5929f, 0.3644f, 0.1250f, 0.2754f), 0.1682f, default, true),
        ["kavir"] = new Plate(0.1929f, 0.8107f, new Vector2(0.5000f, 0.5018f), 0.4875f,
            new Rect2(0.2697f, 0.3893f, 0.1182f, 0.2214f), new Rect2(0.6121f, 0.3893f, 0.1182f, 0.2214f), 0.1620f, default, true),
        ["kimia"] = new Plate(0.1343f, 0.8843f, new Vector2(0.4997f, 0.4981f), 0.4907f,
            new Rect2(0.2709f, 0.2239f, 0.1189f, 0.5709f), new Rect2(0.6095f, 0.2239f, 0.1189f, 0.5709f), 0.1677f, default, true),
        ["charkhofalak"] = new Plate(0.1746f, 0.8333f, new Vector2(0.4986f, 0.4940f), 0.4940f,
            new Rect2(0.2615f, 0.3849f, 0.1341f, 0.2421f), new Rect2(0.6016f, 0.3849f, 0.1341f, 0.2421f), 0.1561f, default, false),
        ["yakh"] = new Plate(0.1625f, 0.8500f, new Vector2(0.4990f, 0.5063f), 0.4938f,
            new Rect2(0.2705f, 0.3750f, 0.1270f, 0.2833f), new Rect2(0.6011f, 0.3750f, 0.1270f, 0.2833f), 0.1613f, default, true),
        ["narenj"] = new Plate(0.1151f, 0.8849f, new Vector2(0.4993f, 0.4960f), 0.4960f,
            new Rect2(0.2561f, 0.3135f, 0.1365f, 0.3690f), new Rect2(0.6068f, 0.3135f, 0.1365f, 0.3690f), 0.1582f, default, true),
        ["chai"] = new Plate(0.1615f, 0.8385f, new Vector2(0.5000f, 0.4981f), 0.4942f,
            new Rect2(0.2723f, 0.3654f, 0.1216f, 0.2538f), new Rect2(0.6027f, 0.3654f, 0.1216f, 0.2538f), 0.1632f, default, true),
        ["daf"] = new Plate(0.1653f, 0.8941f, new Vector2(0.4973f, 0.5021f), 0.4979f,
            new Rect2(0.2785f, 0.3686f, 0.1216f, 0.3178f), new Rect2(0.5904f, 0.3686f, 0.1216f, 0.3178f), 0.1659f, default, true),
        ["sabzeh"] = new Plate(0.2034f, 0.7966f, new Vector2(0.5000f, 0.5000f), 0.4915f,
            new Rect2(0.2923f, 0.2542f, 0.1216f, 0.4915f), new Rect2(0.5867f, 0.2542f, 0.1216f, 0.4915f), 0.1673f, default, true),
        ["tavus"] = new Plate(0.1525f, 0.8602f, new Vector2(0.5003f, 0.5042f), 0.4915f,
            new Rect2(0.2959f, 0.3686f, 0.1162f, 0.2924f), new Rect2(0.5919f, 0.3686f, 0.1162f, 0.2924f), 0.1744f, default, true),
        ["gorbeh"] = new Plate(0.1379f, 0.8448f, new Vector2(0.5000f, 0.4935f), 0.4935f,
            new Rect2(0.2964f, 0.3319f, 0.1102f, 0.3017f), new Rect2(0.5921f, 0.3319f, 0.1102f, 0.3017f), 0.1737f, default, true),
        ["pixel"] = new Plate(0.1636f, 0.8682f, new Vector2(0.5013f, 0.4977f), 0.4932f,
            new Rect2(0.2763f, 0.2545f, 0.1341f, 0.5091f), new Rect2(0.5896f, 0.2545f, 0.1341f, 0.5091f), 0.1630f, default, true),
        ["kooki"] = new Plate(0.1654f, 0.8692f, new Vector2(0.4979f, 0.5019f), 0.4904f,
            new Rect2(0.2493f, 0.3538f, 0.1506f, 0.3308f), new Rect2(0.6057f, 0.3538f, 0.1506f, 0.3308f), 0.1534f, default, true),
        ["parvaneh"] = new Plate(0.1650f, 0.8600f, new Vector2(0.4993f, 0.5050f), 0.4950f,
            new Rect2(0.3061f, 0.3900f, 0.1074f, 0.2700f), new Rect2(0.5838f, 0.3900f, 0.1074f, 0.2700f), 0.1748f, default, true),
        ["hendeseh"] = new Plate(0.1542f, 0.8375f, new Vector2(0.4986f, 0.4938f), 0.4896f,
            new Rect2(0.2813f, 0.3500f, 0.1236f, 0.3042f), new Rect2(0.5910f, 0.3500f, 0.1236f, 0.3042f), 0.1667f, default, true),
        ["ezhdeha"] = new Plate(0.1639f, 0.8525f, new Vector2(0.5000f, 0.4959f), 0.4918f,
            new Rect2(0.2863f, 0.3525f, 0.1203f, 0.2869f), new Rect2(0.5907f, 0.3525f, 0.1203f, 0.2869f), 0.1685f, default, true),
        ["geode"] = new Plate(0.1875f, 0.8603f, new Vector2(0.5000f, 0.5037f), 0.4926f,
            new Rect2(0.2614f, 0.3897f, 0.1364f, 0.2831f), new Rect2(0.6028f, 0.3897f, 0.1364f, 0.2831f), 0.1587f, default, true),
        ["place-rah"] = new Plate(0.1786f, 0.8254f, new Vector2(0.500f, 0.506f), 0.494f,
            new Rect2(0.2792f, 0.3889f, 0.1223f, 0.2540f), new Rect2(0.5985f, 0.3889f, 0.1223f, 0.2540f),
            0.1652f, default, true),
        ["place-ghahvekhaneh"] = new Plate(0.1083f, 0.9000f, new Vector2(0.4990f, 0.5063f), 0.4938f,
            new Rect2(0.2948f, 0.3833f, 0.1061f, 0.2667f), new Rect2(0.5992f, 0.3833f, 0.1061f, 0.2667f), 0.1768f, default, true),
        ["place-karvansara"] = new Plate(0.1083f, 0.9000f, new Vector2(0.5000f, 0.5042f), 0.4958f,
            new Rect2(0.2949f, 0.3792f, 0.1029f, 0.2458f), new Rect2(0.6022f, 0.3792f, 0.1029f, 0.2458f), 0.1770f, default, true),
        ["place-hojreh"] = new Plate(0.1167f, 0.8833f, new Vector2(0.500f, 0.5021f), 0.4938f,
            new Rect2(0.2937f, 0.2125f, 0.1038f, 0.5750f), new Rect2(0.6025f, 0.2125f, 0.1038f, 0.5750f), 0.1751f, default, true),
        ["place-kooshk"] = new Plate(0.1557f, 0.8538f, new Vector2(0.4983f, 0.500f), 0.4858f,
            new Rect2(0.3243f, 0.3396f, 0.0940f, 0.3208f), new Rect2(0.5790f, 0.3396f, 0.0940f, 0.3208f), 0.1848f, default, true),
        ["place-emarat"] = new Plate(0.1125f, 0.8792f, new Vector2(0.500f, 0.4979f), 0.4938f,
            new Rect2(0.2855f, 0.3833f, 0.1209f, 0.2125f), new Rect2(0.5929f, 0.3833f, 0.1209f, 0.2125f), 0.1714f, default, true),
        ["place-ghasr"] = new Plate(0.1957f, 0.8043f, new Vector2(0.4997f, 0.4973f), 0.4918f,
            new Rect2(0.3777f, 0.2717f, 0.0519f, 0.4565f), new Rect2(0.5705f, 0.2717f, 0.0519f, 0.4565f), 0.2059f, default, true),
        ["place-takht"] = new Plate(0.1230f, 0.8852f, new Vector2(0.4993f, 0.5041f), 0.4918f,
            new Rect2(0.2876f, 0.3566f, 0.1134f, 0.2705f), new Rect2(0.5990f, 0.3566f, 0.1134f, 0.2705f), 0.1727f, default, true),
    };

    /// <summary>The plate for the named table art, or none where it has none.</summary>
    public static Plate? Of(string table) => Plates.TryGetValue(table, out var plate) ? plate : null;

    /// <summary>
    /// The table number given on the command line as --tableno N, from 1 to <see cref="Edition"/>;
    /// 0 where none or an invalid one is given.
    /// </summary>
    public static int No
    {
        // Computed fresh from the launch arguments on each read; nothing is cached, so every read
        // scans them again.
        get
        {
            // The array is read once into a local, so the search and the indexing below work on
            // the same array.
            string[] said = Launch.Said;
            // IndexOf finds the first exact, case-sensitive match, so only the first --tableno
            // counts. A joined form such as --tableno=7 is not recognised and gives 0.
            int index = System.Array.IndexOf(said, "--tableno");
            // The flag needs a following argument, that argument must parse as a whole number, and
            // the number must lie in 1 to Edition, or else the result is 0. For example,
            // "--tableno 7" gives 7, while "--tableno 101" gives 0 since Edition is 100.
            // "--tableno" as the final argument gives 0 from the length check, which also keeps
            // said[index + 1] in range. "--tableno x" gives 0 when parsing fails. Since 0 lies
            // outside the valid range, it also serves as the answer when there is no number.
            return index >= 0 && index + 1 < said.Length && int.TryParse(said[index + 1], out int number) && number >= 1 && number <= Edition ? number : 0;
        }
    }
}
