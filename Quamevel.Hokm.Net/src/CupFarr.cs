/*
 * Splits a cup's prize pool into whole-coin shares for players knocked out in each round and for
 * the champion. It handles two shapes: a bracket that halves down to a four-seat final, or tables
 * that each keep some players every round. The share methods divide the pool by totals built from
 * the matching Rounds.
 */
namespace Quamevel.Hokm.Net;

public static class CupFarr {
    public static int Rounds(int players) {
        var rounds = 1;
        // Each halving above four players adds a round: 16 players go 16, 8, 4, which gives three
        // rounds.
        for (var p = players; p > 4; p /= 2) rounds++;
        return rounds;
    }
    public static int Pool(int pool, int cap, int plays)
        => cap <= 0 || plays >= cap
            ? Math.Max(0, pool)
            // long before the multiply: a huge pool times the plays
            // would otherwise wrap
            : (int)((long)Math.Max(0, pool)
                * Math.Max(0, plays) / cap);
    public static int Out(int pool, int players, int round)
        => Share(pool, players,
            1L << Math.Clamp(round, 1, Rounds(players)) - 1);
    public static int Champion(int pool, int players)
        => Share(pool, players, 1L << Rounds(players));

    public static int Rounds(int players, int seats, int keep) {
        if (seats < 2 || keep < 1 || keep >= seats) return 1;
        var rounds = 1;
        for (var p = players; p > seats; p = p * keep / seats) rounds++;
        return rounds;
    }
    public static int Out(int pool, int players, int round, int seats, int keep) {
        var rounds = Rounds(players, seats, keep);
        round = Math.Clamp(round, 1, rounds);
        var entrants = players;
        for (var r = 1; r < round; r++) entrants = entrants * keep / seats;
        // In earlier rounds the share goes to those not carried on: 16 entrants at four seats
        // keeping two leaves 8.
        var among = round == rounds ? seats - keep : entrants - entrants * keep / seats;
        return Slice(pool, players, rounds, seats, 1, among);
    }
    public static int Champion(int pool, int players, int seats, int keep)
        => Slice(pool, players, Rounds(players, seats, keep), seats, 2, keep);
    private static int Slice(int pool, int players, int rounds, int seats, int slices, int among)
    {
        if (pool <= 0 || players < seats || among <= 0) return 0;
        return (int)((long)pool * slices / ((long)(rounds + 2) * among));
    }
    /// <summary>
    /// For 16 players there are three rounds and total is 16*5/2 = 40, so the champion's weight of
    /// 8 gets a fifth of the pool and a first-round loser's weight of 1 gets a fortieth.
    /// </summary>
    private static int Share(int pool, int players, long weight) {
        if (pool <= 0 || players < 4) return 0;
        var total = (long)players * (Rounds(players) + 2) / 2;
        return (int)(pool * weight / total);
    }
}
