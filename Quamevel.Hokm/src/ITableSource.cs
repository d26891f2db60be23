using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>
/// What a table shows and does. The offline host and a networked client both
/// implement it, so the table does not know which one it is talking to. The methods take
/// a card alone, the caller names the seat.
/// </summary>
public interface ITableSource
{
    int Version { get; }
    SeatView View { get; }
    IReadOnlyList<CardPlay> OnTable { get; }
    string Status { get; }
    string Note { get; }
    IReadOnlyList<RoundPlayed> Rounds { get; }
    int ScoreUs { get; }
    int ScoreThem { get; }
    bool WaitingOnMyCard { get; }
    bool WaitingOnMyHokm { get; }
    string NameOf(Seat seat);
    /// <summary>
    /// Takes a seat explicitly, unlike the card methods, which act for the table's own seat.
    /// </summary>
    bool IsBot(Seat seat);
    /// <summary>The profile a seat plays with.</summary>
    Profile ProfileOf(Seat seat);
    /// <summary>The face a seat is wearing.</summary>
    string FaceOf(Seat seat);
    /// <summary>The throne a seat sits on.</summary>
    string ThroneOf(Seat seat);
    string BackOf(Seat seat);
    /// <summary>
    /// Which deck lies on the table; empty unless a source says otherwise.
    /// </summary>
    string DeckOf(Seat seat) => string.Empty;
    int BackNoOf(Seat seat);
    string TableOf(Seat seat);
    int SmokeOf(Seat seat);
    IReadOnlyList<(string, int)> SealsOf(Seat seat);
    IReadOnlyList<WornCard> FlourishesOf(Seat seat);
    IReadOnlyList<CardPlay> Flips { get; }
    (Seat, Seat)? Swapped { get; }
    Seat PackHolder { get; }
    (Seat, int?, double)? TahBor { get; }
    void CutThePack(int? cards);
    bool Ceremonial { get; set; }
    /// <summary>
    /// Null until a trick has been won.
    /// </summary>
    Seat? LastTrickWinner { get; }
    /// <summary>
    /// Null except while a finished hand is being shown.
    /// </summary>
    HandResult? HandJustOver { get; }
    IReadOnlyList<Card> LeftOf(Seat seat);
    bool GameOver { get; }
    bool AwaitingLastTap { get; }
    void CollectLast();
    bool WeWon { get; }
    /// <summary>
    /// Which throne this table is playing on; <c>0</c> is the plain one.
    /// </summary>
    int ThroneNoOf(Seat seat) => 0;
    /// <summary>Which table colour, same.</summary>
    int TableNoOf(Seat seat) => 0;
    /// <summary>
    /// The place shown at the table; empty unless a source says otherwise.
    /// </summary>
    string Place => string.Empty;
    /// <summary>
    /// The coins staked at this table; <c>null</c> when the game is unstaked.
    /// </summary>
    long? Purse { get; }
    void Update(double seconds);
    void Play(Card card);
    void NameHokm(Suit suit);
    /// <summary>The stake offered in the middle.</summary>
    void CallMiddle();
    /// <summary>Taking the stake offered in the middle.</summary>
    void TakeMiddle();
    /// <summary>
    /// Throw a thing at another seat. <c>thing</c> is an emote&rsquo;s key or a cup&rsquo;s glyph.
    /// </summary>
    void Throw(string thing, Seat at);
    /// <summary>A canned phrase, spoken rather than thrown.</summary>
    void Say(string phrase);
    /// <summary>The canned phrases this table says with.</summary>
    IReadOnlyList<string> Sayings { get; }
    /// <summary>A gesture thrown at this table; <c>false</c> when none.</summary>
    bool TryTakeGesture(out Gesture gesture);
    /// <summary>A mood set at this table; <c>false</c> when none.</summary>
    bool TryTakeMood(out Mood mood);
    /// <summary>
    /// The seconds a body gets for its card or its hokm, and how many have passed now.
    /// </summary>
    double TurnSeconds { get; }
    /// <summary>
    /// Read together with TurnSeconds: the time left is their difference. With a 30-second turn and
    /// 12 seconds elapsed, 18 remain.
    /// </summary>
    double TurnElapsed { get; }
    /// <summary>Move a card in a hand.</summary>
    void Arrange(int index, int across, int down, int turns);
    /// <summary>An arrangement heard; <c>false</c> when none.</summary>
    bool TryTakeArranged(out Arranged arranged);
    void Square();
    bool TryTakeSquared();
    IReadOnlyList<CardPlay> LastTaken { get; }

    /// <summary>
    /// These default members let a source skip them. Such a source plays to 7 and has no vote. It
    /// ignores early plays, runs, turns, shoves and glances, and never reports a seat sat out or
    /// glancing.
    /// </summary>
    int GameTo => 7;
    void CallNoHokm(Call call) { }
    /// <summary>
    /// Null here means no vote is running, so callers check it before reading anything from it.
    /// </summary>
    VoteState Vote => null;
    void CastVote(bool yes) { }
    void PlayEarly(Card card) { }
    void TakeBackEarly() { }
    void LeadRun(IReadOnlyList<Card> cards) { }
    bool SatOut(Seat seat) => false;
    void SitIn() { }
    void ArrangeTurn(int index, int turns) { }
    void Shove(int index, int across, int down, int turns) { }
    void Glance(bool open) { }
    bool Glancing(Seat seat) => false;
}
