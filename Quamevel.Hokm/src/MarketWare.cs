/*
 * Immutable value record of longs, a string and an int, compared field by field.
 */
namespace Quamevel.Hokm;

public readonly record struct MarketWare(long Copy, string Good, int No, long Floor, long Ceiling);
