/*
 * Builds the CardLore.Entry that the table page shows for one table id: a display name, a rarity
 * title and a descriptive paragraph. Of asks Tables for the name and the rarity. It turns the
 * rarity and the optional number into a title through Words.T, and looks the paragraph up in Told
 * by id. The id "tile" is always titled common, whatever Tables.RarityOf would say for it. Nothing
 * is cached, so each call builds a fresh entry from these sources.
 */
using System.Collections.Generic;

namespace Quamevel.Hokm;

/// <summary>
/// What the table page says about a table. What kind of table it is and where that's
/// from: the pictures know their place but a table doesn't show it in one look, heavily
/// patterned designs in particular, so the page says it where there's room. A table with
/// no text of its own is described as the house's plain one.
/// </summary>
public static class TableLore
{
    /// <summary>
    /// The fallback paragraph. Of returns it for "tile" and also for any id that has no key in
    /// Told, so a table missing from the dictionary reads as the house table here. It stays
    /// untranslated in the entry, and the page passes it through Words.T when it shows it.
    /// </summary>
    public const string Tile = "The house's own table, the one every chair starts at: tile " +
        "under the play and the plain ring round it. It is nobody's, so it is everybody's.";

    /// <param name="no">0 when the table has no number.</param>
    public static CardLore.Entry Of(string table, int no = 0) =>
        new(Tables.Called(table), Title(table == "tile" ? "common" : Tables.RarityOf(table), no),
            Told.TryGetValue(table, out var s) ? s : Tile);

    /// <summary>
    /// Maps the rarity key to an already translated title, with the limited run size fixed at 100.
    /// For example, Title("limited", 7) asks Words.T for "a limited table, No. {0} of {1}" with 7
    /// and 100. Title("limited", 0) uses the "one of {0}" form. Any key not listed here, including
    /// null or an unknown rarity, falls through to the common title.
    /// </summary>
    private static string Title(string rarity, int no) => rarity switch
    {
        "limited" when no > 0 => Words.T("a limited table, No. {0} of {1}", no, 100),
        "limited" => Words.T("a limited table, one of {0}", 100),
        "legendary" => Words.T("a legendary table"),
        "epic" => Words.T("an epic table"),
        "rare" => Words.T("a rare table"),
        _ => Words.T("a common table"),
    };

    /// <summary>
    /// The paragraphs keyed by table id. The default comparer is ordinal, so an id must match a key
    /// exactly, case included, or Of falls back to Tile. The texts are stored in English and
    /// translated only at display.
    /// </summary>
    private static readonly Dictionary<string, string> Told = new()
    {
        ["carpet"] = "The field of a Persian carpet, madder red with small indigo and ivory " +
            "flowers, and the carpet's own border round the play. The table most houses in Iran " +
            "have always played on.",
        ["khatam"] = "Dark walnut with lines of khatam inlay, and round the play a band of it: " +
            "tiny stars of ivory, brass and ebony, hundreds of pieces to a square centimetre.",
        ["turquoise"] = "A floor of small turquoise and cobalt tiles in a girih pattern, and a " +
            "white band of moaraq knotwork round the play. The blue of Isfahan's domes.",
        ["garden"] = "A Persian garden seen from above: close-cut grass with small white and red " +
            "flowers, a stone edge set with roses and irises, and in the middle a round pool with " +
            "one rose floating in it.",
        ["manuscript"] = "Zar-afshan paper, warm cream flecked with gold, with ruled margins and " +
            "an illuminated band of lapis and gold round the play. A page out of a king's book.",
        ["night"] = "The lapis night sky of a miniature, stars all over, and a thin silver band " +
            "set with eight-rayed stars round the play. The stars twinkle while you play.",
        ["qalamkar"] = "Cream cotton printed by hand in Isfahan, small motifs in madder red and " +
            "indigo black, with a border of paisleys and cypresses. The cloth spread for a picnic.",
        ["copper"] = "A hammered copper tray, warm, engraved all over with a faint arabesque, and " +
            "its darker rim with a scrolling vine. It has stood on a tea house's floor for years.",
        ["termeh"] = "Aubergine termeh from Yazd, rows of small rose boteh woven tone on tone, " +
            "with a border of larger boteh in dusty rose. Grandmothers keep a piece of it for the " +
            "wedding spread.",
        ["stone"] = "Pale Persepolis limestone with faint carved rosettes, and a carved band of " +
            "lotus flowers round the play. Its glass comes smoked.",
        ["hashtpa"] = "The sea floor, a teal so deep it is nearly black, with plankton glowing in " +
            "it. Round the play lies an octopus's arm, coral red with one row of pale suckers, " +
            "and in the middle its head with two gold eyes.",
        ["gharch"] = "Soft green moss with ferns and clover, and round the play a ring of red " +
            "toadstool caps seen from above, white dots and all. Where the fairies danced in the " +
            "night, the story says, a ring of mushrooms stands in the morning.",
        ["kavir"] = "A salt flat, warm tan, cracked into small polygons. Round the play lies a " +
            "horned viper, sand-coloured with a row of dark diamonds down its back, and in the " +
            "middle a desert rose of gypsum.",
        ["kimia"] = "An alchemist's table: a pool of quicksilver, smoked silver with slow ripples, " +
            "and round the play a glass tube of glowing green elixir held in brass collars. In the " +
            "middle, the philosopher's stone in a brass claw.",
        ["charkhofalak"] = "A carousel seen from above, on the dark planks of a fairground at " +
            "night with confetti on them. Round the play the canopy's red and gold edge with its " +
            "row of warm bulbs, and in the middle the striped roof with its gold ball.",
        ["yakh"] = "A frozen lake, blue-grey ice with dark water under it and thin white cracks " +
            "all over. Round the play a wall of ice blocks, and in the middle a hole cut in the " +
            "ice with one small red fish under the water.",
        ["narenj"] = "The flesh of an orange seen close, deep amber, every juice cell showing. " +
            "Round the play a band of dark leaves carries a row of orange slices, and in the " +
            "middle lies one slice of blood orange.",
        ["chai"] = "The dark surface of a glass of tea seen from above, with curls of steam, in " +
            "the rim of a porcelain saucer with gold lines and small red roses. In the middle, a " +
            "round of saffron rock candy.",
        ["daf"] = "The skin of a daf, warm parchment stained with henna, in its walnut hoop with " +
            "its pairs of brass rings. A sun in henna red is painted on the skin.",
        ["sabzeh"] = "The haft-sin cloth: a field of young wheat sprouts seen from above, a red " +
            "satin ribbon round the play carrying painted eggs, turquoise with gold flowers, and in " +
            "the middle a glass bowl of water with two goldfish in it.",
        ["tavus"] = "A peacock's train, bronze green, and round the play one row of its eyes, blue " +
            "and green and gold, each standing upright. In the middle, one great eye.",
        ["gorbeh"] = "A floor of warm oak boards with small paw prints walking all over it, and " +
            "round the play a braid of red yarn with brass bells. In the middle a cat lies asleep, " +
            "curled in a circle, ginger and white.",
        ["pixel"] = "An old eight-bit game: a dark screen with a faint grid of pixels and a few " +
            "dim blue ones. Round the play a row of gold coins drawn in big square pixels, and in " +
            "the middle a red pixel heart.",
        ["kooki"] = "Painted tinplate in deep teal with tiny rivets, and round the play a toy " +
            "railway, two silver rails on red tin sleepers. In the middle, the brass butterfly key " +
            "that winds it up.",
        ["parvaneh"] = "Dark indigo velvet, and round the play a row of moths with their wings " +
            "spread, cream and soft brown with gold dust. In the middle a candle's flame seen from " +
            "above, a pool of molten wax with a gold flame at its heart.",
        ["hendeseh"] = "A trick of the eye: tumbling blocks in three greys all over, round the play " +
            "a ribbon twisted again and again, black on one face and ivory on the other, and in the " +
            "middle an impossible triangle.",
        ["ezhdeha"] = "Dragon scales, deep green, and the dragon itself coiled round the play, " +
            "green and gold with a row of gold spine plates down its back. In the middle its amber " +
            "eye with a slit pupil, watching.",
        ["bisheh"] = "The forest floor of Mazandaran at night: dark moss and fallen leaves under " +
            "bands of mist. Round the play a vine carrying carved pumpkins, and in the middle the " +
            "largest of them, lit from inside.",
        ["ghar"] = "The stone floor of the White Div's cave, faint green veins in the rock. Round " +
            "the play a band of white stone with small brass lamps, and in the middle a stone " +
            "flower with a green gem.",
        ["zahhak"] = "Black marble with a serpent's scales in faint gold, and round the play two " +
            "serpents knotted face to face in bronze. In the middle a bronze brazier, and a flame " +
            "rises from its ash.",
        ["geode"] = "A geode cut open: a bed of small amethyst crystals, deep purple, in the agate " +
            "rind of rust, honey, cream and white layers that runs round the play. In the middle, a " +
            "star of clear quartz points.",
        ["ostorlab"] = "Deep midnight blue with a faint star map engraved all over, in the brass " +
            "rim of an astrolabe, a band of fine degree ticks between two raised rules. In the " +
            "middle the astrolabe's face, and over it the rete turns slowly, as it did in the hands " +
            "of the astronomers of old.",
        ["aineh"] = "Matt silver with small mirror tiles in a quiet lattice, and round the play a " +
            "band of aineh-kari as in the Golestan palace, tiny cut mirror facets in rows. In the " +
            "middle a shamseh of cut mirror, and light runs across the facets as you play.",
        ["azar"] = "Black basalt with thin veins of ember orange, in a band of dark bronze with a " +
            "frieze of small fire altars and winged discs. In the middle a bronze fire bowl, and " +
            "the flame in it rises and leans and never goes out.",
        ["simorgh"] = "A sea of soft clouds over the Alborz at dawn, rose and pale gold, seen from " +
            "above. Round the play lie simurgh feathers, teal, gold and crimson, each over the " +
            "next, and in the middle one long feather curled into a circle. The feathers shimmer " +
            "and change colour.",
        ["jam"] = "Deep wine-red lacquer with gold scrolls, in the gilded silver rim of Jamshid's " +
            "cup, engraved with the twelve signs. In the bowl in the middle the world in seven " +
            "climes is painted like a map, and it turns. Jamshid looked into his cup and saw " +
            "everything that was.",
        ["daryaenur"] = "Dark grey velvet, and round the play a band of rose-cut diamonds in gold, " +
            "small and closely set. In the middle one great pale pink diamond, the Darya-ye Nur, " +
            "the Sea of Light, and glints run across the stones.",
        ["zomorrod"] = "Deep green jade with fine gold veins, in a band of emerald cabochons in " +
            "gold with a pearl between each two. In the middle one large step-cut emerald, and " +
            "light passes slowly through the stones.",
        ["chehelsotun"] = "The still dark water of a palace pool, in a carved white marble edge " +
            "with small lotus bosses, as at Chehel Sotun in Isfahan. In the middle a small marble " +
            "fountain basin, and ripples open from it across the water.",
        ["derafsh"] = "Royal purple velvet with small gold stars, in a jewelled border of gold set " +
            "with rubies, sapphires and pearls in turn. In the middle the four-pointed star of the " +
            "Derafsh-e Kaviani with a ruby at each point, and its jewels light one by one.",
        ["ganj"] = "Black lacquer with fine gold dust scattered over it, in a band of Sasanian gold " +
            "coins laid overlapping. In the middle one large coin struck with spread wings round a " +
            "crescent, and gold dust drifts slowly over the ground.",
        ["saat"] = "The inside of a watch: brushed steel with the fine stripes of a movement and " +
            "tiny ruby jewels in gold settings, in the brass rim of a great gear with its row of " +
            "blued-steel screws. In the middle a round movement plate, and in its seat the balance " +
            "wheel swings to and fro.",
        ["keyvan"] = "Deep space, black with a violet cast and fine star dust, and round the play " +
            "Saturn's rings, lanes of pale gold, cream and tan ice with one dark gap. In the middle " +
            "the planet seen from above its pole, and three small moons travel slowly round the ring.",
    };
}
