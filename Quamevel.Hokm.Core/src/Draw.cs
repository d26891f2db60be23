namespace Quamevel.Hokm.Core;

using Quamevel.Cards;

/// The big draw: cards are dealt round the table until the aces name the hakem.
public readonly record struct Drawing(
    IReadOnlyList<CardPlay> Flips,
    Seat Hakem,
    Seat Partner)
{
    /// Who got the ace, and where in the draw it was.
    public CardPlay HakemAce
    {
        get
        {
            // A struct's members cannot be captured by a lambda, so the value is copied into a
            // local first. The same holds in Others.
            var hakem = Hakem;
            return Flips.First(flip => flip.Seat == hakem && flip.Card.Rank == Rank.Ace);
        }
    }

    /// The partner's ace when the draw ended on the partner, otherwise null.
    public CardPlay? PartnerAce
        => Flips[^1].Seat == Partner ? Flips[^1] : null;

    /// When the partner from the draw does not sit across from the hakem,
    /// the two seats that swap.
    public (Seat Giver, Seat Receiver)? Swap
        => Partner != Seats.Partner(Hakem) ? (Partner, Seats.Partner(Hakem)) : null;

    /// <summary>
    /// The two seats that are neither hakem nor the drawn partner. Once a swap has been applied,
    /// these are the other side.
    /// </summary>
    public Seat[] Others
    {
        get
        {
            var hakem = Hakem;
            var partner = Partner;
            return Seats.All.Where(seat => seat != hakem && seat != partner).ToArray();
        }
    }
}

public static class Draw
{
    /// The normal draw. With `PairsStand` the first ace alone decides the hakem.
    public static Drawing Open(HokmRules rules, IRandomSource random, Seat first = Seat.South)
        => rules.PairsStand
            ? ForHakem(first, rules.Direction, () => Deck.Shuffled(random))
            : Open(first, rules.Direction, () => Deck.Shuffled(random));

    /// Deals until the first ace: that seat is the hakem, and the partner sits across.
    public static Drawing ForHakem(Seat first, TurnDirection direction,
        Func<IReadOnlyList<Card>> pack)
    {
        var flips = new List<CardPlay>();
        var seat = first;
        // This caps the draw at about eight fresh packs. Each pass calls pack() again, so every
        // pass is a new shuffle.
        while (flips.Count <= 8 * 52)
        {
            foreach (var card in pack())
            {
                flips.Add(new CardPlay(seat, card));
                if (card.Rank == Rank.Ace)
                    return new Drawing(flips, seat, Seats.Partner(seat));
                seat = Seats.Next(seat, direction);
            }
        }
        throw new HokmRuleException("a draw that never finds its ace");
    }

    /// One card is dealt to each of the four, in order. While there is one
    /// ace, deal again. When there are two, that pair are hakem and partner.
    public static Drawing Open(Seat first, TurnDirection direction,
        Func<IReadOnlyList<Card>> pack)
    {
        var flips = new List<CardPlay>();
        Seat? ace = null;
        var seat = first;
        // The check runs only between packs, so the list can grow one pack past the limit before
        // this gives up.
        while (flips.Count <= 8 * 52) // eight packs: the rules gave up
        {
            foreach (var card in pack())
            {
                flips.Add(new CardPlay(seat, card));
                if (card.Rank == Rank.Ace)
                {
                    // The first ace only marks the hakem. The second ace ends the draw, and its
                    // seat is the partner even when it is not across from the hakem.
                    if (ace is null)
                        ace = seat;
                    else
                        return new Drawing(flips, ace.Value, seat);
                }

                seat = Seats.Next(seat, direction);

                // The seat that drew the first ace draws no more.
                if (seat == ace)
                    seat = Seats.Next(seat, direction);
            }
        }
        throw new HokmRuleException("a draw that never finds its two aces");
    }
}
