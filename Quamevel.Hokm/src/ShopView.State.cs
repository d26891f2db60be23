/*
 * Holds ShopView's working state and its fixed offer tables. The instance fields carry the current
 * selection, filters and button lookups. Two flags start from the launch arguments. The shelf
 * choice is static, so every ShopView shares it. The static arrays pair internal keys with display
 * text or rarity and price. PillWidth sizes a text pill from its height alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public partial class ShopView : Godot.Control
{
    private readonly List<Godot.Button> _chestButtons = [];

    private readonly Dictionary<string, Godot.Button> _chestAt = [];

    private readonly Dictionary<string, Godot.Button> _pills = [];

    /// <summary>
    /// Starts from whether Launch.Said contains "--market-sell". It is not readonly, so the view
    /// can flip it after construction.
    /// </summary>
    private bool _selling = Launch.Said.Contains("--market-sell");

    private readonly Dictionary<long, int> _startStep = [];

    private string _marketFind = string.Empty;

    /// <summary>
    /// An empty kind lines up with the ("", "all") entry in MarketKinds, so the market starts on
    /// that choice.
    /// </summary>
    private string _marketKind = string.Empty;

    /// <summary>
    /// Read from Launch.Said at construction, like _selling, but with the "--market-numbered" flag.
    /// </summary>
    private bool _marketNumbered = Launch.Said.Contains("--market-numbered");

    /// <summary>
    /// Static, so the chosen shelf outlives any one view and is shared by all of them. It defaults
    /// to the first key in Shelves.
    /// </summary>
    private static string _shelf = "chests";

    /// <summary>
    /// Each entry pairs an internal key with its display text. Array order gives the order in which
    /// the shelves are listed.
    /// </summary>
    private static readonly (string Key, string Read)[] Shelves =
    [
        ("chests", "Chests"), ("faces", "Faces"), ("flourishes", "Flourishes"), ("backs", "Card backs"),
        ("tables", "Tables"), ("thrones", "Thrones"), ("throws", "Throws"), ("modern", "Modern"),
        ("auctions", "Auctions"), ("coins", "Coins")
    ];

    /// <summary>
    /// Starts at -1, outside every array index range.
    /// </summary>
    private int _drawn = -1;

    /// <summary>
    /// Internal, so other classes can reuse it. The Color constructor parses the hex string.
    /// </summary>
    internal static readonly Godot.Color LimitedColour = new("e2506a");

    private static readonly Godot.Color WrittenGold = new("a8741a");

    private static readonly string[] SampleThree = ["africa-01", "latam-04", "oceania-07"];

    /// <summary>
    /// Rarity 0, 1 and 2 line up with Kind "common", "rare" and "epic". Within each table the price
    /// rises with rarity.
    /// </summary>
    private static readonly (int Rarity, string Kind, long Price, string Name)[] SampleOffers =
    [
        (0, "common", 500, "flourish.fire@7S"),
        (1, "rare", 1000, "flourish.banner@KH"),
        (2, "epic", 3000, "flourish.mace@AD")
    ];

    private static readonly (int Rarity, string Kind, long Price, string Name)[] SampleBacks =
    [
        (0, "common", 1500, "back.sky.stars"),
        (1, "rare", 4000, "back.japan.koi"),
        (2, "epic", 10000, "back.china.pearl")
    ];

    private static readonly List<LimitedOffer> SampleLimited =
    [
        new("limited.shamseh", 50000, 73, 100, 17),
        new("limited.hourglass", 50000, 41, 100, 0),
        new("limited.fanus", 50000, 0, 100, 0),
        new("limited.tavus", 50000, 12, 100, 0),
        new("limited.lotus", 50000, 96, 100, 4)
    ];

    private static readonly (int Rarity, string Kind, long Price, string Name)[] SampleTables =
    [
        (0, "common", 3000, "table.qalamkar"), (1, "rare", 8000, "table.turquoise"), (2, "epic", 20000, "table.garden")
    ];

    /// <summary>
    /// Kind is the item key and Label is its display text. Every label names a bundle of ten.
    /// </summary>
    private static readonly (string Kind, string Label)[] SamplePacks =
    [
        ("slipper", "Ten slippers"), ("tomato", "Ten tomatoes"), ("tea", "Ten teas"), ("flower", "Ten roses"),
        ("giveh", "Ten givehs"), ("charogh", "Ten charoghs"), ("ladle", "Ten ladles"), ("skimmer", "Ten skimmers"),
        ("pillow", "Ten cushions"), ("sock", "Ten socks"), ("felt-hat", "Ten felt hats"),
        ("rolling-pin", "Ten rolling pins"), ("egg", "Ten eggs"), ("watermelon", "Ten watermelon slices"),
        ("pomegranate", "Ten pomegranates"), ("yogurt", "Ten bowls of yogurt"), ("cream-cake", "Ten cream cakes"),
        ("mud", "Ten mud balls"), ("snowball", "Ten snowballs"), ("ash-reshteh", "Ten bowls of ash"),
        ("sharbat", "Ten sharbats"), ("coffee", "Ten coffees"), ("faloodeh", "Ten faloodehs"),
        ("saffron-ice", "Ten saffron ice creams"), ("sholeh-zard", "Ten sholeh zards"),
        ("nuts", "Ten bowls of nuts"), ("baklava", "Ten trays of baklava"), ("narcissus", "Ten narcissi"),
        ("jasmine", "Ten sprigs of jasmine"), ("letter", "Ten love letters"), ("bouquet", "Ten bouquets"),
        ("noghl", "Ten handfuls of noghl"), ("coins", "Ten handfuls of coins"), ("petals", "Ten handfuls of petals"),
        ("esfand", "Ten pinches of esfand"), ("sangak", "Ten sangaks"), ("lavashak", "Ten lavashaks"),
        ("bread-cheese", "Ten plates of bread and cheese"), ("rosewater", "Ten sprinkles of rosewater"),
        ("foam-slipper", "Ten bath slippers"), ("remote", "Ten remotes"),
        ("water-balloon", "Ten water balloons"), ("ice-cream", "Ten ice cream cones"), ("puffs", "Ten bags of puffs"),
        ("soda", "Ten sodas"), ("bandari", "Ten Bandari sandwiches"), ("heart-balloon", "Ten heart balloons")
    ];

    private static readonly (string Kind, string Word)[] MarketKinds =
        [("", "all"), ("back", "Card backs"), ("table", "Tables"), ("throne", "thrones")];

    private static readonly (int Rarity, string Kind, long Price, string Name)[] SampleThrones =
    [
        (0, "common", 3000, "throne.iwan"), (1, "rare", 8000, "throne.persepolis"), (2, "epic", 20000, "throne.mace")
    ];

    /// <summary>
    /// Font size is tall × 0.42, rounded, and 1.5 × tall of padding is added to the measured text
    /// width. For tall = 40 this is size 17 (16.8 rounded) plus 60 px. A width of -1 puts no limit
    /// on the measured line.
    /// </summary>
    internal static float PillWidth(string text, float tall)
    {
        return Look.Bold.GetStringSize(text, Godot.HorizontalAlignment.Left, -1, Mathf.RoundToInt(tall * .42f)).X
            + tall * 1.5f;
    }
}
