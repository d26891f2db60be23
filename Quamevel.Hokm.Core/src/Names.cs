namespace Quamevel.Hokm.Core;

using Quamevel.Cards;

/// The Persian names the app uses for suits, ranks, cards, seats and teams.
public static class Names
{
    public static string Persian(Suit suit) => CardNames.Persian(suit);
    public static string English(Suit suit) => CardNames.English(suit);
    public static string Symbol(Suit suit) => CardNames.Symbol(suit);
    public static bool IsRed(Suit suit) => CardNames.IsRed(suit);
    public static string Persian(Rank rank) => CardNames.Persian(rank);
    public static string Persian(Card card) => CardNames.Persian(card);

    /// A seat named from where `me` sits: myself, the right, the partner, the left.
    public static string PersianFrom(Seat seat, Seat me)
        => (((int)seat - (int)me + 4) % 4) switch
        {
            0 => "خودم",
            1 => "دست راستی",
            2 => "یارم",
            3 => "دست چپی",
            _ => "?",
        };

    public static string Persian(Seat seat) => seat switch
    {
        Seat.South => "جنوب",
        Seat.East => "شرق",
        Seat.North => "شمال",
        Seat.West => "غرب",
        _ => "?",
    };

    /// <summary>
    /// Every team other than NorthSouth is named east and west.
    /// </summary>
    public static string Persian(Team team) => team == Team.NorthSouth ? "شمال و جنوب" : "شرق و غرب";
}
