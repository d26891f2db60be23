using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Net;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// One badge card over the table: the figure, what it counts and its four-step ladder.
/// The reached step is the HOUSE's word on it -- this view never computes what counts,
/// so what the ladder shows is what the house will pay.
/// <para>
/// <i>Mine</i> (no <see cref="Whose"/>): your own badge sash, with the chest and the wearing
/// buttons. <i>Theirs</i> (<see cref="Whose"/> set): another player's sash from the table
/// snapshot, shown without buttons.
/// </para>
/// </summary>
public partial class BadgeCard : Control
{
    /// <summary>The badge asked about: the catalogue's own id.</summary>
    public string Badge { get; init; } = string.Empty;

    /// <summary>The steps already reached, shown until the house's own word arrives.</summary>
    public int Step { get; init; }

    /// <summary>
    /// Whose sash this shows; unset for mine, the card with the chest and wearing buttons.
    /// </summary>
    public string? Whose { get; init; }

    private WiredTable? _wire;
    private int _drawn = -1;

    /// <summary>
    /// The live source: the paper redraws when <c>HonourVersion</c> moves, no more.
    /// </summary>
    public WiredTable? Wire
    {
        get => _wire;
        set
        {
            _wire = value;
            // Resetting the drawn version to -1 makes the next _Process rebuild the card from the
            // new source.
            _drawn = -1;
        }
    }

    [Signal]
    public delegate void ClosedEventHandler();

    private bool Mine => Whose is null;

    private SashSaid? Said => Whose is null ? Wire?.Sash : Wire?.TheirSash(Whose);

    private float W => Size.X;

    private float H => Size.Y;

    public override void _Ready()
    {
        GoBack.On(this, () => { EmitSignal(SignalName.Closed); return true; });
        MouseFilter = MouseFilterEnum.Stop;
        Resized += Build;
        Build();
    }

    public override void _Process(double delta)
    {
        if (Wire is { } wire && wire.HonourVersion != _drawn)
        {
            Build();
        }
    }

    private void Build()
    {
        // Resized can fire before the card enters the tree; _Ready calls Build again once it is
        // inside.
        if (!IsInsideTree())
        {
            return;
        }

        // QueueFree is deferred, so the old children stay until the frame ends while the new ones
        // are added beside them.
        foreach (var child in GetChildren())
        {
            ((Node)child).QueueFree();
        }

        // The version is recorded before drawing, so _Process rebuilds only after HonourVersion
        // moves again, not every frame.
        _drawn = Wire?.HonourVersion ?? -1;
        float h = H;
        string id = Badge;
        SashSaid? sash = Said;
        // A row whose Id is null, including a default one from FirstOrDefault, counts as no word
        // from the house.
        BadgeRow? said = sash?.Badges.FirstOrDefault(one => one.Id == id) is { Id: not null } row ? row : null;
        // Until the house's row arrives, the Step given at creation stands in for the reached
        // step.
        int reached = said?.Step ?? Step;
        bool mine = Mine;
        int small = Mathf.RoundToInt(h * 0.027f);

        Button dim = new();
        dim.Position = Kit.Whole(this, Size).Position;
        dim.Size = Kit.Whole(this, Size).Size;
        dim.FocusMode = FocusModeEnum.None;
        Pointer.Still(dim);
        StyleBoxFlat quiet = new() { BgColor = new Color(0f, 0f, 0f, 0.5f) };
        foreach (var bg in new[] { "normal", "hover", "pressed", "focus" })
        {
            dim.AddThemeStyleboxOverride(bg, quiet);
        }

        dim.Pressed += () => EmitSignal(SignalName.Closed);
        AddChild(dim);

        float span = Mathf.Min(W * 0.62f, h * 1.05f);
        Rect2 panel = new((W - span) / 2f, h * 0.10f, span, h * 0.80f);

        // the chest awaiting here, if the holder walked onto the badge's step
        int? waiting = sash?.ChestOn(id);

        // worn beside the name: the sash says so, or before it arrives the seals you wear
        bool worn = sash is null
            ? mine && Session.SealsWorn.Any(seal => seal.Item1 == id)
            : sash.IsWorn(id);

        string[] wears = sash?.Wears.Select(one => one.Id).ToArray() ?? System.Array.Empty<string>();
        int bold = Mathf.RoundToInt(h * 0.050f);
        string asking = Wire is null
            ? string.Empty
            : Wire.HungUp || Wire.Unreached
                ? "the house did not answer"
                : mine
                    ? "asking the house for your badges"
                    : "asking the house for their badges";

        Drawn paper = new()
        {
            Position = panel.Position,
            Size = panel.Size,
            MouseFilter = MouseFilterEnum.Stop,
            Paint = (on, size) =>
            {
                float width = size.X;
                Kit.DrawPanel(on, new Rect2(Vector2.Zero, size), h, 0.11f);
                float art = h * 0.12f;
                Vector2 center = new(width / 2f, h * 0.050f + art);
                BadgeArt.Draw(on, center, art, id, reached, said?.Value);
                float y = center.Y + art + bold * 1.15f;
                PatoqView.Write(on, Look.Title(bold), BadgeArt.Name(id), bold, Tiles.Cobalt, h * 0.05f, width - h * 0.10f, y, HorizontalAlignment.Center);
                y += small * 1.6f;
                PatoqView.Write(on, Look.Serif, BadgeArt.Counts(id), small, Tiles.Ink, h * 0.06f, width - h * 0.12f, y, HorizontalAlignment.Center);
                float ready = y + h * 0.115f;
                if (said is not { } one)
                {
                    PatoqView.Write(on, Look.Serif, Words.T(asking), small, Tiles.InkSoft, h * 0.06f, width - h * 0.12f, ready, HorizontalAlignment.Center);
                    return;
                }

                // With fewer than four thresholds the ladder falls back to 1..4, so steps[0..3]
                // below stays in range.
                long[] steps = one.Steps.Length >= 4 ? one.Steps : new long[] { 1, 2, 3, 4 };

                // the ladder: four rungs, laid out in the reading direction
                float r = h * 0.042f;
                float margin = r * 2.2f;
                const int LadderRungs = 4;
                float left = width * 0.11f + margin;
                float run = width * 0.89f - r - left;

                // The four rungs split the run into thirds: i = 0..3 gives left, left + run/3,
                // left + 2·run/3 and left + run, mirrored from the right edge when reading right
                // to left.
                float Pos(int i) => Words.Rtl ? width - left - run * i / 3f : left + run * i / 3f;

                float direction = Words.Rtl ? -1f : 1f;
                float bar0 = Pos(0) - direction * margin;
                // The clamp keeps progress in 0..4, so steps[progress] below is read only when
                // progress is under 4.
                int progress = Math.Clamp(one.Step, 0, LadderRungs);
                float barToX = Pos(LadderRungs - 1);
                bool done = progress >= LadderRungs;
                if (progress < LadderRungs)
                {
                    // mid-step the gold runs toward the next rung by the share of the way covered;
                    // with nothing covered past a reached rung it stops on that rung
                    long previous = progress == 0 ? 0 : steps[progress - 1];
                    long next = steps[progress];
                    // When the thresholds do not rise, share stays 0 and the division is never
                    // made.
                    float share = next > previous
                        ? Math.Clamp((float)(one.Value - previous) / (next - previous), 0f, 1f)
                        : 0f;
                    // From here on, done means sitting exactly on a reached rung with nothing
                    // covered past it; the leader line and dot are then left out.
                    done = progress > 0 && share <= 0f;
                    // The gold starts just past the last reached rung's edge, or at the bar's
                    // start when no rung is reached.
                    float floor = progress == 0 ? bar0 : Pos(progress - 1) + direction * r;
                    barToX = done
                        ? Pos(progress - 1)
                        : Mathf.Lerp(floor, Pos(progress) - direction * r, share);
                }

                float width_ = h * 0.006f;
                Color faint = Tiles.Gold;
                faint.A = 0.3f;
                // The faint remainder is drawn first and the gold over it, so the two meet cleanly
                // at barToX.
                on.DrawLine(new Vector2(barToX, ready), new Vector2(Pos(LadderRungs - 1), ready), faint, width_, true);
                on.DrawLine(new Vector2(bar0, ready), new Vector2(barToX, ready), Tiles.Gold, width_, true);
                for (int i = 0; i < 4; i++)
                {
                    Vector2 at = new(Pos(i), ready);
                    // Rung i is lit with its metal once Step passes i; otherwise it draws as
                    // unreached with 0.
                    BadgeArt.Draw(on, at, r, one.Id, one.Step > i ? i + 1 : 0);
                    PatoqView.Write(on, Look.Bold, Words.N(steps[i]), small, one.Step > i ? Tiles.Ink : Tiles.InkSoft, at.X - r * 1.5f, r * 3f, ready + r + small * 1.2f, HorizontalAlignment.Center);
                }

                if (progress < LadderRungs)
                {
                    // where you stand on it: a tag above the end of the gold with the value read off
                    string bText = mine ? Words.T("you: {0}", one.Value) : Words.N(one.Value);
                    int bSize = Mathf.RoundToInt(small * 0.85f);
                    float bLift = bSize * 1.5f;
                    float bw = Look.Bold.GetStringSize(bText, HorizontalAlignment.Left, -1, bSize).X + bLift;
                    float bh = bSize * 0.5f;
                    Vector2 bAt = new(barToX, ready - r - h * 0.007f);
                    float inset = h * 0.03f;
                    // The tag is kept inside the card's inset; the Max stops the upper bound
                    // falling below the lower when the tag is wider than the card.
                    Rect2 bTag = new(Mathf.Clamp(barToX - bw / 2f, inset, Mathf.Max(inset, width - inset - bw)), bAt.Y - bh - bLift, bw, bLift);
                    // the tag's small arm keeps a real foot even near either end of the line
                    float fold = bh * 0.75f;
                    // The arm's foot stays clear of the tag's rounded ends by half its height plus
                    // the fold, even when barToX lies beyond them.
                    float foot = Mathf.Clamp(barToX, bTag.Position.X + bLift / 2f + fold, bTag.End.X - bLift / 2f - fold);
                    if (!done)
                    {
                        float leader = h * 0.009f;
                        on.DrawLine(bAt, new Vector2(barToX, ready), Kit.Navy, Mathf.Max(1.5f, h * 0.0028f), true);
                        on.DrawCircle(new Vector2(barToX, ready), leader, Kit.Navy, true, -1f, true);
                    }

                    StyleBoxFlat bRound = new() { BgColor = Kit.Navy, AntiAliasing = true };
                    bRound.SetCornerRadiusAll(Mathf.RoundToInt(bTag.Size.Y / 2f));
                    on.DrawStyleBox(bRound, bTag);
                    on.DrawColoredPolygon(new[] { new Vector2(foot - fold, bTag.End.Y - 1f), new Vector2(foot + fold, bTag.End.Y - 1f), bAt }, Kit.Navy);
                    on.DrawString(Look.Bold, new Vector2(bTag.Position.X, bTag.Position.Y + bTag.Size.Y * 0.5f + bSize * 0.36f), bText, HorizontalAlignment.Center, bTag.Size.X, bSize, Kit.OnNavy);
                }
                else
                {
                    // With every rung reached there is no next step to run toward, so the value is
                    // written under the ladder instead of on a tag.
                    PatoqView.Write(on, Look.Serif, Words.T("counted on: {0}", one.Value), small, Tiles.Cobalt, 0f, width, ready + r + small * 2.6f, HorizontalAlignment.Center);
                }

                if (one.Capped && progress >= LadderRungs)
                {
                    PatoqView.Write(on, Look.Serif, Words.T("all of them"), small, Tiles.InkSoft, 0f, width, ready + r + small * 3.9f, HorizontalAlignment.Center);
                }
            },
        };
        AddChild(paper);

        Button close = new()
        {
            Text = Words.T("close"),
            Flat = true,
            // keyboard focus must not light a ghost ring behind the cursor
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        close.AddThemeFontOverride("font", Look.Serif);
        close.AddThemeFontSizeOverride("font_size", small);
        close.AddThemeColorOverride("font_color", Tiles.Cobalt);
        close.Size = new Vector2(h * 0.14f, h * 0.05f);
        close.Position = new Vector2(Words.Rtl ? panel.Position.X + h * 0.08f : panel.End.X - h * 0.22f, panel.Position.Y + h * 0.025f);
        close.Pressed += () => EmitSignal(SignalName.Closed);
        AddChild(close);

        // the house's word on trouble, or that the chest already asked for waits at the door
        string? hungUp = Wire?.HonourTrouble;
        bool trouble = hungUp?.Length > 0;
        // A chest counts as asked only when one waits on a rung and this session already sent that
        // same (badge, rung) pair.
        bool asked = mine && waiting is { } rung && Session.BadgeChestsAsked.Contains((id, rung));
        // Trouble from the house outranks the waiting-chest note.
        string? warning = trouble ? Words.T(Wire!.HonourTrouble!) : asked ? Words.T("the chest waits for you at the door") : null;
        if (warning is not null)
        {
            AddChild(Look.Text(warning, new Rect2(panel.Position.X + h * 0.09f, panel.End.Y - h * 0.06f, panel.Size.X - h * 0.18f, h * 0.04f), Mathf.RoundToInt(small * 0.9f), trouble ? Tiles.RedInk : Tiles.Cobalt, HorizontalAlignment.Center));
        }

        List<Button> more = new();

        // the chest awaiting here: once asked for, the button stands quiet so it does not fire twice
        if (mine && waiting is { } step)
        {
            // After the request is sent the button is not rebuilt, so one chest cannot be asked
            // for twice.
            if (!asked)
            {
                Button take = Pill("Take the chest", new Vector2(h * 0.34f, Kit.Tall(h)), true);
                take.Pressed += () => Wire?.AskBadgeChest(id, step);
                more.Add(take);
            }
        }

        // wearing: any reached badge of yours not yet worn, up to three worn at once
        bool full = mine && said?.Step > 0 && !worn && wears.Length >= 3;
        if (mine && said?.Step > 0 && !worn && !full)
        {
            // Wearing is the main button only when no unasked chest competes for that place.
            Button wear = Pill("Wear beside my name", new Vector2(h * 0.38f, Kit.Tall(h)), waiting is null || asked);
            // The full new list is sent: the current wears with this badge added at the end.
            wear.Pressed += () => Wire?.Wear(wears.Append(id).ToArray());
            more.Add(wear);
        }

        // Taking a badge off is offered only while more than one is worn, so the last worn badge
        // stays on.
        if (mine && worn && wears.Length > 1)
        {
            Button put = Pill("Take it off", new Vector2(h * 0.30f, Kit.Tall(h)), false);
            put.Pressed += () => Wire?.Wear(wears.Where(one => one != id).ToArray());
            more.Add(put);
        }

        if (more.Count is 0)
        {
            // Precedence when there are no buttons: full sash, then worn, then the reached metal,
            // then not reached.
            string current = full
                ? Words.T("you wear three badges: take one off to wear this one")
                : worn ? Words.T(mine ? "worn beside your name" : "worn beside their name") : reached > 0 ? BadgeArt.Metal(reached) : Words.T("not reached yet");
            AddChild(Look.Text(current, new Rect2(panel.Position.X, panel.End.Y - h * 0.13f, panel.Size.X, h * 0.06f), small, Tiles.InkSoft, HorizontalAlignment.Center));
        }
        else
        {
            // centered on the card, laid out in the reading direction
            float width = more.Sum(one => one.Size.X) + h * 0.03f * (more.Count - 1);
            float x = panel.Position.X + (panel.Size.X - width) / 2f;
            if (Words.Rtl)
            {
                // Reversing puts the first added button on the right when reading right to left.
                more.Reverse();
            }

            foreach (Button button in more)
            {
                button.Position = new Vector2(x, panel.End.Y - h * 0.13f);
                x += button.Size.X + h * 0.03f;
                AddChild(button);
            }
        }
    }

    private Button Pill(string text, Vector2 size, bool main)
    {
        // Pills use their own text size, slightly larger than the card's small text at 0.027.
        int small = Mathf.RoundToInt(H * 0.028f);
        // The pill widens to fit its translated text plus padding of 1.3 times its height, and
        // never shrinks below the size asked for.
        float fitted = Look.Bold.GetStringSize(Words.T(text), HorizontalAlignment.Left, -1, small).X + (size.Y * 1.3f);
        Button button = Kit.Button(text, new Vector2(Mathf.Max(size.X, fitted), size.Y), small, main ? Kit.Kind.Main : Kit.Kind.Plain);
        button.MouseDefaultCursorShape = CursorShape.PointingHand;
        return button;
    }
}
