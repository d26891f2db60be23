/*
 * Drawing helpers, panel toggles and screen-area collection for the table view. DrawRingOn and
 * DrawSign paint the trump ring and the centre plaque onto a given canvas. The phrase panel and
 * the tray are kept from being open together, and closing or bypassing the tray clears the armed
 * item. BarChildren walks the node tree and passes each visible plate, button or score sheet to
 * BarControl, which adds its screen-space box to _barred.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Console = System.Console;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;
using Quamevel.Cards;
using Quamevel.HaftKhabis.Bots;
using Quamevel.HaftKhabis.Core;
using Quamevel.HaftKhabis.Net;
using Quamevel.Shelem.Bots;
using Quamevel.Shelem.Core;
using Quamevel.Shelem.Net;
using Quamevel.Pasur.Core;
using Quamevel.Pasur.Net;
using Quamevel.Pasur.Bots;

namespace Quamevel.Hokm;

public partial class TableView : Control
{
    /// <summary>
    /// A worth of 2 sets only the first flag, a worth of 3 or more sets both, and a worth of 1 sets
    /// neither.
    /// </summary>
    internal static RoundPlayed PlayedRound(Team winner, Suit suit, int tricks, int loser, int worth = 1) => new(new Core.HandResult(winner, default, tricks, loser, worth > 1, worth > 2, worth), (Suit?)suit, default);

    /// <summary>Draws the trump-ring medallion onto <paramref name="canvas"/>, tilted with the
    /// seated layout when there is one.</summary>
    private void DrawRingOn(CanvasItem canvas, Vector2 size)
    {
        // The ring's position is added before tilting and subtracted after, so the layout tilts
        // points in table space while the result stays relative to the ring. The tilt is null when
        // the layout is not seated.
        Func<Vector2, Vector2>? tilt = TableLayout.Seated ? point => _layout.Tilt(point + _ring.Position) - _ring.Position : null;
        Tables.DrawRing(canvas, _dressed, new Rect2(Vector2.Zero, size), onCard: tilt, readable: true, existing: Tables.NoOnTheTable(_dressed));
    }

    private IEnumerable<CardSlot> CardSlots() => _cards.GetChildren(false).OfType<CardSlot>();

    private TableLayout CurrentLayout() => _layout;

    /// <summary>Draws the centre sign: a rounded plaque carrying <see cref="SignLine"/>, with the
    /// naras mark beside it when one is offered.</summary>
    private void DrawSign(CanvasItem on, Vector2 size)
    {
        Texture2D? naras = _source.View.NarasOffered ? Tiles.NarasSign() : null;
        var jewel = size.Y * SignJewel;
        // With a mark, the plate is half a jewel narrower and the jewel overlaps its leading end.
        // For a 200-wide sign with a 40 jewel, the plate spans 20 to 200, or 0 to 180 in
        // right-to-left text.
        var plate = naras == null
            ? new Rect2(Vector2.Zero, size)
            : new Rect2(new Vector2(Words.Rtl ? 0f : jewel * 0.5f, 0f), new Vector2(size.X - jewel * 0.5f, size.Y));
        var box = new StyleBoxFlat { BgColor = Tiles.Plaque, BorderColor = Tiles.Cobalt, AntiAliasing = true };
        box.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(size.Y * 0.07f)));
        // A radius of half the height makes rounded pill ends.
        box.SetCornerRadiusAll(Mathf.RoundToInt(size.Y * 0.5f));
        on.DrawStyleBox(box, plate);
        // The text area leaves out the half of the jewel that lies over the plate.
        var width = plate.Size.X - (naras == null ? 0f : jewel * 0.5f);
        var left = naras == null || Words.Rtl ? plate.Position.X : plate.Position.X + jewel * 0.5f;
        var fontSize = Mathf.RoundToInt(size.Y * SignWords);
        // The baseline drops 0.34 of the font size below the middle so the text sits visually
        // centred.
        on.DrawString(Look.Bold, new Vector2(left, size.Y * 0.5f + fontSize * 0.34f), SignLine, HorizontalAlignment.Center, width, fontSize, Tiles.Ink);
        if (naras != null)
        {
            var centre = new Vector2(Words.Rtl ? size.X - jewel * 0.5f : jewel * 0.5f, size.Y * 0.5f);
            on.DrawTextureRect(naras, new Rect2(centre - new Vector2(jewel, jewel) / 2f, new Vector2(jewel, jewel)), false);
        }
    }

    private void TogglePhrases()
    {
        // Opening the phrase panel also closes and disarms the tray.
        _phrases.Hold(_source.Sayings);
        _phrases.Visible = !_phrases.Visible;
        _tray.Visible = false;
        _tray.Disarm();
        _armed = null;
    }

    private void ToggleTray()
    {
        _tray.Visible = !_tray.Visible;
        _phrases.Visible = false;
        // Only closing the tray clears the armed item, and opening it keeps any armed item.
        if (!_tray.Visible)
        {
            _tray.Disarm();
            _armed = null;
        }
    }

    private void OnSortPressed()
    {
        // While _sortHeld is set, one press only clears the flag and does not sort.
        if (_sortHeld)
        {
            _sortHeld = false;
            return;
        }
        SortHand();
    }

    private void PressExit()
    {
        // Emitting Pressed runs the exit button's handlers just as a click would.
        _exit.EmitSignal(BaseButton.SignalName.Pressed);
    }

    private void Arm(string thing)
    {
        _armed = thing;
    }

    private void SayPhrase(string token)
    {
        _source.Say(token);
        _phrases.Visible = false;
    }

    /// <summary>Walks the visible children of <paramref name="from"/>, barring each plate, button and
    /// score sheet it finds and descending into everything else.</summary>
    private void BarChildren(Node from, ref Barring reach)
    {
        foreach (var child in from.GetChildren(false))
        {
            if (child == _cards) continue;
            // A hidden item is skipped together with its whole subtree.
            if (child is CanvasItem piece && !piece.Visible) continue;
            var control = child is SeatPlate or BaseButton or ScoreSheet or HokmPlate;
            // The walk does not descend into a control that has been barred.
            if (control) BarControl((Control)child, ref reach);
            else BarChildren(child, ref reach);
        }
    }

    /// <summary>Adds the on-screen box of <paramref name="thing"/> to <see cref="_barred"/>, unless it
    /// is gone, hidden, empty or larger than the reach allows.</summary>
    private void BarControl(Control thing, ref Barring reach)
    {
        if (!IsInstanceValid(thing) || thing.IsQueuedForDeletion() || !thing.IsVisibleInTree()) return;
        // Maps the control's local space into the space that reach.into targets.
        var into = reach.into * thing.GetGlobalTransform();
        // Growing the box through all four corners gives an axis-aligned bound even for a rotated
        // control.
        var box = new Rect2(into * Vector2.Zero, Vector2.Zero);
        box = box.Expand(into * new Vector2(thing.Size.X, 0f));
        box = box.Expand(into * thing.Size);
        box = box.Expand(into * new Vector2(0f, thing.Size.Y));
        if (thing is SeatPlate) box = _layout.PlateDrawn(box);
        // Empty boxes and boxes whose area exceeds reach.most are dropped.
        if (box.Size.X <= 0f || box.Size.Y <= 0f || box.Size.X * box.Size.Y > reach.most) return;
        _barred.Add(box);
    }
}
