using System.Collections.Generic;

namespace Quamevel.Accounts.Contract;

/// <summary>
/// A chest you still own — its rules kept whole.
/// </summary>
public sealed record ChestWhole(
    string Id, string Name, string Product, int Cents,
    long Least, long Most, Line[] Lines,
    long? GivenLeast, long? GivenMost, Line[] GivenLines,
    int FreeTenths, int Within, Pledge[] Promises,
    Dictionary<string, string>? Names = null,
    int? Rest = null, int? OneIn = null);
