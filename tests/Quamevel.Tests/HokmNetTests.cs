/*
 * Tests the networked Hokm host by playing whole games in which every chair is gone, so the host's
 * brain plays each seat, and then working on the lines it broadcast. Played runs one such game and
 * returns the host together with every line sent through TellAll. The resume, refusal, mirror and
 * cut tests all read that log and the host's Openings. LeftChairs feeds the host a queue of
 * scripted Said lines, with the hellos first when asked, and answers null once the queue runs dry.
 * The vote, numbers-line and help-piece tests each check a single rule.
 */
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Xunit;

namespace Quamevel.Tests;

/// <summary>The host's log of a game: taken up again, refused when its shuffles do not hold, and checked by a mirror.</summary>
public class HokmNetTests
{
    // Four hands to win, so that even a shah kot leaves a second hand to cut the log in.
    static readonly HokmRules Short = HokmRules.Standard with { HandsToWinGame = 4 };

    /// <summary>Four chairs whose players said hello and left: the host's brain covers every seat.</summary>
    sealed class LeftChairs(bool hellos, params Said[] then) : ITableCord
    {
        /// <summary>
        /// The four hellos, named "p" plus the seat's number, are queued ahead of the scripted
        /// lines, so Hear hands them out first.
        /// </summary>
        readonly Queue<Said> _coming = new((hellos ? Seats.All.Select(seat => new Said(seat, Lines.Hello("p" + (int)seat))) : []).Concat(then));
        public List<string> Told { get; } = new();
        /// <summary>
        /// Once the queue is empty, Hear answers null at once instead of waiting out the given
        /// time.
        /// </summary>
        public Task<Said?> Hear(TimeSpan within) => Task.FromResult<Said?>(_coming.TryDequeue(out var said) ? said : null);
        public void Tell(Seat seat, string line) { }
        public void TellAll(string line) => Told.Add(line);
        /// <summary>
        /// Every seat reports gone with no returns, which is why the host's brain plays all four
        /// seats.
        /// </summary>
        public bool Gone(Seat seat) => true;
        public int Returns(Seat seat) => 0;
        public void Swap(Seat one, Seat other) { }
    }

    static async Task<(Host Host, List<string> Said)> Played()
    {
        var chairs = new LeftChairs(hellos: true);
        var host = new Host(Short, chairs, Brains.Road()) { JoinClock = TimeSpan.FromSeconds(2) };
        // WaitAsync bounds the whole game at ten seconds, so a host that stalls fails with a
        // timeout instead of hanging the run.
        await host.Play().WaitAsync(TimeSpan.FromSeconds(10));
        return (host, chairs.Told);
    }

    [Fact]
    public async Task AGameIsResumedFromItsLoggedLinesAndPlayedOn()
    {
        var (first, said) = await Played();
        // Cut the log in the middle of the second hand.
        var secondHand = said.Select((line, at) => (line, at)).Where(each => Lines.Verb(each.line) == "hakem").ElementAt(1).at;
        // Keeping twelve lines past the second "hakem" line cuts the log partway into that hand,
        // and a null from WhyNot means the shortened log is accepted.
        var upTo = said.Take(secondHand + 12).ToList();
        Assert.Null(Host.WhyNot(Short, upTo, first.Openings));

        // The resumed host gets fresh chairs with no hellos and no scripted lines.
        var again = new Host(Short, new LeftChairs(hellos: false), Brains.Road()) { ReturnClock = TimeSpan.FromSeconds(1) };
        await again.Resume(upTo, first.Openings).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.NotNull(again.Game!.Winner);
        // Comparing the first hand checks that the resumed game rebuilt it from the log as the
        // first game had played it.
        Assert.Equal(first.Game!.Hands[0], again.Game.Hands[0]);
    }

    [Fact]
    public async Task ALogWhoseKeptShuffleDoesNotOpenItsSealsIsRefused()
    {
        var (first, said) = await Played();
        var kept = first.Openings[0];
        var forged = first.Openings.ToArray();
        // The forged opening differs from the kept one only in the order of its numbers.
        forged[0] = kept with { Numbers = kept.Numbers.Reverse().ToArray() };

        Assert.Contains("not the one the table promised", Host.WhyNot(Short, said, forged));
        // The cut log ends just before the first "hakem" line, and appending that line with no
        // openings given is refused as a shuffle not kept.
        var cut = said.Take(said.FindIndex(line => Lines.Verb(line) == "hakem")).ToList();
        Assert.Contains("was not kept", Host.WhyNot(Short, cut.Append(said[cut.Count]).ToList(), []));
    }

    [Fact]
    public async Task AMirrorCatchesANumberThatDoesNotKeepItsSeal()
    {
        var (_, said) = await Played();
        var honest = new Mirror(Short);
        foreach (var line in said) honest.Take(line);
        Assert.True(honest.Honest, string.Join("; ", honest.Complaints));
        Assert.NotNull(honest.Winner);

        // The first hand's opened number for South is not the number it sealed.
        var forged = said.ToList();
        var at = forged.FindIndex(line => line.StartsWith("reveal south ", StringComparison.Ordinal));
        // The reveal is replaced by a freshly made number rather than the one South sealed.
        forged[at] = "reveal south " + Ritual.NewNumber();
        var watcher = new Mirror(Short);
        // The watcher reads up to and including the first "seed" line after the forged reveal, so
        // the complaint must be raised by then.
        foreach (var line in forged.Take(forged.FindIndex(at, line => Lines.Verb(line) == "seed") + 1)) watcher.Take(line);

        Assert.False(watcher.Honest);
        Assert.Contains(watcher.Complaints, complaint => complaint.Contains("not the one it promised"));
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(true, false)]
    public async Task TwoYesVotesTurnNarasOnForTheGame(bool first, bool second)
    {
        // South votes and then votes again with the opposite answer, so the outcome should rest
        // only on first and second.
        var chairs = new LeftChairs(true, new Said(Seat.South, Lines.Vote(first)), new Said(Seat.East, Lines.Vote(second)),
            new Said(Seat.South, Lines.Vote(!first)));
        var host = new Host(Short, chairs, Brains.Road()) { NarasVote = true, VoteClock = TimeSpan.FromSeconds(1) };
        await host.Play().WaitAsync(TimeSpan.FromSeconds(10));

        var on = first && second;
        Assert.Equal(on, host.Game!.Rules.Naras);
        Assert.Contains(Lines.VoteOver(on), chairs.Told);
        // A seat's second vote is not counted.
        Assert.Equal(2, chairs.Told.Count(line => Lines.Verb(line) == "voted"));
        Assert.Equal(on, chairs.Told.Contains("rule naras"));
    }

    [Fact]
    public async Task TheTableCutsThePackForAHakemsPartnerWhoIsGone()
    {
        var (host, said) = await Played();
        // One cut line is expected for each opening the host kept.
        var cuts = said.Where(line => Lines.IsCutMade(line, out _, out _, out _)).ToList();

        Assert.Equal(host.Openings.Count, cuts.Count);
        for (var hand = 0; hand < cuts.Count; hand++)
        {
            Lines.IsCutMade(cuts[hand], out var cutter, out var cards, out var byTheHost);
            Assert.True(byTheHost);
            Assert.Equal(Seats.Partner(host.Game!.Hands[hand].Hakem), cutter);
            // The cut cards follow from that hand's opening seed, so anyone holding the seed can
            // recompute the cut.
            Assert.Equal(Cutting.ByTheTable(host.Openings[hand].Seed), cards);
        }
        Assert.DoesNotContain(said, line => Lines.Verb(line) == "cutting");
    }

    [Fact]
    public void ANumbersLineWithOneCopyReadsBack()
    {
        // A numbers line built with one copy must parse back to the same name and list.
        Assert.True(CopyLines.IsNumbers(CopyLines.Numbers("sardine", [3]), out var good, out var numbers));
        Assert.Equal("sardine", good);
        Assert.Equal([3], numbers);
    }

    [Fact]
    public void AShotTooLargeForTheHouseGivesNoPieceItRefuses()
    {
        // 432,000 bytes are 72 pieces of 8000 Base64 characters, the most a ticket takes.
        Assert.Equal(HelpLines.MostPieces, HelpLines.Pieces(7, "shot", new byte[432_000]).Count);
        // A single byte over the limit gives no pieces at all rather than a cut-short list.
        Assert.Empty(HelpLines.Pieces(7, "shot", new byte[432_001]));
    }
}
