/*
 * Holds a string Code, a long Patoq and a read-only Sitting list of strings.
 */
using System.Collections.Generic;

namespace Quamevel.Hokm;

public sealed record LobbySaid(string Code, long Patoq, IReadOnlyList<string> Sitting);
