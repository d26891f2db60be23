/*
 * Turns pointer input on the table into card inquiries: a left press held still enlarges a face-up
 * card, and a longer hold or a right click opens a CardPage for the card under the pointer. Input
 * records where and when a left press began, and Tick measures the time held since then to choose
 * between the two. Hit-testing walks the given layer nodes for the topmost visible slot. The pile
 * predicate keeps slots out of both enlarging and pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// Asking about a card on the table: a held press shows a face-up card
/// large for a moment, a longer hold or a right click opens its page.
/// </summary>
public sealed class CardAsk
{
    /// <summary>How far the pointer may drift before a hold stops counting.</summary>
    private const float Still = 12f;

    private readonly Control _table;
    private readonly Node[] _layers;
    private readonly Func<CardSlot, bool> _pile;
    private bool _holding;
    private Vector2 _holdAt;
    private ulong _holdSince;
    /// <summary>
    /// The slot currently shown large, so it can be shrunk again on release or drift.
    /// </summary>
    private CardSlot? _shown;

    public CardAsk(Control table, Func<CardSlot, bool> pile, params Node[] layers)
    {
        _table = table;
        _pile = pile;
        _layers = layers;
    }

    /// <summary>Whether the current hold already opened a page.</summary>
    public bool Spent { get; private set; }

    public void Input(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } press:
                // A release also shrinks any enlarged card; the start time is reset either way,
                // but only a press's time is later read.
                _holding = press.Pressed;
                if (press.Pressed)
                {
                    Spent = false;
                }
                else
                {
                    LetGo();
                }

                _holdAt = press.Position;
                _holdSince = Time.GetTicksMsec();
                break;

            case InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true } click:
                if (Ask(click.Position))
                {
                    _table.GetViewport().SetInputAsHandled();
                }

                break;

            // Drifting more than Still pixels cancels the hold, so a drag never opens a page.
            case InputEventMouseMotion motion when _holding && motion.Position.DistanceTo(_holdAt) > Still:
                _holding = false;
                LetGo();
                break;
        }
    }

    public void Tick()
    {
        if (!_holding)
        {
            return;
        }

        var held = Time.GetTicksMsec() - _holdSince;
        // Under 450 ms nothing happens; from 450 to 1200 ms an eligible card is enlarged; after
        // that the page opens.
        if (held < 450)
        {
            return;
        }

        if (held < 1200)
        {
            // Once a card is shown, the same slot is kept even if another now lies on top.
            var slot = _shown ?? At(_holdAt);
            if (slot is not null && slot.InMyHand)
            {
                return;
            }

            // A slot that can't be enlarged (face-down, on the floor or a pile) falls through and
            // asks for its page already at 450 ms.
            if (slot is not null && !slot.FaceDown && !slot.OnTheFloor && !_pile(slot))
            {
                if (_shown is null)
                {
                    _shown = slot;
                    slot.ShowLarge(true);
                }

                return;
            }
        }

        // A card in my hand never opens a page by holding; _holding stays set, so this repeats
        // each tick until release.
        if (At(_holdAt) is { InMyHand: true })
        {
            return;
        }

        // Clearing _holding first means one hold opens at most one page; Spent tells the caller it
        // did.
        _holding = false;
        if (Ask(_holdAt))
        {
            Spent = true;
        }
    }

    private void LetGo()
    {
        // The enlarged slot may have been freed while held.
        if (_shown is not null && GodotObject.IsInstanceValid(_shown))
        {
            _shown.ShowLarge(false);
        }

        _shown = null;
    }

    /// <summary>The topmost visible card under a point, or none.</summary>
    public CardSlot? At(Vector2 point)
    {
        CardSlot? best = null;
        foreach (var slot in _layers.SelectMany(Slots))
        {
            // Hidden or mostly faded slots don't count as hit.
            if (!slot.IsVisibleInTree() || slot.Modulate.A < 0.5f)
            {
                continue;
            }

            // Mapping the point into the slot's own space hit-tests rotated or scaled cards by
            // their real shape.
            var local = slot.GetGlobalTransform().AffineInverse() * point;
            if (new Rect2(Vector2.Zero, slot.Size).HasPoint(local)
                && (best is null || slot.ZIndex >= best.ZIndex))
            {
                best = slot;
            }
        }

        return best;
    }

    /// <summary>Open the page of the card under a point; false when there is nothing to open.</summary>
    public bool Ask(Vector2 point)
    {
        // No page opens while Tiles.On is false or while a page is already open.
        if (!Tiles.On || _table.GetChildren().OfType<CardPage>().Any())
        {
            return false;
        }

        var slot = At(point);
        if (slot is null || _pile(slot))
        {
            return false;
        }

        // A face-down card asks about the back on the table and passes no card to the page.
        var entry = slot.FaceDown ? CardLore.BackOf(Backs.OnTheTable, Backs.OnTheTableNo) : CardLore.For(slot.Card);
        if (entry is null)
        {
            return false;
        }

        var card = slot.FaceDown ? default(Quamevel.Cards.Card?) : slot.Card;
        _table.AddChild(new CardPage(card, entry, null, 0) { ZIndex = 40 });
        return true;
    }

    private static IEnumerable<CardSlot> Slots(Node under)
    {
        // Depth-first: each slot comes before the slots nested under it.
        foreach (var child in under.GetChildren())
        {
            if (child is CardSlot slot)
            {
                yield return slot;
            }

            foreach (var inner in Slots(child))
            {
                yield return inner;
            }
        }
    }
}
