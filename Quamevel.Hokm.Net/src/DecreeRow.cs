/*
 * Immutable value record holding one decree row's period, slot, counter, target, progress and
 * state.
 */
namespace Quamevel.Hokm.Net;
public readonly record struct DecreeRow(
    string Period,
    int Slot,
    string Id,
    string Counter,
    long Target,
    long Progress,
    long Coins,
    string State,
    string Kind);
