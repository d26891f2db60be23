/*
 * Gives each card and each card back a story entry, a name, a title and a line of text, for
 * display. For matches a card's suit and rank against a fixed set of jokers, kings, queens, jacks
 * and aces, and returns null for everything else. BackOf looks a back's key up in the BackLines
 * table and builds a title through BackTitle. The name comes from Backs.Called and the rarity from
 * Backs.RarityOf, and any key missing from the table gets the shared Back entry. House turns a
 * suit into the name of its house. All state is static and read-only, so calls need no order.
 */
using System.Collections.Generic;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// <summary>
/// The story behind each card and each card back. The court cards and the jokers have their
/// own entries; every back the game can be dealt with has one line telling what it shows.
/// </summary>
public static class CardLore
{
    /// <summary>
    /// One story entry. For cards, Name is the figure or object the card stands for, Title is its
    /// plain card name, and Line is the story. For backs, Title comes from BackTitle and says the
    /// back's rarity. As a record it compares by value, so two entries built from the same strings
    /// are equal even though For and BackOf build a new one on every call.
    /// </summary>
    public sealed record Entry(string Name, string Title, string Line);

    /// <summary>The house behind a suit: Fereydun's diamonds, Iraj's hearts, Tur's spades, Salm's clubs.</summary>
    public static string House(Suit suit) => suit switch
    {
        Suit.Diamonds => "Fereydun",
        Suit.Hearts => "Iraj",
        Suit.Spades => "Tur",
        _ => "Salm",
    };

    /// <summary>
    /// What a card back is: a known back says what it shows and what it is worth, and when it
    /// is a limited one with a number it says which. A back with no line of its own is the
    /// game's own back. No is the back's number, zero when nobody asks.
    /// </summary>
    public static Entry BackOf(string back, int no = 0) =>
        BackLines.TryGetValue(back, out var line)
            ? new Entry(Backs.Called(back), BackTitle(Backs.RarityOf(back), no), line)
            : Back;

    /// <summary>
    /// Builds the rarity title for a back that has a story line. The rarity is matched as an exact
    /// string. Any value not listed, null included, falls through to the common title. For
    /// "limited", a positive number is passed to Words.T with 100, for example no = 7 gives the
    /// pattern "No. {0} of {1}" with 7 and 100. A number of zero or below, including BackOf's
    /// default of 0, picks the pattern without a number. For every other rarity the number is
    /// ignored and a fixed literal is returned without going through Words.T.
    /// </summary>
    private static string BackTitle(string rarity, int no) => rarity switch
    {
        "limited" => no > 0
            ? Words.T("a limited card back, No. {0} of {1}", no, 100)
            : Words.T("a limited card back, one of {0}", 100),
        "legendary" => "a legendary card back",
        "epic" => "an epic card back",
        "rare" => "a rare card back",
        _ => "a common card back",
    };

    /// <summary>
    /// Returns the story entry for a card, or null when the card has none. Number cards get null,
    /// and so does a Joker rank under Diamonds or Clubs. Unlike BackOf, there is no fallback entry,
    /// so callers have to handle null. Each call builds a new Entry.
    /// </summary>
    public static Entry? For(Card card)
    {
        // The switch is on the (Suit, Rank) pair, so the two jokers are told apart only by their
        // suit: Hearts is the red joker and Spades is the black one. The joker lines describe
        // their point values and trick ranks as text only. Nothing here scores or ranks a card, so
        // changing a rule elsewhere will not change these words.
        var entry = (card.Suit, card.Rank) switch
        {
            (Suit.Hearts, Rank.Joker) => new Entry("The red joker", "Red joker",
                "Worth 20 points to whoever takes it. With a hokm it is the highest card of all, over the black joker and over the ace of hokm, and leading it is leading hokm. In a round with no hokm it takes nothing: it only scores for whoever takes the trick it lands in."),
            (Suit.Spades, Rank.Joker) => new Entry("The black joker", "Black joker",
                "Worth 15 points to whoever takes it. With a hokm it stands over the ace of hokm and under the red joker alone, and leading it is leading hokm. In a round with no hokm it takes nothing: it only scores for whoever takes the trick it lands in."),

            (Suit.Diamonds, Rank.King) => new Entry("Fereydun", "King of diamonds",
                "The king who freed the world from Zahhak and then divided it between his three sons. The ox-headed mace was made for him by the smiths of the city."),
            (Suit.Diamonds, Rank.Queen) => new Entry("Faranak", "Queen of diamonds",
                "Fereydun's mother. She hid him as a baby with the great cow Barmayeh, who raised him on her milk, far from Zahhak's men."),
            (Suit.Diamonds, Rank.Jack) => new Entry("Kaveh", "Jack of diamonds",
                "The blacksmith who stood up to Zahhak, raised his apron on a spear, and brought the city out behind Fereydun."),
            (Suit.Diamonds, Rank.Ace) => new Entry("The Kaviani banner", "Ace of diamonds",
                "Kaveh's apron, dressed in jewels by Fereydun and carried at the head of Iran's armies."),

            (Suit.Hearts, Rank.King) => new Entry("Iraj", "King of hearts",
                "Fereydun's youngest son, given Iran, the heart of the world. When his brothers turned against him he went to them without a weapon, to offer them peace."),
            (Suit.Hearts, Rank.Queen) => new Entry("Sahi", "Queen of hearts",
                "Iraj's wife, one of the three princesses of Yemen. Fereydun named her for the cypress, tall and straight."),
            (Suit.Hearts, Rank.Jack) => new Entry("Manuchehr", "Jack of hearts",
                "Iraj's grandson, brought up by Fereydun himself, who grew up to face Salm and Tur and to wear Iraj's crown."),
            (Suit.Hearts, Rank.Ace) => new Entry("The crown of Iran", "Ace of hearts",
                "The crown Fereydun set on Iraj's head, and in the end on Manuchehr's."),

            (Suit.Spades, Rank.King) => new Entry("Tur", "King of spades",
                "Fereydun's second son, given Turan and China in the east. Fierce, and always the first to reach for his spear."),
            (Suit.Spades, Rank.Queen) => new Entry("Mah", "Queen of spades",
                "Tur's wife, one of the three princesses of Yemen, named by Fereydun for the moon."),
            (Suit.Spades, Rank.Jack) => new Entry("Zadsham", "Jack of spades",
                "Tur's son, a rider of the steppe with lasso and spear, and the grandfather of Afrasiab."),
            (Suit.Spades, Rank.Ace) => new Entry("Tur's sword", "Ace of spades",
                "The sword Tur carried out of the east."),

            (Suit.Clubs, Rank.King) => new Entry("Salm", "King of clubs",
                "Fereydun's eldest son, given Rum and the west. It was his letter to their father that set the brothers against Iraj."),
            (Suit.Clubs, Rank.Queen) => new Entry("Arezu", "Queen of clubs",
                "Salm's wife, one of the three princesses of Yemen. Her name means wish."),
            (Suit.Clubs, Rank.Jack) => new Entry("Kakui", "Jack of clubs",
                "A grandson of Zahhak, with the snake on his helmet, who rode out for Salm against Manuchehr."),
            (Suit.Clubs, Rank.Ace) => new Entry("The letter", "Ace of clubs",
                "The letter Salm and Tur sent their father, asking why the youngest had been given the best of the world."),

            _ => null
        };
        // Here entry is null exactly when no arm above matched, through the discard arm. That null
        // is passed straight to the caller.
        return entry;
    }

    /// <summary>The envelope the game is dealt with.</summary>
    public static readonly Entry Back = new("Kaveh's banner", "the back of every card",
        "A blacksmith's leather apron, raised on a spear in the square against Zahhak. Fereydun dressed it in jewels, and it was carried before the kings of Iran from then on.");

    /// One line for each back the game can be dealt with, telling what it shows.
    static readonly Dictionary<string, string> BackLines = new()
    {
        ["fereydun.mace"] = "The gurz-e gavsar, the mace with an ox's head that the smiths of the city forged for Fereydun. He carried it against Zahhak and took the throne with it.",
        ["fereydun.crown"] = "The Kiani crown, the crown of Iran's old kings. Fereydun wore it after Zahhak, and in his old age set it on Iraj's head.",
        ["fereydun.barmayeh"] = "The cow whose coat shone with every colour, like a peacock's tail. Faranak hid the baby Fereydun with her, and Barmayeh raised him on her milk for three years.",
        ["fereydun.damavand"] = "The mountain where Fereydun bound Zahhak. He chained him in a cave under the snow, and in the story he is still there.",
        ["fereydun.arvand"] = "When the boatmen would not take him over the Arvand, Fereydun rode straight into the river with his men behind him, and the horses swam them all across to Zahhak's palace.",

        ["carpet.heris"] = "Heris is a village in Azerbaijan whose weavers draw a carpet's flowers in straight lines and sharp corners. One big medallion in the middle, and a rug that lasts a hundred years.",
        ["carpet.gabbeh"] = "The thick, soft rug Qashqai women weave for their own tents, with no drawing to follow. A few goats, a tree, and a great deal of plain colour.",
        ["carpet.garden"] = "A Persian garden seen from above: four streams that meet at a pool, with flower beds and trees between them. A garden you could keep with you in winter.",
        ["carpet.vase"] = "Kerman weavers of the Safavid time set their flowers on a lattice, each one rising out of a little vase, and the lattice runs on as far as the loom goes.",
        ["carpet.ardabil"] = "Woven for the shrine of Sheikh Safi in Ardabil in 1539, and one of the most famous carpets in the world. A golden sun in the middle with sixteen pendants round it.",
        ["tile.girih"] = "Straight lines that fold into ten-pointed stars. Iranian builders worked them out with a compass and a ruler, and some of their patterns never quite repeat.",
        ["tile.haftrang"] = "Seven-colour tiles: several colours painted side by side on one tile and fired together. Safavid Isfahan covered whole mosques in them, arabesques on deep blue.",
        ["tile.bannai"] = "The builder's own pattern: plain bricks and turquoise glazed ones laid in the wall so that they draw a design. Minarets have worn it since Seljuk times.",
        ["tile.dome"] = "Look up inside the dome of Sheikh Lotfollah in Isfahan and this is what you see: a net of tiles that narrows as it climbs, to a sun at the very top.",
        ["tile.muqarnas"] = "Little niches stacked row on row until a ceiling looks like a honeycomb. Lined with small mirrors, one candle is enough to light the whole room.",
        ["crafts.qalamkar"] = "Cotton printed by hand in Isfahan, a carved wooden block for each colour, pressed down again and again. Tablecloths, bedspreads, and the cloth spread for a picnic.",
        ["crafts.termeh"] = "Fine wool woven in Yazd with the boteh, the little bent flame the world calls paisley. Grandmothers keep a piece of it for the wedding spread.",
        ["crafts.khatam"] = "Thin rods of wood, bone and brass glued in a bundle, sliced, and laid side by side until they make stars. A square centimetre can hold hundreds of pieces.",
        ["crafts.minakari"] = "Coloured glass ground to powder, painted onto copper and fired until it melts into enamel. The blue comes out of the kiln the colour of Isfahan's domes.",
        ["crafts.gol-o-bolbol"] = "The nightingale that sings all night to the rose, out of Persian poetry. Qajar painters put the pair on pen boxes, mirror cases and book covers, in lacquer that shines like glass.",
        ["sky.stars"] = "Gold stars on the deep blue of the night sky, the way they were painted on the ceilings of old palaces and inside domes.",
        ["sky.moon"] = "The moon from a thin new crescent to full and back again, the month the old calendars counted by. Round the ring, one night after another.",
        ["sky.pisces"] = "The two Fishes as Abd al-Rahman al-Sufi of Rey drew them in his Book of Fixed Stars a thousand years ago, tied together by a ribbon of stars.",
        ["sky.astrolabe"] = "The brass instrument that told the hour of the night, the height of a star, and how far north you stood. Iranian makers cut them so fine they were bought as far away as Europe.",
        ["sky.spheres"] = "The old astronomers saw the sky as spheres of crystal, one inside another, turning slowly round the pole star with the earth still at the middle.",
        ["china.porcelain"] = "Persian cobalt painted on white Chinese clay, and a lotus scroll winding round the whole piece. Ming potters sent it across the world, and Iran made its own in return.",
        ["china.ruyi"] = "Ruyi means as you wish. The curl of cloud on the head of a ruyi sceptre became a shape of its own, a wish for good luck on robes, gates and porcelain.",
        ["china.papercut"] = "Red paper folded and cut with small scissors, stuck on the windows for the new year. Plum blossom is the first flower of the cold, and magpies bring good news.",
        ["china.cranes"] = "Cranes and pines both stand for a long life in China. Painted here in gongbi, the patient brush that draws every feather and every needle.",
        ["china.pearl"] = "Two dragons chase a flaming pearl through the clouds and never quite catch it. In China the dragon brings the rain, and the pearl is said to be wisdom.",
        ["japan.seigaiha"] = "Waves of the blue sea, arc behind arc like fish scales. The name comes from an old court dance, and in Japan it wishes you a calm and lasting life.",
        ["japan.asanoha"] = "The hemp leaf, a six-pointed star that repeats without end. Hemp grows fast and straight, so Japanese mothers dressed their babies in it.",
        ["japan.shippo"] = "Circles that overlap, each sharing a quarter with its neighbour, in a chain with no end. Shippo means the seven treasures; here plum flowers sit in the gaps.",
        ["japan.koi"] = "Carp going round and round a garden pond. They say a koi that swims up a waterfall becomes a dragon, so in Japan it stands for patience.",
        ["japan.wave"] = "In the manner of Hokusai's great wave, Japan's most famous print: a wall of water curling into claws of foam, here twice, one from each end of the card.",
        ["andalus.zellige"] = "Tiles cut by hand into little stars and petals and set like a puzzle into walls and fountains, from Fez to the palaces of Granada.",
        ["andalus.iznik"] = "The potters of Iznik made the tiles of Ottoman palaces and mosques: tulips, carnations, and a red that nobody since has quite managed to make.",
        ["andalus.ebru"] = "Paint floated on thickened water, combed into shapes and lifted off onto paper, so no two sheets ever come out the same. Its name comes from the Persian for cloud.",
        ["andalus.polo"] = "The Mamluk sultans of Egypt loved polo, which reached them from Iran, and the sultan's master of the game wore two crossed polo sticks as his mark.",
        ["andalus.lions"] = "The heart of the Alhambra in Granada: twelve stone lions carry a fountain on their backs, and four channels run from it to the four sides of the court.",
        ["mughal.jali"] = "A screen of marble or sandstone pierced like lace, so air and light come in and the heat stays out. In the Mughal palaces it laid patterned shadows all day long.",
        ["mughal.sanganer"] = "Sanganer, near Jaipur, prints small flowers on white cotton with carved wooden blocks, the same way Isfahan prints its qalamkar.",
        ["mughal.peacocks"] = "The peacock is India's own bird, and the Mughal emperors sat on a Peacock Throne. Nader Shah carried that throne from Delhi to Iran.",
        ["mughal.ganjifa"] = "Ganjifa is a card game the Mughals took from Iran to India, played with round painted cards, sometimes ninety-six to a pack. Here a lotus and two elephants.",
        ["mughal.pietra-dura"] = "Flowers of coloured stone, each piece cut to fit and set into white marble, the way the Taj Mahal is dressed. Up close, every petal is several stones.",
        ["europe.victorian"] = "A back as the English printers of the 1800s made them, a fine lace of lines in two colours. Before then most backs were plain white, and easy to mark.",
        ["europe.delft"] = "The Dutch town of Delft set out to copy Chinese blue and white and found a blue of its own: tiles for kitchens and fireplaces, with a little picture on each.",
        ["europe.morris"] = "William Morris saw thrushes stealing the strawberries in his garden and made a pattern of them in 1883. It is still printed on cloth today.",
        ["europe.nouveau"] = "Around 1900 the artists of Paris and Brussels drew tall flowers with stems that whip and curl. Irises and lilies were their favourites, on posters, doors and metro gates.",
        ["europe.velvet"] = "Venice wove silk velvet with the pomegranate, fat and full of seeds, a wish for plenty. The pattern had come west in Persian and Ottoman silks.",
        ["africa.kente"] = "Woven by the Asante and Ewe of Ghana in strips a hand wide, then sewn edge to edge. Every colour and every block has a name and a meaning.",
        ["africa.bogolan"] = "Mud cloth from Mali: cotton dyed in a brew of leaves, then painted with fermented river mud, which turns it black wherever it touches. Mothers pass the signs to their daughters.",
        ["africa.ndebele"] = "The Ndebele women of South Africa paint the walls of their houses in bold steps and bands of colour, and every wall is a message to whoever walks past.",
        ["africa.tingatinga"] = "Named for Edward Said Tingatinga, who painted with bicycle paint on boards in Dar es Salaam in the 1960s: bright birds, animals, and the great baobab.",
        ["africa.nile"] = "The way the old Egyptians painted their walls: lotus and papyrus from the river's banks, and two ibises wading in the shallows. The Nile was their whole world.",
        ["latam.talavera"] = "Potters from Talavera in Spain brought their glazes to Puebla in Mexico, where the tiles turned blue, yellow and full of joy. Whole house fronts are covered in them.",
        ["latam.tenango"] = "The Otomi women of Tenango de Doria in Mexico embroider animals and flowers, in one colour or many, until the crowd of them fills the whole cloth.",
        ["latam.andes"] = "Woven high in the Andes from llama and alpaca wool, in bands of little figures. Families there have kept the same patterns for hundreds of years.",
        ["latam.amate"] = "Paper beaten out of the bark of fig trees, made in Mexico since before the Spanish came. Nahua painters in Guerrero fill it with birds and flowers.",
        ["latam.quetzal"] = "To the Aztecs and the Maya the quetzal's long green tail feathers were worth more than gold, and their feather workers made mosaics of them. Here two birds, in the same manner.",

        ["nafis.oxus"] = "Winged griffins in gold, the way the Achaemenid goldsmiths made them for the Oxus Treasure, found on the banks of the Amu Darya. They circle a gold rosette on lapis.",
        ["nafis.darya"] = "A great pale pink diamond, cut flat on top like the Darya-ye Noor, the Sea of Light, in a frame of smaller diamonds on crimson velvet.",
        ["nafis.malileh"] = "In Zanjan they still bend fine silver wire into lace by hand. Here a medallion of it, set with turquoise, on midnight blue velvet.",
        ["nafis.zardozi"] = "The embroiderers of Bukhara sewed with real gold thread. A pomegranate split open to show its seeds, on plum velvet.",
        ["nafis.ur"] = "From the royal graves of Ur, more than four thousand years old: goats of lapis and gold rearing up at a golden tree, on a ground of tiny stones.",
        ["nafis.egg"] = "The court jewellers of Russia around 1900 made jewelled eggs as Easter gifts for the tsars. A rose enamel egg in a lattice of pearls and diamonds, on pale green enamel.",
        ["nafis.songbird"] = "Geneva watchmakers of the 1700s hid a tiny bird inside a gold box. Open the lid and it pops up and sings. Two birds on a lid of blue enamel.",
        ["nafis.dragonfly"] = "Paris jewellers around 1900 made enamel with no back to it, so the light comes through like a church window. Two dragonflies meet at an opal, over water lilies.",
        ["nafis.deco"] = "Paris in 1925, when everything had to look sleek and fast. A gold sunburst with two gazelles leaping across it, on black lacquer.",
        ["nafis.wisteria"] = "Coloured glass held together with strips of lead, the way the American lamp makers of 1900 worked. Wisteria hangs in bunches round an amber jewel.",
        ["nafis.rococo"] = "A mirror frame of gilded wood, all shells and curls, the kind that hung in the palaces of France in the 1700s, on a panelled wall like Versailles'.",
        ["nafis.millefiori"] = "Venetian glassmakers bundle thin rods of coloured glass, stretch them and slice them, and every slice is a little flower. A thousand flowers, in rings.",
        ["nafis.coral"] = "A rose carved out of red coral, with branches of coral round it, pearls, and two little gold seahorses.",
        ["nafis.makie"] = "Japanese lacquerers sprinkle gold dust into wet lacquer, layer after layer. A silver moon over autumn grasses, on black.",
        ["nafis.kintsugi"] = "In Japan a broken tea bowl is not thrown away. It is mended with lacquer and gold, and the cracks become the most beautiful part of it.",
        ["nafis.cloisonne"] = "Ming craftsmen soldered thin wires onto copper and filled each little cell with coloured enamel. A red peony and two phoenixes, on turquoise.",
        ["nafis.celadon"] = "Korean potters of the Goryeo time cut their drawings into the clay and filled them with white and black before the green glaze went on. Chrysanthemums, and two mandarin ducks.",
        ["nafis.sarpech"] = "The Mughal emperors pinned a jewel to the front of the turban, the sarpech. A great emerald, with white plumes rising from it.",
        ["nafis.stag"] = "The Scythians rode the steppe and buried their chiefs with gold. Their stags lie with their legs folded under them, here round a gold boss.",
        ["nafis.sadaf"] = "The workshops of Damascus cut mother-of-pearl into tiny pieces and set them into walnut. A star that changes colour as the light moves.",

        ["limited.shamseh"] = "The sun in gold that opens a royal Persian manuscript, on its first page, before a single word. Whoever turned to it knew the book was a king's.",
        ["limited.hourglass"] = "An hourglass of jewelled gold whose sand is ground ruby. The time it keeps is red.",
        ["limited.fanus"] = "A Persian lantern of gold, pierced all over, so that when the flame inside is lit the whole room fills with its pattern.",
        ["limited.tavus"] = "A peacock of gold and jewels with clockwork inside it. Wind it up and it turns its head and spreads its tail.",
        ["limited.lotus"] = "A lotus of gold and enamel in the Mughal manner, the colour of every petal fired onto the gold.",
        ["limited.zahhak"] = "The gate of Zahhak's palace, where two serpents bow over the door. A hundred were made for the Night of the Divs.",

        ["divan.kadoo"] = "Pumpkins carved with eslimi stars and lit from inside, on a vine that runs across the night.",
        ["divan.mehtab"] = "The forest of Mazandaran under a full moon, and an owl keeping watch at either end.",
        ["divan.ghar"] = "The mouth of the White Div's cave between two torches. Something in the dark is looking out.",

        // The ocean.
        ["ocean.nautilus"] = "The nautilus builds its shell one chamber at a time and moves into the newest, so the shell is a record of its whole life, a spiral that never changes its shape as it grows.",
        ["ocean.starfish"] = "A starfish has no head and no brain, and if it loses an arm it grows a new one. Here a beach of them, with scallops and cowries, on rippled sand.",
        ["ocean.jelly"] = "Jellyfish have drifted through the seas for five hundred million years, longer than there have been trees. Some glow in the dark of the deep. Two of them meet bell to bell at a porthole.",
        ["ocean.octopus"] = "An octopus has three hearts, blue blood and a brain in every arm, and can squeeze through any gap its beak fits through. Here one holds a gold ring with all eight.",
        ["ocean.whale"] = "The blue whale is the biggest animal that has ever lived, bigger than any dinosaur, and its song carries for hundreds of miles under the sea. Two of them circle a gold moon in the deep.",

        // The forest floor, and the edge of the desert.
        ["forest.ferns"] = "Ferns were here before flowers were. They unroll from a tight curl in spring, and every frond is the same shape as the whole plant, smaller.",
        ["forest.toadstool"] = "The red cap with white spots is the fly agaric, the toadstool of every fairy tale. Pretty, and not for eating. Here two of them, stem to stem on a gold acorn.",
        ["forest.owls"] = "An owl turns its head almost all the way round because its eyes cannot move at all, and it flies without a sound. Two of them, back to back, keep watch over a gold moon.",
        ["forest.foxes"] = "The fox of the fables, the clever one, who in Persian stories outwits the lion. Two of them, curled nose to tail in the autumn leaves.",
        ["forest.hart"] = "The stag of the old forests of Europe, crowned with antlers it sheds and grows again every year, each year a point bigger. Here among pines, foxgloves and berries, round a gold sun.",
        ["desert.dunes"] = "Sand dunes walk. The wind carries grains up the gentle side and drops them over the steep one, and a whole dune moves a few metres a year.",
        ["desert.cactus"] = "A saguaro cactus takes seventy years to grow its first arm and can live two hundred. For a few weeks in spring the desert cacti are covered in flowers.",
        ["desert.caravan"] = "Caravans crossed the desert at night, when the sand was cool and the stars showed the way. A ring of laden camels walks round a gold sun.",
        ["desert.oasis"] = "Where water comes up through the sand, date palms grow, and a village grows round them. Palms from above and below bend over one turquoise pool.",
        ["desert.mirage"] = "On a hot day the desert shows you a city with domes and water that is not there: light bent by the air above the sand. Here the city and its reflection, meeting at a gold horizon.",

        // The workshop.
        ["clock.gears"] = "Every clock is a train of gears, each one turning the next a little slower, from the spring that races to the hand that creeps. Here the gears alone, meshing across the card.",
        ["clock.pocket"] = "Before wristwatches a gentleman kept his watch in a waistcoat pocket on a chain, and took it out to check it. Watches on their chains, with dots for hours and no numbers.",
        ["clock.cuckoo"] = "In the Black Forest of Germany they have carved cuckoo clocks for three hundred years: a little house, pine cones for weights, and a bird that pops out on the hour.",
        ["clock.dial"] = "The great clocks of old city squares did not just tell the hour. Ring inside ring, they showed the sun, the moon's phase and the stars, all at once, with one set of gears.",
        ["clock.works"] = "The inside of a great clock, where the gears turn: a nest of brass wheels round a gold heart, with the winding key above and below.",
        ["alchemy.alembic"] = "The alembic, the glass still the alchemists distilled in, was a Persian and Arab invention, and the word is Arabic. Two of them, belly to belly.",
        ["alchemy.serpent"] = "A snake that eats its own tail, the oldest sign of the alchemists: a thing that ends where it begins and goes on for ever.",
        ["alchemy.phoenix"] = "The bird that lives five hundred years, builds itself a nest of spices, burns, and rises young again out of the ash. Two of them rise from a gold egg in a ring of fire.",
        ["alchemy.salamander"] = "The old books said the salamander lived in fire and could not burn. Two of them curl round a gold ring in the flames.",
        ["alchemy.arbor"] = "The alchemists drew their art as a tree, with the seven metals hanging from it like fruit: gold for the sun, silver for the moon, and copper, iron, tin, lead and quicksilver for the five planets.",

        // The fair, and winter.
        ["fair.tent"] = "The striped canvas tent of a travelling circus, pitched in a day and gone the next week. Its stripes meet at a gold star in the middle.",
        ["fair.balloons"] = "The first people ever to fly went up in a balloon over Paris in 1783, a bag of hot air with a basket under it. A sky full of them, striped and small.",
        ["fair.carousel"] = "Painted horses on twisted gold poles, going round under a striped canopy to the sound of an organ. Here they gallop round a gold rosette.",
        ["fair.ferris"] = "Built first for the Chicago fair of 1893 to outdo the Eiffel Tower. At night its spokes and gondolas are strings of lights.",
        ["fair.fireworks"] = "Gunpowder came from China, and so did the first fireworks, a thousand years ago. Over the dark fairground, chrysanthemums of sparks in gold, crimson, green and violet.",
        ["winter.snowflake"] = "Every snowflake has six arms, because of the shape water takes when it freezes, and no two have ever been found alike. One great one among the small.",
        ["winter.frost"] = "On a cold night the breath in a room freezes on the window in feathers and ferns. Here they grow from a clear circle in the middle.",
        ["winter.knit"] = "Norwegian knitters make patterns of eight-pointed roses, reindeer and snowflakes in red, white and blue. Warm enough for a whole winter.",
        ["winter.robins"] = "The robin stays all winter and sings in the snow, so in England it is the bird of the winter cards. Two of them on a ring of holly.",
        ["winter.aurora"] = "Particles from the sun strike the air far north and set it glowing green and violet, in curtains that move. Here they hang over snow peaks and a frozen lake that gives them back.",

        // Fruit, and the teahouse.
        ["fruit.anar"] = "The pomegranate is Iran's own fruit, on the table at Yalda and in the gardens of every old poem. Split open, every seed a ruby.",
        ["fruit.melon"] = "Red, cold and full of water, the fruit of the longest summer days and the longest night of the year. A wheel of slices, points to the middle.",
        ["fruit.citrus"] = "Oranges and lemons came west from India and China along the old roads, and the word orange came with them from the Persian narang. Slices, whole fruit and blossom.",
        ["fruit.grapes"] = "Wine was made in Iran seven thousand years ago, among the first in the world. Bunches of grapes hang from a gold vine leaf.",
        ["fruit.orchard"] = "In the stories there is a tree in paradise that bears every fruit at once. Here it is: pomegranates, apples, pears, figs, cherries, quinces, oranges and grapes on one tree.",
        ["teahouse.estekan"] = "Tea is drunk in Iran from a small glass with a waist, so the colour shows, and with a lump of sugar held in the cheek. Glasses on saucers, rim to rim.",
        ["teahouse.samovar"] = "The samovar came from Russia and became the heart of every Iranian house: the water boils below, the teapot keeps warm on top, and tea is poured all day.",
        ["teahouse.sofreh"] = "A tray of glasses round the teapot, dates, saffron candy, pistachios and small cakes, laid out on a printed cloth for the guests.",
        ["teahouse.nabat"] = "Sugar left to grow into crystals on a thread, with saffron for the colour. Stirred into tea for a sore throat, or for no reason at all.",
        ["teahouse.ghahveh"] = "The Persian coffeehouse, where the storytellers told the Shahnameh and the walls were hung with paintings, samovars, lanterns and rugs. Here the wall itself, with no one in front of it.",

        // Music, and the new year.
        ["music.daf"] = "A frame drum with rings inside the rim that ring with every beat. Played in Kurdistan for a thousand years, and at every Sufi gathering.",
        ["music.ney"] = "A reed with seven holes, the oldest instrument there is. Rumi's Masnavi begins with it: listen to the reed, how it tells of being cut from the reed bed.",
        ["music.tar"] = "The tar, with its double bowl of mulberry wood and a thin skin over it, is the main instrument of Persian classical music. Two of them, bowl to bowl.",
        ["music.santur"] = "Seventy-two strings over a walnut box, struck with two light hammers. It travelled from Iran to India, and to Europe as the dulcimer. Two of them make a hexagon.",
        ["music.majles"] = "Tar, setar, kamancheh, santur, daf, ney, tombak and harp in a ring round a gold sun. A whole Persian ensemble, waiting for the singer.",
        ["nowruz.sabzeh"] = "Wheat or lentils sprouted in a dish for the new year and tied with a red ribbon, then thrown into running water on the thirteenth day.",
        ["nowruz.tokhm"] = "Eggs painted for the new year's table, one for each person in the house, with flowers and stripes.",
        ["nowruz.goldfish"] = "Two goldfish going round a bowl on the haft-sin table, the one thing on it that is alive and moving. Hyacinths above and below.",
        ["nowruz.sonbol"] = "The hyacinth is the smell of Nowruz, and the narcissus is the flower of the beloved's eye in Persian poetry. Both round a gold ring.",
        ["nowruz.haftsin"] = "Seven things beginning with the letter sin, laid on a cloth round a mirror and candles for the turn of the year, with goldfish, painted eggs and hyacinths. The whole table, seen from above.",

        // Birds, and cats.
        ["birds.swallows"] = "The swallow comes back every spring to the same nest under the same roof, after flying from Africa. A lattice of them in the air.",
        ["birds.hoopoe"] = "The hoopoe with its striped crest is the bird that carried Solomon's letter to the Queen of Sheba, and leads the birds in Attar's Conference of the Birds.",
        ["birds.humming"] = "The smallest bird there is, which beats its wings fifty times a second and hovers at a flower like a bee. Two of them at a ring of fuchsias.",
        ["birds.flamingo"] = "Flamingos are pink from the shrimp they eat, and stand on one leg to keep the other warm. Thousands of them winter on Lake Urmia. Two of them, head to head at a lotus.",
        ["birds.simurgh"] = "The great bird of the Shahnameh, who raised Zal on the mountain and gave Rostam a feather to burn when he needed her. Hokm's own coin wears her. Here she spreads her wings over a gold sun.",
        ["cats.asleep"] = "A cat sleeps sixteen hours a day, and wherever it lies down it looks as if it had been there always. Cats stretched out on their cushions.",
        ["cats.yarn"] = "A ball of yarn is a kitten's whole world for an afternoon. Two of them at one ball, and the yarn all over the card.",
        ["cats.persian"] = "The long-haired cat Europe calls Persian, brought west from Iran in the 1600s by travellers who could not leave it behind. Seated, with a gold collar and a bell.",
        ["cats.shabgard"] = "The black cat who walks the roof tiles at night, when the whole town is hers. Two of them, back to back, under a gold moon.",
        ["cats.court"] = "A gathering of cats in Qajar robes and caps round a tray of sweets, each with a tea glass and a fan, as the Qajar painters would have painted them had anyone asked.",

        // Games, and tin toys.
        ["games.dice"] = "Dice are older than writing. The Persians, the Greeks and the Romans all threw them, and the one-pip has been red on Chinese dice for a thousand years. Flat faces, one to six.",
        ["games.domino"] = "Dominoes came from China to Italy in the 1700s, a set of tiles that shows every throw of two dice. Tiles laid end to end.",
        ["games.chess"] = "Chess came from India to Iran in the time of Khosrow Anushirvan, and from Iran to the world. Check and mate are Persian words: shah, and shah mat, the king is helpless. Two knights, base to base.",
        ["games.kites"] = "Kites were flown in China two thousand years ago and over Persian rooftops ever since. One great kite and a sky of small ones over the roofs of a town.",
        ["tin.robots"] = "The wind-up tin robots of the 1950s, printed in bright colours and walking stiffly across the floor until the spring ran down. One with a key in its back.",
        ["tin.keys"] = "The key that wound the tin toys, the music box and the clock, and the coiled spring it tightened. Keys, springs and cogs.",
        ["tin.rocket"] = "A red tin rocket with fins and portholes, the way children drew the future before anyone had been to space. Two of them, flames meeting at a gold star.",
        ["tin.airship"] = "For thirty years the great airships crossed the oceans with passengers in a gondola under a bag of gas. Two striped tin ones pass a gold sun.",
        ["tin.train"] = "A clockwork train on a ring of track, with a station, a tunnel, a bridge and a signal, the toy every child of 1900 wanted. The train goes round and round.",

        // The night, and geometry.
        ["night.moths"] = "Moths fly by the moon, and that is why a lamp confuses them. The big ones have eyes painted on their wings to scare the birds. One great moth among the small.",
        ["night.jasmine"] = "The jasmine that opens at dusk and fills a whole street with its smell. White stars of it on indigo.",
        ["night.chiragh"] = "Lanterns of paper on a frame of bamboo, lit with a candle and hung across the street for a festival. Strings of them over the rooftops at night.",
        ["night.wolves"] = "The wolf calls to its pack at night, and the old stories say it calls to the moon. Two of them, on snowy rises among the pines.",
        ["night.fireflies"] = "Beetles that make their own cold light to find each other in the dark, each kind with its own rhythm of flashes. A dark garden full of them, round a pool with the moon in it.",
        ["geometry.hex"] = "Bees build in hexagons because it is the shape that holds the most honey for the least wax, and the mathematicians took two thousand years to prove them right.",
        ["geometry.chevron"] = "Stripes that bend round a disc as if it pushed them aside, the trick the op artists of the 1960s played on the eye. Black and white, and one red ring.",
        ["geometry.tessera"] = "In the manner of M. C. Escher, who drew tilings where the gaps between the fish are birds. From a gold fish in the middle to all birds at the edges.",
        ["geometry.penrose"] = "Kites and darts that tile a floor for ever without ever repeating, found by Roger Penrose in 1974, and found again on the tiles of a Persian shrine built five hundred years before him.",
        ["geometry.mandala"] = "Ring on ring of pattern growing from one centre, the shape monks draw in coloured sand and sweep away when it is finished. Here it fills the whole card.",

        // Beasts, stone, and space.
        ["beasts.unicorn"] = "The horse with one horn, which the old books said could only be tamed by a maiden, and whose horn cured any poison. Two of them rear at a gold star.",
        ["beasts.wyrm"] = "The dragon as the knights painted it on their shields: wings folded, tail curled, and no fire. Two of them, back to back.",
        ["beasts.kirin"] = "The kirin of China and Japan, a deer with scales and flames at its hooves, so gentle it steps on no living thing. It appears when a wise ruler is born.",
        ["beasts.kraken"] = "The sea monster of the Norse sailors, so big they mistook it for an island, which pulled ships down with its arms. Here its arms rise round a gold ring.",
        ["beasts.bestiary"] = "The medieval bestiary was a book of every beast, real and imagined, each with its picture and its moral. Unicorn, griffin, phoenix, kirin, kraken, basilisk, manticore and winged horse round a coiled dragon.",
        ["stone.malachite"] = "A green stone with bands like the rings of a tree, cut and polished for the columns of Russian palaces. Here the bands alone.",
        ["stone.marble"] = "White marble with grey veins, the stone of Greek temples and Persian palaces, here veined with gold as well.",
        ["stone.agate"] = "Agate grows in bands inside a hollow in the rock, one colour after another, and a slice of it shows them all. Yemen's agate is the one in the old rings.",
        ["stone.geode"] = "A plain grey stone that is hollow, and inside, when it is cracked open, lined with purple amethyst crystals. Here the two halves, meeting at the middle.",
        ["stone.gems"] = "Ruby, sapphire, emerald, amethyst, topaz, pearl and diamond, every cut, set in gold. The sort of tray the crown jewels of Iran were chosen from.",
        ["space.planets"] = "A ringed planet among small planets, moons and stars. The rings are ice and dust, thousands of kilometres wide and only a few metres thick.",
        ["space.craters"] = "The moon close up, pocked with craters from four billion years of falling rock, with nothing to wear them away. One great crater in the middle.",
        ["space.saturn"] = "Saturn and its rings, seen edge on, with its moons round it. Galileo saw the rings first in 1610 and thought the planet had ears.",
        ["space.comets"] = "A comet is a mountain of ice that grows a tail of gas and dust when it comes near the sun, always pointing away from it. Two of them cross at a gold star.",
        ["space.orrery"] = "A brass model of the planets on rings round the sun, turned by a handle, made for the Earl of Orrery in 1704. Here the planets on their gold rings, on deep blue enamel."
    };
}
