/*
 * Runs a two-seat Pasur game against a bot and exposes it through one read surface, IPasurTable.
 * Moves come in two ways: the player calls Play, and Update picks bot or autoplay moves. Both
 * routes feed Game.Play, and each result is queued as a PasurEvent that the surface drains with
 * TryNext. Update makes no move while that queue still holds events, and waits for a countdown
 * that each play resets. PasurVoice forwards every line to one shared LessonVoice.
 */
namespace Quamevel.Hokm;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Net;
using Quamevel.Pasur.Bots;
using Quamevel.Pasur.Core;

/// <summary>
/// Seat stays -1 for Dealt events, which belong to no seat; Move, Sur and Round are filled only by
/// Played.
/// </summary>
public sealed record PasurEvent(
    PasurEvent.Kind What,
    int Seat = -1,
    Pasur.Core.Move Move = null,
    bool Sur = false,
    RoundResult Round = null,
    bool Fresh = false,
    bool CaughtUp = false)
{
    public enum Kind
    {
        Dealt,
        Played,
    }

    /// <summary>
    /// Fresh is true for a round's opening deal (the constructor and NextRound) and false for a
    /// redeal after a play; PasurSolo never sets CaughtUp.
    /// </summary>
    public static PasurEvent Dealt(bool fresh, bool caughtUp = false) =>
        new(Kind.Dealt, Fresh: fresh, CaughtUp: caughtUp);

    public static PasurEvent Played(int seat, Pasur.Core.Move move, bool sur, RoundResult round) =>
        new(Kind.Played, seat, move, sur, round);
}

/// One reading API over a Pasur table, so the surface reads one shape whichever table it shows.
public interface IPasurTable
{
    PasurRules Rules { get; }
    int Me { get; }
    /// <summary>
    /// This assumes seats 0 and 1, so Me of 0 gives Them 1 and Me of 1 gives Them 0.
    /// </summary>
    int Them => 1 - Me;

    string NameOf(int seat);
    string FaceOf(int seat);

    bool IsBot(int seat);

    IReadOnlyList<Card> MyHand { get; }
    int TheirCount { get; }
    IReadOnlyList<Card> Floor { get; }
    IReadOnlyList<Card> Taken(int side);
    int Surs(int side);
    int Score(int side);
    int Stock { get; }
    int Dealer { get; }
    int Opener { get; }
    int Turn { get; }
    int DealNumber { get; }
    int RoundNumber { get; }
    bool LastDeal { get; }
    bool RoundOver { get; }
    int? Winner { get; }
    IReadOnlyList<Pasur.Core.Move> Legal();
    IReadOnlyList<RoundResult> Rounds { get; }
    bool TryNext(out PasurEvent happened);
    bool Pending { get; }
    void Play(Pasur.Core.Move move);
    void Update(double seconds);
    bool DealsItself { get; }
    void NextRound();
    Card? Hint();
    /// <summary>
    /// Defaulted members let a table leave them out; a solo table never reports waiting for a deal,
    /// losing or a sat-out seat.
    /// </summary>
    PasurDraw Draw { get => null; }
    bool InSchool { get; }
    bool Autoplay { get; }
    bool DealWaiting { get => false; }
    bool Lost { get => false; }
    bool SatOut(int seat) => false;
    void SitIn() { }

    bool TryGesture(out PasurGesture gesture);
    void Throw(string thing);
    void Say(string token);

    bool ThrowsCounted { get => false; }
    IReadOnlyList<WornCard> FlourishesOf(int seat) => Array.Empty<WornCard>();
}

/// A thrown thing, or something said. A null Thing is what makes Say a throw of nothing: one
/// event serves both.
public readonly record struct PasurGesture(int Seat, string Thing, string Saying);

public sealed class PasurSolo : IPasurTable
{
    /// <summary>
    /// These are the seat indices the game is played with; Bot equals 1 - Mine, which matches the
    /// Them formula.
    /// </summary>
    public const int Mine = 0;
    public const int Bot = 1;

    private readonly IPasurBrain _brain;
    private readonly IPasurBrain _myBrain;
    private readonly IPasurBrain _hint;
    /// <summary>
    /// Pending reads this queue, and Update makes no move until it is empty, so each event is
    /// drained before the next move is made.
    /// </summary>
    private readonly Queue<PasurEvent> _happened = new();
    private readonly Queue<PasurGesture> _gestures = new();
    /// <summary>
    /// Seconds left before the next automatic move; Update counts it down, and each play or new
    /// round resets it.
    /// </summary>
    private double _wait;

    public PasurSolo(Level level, ulong seed, bool autoplay = false, bool inSchool = false)
    {
        Strength = level;
        Seed = seed;
        InSchool = inSchool;
        // School rules are House rules with only Target changed to 1.
        PasurRules rules = inSchool ? PasurRules.House with { Target = 1 } : PasurRules.House;
        // Only a held game deals out of the deck: a school's deal is the script's. Its seed
        // offset keeps the cut it leaves off the deal the body plays from.

        Draw = inSchool ? null : PasurDraw.Open(rules, new SeededRandom(seed ^ 0x0ACEUL));
        // In school Draw is null, so no dealer from a draw is handed to the game.
        Game = new PasurGame(rules, new SeededRandom(seed), Draw?.Dealer(rules));
        // Each brain gets its own random stream, built from the one seed XORed with a different
        // constant so it does not share the game's stream.
        _brain = level == Level.Hard ? new SamplerBrain(new SeededRandom(seed ^ 0x0B07UL), 40) : new GreedyBrain();
        // Autoplay is true exactly when this brain exists.
        _myBrain = autoplay ? new SamplerBrain(new SeededRandom(seed ^ 0x3EUL), 40) : null;
        _hint = inSchool ? new SamplerBrain(new SeededRandom(seed ^ 0x57A2UL), 40) : null;
        BotName = inSchool ? "Fereydun" : level == Level.Hard ? "Bolt" : "Chip";
        // The opening deal is queued first, so the surface shows it before Update can move anyone.
        _happened.Enqueue(PasurEvent.Dealt(fresh: true));
    }

    /// No game is played, only a deal taught, and a school's deal is the script's, not the deck's.
    public static PasurSolo School() =>
        new(Level.Easy, ((ulong)GD.Randi() << 32) | GD.Randi(), autoplay: Launch.Said.Contains("--autoplay"), inSchool: true);

    public static PasurSolo Deal(Level level)
    {
        // `--seed 200` pins the shuffle, so an exact game can be reproduced.
        string[] args = Launch.Said;
        int flag = Array.IndexOf(args, "--seed");
        // If --seed is the last argument or its value does not parse as a ulong, a random 64-bit
        // seed is built from two 32-bit draws, the first shifted into the high half.
        ulong seed = flag >= 0 && flag + 1 < args.Length && ulong.TryParse(args[flag + 1], out ulong pinned)
            ? pinned : ((ulong)GD.Randi() << 32) | GD.Randi();
        return new PasurSolo(level, seed, autoplay: args.Contains("--autoplay"));
    }

    public enum Level
    {
        Easy,
        Hard,
    }

    public PasurGame Game { get; }
    public PasurDraw Draw { get; }
    public Level Strength { get; }
    public ulong Seed { get; }
    public string BotName { get; }
    public bool InSchool { get; }

    public bool Autoplay => _myBrain is not null;
    /// <summary>
    /// A bot's pause before moving, between 1.1 and 1.8 seconds.
    /// </summary>
    public static double Thinks() => 1.1 + GD.Randf() * 0.7;
    /// <summary>
    /// Returns null outside school, where no hint brain exists.
    /// </summary>
    public Card? Hint() => _hint?.Choose(Game.ViewFor(Mine)).Card;

    public PasurRules Rules => Game.Rules;
    public int Me => Mine;

    public string NameOf(int seat) => seat == Mine ? Session.Name : BotName;
    public string FaceOf(int seat) => seat == Mine ? FaceArt.Mine : InSchool ? global::Quamevel.Hokm.School.KingName(Suit.Clubs) : FaceArt.ForBot(BotName);

    /// <summary>
    /// In school the opposite seat is not reported as a bot.
    /// </summary>
    public bool IsBot(int seat) => seat == Bot && !InSchool;

    public IReadOnlyList<Card> MyHand => Game.Hand(Mine);
    /// <summary>
    /// Only the size of the bot's hand is exposed, never its cards.
    /// </summary>
    public int TheirCount => Game.Hand(Bot).Count;
    public IReadOnlyList<Card> Floor => Game.Floor;
    public IReadOnlyList<Card> Taken(int side) => Game.Taken(side);
    public int Surs(int side) => Game.Surs(side);
    public int Score(int side) => Game.Score(side);
    public IReadOnlyList<RoundResult> Rounds => Game.Rounds;
    public int Stock => Game.Stock;
    public int Dealer => Game.Dealer;
    public int Opener => Game.Opener;
    public int Turn => Game.Turn;
    public int DealNumber => Game.DealNumber;
    public int RoundNumber => Game.RoundNumber;
    public bool LastDeal => Game.LastDeal;
    public bool RoundOver => Game.RoundOver;
    public int? Winner => Game.Winner;

    public IReadOnlyList<Pasur.Core.Move> Legal() => Game.Legal(Mine);

    public bool DealsItself => true;
    public bool Pending => _happened.Count > 0;

    /// Throws and sayings, queued here and read off by the table.
    public bool TryGesture(out PasurGesture gesture) => _gestures.TryDequeue(out gesture);

    /// Your worn flourishes; a bot seat wears none.
    public IReadOnlyList<WornCard> FlourishesOf(int seat) =>
        seat == Mine ? Flourishes.MyWorn : Array.Empty<WornCard>();

    /// Your seat's throws and sayings are queued as gestures.
    public void Throw(string thing) => _gestures.Enqueue(new PasurGesture(Mine, thing, null));
    public void Say(string token) => _gestures.Enqueue(new PasurGesture(Mine, null, token));

    public bool TryNext(out PasurEvent happened) => _happened.TryDequeue(out happened);

    public void Play(Pasur.Core.Move move) => Played(Mine, move);

    public void Update(double seconds)
    {
        // No move is made while events wait to be drained, after a round has ended, or once the
        // game has a winner.
        if (Pending || Game.RoundOver || Game.Winner is not null)
        {
            return;
        }
        // On the player's own turn, Update waits for Play unless autoplay is on.
        if (Game.Turn == Mine && !Autoplay)
        {
            return;
        }
        _wait -= seconds;
        if (_wait > 0)
        {
            return;
        }
        // When the turn is Mine, autoplay was already checked above, so _myBrain is not null here.
        Pasur.Core.Move move = Game.Turn == Bot ? _brain.Choose(Game.ViewFor(Bot)) : _myBrain.Choose(Game.ViewFor(Mine));
        Played(Game.Turn, move);
    }

    private void Played(int seat, Pasur.Core.Move move)
    {
        // The Played event is queued before any redeal, so the surface sees the last card land
        // before the new hands.
        Played play = Game.Play(seat, move);
        _happened.Enqueue(PasurEvent.Played(seat, move, play.Sur, play.RoundOver));
        if (play.NewDeal)
        {
            _happened.Enqueue(PasurEvent.Dealt(fresh: false));
        }

        // The next wait is a bot's thinking pause if the bot moves next, otherwise a fixed 0.7
        // seconds before an autoplayed move.
        _wait = Game.Turn == Bot ? Thinks() : 0.7;
    }

    public void NextRound()
    {
        // The fresh Dealt event lets the surface show the new round, and the bot waits a thinking
        // pause before its first move.
        Game.NextRound();
        _happened.Enqueue(PasurEvent.Dealt(fresh: true));
        _wait = Thinks();
    }
}

public static class PasurVoice
{
    public static void Say(string line, params object[] args) => Of.Say(line, args);
    public static void Then(string line, params object[] args) => Of.Then(line, args);
    public static void Hush() => Of.Hush();
    public static void Tick() => Of.Tick();

    /// <summary>
    /// The four methods above all route through this single voice.
    /// </summary>
    public static readonly LessonVoice Of = new("pasur", typeof(PasurSchool));
}
