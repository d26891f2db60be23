/*
 * Sealed positional records with init-only properties and value-based equality, used as plain data
 * carriers.
 */
using System;

namespace Quamevel.Accounts.Contract
{
    public sealed record LimitedTableSeen(
        String Table,
        Int64 Coins,
        Int32 Left,
        Int32 Edition,
        Int32 No
    );

    /// <summary>
    /// Equality checks the Tables array by reference, so separate arrays with equal elements make
    /// unequal records.
    /// </summary>
    public sealed record LimitedTablesSeen(
        LimitedTableSeen[] Tables
    );

    public sealed record BuyingLimitedTable(
        Int64 AccountId,
        String Game,
        String Table
    );

    public sealed record LimitedTablePaid(
        String Table,
        Int32 No,
        Int64 Purse,
        Boolean AlreadyDone
    );

    public sealed record Arriving(
        String Fingerprint,
        String Handle
    );
}
