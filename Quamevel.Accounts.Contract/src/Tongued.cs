/*
 * Two records: one pairs a fingerprint with a language, the other holds a language alone.
 */
namespace Quamevel.Accounts.Contract;

public sealed record Tongued(
    string Fingerprint,
    string Language
);

public sealed record TongueKept(
    string Language
);
