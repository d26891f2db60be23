using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Hokm.Net;
using Godot;

namespace Quamevel.Hokm;

public sealed partial class WiredTable : ICallingOff, IHandingOver, ITableSource, ITeaAsking {
    public sealed partial record ErasingLetter {
        public void Deconstruct(out string Shown, out int Digits, out int Minutes) {
            Shown = this.Shown;
            Digits = this.Digits;
            Minutes = this.Minutes;
        }
    }

    public sealed record NightTable(IReadOnlyList<NightRow> Rows, DateTime Closes);

    public sealed record RoundDraw(int Round, IReadOnlyList<Bench> Tables);

    public sealed record Bracket(BracketHead Head, IReadOnlyList<Knot> Knots) {
        /// <summary> The knot at the given round and number; null when the bracket holds none such.</summary>
        public Knot? At(int round, int number) {
            // Returns the first match when several knots share a round and number.
            foreach (Knot knot in Knots) {
                if (knot.Round == round && knot.Number == number) {
                    return knot;
                }
            }
            return null;
        }
    }
}

public static class BackPage {
    /// <summary> Slack -- how far a finger may wander off a held tile before the hold is conceded (scrolling), for a touch still is not a single pixel</summary>
    public const float Slack = 12f;

    /// <summary>
    /// A hold on the tile opens the back's written page; a scroll lets go of the hold.
    /// </summary>
    public static void On(Control tile, string back, int no = 0) {
        // An ignoring tile would never raise GuiInput, so the asker would hear nothing.
        if (tile.MouseFilter == Control.MouseFilterEnum.Ignore) {
            tile.MouseFilter = Control.MouseFilterEnum.Pass;
            // a tile built to be watched says nothing of being held — taking the press is fine
        }
        tile.AddChild(new BackAsker(tile, back, no));
    }

    /// <summary>
    /// As the back's page, but the hold runs the given opener instead.
    /// </summary>
    public static void On(Control tile, Action open) {
        if (tile.MouseFilter == Control.MouseFilterEnum.Ignore) {
            tile.MouseFilter = Control.MouseFilterEnum.Pass;
            // a tile built to be watched says nothing of being held — taking the press is fine
        }
        tile.AddChild(new BackAsker(tile, open));
    }

    /// <summary>
    /// Opens the back's page on the topmost control above the node, unless a card page is already open there.
    /// </summary>
    public static void Open(Node from, string back, int no = 0) {
        Node top = from;
        // Climbs only through Control parents, so the page lands on the highest Control ancestor,
        // not the viewport or a non-Control node.
        while (top.GetParent() is Control up) {
            top = up;
        }
        // At most one card page is opened per top control; a second hold while one is open does
        // nothing.
        if (top.GetChildren().OfType<CardPage>().Any()) {
            return;
        }
        top.AddChild(CardPage.OfBack(back, 100, no));
    }
}

/// <summary>
/// Sits on a tile and opens the back's page when the tile is held, or at once on a right click.
/// </summary>
public partial class BackAsker : Node {
    private readonly Control _tile = default!;
    private readonly string _back = "banner";
    private readonly int _no;

    /// <summary>
    /// The opener in place of the back's page; null opens the back's page.
    /// </summary>
    private readonly Action? _open;

    private bool _holding;

    private Vector2 _heldAt;

    private ulong _since;

    public BackAsker() {
    }

    public BackAsker(Control tile, string back, int no = 0) {
        _tile = tile;
        _back = back;
        _no = no;
    }

    public BackAsker(Control tile, Action open) {
        _tile = tile;
        _open = open;
    }

    /// <summary> Runs the opener, or else opens the back's page.</summary>
    private void Opens() => (_open ?? (() => BackPage.Open(_tile, _back, _no)))();

    /// <summary>
    /// The handler is never removed, so it stays attached as long as the tile keeps raising
    /// GuiInput.
    /// </summary>
    public override void _Ready() => _tile.GuiInput += Heard;

    /// <summary> A left press starts the hold, a right press opens at once; wandering too far lets go of the hold.</summary>
    private void Heard(InputEvent @event) {
        if (@event is InputEventMouseButton button) {
            if (button.ButtonIndex == MouseButton.Left) {
                // Release also lands here and clears the hold, so a short tap never opens
                // anything.
                _holding = button.Pressed;
                _heldAt = button.GlobalPosition;
                _since = Time.GetTicksMsec();
                return;
            }
            // Only a right press opens; a right release and every other button are left to pass on
            // to the tile.
            if (button.ButtonIndex != MouseButton.Right || !button.Pressed) {
                return;
            }
            _holding = false;
            Opens();
            // Accepting the right press keeps it from reaching the controls behind the tile.
            _tile.AcceptEvent();
            return;
        }
        // Uses a literal 12 rather than BackPage.Slack, so changing one leaves the other as it
        // was; only motion during a hold can cancel it.
        if (_holding && @event is InputEventMouseMotion motion && motion.GlobalPosition.DistanceTo(_heldAt) > 12f) {
            _holding = false;
        }
    }

    public override void _Process(double delta) {
        // A hold opens only once the left button has stayed down and within reach for 450 ms;
        // _since is reset on every left press or release.
        if (!_holding || Time.GetTicksMsec() - _since < 450) {
            return;
        }
        _holding = false;
        // a held button is disabled and enabled again, so the release does not also click it
        if (_tile is BaseButton button && !button.Disabled) {
            button.Disabled = true;
            button.Disabled = false;
        }
        Opens();
    }
}
