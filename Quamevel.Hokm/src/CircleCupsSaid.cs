/*
 * Pairs a long Id with a read-only list of circle cup rows.
 */
using System.Collections.Generic;

namespace Quamevel.Hokm;

public sealed record CircleCupsSaid(long Id, IReadOnlyList<Quamevel.Hokm.Net.CircleCupRow> Rows);
