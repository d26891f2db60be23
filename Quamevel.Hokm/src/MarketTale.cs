/*
 * Immutable value record of a timestamp and three text fields.
 */
namespace Quamevel.Hokm;

public readonly record struct MarketTale(System.DateTime When, string What, string Detail,
    string Name);
