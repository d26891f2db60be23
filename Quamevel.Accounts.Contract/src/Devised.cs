/*
 * Two records carry a fingerprint with string details, and a kept count; the dictionary compares
 * by reference in record equality.
 */
using System.Collections.Generic;

namespace Quamevel.Accounts.Contract;

public sealed record Devised(
    string Fingerprint,
    Dictionary<string, string> About
);

public sealed record DeviceKept(
    int Kept
);
