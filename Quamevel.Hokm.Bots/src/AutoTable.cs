using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Bots;

/// <summary>
/// A <see cref="HokmGame"/> and the brains playing its four seats. Each
/// <see cref="Step"/> asks the seat that is due for its answer and hands it to the game.
/// </summary>
/// <remarks>
/// A seat with no brain is left to whoever called <see cref="Step"/>.
/// </remarks>
/// <example>
/// <code>
/// var table = new AutoTable(game, brain);
/// while (table.Step()) { }
/// </code>
/// </example>
public sealed class AutoTable
{
    private readonly IPlayerBrain?[] _brains = new IPlayerBrain?[4];

    /// <summary>Every seat answered by the one brain.</summary>
    public AutoTable(HokmGame game, IPlayerBrain brain)
    {
        Game = game;

        // The same instance sits at every seat, so any state it keeps is shared by all four.
        foreach (var seat in Seats.All) _brains[(int)seat] = brain;
    }

    /// <summary>A brain per seat; <see langword="null"/> leaves a seat unanswered.</summary>
    public AutoTable(HokmGame game, IReadOnlyList<IPlayerBrain?> brains)
    {
        Game = game;

        // Only the first four entries are read; a shorter list throws before the table is built.
        for (var seat = 0; seat < 4; seat++) _brains[seat] = brains[seat];
    }

    /// <summary>The game this drives.</summary>
    public HokmGame Game { get; }

    /// <summary>
    /// Put a brain at a seat, or take it up if it is <see langword="null"/>.
    /// </summary>
    /// <param name="seat">The seat sitting down, or leaving.</param>
    /// <param name="brain">Its brain, or <see langword="null"/> for them to be away.</param>
    public void Sit(Seat seat, IPlayerBrain? brain) => _brains[(int)seat] = brain;

    /// <summary>The brain a seat is answered by now.</summary>
    public IPlayerBrain? BrainAt(Seat seat) => _brains[(int)seat];

    /// <summary>
    /// Whether the table waits for a cut before the deal goes on.
    /// </summary>
    public bool WaitsForTheCut { get; init; }

    /// <summary>
    /// Whether the deal still waits for the table's cut: it is no seat's turn, and
    /// nothing is asked of any brain until the cut is made.
    /// </summary>
    public bool CutDue => WaitsForTheCut && Game.Rules.TahBor && !Game.Winner.HasValue
        && Game.Deal.Phase == DealPhase.NamingTrump && !Game.CutBy.HasValue;

    /// <summary>
    /// The seat due to move: the hakem while the calls stand, then the seat whose turn
    /// it is in play; <see langword="null"/> once the game is won or no seat is due.
    /// </summary>
    public Seat? Waiting => Game.Winner.HasValue ? null
        : Game.Deal.Phase == DealPhase.NamingTrump ? Game.Deal.Hakem
        : Game.Deal.Phase == DealPhase.Playing ? Game.Deal.Turn : null;

    /// <summary>
    /// Offer one seat's turn to its brain and submit its answer.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when something was done or a new deal was started;
    /// <see langword="false"/> when nobody on this table had a turn to take.
    /// </returns>
    public bool Step()
    {
        // Once the game is won nothing moves, not even a scored deal; a scored deal left at that
        // point is never replaced.
        if (Game.Winner.HasValue) return false;

        var deal = Game.Deal;

        // A scored deal is replaced here whatever brains are seated, so a table with no brains
        // still starts each new deal.
        if (deal.Phase == DealPhase.Finished)
        {
            Game.NextDeal();
            return true;
        }

        // While the cut is due it is no seat's turn.
        if (CutDue) return false;

        var seat = Waiting;

        if (seat is null) return false;

        var brain = _brains[(int)seat.Value];

        // An empty seat stops the whole table; other seats are not tried out of turn, and the
        // caller must answer for that seat.
        if (brain is null) return false;

        var view = Game.ViewFor(seat.Value);

        if (deal.Phase == DealPhase.NamingTrump)
        {
            // A call is offered first, then the middle, and otherwise trump is named.
            if (view.CanCallNaras && brain.ChooseCall(view) is { } call
                && call != Call.Hokm) Game.NameCall(seat.Value, call);
            else if (view.CanCallMiddle && brain.CallsMiddle(view)) Game.CallMiddle(seat.Value);
            else Game.NameTrump(seat.Value, brain.ChooseTrump(view));

            return true;
        }

        // Any phase other than the calls reaches here only when Waiting gave a seat, which for the
        // shown phases means Playing.
        Game.Play(seat.Value, brain.ChooseCard(view));
        return true;
    }

    /// <summary>
    /// Step until nobody on this table has anything to do.
    /// </summary>
    public void PlayOut()
    {
        // Stops at a won game, a due cut or an empty seat; each scored deal along the way is
        // replaced and play goes on.
        while (Step()) { }
    }
}
