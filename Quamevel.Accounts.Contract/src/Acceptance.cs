/*
 * Positional records that only carry data about passes, their steps and counts, with no logic of
 * their own.
 */
namespace Quamevel.Accounts.Contract;

public sealed record FlamesSeen(int Flames, int Gained, int Waiting);

public sealed record PassStepSet(int Flames, string[] Lower, string[] Upper);

public sealed record PassSet(
    string Id,
    int Finished,
    int Won,
    int Decree,
    int Grace,
    bool UpperOpen,
    PassStepSet[] Steps);

public sealed record PassPutting(PassSet Pass, string By);

/// <summary>
/// Record equality compares array members by reference, so records whose arrays hold equal contents
/// in separate instances are unequal.
/// </summary>
public sealed record PassCounted(
    string Season,
    long People,
    long Flames,
    int[] Reached,
    int[] TakenLower,
    int[] TakenUpper,
    long Coins);

public sealed record LeaveAsking(string? Fingerprint = null, string? Email = null);
