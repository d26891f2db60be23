/*
 * Animates a Pasur take. An optional sweep flourish plays first. Then each taken card in order
 * pulls the growing stack onto its own spot, hops, is marked won and may play a landing flourish,
 * with awaited delays setting the pace.
 */
using Godot;
using Quamevel.Pasur.Core;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Quamevel.Hokm;

public partial class PasurView : Control
{
    // The played card sweeps over what it takes, gathering each taken card
    // into the stack in turn, the newest on top.
    async Task Pick(bool sur, Pasur.Core.Move move, CardSlot card, string family, List<CardSlot> taken, bool full)
    {
        var centre = _layout.TableCentre;
        var axes = _layout.TableAxes;
        var size = new Vector2(_layout.Width, _layout.Height);
        var surred = sur ? 1 : 0;
        // Derives the flourish seed, e.g. ordinal 5 with _takes 2 gives 5*131+2*7+1 = 670; later
        // flourishes add offsets to it.
        var seed = (ulong)(move.Card.Ordinal * 131 + _takes * 7 + 1);
        var from = Lying(card);
        Flourish sweep = null;
        if (family != null)
            sweep = Flourish.Play(_ground, _top, family, Moment.Sweep, from, from, centre, axes, size, surred, 0,
                seed + 17, false, null, taken.Select(Lying).ToArray(), 0, true, false, false, 0f, 0f, null, null);
        if (sweep != null)
            await Seconds(full ? System.Math.Min(0.7, sweep.Length * 0.5) : 0.3);
        sweep?.Let(0, 0.15);

        var stack = new List<CardSlot> { card };
        card.ZIndex = 22;
        Flourish landing = null;
        var last = from;
        for (int i = 0; i < taken.Count; i++)
        {
            var next = taken[i];
            next.ZIndex = 23 + i;
            var at = next.Position;
            for (int j = 0; j < stack.Count; j++)
            {
                // Deeper cards (larger j) sit further up and left, 3% of width and 2.5% of height
                // per step, so the pile fans out behind the incoming card.
                var offset = new Vector2((j + 1) * FloorSize.X * 0.03f, (j + 1) * FloorSize.Y * 0.025f);
                stack[j].GlideTo(at - offset, 0f, 0.18, true);
                stack[j].CreateTween().TweenProperty(stack[j], "scale", next.Scale, 0.18);
            }
            landing?.Let(0, 0.15);
            await Seconds(0.18);
            Sound.Play("play", 0f);
            next.Hop(0.24, 0, 0.5f, 1f);
            next.Won = true;
            next.Repaint();
            var rect = Lying(next);
            landing = full
                ? Flourish.Play(_ground, _top, family, Moment.Take, rect, last, centre, axes, size, surred, 0,
                    seed + 34 + (ulong)i, false, null, new[] { rect }, 0, true, true, false, next.Rotation, 0f, move.Taken[i], null)
                : null;
            last = rect;
            // Front insertion gives the newest card the smallest offset on the next pass.
            stack.Insert(0, next);
            bool final = i == taken.Count - 1;
            // The last card waits longest, up to 1.1 seconds.
            await Seconds(landing == null ? 0.08
                : final ? System.Math.Min(1.1, landing.Length * 0.8)
                : System.Math.Min(0.3, landing.Length * 0.35));
        }
        landing?.Let(0, 0.2);
        if (taken.Count == 0) await Seconds(0.2);
    }
}
