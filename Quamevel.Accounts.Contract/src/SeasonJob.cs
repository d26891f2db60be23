/*
 * Declares sealed positional records that only hold values, with no behaviour beyond the record
 * defaults of value equality, deconstruction and printing.
 */
namespace Quamevel.Accounts.Contract {
    public sealed record CopySeen(
        long Id,
        string Good,
        int No,
        System.DateTime Got,
        string How
    );

    /// <summary>
    /// Equality compares the Copies array by reference, so two instances holding element-wise equal
    /// arrays are still unequal.
    /// </summary>
    public sealed record CopiesSeen(
        long AccountId,
        CopySeen[] Copies
    );

    public sealed record SatelliteSettling(
        string Cup,
        long Entry,
        long[] Seats,
        long[] Places,
        string Target,
        long Ticket,
        int Tickets
    );

    public sealed record TicketSeen(
        long AccountId,
        string Hold
    );

    public sealed record SatellitePaid(
        string Cup,
        long Pot,
        long Champion,
        long Ticket,
        TicketSeen[] Tickets,
        bool AlreadyDone
    );

    /// <summary>
    /// Equality compares Names by reference, and its entries stay changeable after construction.
    /// </summary>
    public sealed record SeasonSeen(
        string Id,
        string Name,
        System.Collections.Generic.Dictionary<string, string> Names,
        System.DateTime Starts,
        System.DateTime Ends,
        string Door,
        string Pass
    );
}
