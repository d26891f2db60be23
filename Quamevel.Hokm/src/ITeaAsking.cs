/*
 * Exposes tea asking to one seat: its glass count, whether it may ask or answer, the open kettle's
 * asker and asked seats, and time left.
 */
using System.Collections.Generic;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

public interface ITeaAsking
{
    Seat Me { get; }

    string NameOf(Seat seat);

    int MyGlasses { get; }

    bool MayAskForTea { get; }

    (Seat Asker, IReadOnlyList<Seat> Asked)? Kettle { get; }

    bool? TeaAnswer(Seat seat);

    bool MayAnswerTea { get; }

    double KettleLeft { get; }

    void AskForTea();

    void AnswerTea(bool yes);
}
