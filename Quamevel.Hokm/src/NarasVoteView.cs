/*
 * Shows the table's vote as a panel that is rebuilt only when its inputs change. Each frame
 * _Process reads the source's vote and layout and folds them into a signature string. When the
 * signature differs from the last one, the old panel is freed and Panel builds a new one. Panel
 * sizes everything from the table height and gives each seat a lane, starting at the player. It
 * adds a countdown child that reads the live vote whenever it is drawn, and yes and no buttons
 * that call CastVote until the player has answered.
 */
using System.Linq;
using System.Collections.Generic;
using Godot;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

/// <summary>
/// The table's vote on playing naras and saras: each seat's answer, the time left to answer,
/// and the player's own yes and no buttons until they have voted.
/// </summary>
public sealed partial class NarasVoteView : Control
{
    private static readonly Color Yes = new("46a877");
    private readonly ITableSource _source;
    private readonly System.Func<TableLayout> _layout;
    private Control _panel;
    /// <summary>
    /// Signature of the panel now built. It starts empty, which is also the signature for "no
    /// vote", so nothing is built until a vote appears.
    /// </summary>
    private string _built = string.Empty;

    public NarasVoteView(ITableSource source, System.Func<TableLayout> layout)
    {
        _source = source;
        _layout = layout;
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }
    public override void _Process(double delta)
    {
        VoteState vote = _source.Vote;
        TableLayout layout = _layout();
        // For votes [yes, none, no, none], not yet answered, a 1280x720 table and left-to-right
        // text, this gives "y-n- False 1280x720 False". Time left is not part of it, so the
        // countdown never forces a rebuild.
        string signature = vote == null
            ? string.Empty
            : $"{string.Join(',', vote.Votes.Select(said => (char)(said == null ? '-' : (bool)said ? 'y' : 'n')))} {vote.Answered} {layout.Width}x{layout.Height} {Words.Rtl}";
        if (signature != _built)
        {
            _built = signature;
            _panel?.QueueFree();
            _panel = vote == null ? null : Panel(layout, vote);
        }
        (_panel as Drawn)?.GetChildren().OfType<Drawn>().FirstOrDefault()?.QueueRedraw();
    }
    private Control Panel(TableLayout layout, VoteState vote)
    {
        // Sizes scale with the table height. At 720 high: title 26, small 17, tiny 14.
        float side = layout.Height;
        Seat me = _source.View.Me;
        int title = Mathf.RoundToInt(side * 0.036f);
        int small = Mathf.RoundToInt(side * 0.023f);
        int tiny = Mathf.RoundToInt(side * 0.019f);
        float width = Mathf.Min(layout.Width * 0.56f, side * 0.92f);
        float inset = title * 1.1f;
        List<Seat> seats = new();
        // A lone player gets no seat lanes. The lane height and the bar's room are then zero too.
        if (!vote.Alone)
            for (Seat seat = me; seats.Count < 4; seat = Seats.Next(seat, _source.View.Direction))
                seats.Add(seat);
        string what = vote.Alone
            ? Words.T("the hakem may then call a round with no hokm. the bots go along with you.")
            : Words.T("the hakem may then call a round with no hokm. two yeses turn it on.");
        // Rows stack downward from the title. With title 26 and small 17: topAt 54.6, toldAt 80.1,
        // placesAt 107.3.
        float topAt = title * 2.1f, toldAt = topAt + small * 1.5f, placesAt = toldAt + small * 1.6f;
        float placeHigh = vote.Alone ? 0 : side * 0.12f;
        float barAt = placesAt + placeHigh + small * 0.6f, choicesAt = barAt + (vote.Alone ? 0 : small * 0.9f);
        float height = choicesAt + side * 0.075f + title * 0.9f;
        Drawn panel = new() { Size = new Vector2(width, height), MouseFilter = MouseFilterEnum.Stop };
        panel.Position = layout.TableCentre - panel.Size / 2;
        panel.Paint = (on, s) =>
        {
            Tiles.DrawPanel(on, s);
            on.DrawString(Look.Bold, new Vector2(inset, topAt), Words.T("naras and saras at this table?"),
                HorizontalAlignment.Center, s.X - inset * 2, title, Tiles.Cobalt);
            on.DrawString(Look.Serif, new Vector2(inset, toldAt), what,
                HorizontalAlignment.Center, s.X - inset * 2, small, Tiles.InkSoft);

            // Max(1, …) keeps the width finite when there are no seats.
            float lane = (s.X - inset * 2) / System.Math.Max(1, seats.Count);
            for (int i = 0; i < seats.Count; i++)
            {
                // In right-to-left text the lanes are mirrored, so the player's own seat ends up
                // rightmost.
                Seat whoso = seats[Words.Rtl ? seats.Count - 1 - i : i];
                bool? said = vote.Votes[(int)whoso];
                Vector2 at = new(inset + lane * (i + 0.5f), placesAt + placeHigh * 0.24f);
                float dot = placeHigh * 0.17f;
                if (said != null)
                    on.DrawCircle(at, dot, (bool)said ? Yes : Tiles.RankRed, true, -1f, true);
                on.DrawArc(at, dot, 0, (float)System.Math.PI * 2, 40, said == null ? Tiles.InkSoft : Tiles.Ink, Mathf.Max(1.5f, dot * 0.14f), true);
                string label = whoso == me ? Words.T("you") : Words.T(_source.NameOf(whoso) ?? string.Empty);
                string result = said == null ? Words.T("has not voted") : (bool)said ? Words.T("said yes") : Words.T("said no");
                Color ink = said == null ? Tiles.InkSoft : (bool)said ? Yes : Tiles.RedInk;
                int size = small;
                while (size > 9 && Look.Bold.GetStringSize(label, fontSize: size).X > lane * 0.92f) size--;
                on.DrawString(Look.Bold, new Vector2(at.X - lane / 2, placesAt + placeHigh * 0.68f), label,
                    HorizontalAlignment.Center, lane, size, Tiles.Ink);
                on.DrawString(Look.Serif, new Vector2(at.X - lane / 2, placesAt + placeHigh * 0.68f + tiny * 1.3f), result,
                    HorizontalAlignment.Center, lane, tiny, ink);
            }
        };
        AddChild(panel);

        Drawn counter = new()
        {
            Position = new Vector2(inset, barAt),
            Size = new Vector2(width - inset * 2, small),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        counter.Paint = (on, s) =>
        {
            // Reads the vote afresh rather than the captured one, so the countdown shows the
            // current time left between rebuilds.
            VoteState v = _source.Vote;
            if (v == null || v.Alone) return;
            // With Whole 20 and Left 5, fill is 0.25. The blue strip then starts 0.375 of the
            // track in and spans a quarter of it, shrinking toward the middle. A Whole of zero
            // leaves it empty.
            float fill = v.Whole > 0 ? Mathf.Clamp((float)(v.Left / v.Whole), 0, 1) : 0;
            float strip = Mathf.Max(3, s.Y * 0.22f);
            float track = s.X - small * 2.4f;
            // The digits take small*2.4 at the end of the row. In right-to-left text that end is
            // the left, so the track starts after it.
            float beginning = Words.Rtl ? small * 2.4f : 0;
            on.DrawRect(new Rect2(beginning, (s.Y - strip) / 2, track, strip),
                new Color(Tiles.InkSoft, 0.28f));
            on.DrawRect(new Rect2(beginning + track * (1 - fill) / 2, (s.Y - strip) / 2, track * fill, strip),
                Tiles.Cobalt);
            on.DrawString(Look.Bold, new Vector2(Words.Rtl ? 0 : track, s.Y * 0.82f),
                Words.Digits(((int)System.Math.Ceiling(v.Left)).ToString()),
                Words.Rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right, small * 2.4f, small, Tiles.InkSoft);
        };
        panel.AddChild(counter);

        // Answered is in the signature, so voting rebuilds the panel and swaps the buttons for the
        // waiting line.
        if (!vote.Answered)
        {
            HBoxContainer row = new() { Alignment = BoxContainer.AlignmentMode.Center, Position = new Vector2(0, choicesAt), Size = new Vector2(width, side * 0.075f) };
            row.AddThemeConstantOverride("separation", Mathf.RoundToInt(side * 0.025f));
            Button yes = Kit.Button(Words.T("yes, play them"), new Vector2(width * 0.4f, side * 0.075f), Mathf.RoundToInt(side * 0.028f), Kit.Kind.Main);
            yes.Pressed += () => _source.CastVote(true);
            Button no = Kit.Button(Words.T("no, classic hokm"), new Vector2(width * 0.4f, side * 0.075f), Mathf.RoundToInt(side * 0.028f), Kit.Kind.Plain);
            no.Pressed += () => _source.CastVote(false);
            // In right-to-left text the no button comes first.
            foreach (Button button in Words.Rtl ? new[] { no, yes } : new[] { yes, no })
                row.AddChild(button);
            panel.AddChild(row);
        }
        else
            panel.AddChild(Look.Text(Words.T("waiting for the others"), new Rect2(0, choicesAt + side * 0.018f, width, side * 0.04f),
                small, Tiles.InkSoft, HorizontalAlignment.Center));
        return panel;
    }
}
