namespace Quamevel.Accounts.Contract;

/// <summary>A motto with its on/off flag and its place in the order.</summary>
///
/// <param name="Id">Which motto it is.</param>
/// <param name="Badge">The badge it shows.</param>
/// <param name="On">Whether it is switched on.</param>
/// <param name="Order">Where it sits in the order.</param>
public sealed record MottoSeen(
    string Id, string Badge, bool On, int Order);
