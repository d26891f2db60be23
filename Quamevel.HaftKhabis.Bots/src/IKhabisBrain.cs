using Quamevel.HaftKhabis.Core;

namespace Quamevel.HaftKhabis.Bots;

/// <summary>A bot's decisions, made from the <see cref="SeatView"/> it is shown.</summary>
public interface IKhabisBrain
{
    /// <summary>Names the brain.</summary>
    string Name { get; }

    /// <summary>One of <see cref="SeatView.Moves"/>.</summary>
    Move Choose(SeatView view);

    /// <summary>Whether to say "tak".</summary>
    bool SaysTak(SeatView view);
}
