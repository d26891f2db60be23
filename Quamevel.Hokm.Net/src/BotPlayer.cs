using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

// A computer player at a Client. It never sees the table's memory: it
// reads the lines the server sends like anyone else, and the brain is
// shown only what its player would be shown. Say is whatever a line
// could go to — a chair at a table, or the player's own connection.
public class BotPlayer
{
    private readonly IPlayerBrain _brain;
    private string? _number;
    private bool _catchingUp;
    private bool _voted;
    private string? _answeredOnBack;

    public BotPlayer(HokmRules rules, IPlayerBrain brain, string name)
    {
        Mirror = new Mirror(rules);
        _brain = brain;
        Name = Lines.Handle(name);
    }

    public Mirror Mirror { get; }
    public string Name { get; }
    public Action<string> Say { get; set; } = _ => { };
    public bool Silent { get; set; }

    public string? Face { get; init; }
    public string? Throne { get; init; }

    // The card back they play with.
    public string? Back { get; init; }

    public string? Deck { get; init; }

    public IReadOnlyList<WornCard>? Flourishes { get; init; }

    public string? Table { get; init; }

    public int ThroneNo { get; init; } = 0;
    public int BackNo { get; init; } = 0;

    public IReadOnlyList<(string, int)> Seals { get; init; } = HonourLines.Bare;

    public int Smoke { get; init; } = -1;

    public int TableNo { get; init; } = 0;

    // Their tea answer, once they are asked: null means say nothing.
    public bool? AnswersTea { get; set; } = true;

    public Tempers? Answers { get; init; }

    public bool KnowsTheCut { get; init; } = true;

    public void Provoked(Seat thrower, string thing)
    {
        if (Answers is null || Silent || Mirror.Me is not { } me) return;
        Answers.Hit(me, thrower, thing, Mirror.HandsPlayed);
    }

    public void Tick(double seconds)
    {
        if (Answers is null) return;
        foreach (var (who, thing, thrower) in Answers.Due(seconds, Mirror.HandsPlayed))
            if (!Silent && !_catchingUp) Say(Lines.Throw(thing, thrower));
    }

    public void Hello()
    {
        if (Face is not null) Say(Lines.Face(Face));
        if (Throne is not null) Say(Lines.Throne(Throne, ThroneNo));
        if (Back is not null) Say(Lines.CardBack(Back, BackNo));
        if (Table is not null) Say(Lines.Dress(Table, Smoke, TableNo));
        if (Deck is not null) Say(DeckLines.Wear(Deck));
        if (Flourishes is not null) foreach (var line in FlourishLines.Mine(Flourishes)) Say(line);
        if (Seals.Count > 0) Say(HonourLines.Seal(Seals));
        Say(Lines.Hello(Name));
    }

    public void Take(string line)
    {
        Mirror.Take(line);
        if (Lines.IsCatchup(line, out var catching)) _catchingUp = true;
        else if (Lines.IsCaughtUp(line)) _catchingUp = false;
        if (Silent || _catchingUp) return; // a spectator, or one catching up

        var words = Lines.Words(line);
        if (words.Length == 0) return;
        switch (words[0])
        {
            // Answers at once on coming back, but only when it is this seat's turn in an
            // unfinished deal with cards in hand.
            case "back" when Lines.IsBack(line, out var backWho) && backWho == Mirror.Me && Mirror.Turn == Mirror.Me && Mirror.Phase != DealPhase.Finished && Mirror.View().Hand.Count > 0:
                // The answer given on coming back is remembered, so the turn
                // line that follows does not ask the same question again.
                _answeredOnBack = Decision();
                Answer();
                break;

            case "shuffle":
                // The commitment is sent before its number is revealed; Mirror.Promised keeps the
                // number so the later reveal can be matched against it.
                if (KnowsTheCut) Say("cuts");
                _number = Ritual.NewNumber();
                Mirror.Promised(_number);
                Say(Lines.Commit(Ritual.Fingerprint(_number)));
                break;

            // Only a seat the kettle asks, and that has not answered yet, answers.
            case "kettle" when AnswersTea is { } kAnswer && Mirror.Me is { } kMe && Mirror.Kettle is { } kKettle && kKettle.Item3.Contains(kMe) && Mirror.TeaAnswer(kMe) is null:
                Say(Lines.TeaAnswer(kAnswer));
                break;

            case "cutting" when Lines.IsCutAsk(line, out var askedSeat, out _) && askedSeat == Mirror.Me:
                var index = ChooseCut();
                Mirror.CutSaid(index);
                Say(Lines.Cut(index));
                break;

            // Reveals only after this bot has committed during a shuffle; without a number it says
            // nothing.
            case "open" when _number is not null:
                Say(Lines.Reveal(_number));
                break;

            case "vote" when Lines.IsVoteAsk(line, out _):
                // A fresh vote clears the flag, so within one vote this seat follows only the
                // first other seat's vote.
                _voted = false;
                Say("vote seen");
                break;
            // Copies the number of the first other voter; a vote by this seat itself is not
            // copied.
            case "voted" when !_voted && Lines.IsVoted(line, out var voter, out var no) && voter != Mirror.Me:
                _voted = true;
                Say(Lines.Vote(no));
                break;

            case "turn" when words.Length == 2 && Lines.ReadSeat(words[1], out var turn) && turn == Mirror.Me:
                // The answer from coming back is used up on the first turn line. If the deal has
                // moved on since then, the turn is answered again.
                var once = _answeredOnBack;
                _answeredOnBack = null;
                if (once is null || once != Decision()) Answer();
                break;

            // Reached only when the turn line above did not match, for example when it is another
            // seat's turn and this seat holds the lying middle.
            case "turn" when Mirror.Phase == DealPhase.Playing && Mirror.MiddleLying && Mirror.Middle?.Item1 == Mirror.Me:
                Say("middle take");
                break;

            // A refusal on this seat's own turn during play makes it answer again.
            case "no" when Mirror.Me is { } secondEyes && Mirror.Turn == secondEyes && Mirror.Phase == DealPhase.Playing:
                Answer();
                break;

            default:
                return;
        }
    }

    // Picks where to cut from one random source shared by all bots.
    protected virtual int ChooseCut()
    {
        // SeededRandom is shared by every bot, so draws from it are taken under a lock.
        lock (Cuts)
            return Cutting.Of(Cuts);
    }

    // What the brain decides; a subclass may decide otherwise.
    protected virtual Suit ChooseTrump(SeatView view) => _brain.ChooseTrump(view);
    protected virtual bool CallsMiddle(SeatView view) => _brain.CallsMiddle(view);
    protected virtual Call ChooseCall(SeatView view) => _brain.ChooseCall(view);
    protected virtual Card ChooseCard(SeatView view) => _brain.ChooseCard(view);
    protected virtual IReadOnlyList<Card>? ChooseRun(SeatView view) => null;

    // Where the deal stands for this seat: the same text means the same
    // question, which is answered once.
    private string Decision()
    {
        var view = Mirror.View();
        // Example: "3 Playing 7 2 False 0". The same hand count, phase, hand size, trick size,
        // middle option and run count give the same text.
        return $"{Mirror.HandsPlayed} {view.Phase} {view.Hand.Count} {view.Trick.Count} {view.CanCallMiddle} {view.RunLeft.Count}";
    }

    private static readonly SeededRandom Cuts = new((ulong)Random.Shared.NextInt64());

    /// <summary>
    /// The checks run in order: a call, then the middle, then trump, then play. Each branch after
    /// the first is reached only when no earlier one answered.
    /// </summary>
    private void Answer()
    {
        var view = Mirror.View();
        if (view.CanCallNaras && ChooseCall(view) is { } call and not Call.Hokm)
            Say(Lines.Call(call));
        else if (view.CanCallMiddle && CallsMiddle(view))
            Say("middle");
        else if (view.Phase == DealPhase.NamingTrump)
            Say(Lines.Hokm(ChooseTrump(view)));
        else if (view.Early is not null)
            return;
        else if (view.RunBy == view.Me && view.Trick.Count == 0 && view.RunLeft.Count > 0)
            return;
        else if (view.CanLeadRun && ChooseRun(view) is { } meld)
            Say(Lines.Run(meld));
        else
            Say(Lines.Play(ChooseCard(view)));
    }
}
