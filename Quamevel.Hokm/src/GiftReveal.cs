using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>The gift, opened. Each thing grows in at the middle, one at a time. When one reveal already
/// stands, another adds to it, so several awards stand as a stack the player taps through.</summary>
public partial class GiftReveal : Control
{
    /// <summary>How long the card takes to grow in.</summary>
    const double GrowIn = 0.22;
    /// <summary>Seen for this long before the touch counts — so holding to READ a back page cannot also turn it.</summary>
    const double Heard = 0.25;
    int at;

    public static GiftReveal Show(Node from, string gift, long heldCoins = 0)
    {
        var things = PassLines.Things(gift)
            .Where(thing => PassLines.ReadGift(thing, out _, out _)).ToList();
        // A good the player already holds turns into coins instead, and the turn is said.
        string? turned = null;
        // A coins gift is never turned again, so the swap line cannot appear under a purse.
        if (heldCoins > 0 && !gift.StartsWith("coins:", StringComparison.Ordinal))
        {
            turned = Words.T("You held {0} already: {1} coins instead.",
                DoorPass.GiftName(gift), Words.Grouped(heldCoins));
            things.Add($"coins:{heldCoins}");
        }
        // Every entry failed to read as a gift and nothing was turned into coins, so there is
        // nothing to show.
        if (things.Count == 0) return null;
        var layer = from;
        while (layer.GetParent() is Control parent) layer = parent;
        // A reveal already fading out is passed over, so new awards start a fresh overlay instead
        // of joining one that is about to free itself.
        var already = layer.GetChildren().OfType<GiftReveal>().FirstOrDefault(one => !one.leaving);
        if (already != null) { already.Add(things, turned); return already; }
        var reveal = new GiftReveal { ZIndex = 100 };
        reveal.Add(things, turned);
        layer.AddChild(reveal);
        return reveal;
    }

    readonly List<string> things = new List<string>();
    /// <summary>A line JOINED to a thing by index — the turn-into line rides WITH its good, not tacked on
    /// the end.</summary>
    readonly Dictionary<int, string> unders = new Dictionary<int, string>();

    void Add(IReadOnlyList<string> things, string held = null)
    {
        this.things.AddRange(things);
        // The turned-into-coins line is keyed to the last index, which is the coins entry just
        // appended, so it shows under that coin card and not under the good itself.
        if (held != null) unders[this.things.Count - 1] = held;
        if (at == 0)
        {
            var wanted = WantedAt;
            // Only an untouched reveal (still on its first card) honours the launch index, and
            // only when it falls inside the stack; 0 or out of range leaves it on the front card.
            if (wanted is > 0 and var at && at < this.things.Count) this.at = at;
        }
        Dress();
    }

    /// <summary>A launch argument lands the reveal inside a stack instead of on the front card.</summary>
    static int? WantedAt
    {
        get
        {
            var i = System.Array.IndexOf(Launch.Said, "--reveal-at");
            return i >= 0 && int.TryParse(Launch.Said.ElementAtOrDefault(i + 1), out var n) ? n : null;
        }
    }

    /// <summary>Raised once the reveal has faded out.</summary>
    [Signal] public delegate void DoneEventHandler();
    public WiredTable Wire { get; set; }
    float H => Size.Y;
    double t;
    /// <summary>How long the shown thing has been IN, in seconds: for the easing, and so a second good
    /// joining the stack rides in again instead of appearing whole.</summary>
    double since;
    bool leaving;
    Button skip;
    /// <summary>Wears the divan deck when it is the shown thing and not yet worn.</summary>
    Button wear;
    /// <summary>A back page being held open — and so not turned by the let-go.</summary>
    bool held;
    ulong heldSince;

    public override void _Ready()
    {
        GoBack.On(this, () =>
        {
            Leave();
            return true;
        });
        Position = Vector2.Zero;
        Size = GetViewportRect().Size;
        MouseFilter = MouseFilterEnum.Stop;
        var size = new Vector2(H * 0.24f, Kit.Tall(H) * 0.8f);
        skip = Kit.Button("skip the rest", size, Mathf.RoundToInt(H * 0.026f), Kit.Kind.Plain);
        skip.Position = new Vector2(Words.Rtl ? H * 0.04f : Size.X - size.X - H * 0.04f, H * 0.04f);
        skip.Pressed += Leave;
        AddChild(skip);
        var wearSize = new Vector2(H * 0.3f, Kit.Tall(H) * 0.8f);
        wear = Kit.Button("Wear it now", wearSize, Mathf.RoundToInt(H * 0.026f), Kit.Kind.Main);
        // Under the panel — which stands dead centre and is 0.92 of its own width tall.
        wear.Position = new Vector2((Size.X - wearSize.X) / 2, H * 0.52f + Panel().h / 2 + H * 0.025f);
        wear.Pressed += () =>
        {
            if (Wire != null) Wire.WearDeck("divan");
            else Decks.Choose("divan", null);
            // Wearing changes Decks.Mine, so the button is re-read and hides itself.
            Dress();
        };
        AddChild(wear);
        Dress();
        Modulate = new Color(1, 1, 1, 0);
        CreateTween().TweenProperty(this, "modulate", Colors.White, 0.15);
    }

    /// <summary>The "skip the rest" button shows only across a PILE; the "Wear it now" button shows
    /// only when the shown thing is a deck the player owns and does not wear — both read the same spots
    /// every time the index moves.</summary>
    void Dress()
    {
        // Counts only the cards still ahead: with 3 things at index 1, 2 remain and the button
        // shows; on the last card it hides.
        if (skip != null) skip.Visible = things.Count - at > 1;
        if (wear != null) wear.Visible = at < things.Count && things[at] == "good:deck.divan"
            && Decks.Has("divan") && Decks.Mine != "divan";
    }

    /// <summary>The card back's id when the thing at this index is a card back (null for anything else).</summary>
    string BackOf(int at) =>
        at < things.Count && PassLines.ReadGift(things[at], out var kind, out var which) && kind == "good"
        && which.StartsWith("back.", StringComparison.Ordinal) ? which["back.".Length..] : null;

    public override void _Process(double delta)
    {
        t += delta;
        since += delta;
        // Redraws only while the card is still growing (GrowIn 0.22 plus a little); after that the
        // frame stays put until a tap or a wear changes it.
        if (since < 0.27) QueueRedraw();
        // A card back held down long enough opens its page.
        if (held && Time.GetTicksMsec() - heldSince >= 450)
            if (BackOf(at) is { } back)
            {
                held = false;
                BackPage.Open(this, back, Backs.NoOf(back));
            }
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Taken every time, so no click reaches the table beneath while the overlay stands, even
        // the ones ignored below.
        AcceptEvent();
        // On a card back a quick left tap still passes on; a long left hold or a right press opens its page.
        if (BackOf(at) is { } back)
        {
            if (@event is not InputEventMouseButton test) return;
            if (test.ButtonIndex == MouseButton.Left)
            {
                // A left press only arms the hold; _Process opens the page after 450 ms and clears
                // held, so the release that follows finds held false and does not turn the card.
                if (test.Pressed) { held = true; heldSince = Time.GetTicksMsec(); return; }
                // A release with no armed press (the page already opened, or the press landed
                // before this back was shown) is swallowed rather than stepping on.
                if (!held) return;
                held = false;
            }
            else if (test.ButtonIndex == MouseButton.Right)
            {
                // The press shows it; the release does nothing.
                if (!test.Pressed) return;                      // the press shows it, the release does nothing
                held = false;
                BackPage.Open(this, back, Backs.NoOf(back));
                return;
            }
            else return;
        }
        else if (@event is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
            return;
        // Seen for a beat before the touch counts — so a held key or a finger left down cannot fling the card.
        if (since < Heard) return;
        // Each gift taps through in its own turn.
        if (++at >= things.Count) Leave();
        else { since = 0; Dress(); QueueRedraw(); }
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is not InputEventKey { Pressed: true } key) return;
        // Same guard as for taps: a key held across the card change cannot skip the new card.
        if (since < Heard) return;
        if (key.Keycode == Key.Escape) { Leave(); return; }
        if (key.Keycode is Key.Space or Key.Enter or Key.KpEnter or Key.Left or Key.Right)
        {
            if (++at >= things.Count) Leave();
            else { since = 0; Dress(); QueueRedraw(); }
        }
    }

    void Leave()
    {
        // Tap, key, skip and back can all call this; only the first starts the fade and the single
        // Done.
        if (leaving) return;
        leaving = true;
        var tw = CreateTween();
        tw.TweenProperty(this, "modulate", new Color(1, 1, 1, 0), 0.2);
        tw.TweenCallback(Callable.From(() => { EmitSignal(SignalName.Done); QueueFree(); }));
    }

    (float w, float h) Panel()
    {
        // Card-shaped: a little shorter than it is wide.
        var w = Mathf.Min(H * 0.62f, Size.X * 0.8f);
        // With H 1000 on a wide screen: w = 620, h = 570.4.
        return (w, w * 0.92f);
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.04f, 0.03f, 0.02f, 0.8f));
        if (at >= things.Count) return;
        var thing = things[at];

        // The card lands: grows from the centre to its size.
        var grow = Mathf.Clamp((float)(since / GrowIn), 0, 1);
        // Ease-out cubic from 0.6 to full size: halfway (grow 0.5) gives 0.6 + 0.4 * 0.875 = 0.95.
        var scale = 0.6f + 0.4f * (1 - Mathf.Pow(1 - grow, 3));
        var (panelWidth, panelHeight) = Panel();
        // The open card at the CENTRE of the screen — a thing pops up where the eye already is.
        var centre = new Vector2(Size.X / 2, H * 0.52f);
        var (said, rarity) = Said(thing);
        var colour = Glow(rarity);
        // Light pours from the card — rings at a falloff.
        for (var ring = 6; ring >= 1; ring--)
        {
            // The widest ring is drawn first and the faintest; ring 6 reaches 0.92 of the panel's
            // larger side at alpha 0.03, ring 1 reaches 0.57 at 0.09, so the light thickens toward
            // the card.
            DrawCircle(centre, Mathf.Max(panelWidth, panelHeight) * scale * (0.5f + ring * 0.07f),
                new Color(colour, 0.03f + 0.012f * (6 - ring)), true, -1f, true);
        }
        // The panel draws from its top-left corner, so the origin is moved there; the next
        // transform puts it back at the centre for the centred text and art.
        DrawSetTransform(centre - new Vector2(panelWidth, panelHeight) * scale / 2, 0,
            new Vector2(scale, scale));
        Tiles.DrawPanel(this, new Vector2(panelWidth, panelHeight));
        DrawSetTransform(centre, 0, new Vector2(scale, scale));
        // Which page of the pile this is (only across a pile).
        if (things.Count > 1)
        {
            PatoqView.Write(this, Look.Serif, Words.T("{0} of {1}", Words.N(at + 1), Words.N(things.Count)),
                Mathf.RoundToInt(panelHeight * 0.05f), Tiles.InkSoft, -panelWidth / 2, panelWidth, -panelHeight * 0.4f, HorizontalAlignment.Center);
        }

        GiftArt.DrawOne(this, new Rect2(-panelWidth * 0.34f, -panelHeight * 0.36f,
            panelWidth * 0.68f, panelHeight * 0.5f), thing);
        var nameSize = Mathf.RoundToInt(panelHeight * 0.085f);
        PatoqView.Write(this, Look.Bold, DoorPass.GiftName(thing), nameSize, Tiles.Ink,
            -panelWidth * 0.46f, panelWidth * 0.92f, panelHeight * 0.25f, HorizontalAlignment.Center);
        var subSize = Mathf.RoundToInt(panelHeight * 0.055f);
        // A turn-into line replaces the kind and rarity caption for that card.
        var line = unders.TryGetValue(at, out var under) ? under
            : rarity == null ? Words.T(said) : Words.T("{0} · {1}", Words.T(said), Words.T(rarity));
        PatoqView.Write(this, Look.Serif, line,
            subSize, rarity == null ? Tiles.InkSoft : ShopView.RarityColour(rarity), -panelWidth * 0.46f, panelWidth * 0.92f, panelHeight * 0.36f, HorizontalAlignment.Center);

        DrawSetTransform(Vector2.Zero);
        var tap = Words.T(at < things.Count - 1 ? "tap for the next" : "tap to close");
        DrawString(Look.Serif, new Vector2(0, H * 0.93f), tap, HorizontalAlignment.Center,
            Size.X, Mathf.RoundToInt(H * 0.026f), Tiles.Cream with { A = 0.7f });
    }

    /// <summary>What the card glows with — by its rarity (the same ladder a shop tile reads).</summary>
    static Color Glow(string rarity) => rarity switch
    {
        "rare" => new Color("4a7fd6"),
        "epic" => new Color("9b59d0"),
        "legendary" => new Color("ffb347"),
        "limited" => new Color("e8eef6"),
        // Common, or a purse: the house gold.
        _ => GiftLooks.SealGold,
    };

    /// <summary>What a gift SAYS it is — the kind, read off its id, so a Head is "a face" and a PACK is
    /// "a card pack" — and its rarity where one is known (null for a purse or a chest).</summary>
    static (string Said, string Rarity) Said(string thing)
    {
        PassLines.ReadGift(thing, out var kind, out var what);
        if (kind == "coins") return ("into the purse", null);
        if (kind == "chest") return ("a chest", null);
        return ((what.StartsWith("back.", StringComparison.Ordinal) ? "a card back"
            : what.StartsWith("table.", StringComparison.Ordinal) ? "a table"
            : what.StartsWith("throne.", StringComparison.Ordinal) ? "a throne"
            : what.StartsWith("deck.", StringComparison.Ordinal) ? "a card pack"
            : what.StartsWith("flourish.", StringComparison.Ordinal) ? "a flourish" : "a face"), Rarity(what));
    }

    /// <summary>A good's rarity grade: the catalogue's own word for it where the catalogue grades it, and
    /// — on the PASS SAMPLE ONLY — a fixed grade for the sample's goods.</summary>
    static string Rarity(string what)
    {
        // An empty catalogue grade counts as ungraded and falls through.
        if (WiredTable.GoodRarities.TryGetValue(what, out var known) && known.Length > 0) return known;
        // Outside the pass sample an ungraded good has no rarity, so its caption carries the kind
        // alone and it glows house gold.
        if (!Launch.Said.Contains("--pass-sample")) return null;
        return what switch
        {
            "back.divan.mehtab" or "table.bisheh" or "throne.mehtab" or "divan-01" or "divan-06" or "divan-07" => "rare",
            "throne.marsar" or "divan-05" or "back.divan.ghar" or "table.ghar" => "epic",
            // So the sample shows the rare rung for a flourish too.
            _ when what.StartsWith("flourish.kadoo", StringComparison.Ordinal) => "rare",
            _ => "common",
        };
    }
}
