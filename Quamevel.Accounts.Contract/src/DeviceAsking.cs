namespace Quamevel.Accounts.Contract;

/// <summary>
/// A request for a device by its fingerprint.
/// </summary>
public sealed record DeviceAsking(string Fingerprint);
