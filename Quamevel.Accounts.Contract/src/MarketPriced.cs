/*
 * Carries Floor and Ceiling longs plus a Why string; equal records match field by field.
 */
namespace Quamevel.Accounts.Contract;

public sealed record MarketPriced(long Floor, long Ceiling, string Why);
