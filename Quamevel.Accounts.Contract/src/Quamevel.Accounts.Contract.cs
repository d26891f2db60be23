namespace Quamevel.Accounts.Contract
{
    using System.Collections.Generic;

    /// <param name="Product">What was purchased</param>
    /// <param name="Cents">Price in cents</param>
    /// <param name="By">Related subject</param>
    public sealed record StepPutting(string Product, int Cents, string By);

    /// <param name="Game">Which game</param>
    /// <param name="Coins">Coin amounts</param>
    /// <param name="By">Related subject</param>
    public sealed record RoadPutting(string Game, long[] Coins, string By);

    /// <param name="Game">Game identifier</param>
    /// <param name="Coins">Coin amounts</param>
    public sealed record RoadSet(string Game, long[] Coins);

    /// <param name="Game">Which game</param>
    /// <param name="Coins">Coin amount</param>
    /// <param name="By">Related subject</param>
    public sealed record ThreePutting(string Game, long Coins, string By);

    /// <param name="Game">Which game</param>
    /// <param name="Coins">Coin amount</param>
    public sealed record ThreeSet(string Game, long Coins);

    /// <param name="Coins">Total coins</param>
    /// <param name="Prizes">Total prizes</param>
    /// <param name="Chests">Per-chest coins</param>
    /// <param name="ByRarity">Coins by rarity</param>
    public sealed record WeekSaid(
        double Coins,
        double Prizes,
        Dictionary<string, double> Chests,
        Dictionary<string, double> ByRarity
    );

    /// <param name="Chest">Chest identifier</param>
    /// <param name="Coins">Coins earned</param>
    /// <param name="Prizes">Prizes won</param>
    /// <param name="ByRarity">Coins by rarity</param>
    public sealed record EachSaid(
        string Chest,
        double Coins,
        double Prizes,
        Dictionary<string, double> ByRarity
    );
}
