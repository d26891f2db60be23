/*
 * Exposes a request to call off to one seat: whether it may ask or answer, the open call's asker
 * and waiting seats, each seat's optional answer, time left and versioned news.
 */
using System.Collections.Generic;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

public interface ICallingOff
{
    Seat Me { get; }

    TurnDirection Direction { get; }

    string NameOf(Seat seat);

    bool MayAskToCallOff { get; }

    (Seat asker, IReadOnlyList<Seat> waiting)? Calling { get; }

    bool? CallAnswer(Seat seat);

    bool MayAnswerCall { get; }

    double CallLeft { get; }

    string CallNews { get; }

    int CallNewsVersion { get; }

    void AskToCallOff();

    void AnswerCall(bool yes);
}
