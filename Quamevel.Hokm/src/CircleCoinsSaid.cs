/*
 * Pairs a long Id with a read-only list of circle coin rows.
 */
using System.Collections.Generic;

namespace Quamevel.Hokm;

public sealed record CircleCoinsSaid(long Id, IReadOnlyList<Quamevel.Hokm.Net.CircleCoinRow> Rows);
