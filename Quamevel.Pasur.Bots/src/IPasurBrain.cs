using Quamevel.Pasur.Core;

namespace Quamevel.Pasur.Bots;

// A tool for taking turns. Chooses a move from what one seat sees.
public interface IPasurBrain
{
    string Name { get; }
    /// <summary>
    /// Picks one move for the seat whose view is given.
    /// </summary>
    Move Choose(SeatView view);
}
