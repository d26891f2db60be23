/*
 * voting state: time left, each vote or null, answered.
 */
using System.Collections.Generic;

namespace Quamevel.Hokm;

public sealed record VoteState(double Left,
    IReadOnlyList<bool?> Votes, bool Answered, bool Alone = false, double Whole = 0);
