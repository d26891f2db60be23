/*
 * Immutable value row pairing two strings with ten integer counts; two rows are equal when every
 * field matches.
 */
namespace Quamevel.Hokm.Net;

public readonly record struct PatoqRow(
    string Who, string Handle, int Games, int Won, int RoundsWon, int RoundsLost,
    int KotsGiven, int KotsTaken, int ShahKotsGiven, int ShahKotsTaken,
    int HakemHeld, int TimesHakem);
