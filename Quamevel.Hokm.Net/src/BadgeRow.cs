/*
 * Immutable value record for one badge row; equality compares Steps by array reference.
 */
namespace Quamevel.Hokm.Net;
public readonly record struct BadgeRow(
    string Id,
    string Group,
    int Step,
    long Value,
    bool Capped,
    long[] Steps);
