/*
 * Handles the table's tea asks, the throne shop, the sign-in (vouch) exchange and cup bookkeeping.
 * TakeTeaAsk and TakeVouch each take a received line already split into words and return whether
 * they consumed it. TakeThroneOffers parses the throne offer list. Door lines go out through
 * SayAtTheDoor, which queues them in _mustVouch while there is no connection; SayVouchesKept sends
 * that queue later. A provider word held in VouchHeld either becomes an open request or a claim in
 * ClaimAfterSignIn, which is sent only after a "signed" line. The cup helpers lay side
 * dictionaries onto each CupSaid, move pending "coming" pieces into the stored collections and
 * bump CupsVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public sealed partial class WiredTable : ICallingOff, IHandingOver, ITableSource, ITeaAsking
{
    /// <summary>
    /// Returns true when it handled the line. A "kettle" or "tea" line that fails to parse matches
    /// no case and returns false, while "tea-" is consumed without any parsing.
    /// </summary>
    private bool TakeTeaAsk(string line, string[] words)
    {
        switch (words[0])
        {
            case "kettle" when Lines.IsKettle(line, out var of, out var secs, out _):
                // A new kettle clears the earlier ask's flags and its remembered refuser before
                // recording who started this one.
                _teaAsking = false;
                _teaAnswered = false;
                _teaNo = null;
                _kettleOf = of;
                // The end time is in seconds since the engine started: at 12.5 s with secs 30,
                // _kettleEnds is 42.5.
                _kettleEnds = Time.GetTicksMsec() / 1000.0 + secs;
                return true;
            case "tea" when Lines.IsTeaSaid(line, out var by, out var yes):
                // Only a no is remembered, and a later no overwrites an earlier one, so the last
                // refuser is the one named when the ask ends.
                if (!yes)
                {
                    _teaNo = by;
                }
                return true;
            case "tea-":
                // When the ask that ends was the player's own, the current hand count is stored,
                // whether or not anyone refused.
                if (_kettleOf == _mirror.Me)
                {
                    _teaRefusedInHand = _mirror.HandsPlayed;
                }
                // The refusal message is raised only when someone said no and _catchingUp is not
                // set. If NameOf gives null, the name is empty.
                if (!_catchingUp && _teaNo is { } no)
                {
                    TeaTrouble = Words.T("{0} said no: no tea this time", no == _mirror.Me ? Words.T("you") : NameOf(no) ?? string.Empty);
                }
                // Ending the ask clears both the kettle owner and the refuser, so a later "tea-"
                // with no new kettle names nobody.
                _kettleOf = null;
                _teaNo = null;
                return true;
        }
        return false;
    }

    public ThroneOffers? ThroneOffers { get; private set; }

    public bool BuyingThrone { get; private set; }

    public void BuyThrone(ThroneOffer offer)
    {
        // Ignored when there is no connection or secret, while a purchase is still outstanding, or
        // for an offer already bought. BuyingThrone stays true until TakeThroneOffers or
        // ThroneRefused clears it.
        if (_cord is null || _secret is null || BuyingThrone || offer.Bought)
        {
            return;
        }
        ShopTrouble = null;
        BuyingThrone = true;
        _cord.Tell(ThroneLines.Buy(offer.Place, offer.Throne));
        ShopVersion++;
    }

    public void WearThrone(string set)
    {
        // The choice is made locally first. It is announced only when a connection and secret
        // exist, but ShopVersion is bumped either way.
        Thrones.Choose(set);
        if (_cord is not null && _secret is not null)
        {
            _cord.Tell(Lines.Throne(Thrones.Mine));
        }
        ShopVersion++;
    }

    private bool TakeThroneOffers(string line)
    {
        if (!ThroneLines.IsOffers(line, out var money, out var lines))
        {
            return false;
        }
        // An empty offer list is stored as null rather than as an empty ThroneOffers. The money
        // and the UTC arrival time are kept alongside the offers.
        ThroneOffers = lines.Count == 0
            ? null
            : new ThroneOffers(
                lines.Select(place => new ThroneOffer(place.Place, place.Rarity, place.Wanted, place.WithPrice, ThroneLines.Long(place.For))).ToArray(),
                money,
                DateTime.UtcNow);
        // A fresh offer list also ends any outstanding purchase.
        BuyingThrone = false;
        ShopVersion++;
        return true;
    }

    private void ThroneRefused()
    {
        BuyingThrone = false;
    }

    /// <summary>
    /// A word the account provider sent, held until the player names the account it
    /// belongs to.
    /// </summary>
    public (string Provider, string Nonce, string Token)? VouchHeld { get; private set; }

    /// <summary>A claim for an account the player named, held until the house's answer
    /// says the sign-in worked.</summary>
    public string? ClaimAfterSignIn { get; private set; }

    /// <summary>The errand just sent, as the house reported it.</summary>
    public string? ErrandSent { get; set; }

    /// <summary>Whether the prove-who-you-are errand that is waiting has ended, by any of its endings.</summary>
    public bool ErrandOver { get; set; }

    /// <summary>Code entry: the attempts left and whether a miss has happened.</summary>
    public (int Tries, bool Missed)? ErrandAsks { get; private set; }

    /// <summary>The links the house listed, each a provider and its address.</summary>
    public IReadOnlyList<(string Provider, string Address)>? Ties { get; private set; }

    /// <summary>Whether <see cref="Ties"/> arrived since this page last looked.</summary>
    public bool TiesFresh { get; set; }

    private void SayAtTheDoor(string line)
    {
        // Every door line clears the last trouble and the errand-over flag and bumps Version
        // before it is sent or queued.
        DoorTrouble = null;
        ErrandOver = false;
        Version++;
        if (_cord is null)
        {
            // Nobody to say it to yet: kept until a connection comes.
            _mustVouch.Add(line);
        }
        else
        {
            _cord.Tell(line);
        }
    }

    private void SayVouchesKept()
    {
        // Sends the queued lines in the order they were said, then empties the queue. The queue is
        // cleared even if _cord is still null.
        foreach (var line in _mustVouch)
        {
            _cord?.Tell(line);
        }
        _mustVouch.Clear();
    }

    /// <summary>Sign in with what the account provider sent back.</summary>
    public void Vouch(string provider, string nonce, string token) =>
        SayAtTheDoor(VouchLines.Vouch(provider, nonce, token));

    /// <summary>Keys on one of the proof's own sign-ins instead of the open one.</summary>
    public void VouchTie(string provider, string nonce, string token) =>
        SayAtTheDoor(VouchLines.Tie(provider, nonce, token));

    /// <summary>
    /// tie picks the "link" errand; otherwise the "in" errand is sent.
    /// </summary>
    public void SendErrand(bool tie) => SayAtTheDoor(VouchLines.Send(tie ? "link" : "in"));

    /// <summary>Asks after the errand, with a code when there is one.</summary>
    public void LookAtErrand(string word, string? code = null) => _cord?.Tell(VouchLines.Look(word, code));

    /// <summary>Stops asking for a code.</summary>
    public void ForgetErrand()
    {
        // Only clears the local code prompt; nothing is sent.
        ErrandAsks = null;
        Version++;
    }

    /// <summary>
    /// Goes through SayAtTheDoor, so unlike the refetch in TakeVouch it is queued without a
    /// connection and resets DoorTrouble and ErrandOver.
    /// </summary>
    public void AskTies() => SayAtTheDoor("vouch-ties");

    /// <summary>Open the proof that is waiting as a fresh account, the common case.</summary>
    public void VouchOpen()
    {
        // Does nothing without a held word. The word is cleared before sending, so a second call
        // sends nothing.
        if (VouchHeld is not { } held)
        {
            return;
        }
        VouchHeld = null;
        SayAtTheDoor(VouchLines.Open(held.Provider));
    }

    public void VouchHaveAccount()
    {
        if (VouchHeld is not { } held)
        {
            return;
        }
        // Only the provider name becomes the claim; the nonce and token are dropped. The claim
        // waits for a later "signed" line in TakeVouch.
        ClaimAfterSignIn = held.Provider;
        VouchHeld = null;
        Version++;
    }

    /// <summary>
    /// Takes over a held word and a claim that came by another way.
    /// </summary>
    public void TakeOver((string Provider, string Nonce, string Token)? held, string? claim)
    {
        // Both values are assigned as given, nulls included, and Version is not bumped.
        VouchHeld = held;
        ClaimAfterSignIn = claim;
    }

    public void VouchForget()
    {
        // Drops both the held word and the claim without telling the house.
        VouchHeld = null;
        ClaimAfterSignIn = null;
        Version++;
    }

    /// <summary>
    /// Returns true for lines it consumes. "signed" and "no" change state here but return false, so
    /// later handlers still see them.
    /// </summary>
    private bool TakeVouch(string line, string[] words)
    {
        switch (words[0])
        {
            case "vouch-hold" when VouchLines.IsHold(line, out var provider, out var nonce, out var token):
                // Holding a word ends the errand and clears any trouble; the player then chooses
                // between VouchOpen and VouchHaveAccount.
                VouchHeld = (provider, nonce, token);
                ErrandOver = true;
                DoorTrouble = null;
                Version++;
                return true;
            case "vouch-tied" when VouchLines.IsTied(line, out _):
                // The list of ties is fetched at once.
                ErrandOver = true;
                // Sent straight to _cord rather than through SayAtTheDoor, so ErrandOver stays
                // true and nothing is queued when there is no connection.
                _cord?.Tell("vouch-ties");
                return true;
            case "vouch-sent" when VouchLines.IsSent(line, out var url, out _):
                // Only the address is kept; the second parsed value is discarded.
                ErrandSent = url;
                return true;
            case "vouch-wait":
                // Consumed with no change of state.
                return true;
            case "vouch-code" when VouchLines.IsAskCode(line, out var tries, out var missed):
                ErrandAsks = (tries, missed);
                // A miss sets the door message; a prompt without a miss clears it.
                DoorTrouble = missed ? "that is not the code the browser shows" : null;
                Version++;
                return true;
            case "vouch-ties" when VouchLines.IsTies(line, out var ties):
                Ties = ties;
                // TiesFresh is set here and is cleared by whoever reads Ties.
                TiesFresh = true;
                Version++;
                return true;
            case "signed":
            case "no":
                // Signed in or refused, the errand is over.
                ErrandOver = true;
                ErrandAsks = null;
                // The claim is sent only after "signed" and only once, because it is cleared
                // before sending. After "no" it stays held.
                if (words[0] == "signed" && ClaimAfterSignIn is { } claim)
                {
                    // Only a sign-in sends the held claim.
                    ClaimAfterSignIn = null;
                    _cord?.Tell(VouchLines.Claim(claim));
                }
                return false;
        }
        return false;
    }

    private static readonly Dictionary<string, string> NamedGoods = new();
    private static readonly Dictionary<string, string> RareGoods = new();

    /// <summary>
    /// The refusals the house may give about cards, mottos, showcases and circles.
    /// </summary>
    public static readonly string[] ProfileRefusals =
    {
        "cards are kept at the house's tables",
        "the card could not be shown just now",
        "sign in to have a card of your own",
        "that is not a line about a card this house knows",
        "there are no mottos or showcases on this server",
        "nobody can be asked into a circle on this server",
        "sign in to wear a motto",
        "there is no such motto",
        "that motto is not yours yet",
        "sign in to arrange your showcase",
        "a showcase has 6 places",
        "a showcase holds card backs, tables, thrones and badges",
        "that is not yours to show yet",
        "you are in this circle already",
        "there is nobody by that number to ask",
        "only somebody signed in can be in a circle",
        "they are in this circle already",
        "that is 10 people asked today, which is the most",
        "that invitation is not waiting any more",
    };

    private static readonly TimeSpan Asleep = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Seeded once per process from Random.Shared, so its sequence differs between launches.
    /// </summary>
    private static readonly Quamevel.Cards.SeededRandom AutoCuts = new((ulong)Random.Shared.NextInt64());

    /// <summary>
    /// Read once when the type is initialised, from the launch arguments.
    /// </summary>
    private static readonly bool LineAFrame = Launch.Said.Contains("--line-a-frame");

    /// <summary>
    /// Ordinal comparison, so membership is exact and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> GoesOn = new(StringComparer.Ordinal)
        { "clock", "turn", "play", "run", "trick", "over", "score", "game", "break" };

    /// <summary>
    /// Computed once by ReadHiccup when the type is initialised; null means there is no period and
    /// length.
    /// </summary>
    private static readonly (double Period, double Length)? Hiccup = ReadHiccup();

    /// <summary>
    /// The words of the house.
    /// </summary>
    private static readonly HashSet<string> HouseSays = new(StringComparer.Ordinal)
    {
        "where", "languages", "language", "rooms", "waiting", "closing", "closing-", "notice",
        "notice-", "update", "teatime", "teawait", "purse", "signed", "named", "out", "sorting",
        "zone", "sent", "rank", "farr", "vouch-hold", "vouch-tied", "vouch-sent", "vouch-wait",
        "vouch-ties", "vouch-code", "auctions", "auction", "wares", "ware", "sold", "unsold",
        "gained", "outbid", "tales", "tale", "erasing", "parting", "forgotten", "stayed",
        "newcomer", "stock", "tray", "more", "more-", "back-offers", "limited-offers",
        "limited-got", "limited-no", "table-offers", "throne-offers", "kiosk",
        "sale", "box", "got", "held", "stores", "bought", "spilled", "cups", "cup", "entered",
        "left", "called", "cuprest", "sash", "sashof", "badge", "sashchest", "wearing", "badgechest",
        "letter", "decree", "decreed", "earned", "helps", "helpline", "helppage",
        "helpmsg", "helpopened", "helpunread", "helpfiled", "helpfound",
        "helpbookq", "helpbooka", "guide", "guided",
        "profile", "standing", "record", "beside", "rival", "versus", "mate", "circled", "shown",
        "profiled", "mottos", "saying", "bids", "bid", "bidden",
    };

    /// <summary>Tells the session how many cups of a game are running and how many of
    /// them are the player's.</summary>
    internal static void CountCups(string game, IReadOnlyList<CupSaid> cups)
    {
        // Both counts consider only active cups, and the first one counts only those marked Mine:
        // with three active cups, one of them the player's, it passes 1 and 3.
        Session.CountCups(game, cups.Count(cup => cup.Mine && cup.Active), cups.Count(cup => cup.Active));
    }

    /// <summary>Lays onto a cup what the house said of it in other lines.</summary>
    private CupSaid CupExtra(CupSaid said)
    {
        // Each lookup falls back when the id is absent: false for the sets and the default value
        // for the dictionaries.
        var stays = _cupStays.Contains(said.Id);
        var fills = _cupFills.Contains(said.Id);
        var naras = _cupNaras.Contains(said.Id);
        var night = _cupNight.GetValueOrDefault(said.Id);
        var jar = _cupJars.Contains(said.Id);
        var from = _cupFromJar.GetValueOrDefault(said.Id);
        var hands = _cupHands.GetValueOrDefault(said.Id);
        var names = _cupNames.GetValueOrDefault(said.Id);
        // A prize is kept only when _cupPrize has the id; All and Next are then overlaid from
        // their own dictionaries.
        var prize = _cupPrize.TryGetValue(said.Id, out var p)
            ? p with { All = _cupPrizeAll.GetValueOrDefault(said.Id), Next = _cupPrizeNext.GetValueOrDefault(said.Id) }
            : null;
        var tickets = _cupTickets.GetValueOrDefault(said.Id);
        var ticket = _cupTicket.Contains(said.Id);
        said = said with { Night = night, Jar = jar, FromJar = from };
        said = said with { Hands = hands, Names = names, Prize = prize, Tickets = tickets, Ticket = ticket };
        // The ride values override TablesTo, FinalTo and Jokers only when the id has an entry.
        if (_shelemCupTo.TryGetValue(said.Id, out var ride))
        {
            said = said with { TablesTo = ride.TablesTo, FinalTo = ride.FinalTo, Jokers = ride.Jokers };
        }
        // Stays, Fills and Naras are applied in both branches. The won tuple fills Split,
        // Champion, RunnerUp, Semi and Farr, in that order.
        return _cupPrizes.TryGetValue(said.Id, out var won)
            ? said with { Split = won.Item1, Champion = won.Item2, RunnerUp = won.Item3, Semi = won.Item4, Farr = won.Item5, Stays = stays, Fills = fills, Naras = naras }
            : said with { Stays = stays, Fills = fills, Naras = naras };
    }

    /// <summary>Speaks the herald of the earliest-starting cup that has one, in this
    /// launch's language, else in English, else in whatever language it came.</summary>
    private void HearNewestHerald()
    {
        // The earliest Starts wins among listed cups that have a herald.
        var newest = _cups.Where(cup => _cupHeralds.ContainsKey(cup.Id)).OrderBy(cup => cup.Starts).FirstOrDefault();
        if (newest is null)
        {
            // HearNoHerald is called only when no heralds are held at all. If heralds remain for
            // cups not in the list, nothing is called.
            if (_cupHeralds.Count == 0)
            {
                Newer.HearNoHerald();
            }
            return;
        }
        var them = _cupHeralds[newest.Id];
        var text = them.TryGetValue(Words.Code, out var yours) ? yours
            : them.TryGetValue("en", out var instead) ? instead
            : them.Values.First();
        var prize = newest.Prize;
        // The number range is added only for a prize with a good and either Table or a Next. With
        // Numbers 3, 4, 7 it reads No. 3 to No. 7.
        if (prize is not null && (prize.Table || prize.Next is not null) && prize.Good.Length > 0)
        {
            text += " · " + Words.T("{0} No. {1} to No. {2}", [CupsView.PrizeName(prize.Good), prize.Numbers[0], prize.Numbers[^1]]);
        }
        Newer.HearHerald(newest.Id, text);
    }

    private void TakeDraw()
    {
        if (_drawComing is not var (cup, night, waiting, benches))
        {
            return;
        }
        // The draw is stored by cup, replacing any earlier draw for that cup, and the pending draw
        // is then cleared.
        _draws[cup] = new RoundDraw(night, benches);
        _drawComing = null;
        CupsVersion++;
    }

    private void TakeBracket()
    {
        if (_bracketComing is not var (head, knots))
        {
            return;
        }
        // The bracket is keyed by its head's Id, so a later bracket for the same head replaces the
        // earlier one.
        _brackets[head.Id] = new Bracket(head, knots);
        _bracketComing = null;
        CupsVersion++;
    }

    /// <summary>A page of past cups arrived.</summary>
    private void TakePast()
    {
        if (_pastComing is not var (_, past))
        {
            return;
        }
        // Only the second element of the pending pair is kept; the page replaces the earlier one.
        _past = past;
        _pastComing = null;
        PastHeard = true;
        CupsVersion++;
    }

    private void TakeNightTable()
    {
        if (_nightComing is not var (cup, night, amberAt, table))
        {
            return;
        }
        // Stored by cup as the table and its amber time, replacing any earlier entry.
        _nightTables[cup] = new NightTable(table, amberAt);
        _nightComing = null;
        CupsVersion++;
    }

    private void TakeCupsRead()
    {
        _cups.Clear();
        // _cupsComing must be set when this runs. The list is rebuilt through CupExtra, so the
        // side dictionaries must already be filled.
        _cups.AddRange(_cupsComing!.Select(CupExtra));
        _cupsComing = null;
        // Heralds of cups no longer listed as "soon" or "open" are dropped. The keys are copied
        // with ToArray because removing entries while enumerating the dictionary's keys would
        // throw.
        foreach (var id in _cupHeralds.Keys.Where(id => !_cups.Any(cup => cup.Id == id && cup.State is "soon" or "open")).ToArray())
        {
            _cupHeralds.Remove(id);
        }
        HearNewestHerald();
        CupsHeard = true;
        CountCups();
        CupsVersion++;
    }

    private void RecordTicket(long cup, bool mine, int by)
    {
        for (var i = 0; i < _cups.Count; i++)
        {
            if (_cups[i].Id == cup)
            {
                // Every cup with the id is updated, and Entered never drops below zero: 0 entered
                // with by -1 stays 0.
                _cups[i] = _cups[i] with { Mine = mine, Entered = Math.Max(0, _cups[i].Entered + by) };
            }
        }
        CupAsked = null;
        CupTrouble = null;
        CountCups();
        CupsVersion++;
    }

    private void SetPurse(long coins)
    {
        // The coin count is kept here and mirrored into Session.Purse.
        _purse = coins;
        Session.Purse = coins;
        ShopVersion++;
    }

    /// <summary>
    /// Looks up the art in the layout that Kiosk.Laid builds from _chests.
    /// </summary>
    private string ArtFor(string id) => Kiosk.ArtOf(Kiosk.Laid(_chests), id);

    /// <summary>A gift in the house's numbers with its kind's art beside it.</summary>
    private (long Fanfare, string Art) ArtFor((long Fanfare, string Id) gift) =>
        (gift.Fanfare, Kiosk.ArtOf(Kiosk.Laid(_chests), gift.Id));

    public sealed record Letter(string Address, string Shown, int Digits, int Minutes);

    public sealed partial record ErasingLetter(string Shown, int Digits, int Minutes);
}
