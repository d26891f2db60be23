/*
 * Immutable value record of seven fields, all strings except the long Account.
 */
namespace Quamevel.Hokm.Net;


public readonly record struct ProfileHead(
    string Whose, long Account, string Name, string Since, string Country,
    string Motto, string Face);
