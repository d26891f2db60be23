/*
 * Exposes an optional handover request, its version counter and a string answer.
 */
namespace Quamevel.Hokm;

public interface IHandingOver
{
    (int Seat, string Account, string Player)? HandoverAsked { get; }

    int HandoverVersion { get; }

    void AnswerHandover(string answer);
}
