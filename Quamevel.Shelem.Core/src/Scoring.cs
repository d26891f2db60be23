namespace Quamevel.Shelem.Core;

/// <summary>The ledger of a round.</summary>
public static class Scoring
{
    /// <summary>
    /// What the two teams settle from the declarer's points and tricks,
    /// with the rules' chosen variations applied.
    /// </summary>
    public static int[] Settle(
        ShelemRules rules,
        int declarerTeam,
        int bid,
        IReadOnlyList<int> points,
        IReadOnlyList<int> tricks)
    {
        // Teams are indexed 0 and 1, so the other team is 1 - declarerTeam.
        int challenger = 1 - declarerTeam;
        int declarer = points[declarerTeam];

        int[] deltas = new int[2];
        // The challengers always keep their own points, whatever the declarer makes.
        deltas[challenger] = points[challenger];

        // Twelve tricks pays the sweep even when the points fall short of the bid.
        if (tricks[declarerTeam] == 12) deltas[declarerTeam] = rules.SweepPays;
        else if (declarer >= bid) deltas[declarerTeam] = rules.OvertricksCount ? declarer : bid;
        else deltas[declarerTeam] = rules.FailDoubles && points[challenger] > declarer ? -2 * bid : -bid;

        return deltas;
    }
}
