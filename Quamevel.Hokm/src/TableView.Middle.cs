/*
 * Builds the hokm chooser, the partner's-middle panel and the waiting panel, and keeps the
 * partner's middle card on the table in step with the source's SeatView. Refresh is the driver: it
 * builds the layout, places the chrome, runs the middle, early and run syncs and the card
 * rebuilds, then updates plates and chrome. The middle card moves through _middleState from None
 * to Lying, then to Going or InTheFan, and back to None through ForgetTheMiddle. _dealNumber
 * stamps one-shot announcements and is captured by tween callbacks. ForgetTheDeal bumps it, so
 * callbacks left over from an earlier deal do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;

namespace Quamevel.Hokm;

public partial class TableView : Control
{
    /// <summary>
    /// Every size and position in the chooser is a fraction of its height, so it scales with
    /// _layout.Chooser. It also records the short and tall sizes and the no-hokm rise, which
    /// PlaceChrome uses later to grow the panel.
    /// </summary>
    private Control BuildTileChooser()
    {
        Vector2 chooserSize = _layout.Chooser;
        float chooserHeight = chooserSize.Y;
        Drawn c = new()
        {
            Size = chooserSize,
            Visible = false,
            MouseFilter = MouseFilterEnum.Stop,
        };
        c.Paint = (on, size) => Kit.DrawPanel(on, new Rect2(Vector2.Zero, size), _layout.Height, 0.11f);
        c.AddChild(Look.Text("name the hokm", new Rect2(0, chooserHeight * 0.130f, chooserSize.X, chooserHeight * 0.160f),
            Mathf.RoundToInt(chooserHeight * 0.130f), Tiles.Ink, HorizontalAlignment.Center));
        c.AddChild(Look.Text("you are hakem this round. these are your first five.", new Rect2(0, chooserHeight * 0.30f, chooserSize.X, chooserHeight * 0.10f),
            Mathf.RoundToInt(chooserHeight * 0.065f), Tiles.InkSoft, HorizontalAlignment.Center));
        Suit[] suits = [Suit.Spades, Suit.Hearts, Suit.Diamonds, Suit.Clubs];
        float tile = chooserHeight * 0.36f, gap = tile * 0.18f;
        // Centres the four tiles. With height 200 and width 400, tile is 72 and gap is 12.96, so
        // the row spans 4*72 + 3*12.96 = 326.88 and left is (400 - 326.88) / 2 = 36.56.
        float left = (chooserSize.X - suits.Length * tile - (suits.Length - 1) * gap) / 2;
        for (int i = 0; i < suits.Length; i++)
        {
            Suit suit = suits[i];
            SuitTile pick = new()
            {
                Suit = suit,
                OnTiles = true,
                Position = new Vector2(left + i * (tile + gap), chooserHeight * 0.46f),
                Size = new Vector2(tile, tile),
            };
            // suit is declared inside the loop body, so each lambda captures its own copy and each
            // tile names its own suit.
            pick.Pressed += () => _source.NameHokm(suit);
            c.AddChild(pick);
        }
        _chooserShort = chooserSize;
        // The tall size adds 20% height for the middle-call button: it starts at 0.90h and is
        // 0.20h high, so it ends at 1.10h, inside the 1.20h panel.
        _chooserTall = new Vector2(chooserSize.X, chooserHeight * 1.20f);
        Vector2 callSize = new(chooserHeight * 0.96f, chooserHeight * 0.20f);
        _middleCall = Kit.Button("partner's middle", callSize, Mathf.RoundToInt(chooserHeight * 0.075f), Kit.Kind.Main);
        _middleCall.Position = new Vector2((chooserSize.X - callSize.X) / 2, chooserHeight * 0.90f);
        _middleCall.Visible = false;
        _middleCall.Pressed += () => _source.CallMiddle();
        c.AddChild(_middleCall);
        // This is the extra height PlaceChrome adds when no-hokm calls are offered; PlaceChrome
        // also sets the row's vertical position.
        _noHokmRise = chooserHeight * 0.36f;
        _noHokmRow = new Control { Size = new Vector2(chooserSize.X, _noHokmRise), Visible = false };
        Vector2 naringSize = new(chooserSize.X * 0.295f, chooserHeight * 0.17f);
        // The spacing fits three buttons with four equal gaps. At width 400 each button is 118 and
        // rowGap is (400 - 354) / 4 = 11.5.
        float rowGap = (chooserSize.X - 3 * naringSize.X) / 4;
        for (int i = 0; i < Calls.NoHokm.Count; i++)
        {
            Call call = Calls.NoHokm[i];
            Button pick = Kit.Button(HokmPlate.NameOf(call), naringSize, Mathf.RoundToInt(chooserHeight * 0.070f), Kit.Kind.Plain);
            Jewelled(pick, call, naringSize.Y * 0.6f);
            // Right-to-left text mirrors the row.
            int at = Words.Rtl ? Calls.NoHokm.Count - 1 - i : i;
            // With three calls, slot 2 lands at 11.5 + 2 * 129.5 = 270.5 and ends at 388.5, which
            // leaves the same 11.5 margin on the right.
            pick.Position = new Vector2(rowGap + at * (naringSize.X + rowGap), 0);
            pick.Pressed += () => _source.CallNoHokm(call);
            _noHokmRow.AddChild(pick);
        }
        // The rule text sits under the buttons at 0.17h + 0.02h and is 0.09h tall, so it ends at
        // 0.28h, inside the row's 0.36h height.
        Label rule = Look.Text("no hokm: saras ace high, naras two high, tak naras ace then two", new Rect2(chooserSize.X * 0.04f, naringSize.Y + chooserHeight * 0.02f, chooserSize.X * 0.92f, chooserHeight * 0.090f), Mathf.RoundToInt(chooserHeight * 0.052f), Tiles.InkSoft, HorizontalAlignment.Center);
        _noHokmRow.AddChild(rule);
        c.AddChild(_noHokmRow);
        return c;
    }

    /// <summary>
    /// The panel is at least 360 wide and card height + 124 tall. The title is at 16, the card at
    /// 58 and the line at card.Y + 66 with height 50, so content ends at card.Y + 116. It ignores
    /// the mouse so it never blocks clicks on the table under it.
    /// </summary>
    private Control BuildMiddle()
    {
        Vector2 card = _layout.Card;
        float width = Mathf.Max(card.X * 2.8f, 360f);
        Vector2 size = new(width, card.Y + 124f);
        Drawn p = new()
        {
            Size = size,
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        p.Paint = (on, s) =>
        {
            // The tile style draws its own panel; the other style draws the plate style box.
            if (TableLayout.Tiles)
            {
                Tiles.DrawPanel(on, s);
                return;
            }
            on.DrawStyleBox(Look.Plate(), new Rect2(Vector2.Zero, s));
        };
        Color ink = TableLayout.Tiles ? Tiles.Ink : Look.GoldBright;
        Color said = TableLayout.Tiles ? Tiles.InkSoft : Look.BoneDim;
        p.AddChild(Look.Text("partner's middle", new Rect2(0, 16, width, 34), 26, ink, HorizontalAlignment.Center));
        _middleCard = new CardSlot { Size = card, Position = new Vector2((width - card.X) / 2, 58), MouseFilter = MouseFilterEnum.Ignore };
        p.AddChild(_middleCard);
        _middleLine = Look.Text(string.Empty, new Rect2(16, 66 + card.Y, width - 32, 50), 17, said, HorizontalAlignment.Center);
        p.AddChild(_middleLine);
        return p;
    }

    /// <summary>
    /// Announces the middle once per deal from the hakem's plate. The deal is stamped before the
    /// Played check, so if any card has already been played the announcement for that deal is
    /// dropped, not put off.
    /// </summary>
    private void SayMiddle(SeatView view)
    {
        if (view.Middle is null || _middleSaid == _dealNumber)
            return;
        _middleSaid = _dealNumber;
        if (view.Played.Count > 0)
            return;
        // The plate slot may be empty or hold a freed node; IsInstanceValid covers the freed case.
        SeatPlate hakemPlate = _plates[(int)view.Hakem];
        if (hakemPlate is not null && GodotObject.IsInstanceValid(hakemPlate))
            hakemPlate.Say(Words.T("partner's middle"), 3.2);
    }

    private void ShowMiddle(SeatView view)
    {
        // Used only in the non-tile style, shown at most once per deal through the _middleDeal
        // stamp.
        if (view.Middle is not Card middle || _middleDeal == _dealNumber)
            return;
        _middleDeal = _dealNumber;
        if (view.Played.Count > 0)
            return;
        Seat partner = Seats.Partner(view.Hakem);
        _middleCard!.Card = middle;
        _middleCard.QueueRedraw();
        _middleLine.Text = partner == view.Me
            ? Words.T("the third card you were dealt: its suit is hokm")
            : Words.T("the third card {0} was dealt: its suit is hokm", _source.NameOf(partner) ?? string.Empty);
        _middleUntil = _clock + 3;
        _middle.Visible = true;
        Sound.Play("hokm");
        // The callback compares this captured deal with _middleDeal, so a showing from a newer
        // deal is not hidden by an older timer.
        int shown = _dealNumber;
        Tween away = _middle.CreateTween();
        away.TweenInterval(3);
        // Hidden after three seconds, unless a later deal has shown it again.
        away.TweenCallback(Callable.From(() =>
        {
            if (_middleDeal == shown)
                _middle.Visible = false;
        }));
    }

    /// <summary>
    /// The partner's card, lying at its trick place: dealt in when it has just
    /// been dealt, otherwise put there straight away.
    /// </summary>
    private void LayMiddle(Card card, SeatView view, bool dealt)
    {
        // Frees any earlier slot, so only one middle card lies on the table at a time.
        _middleSlot?.QueueFree();
        int place = TableLayout.PlaceFromMe(Seats.Partner(view.Hakem), view.Me, view.Direction);
        Rect2 at = _layout.TrickCard(place);
        CardSlot slot = new()
        {
            Card = card,
            Size = at.Size,
            PivotOffset = at.Size / 2,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _cards.AddChild(slot);
        // This overlay covers the card and starts with MouseFilter Ignore. SyncMiddle switches it
        // to Stop only while the card may be taken, so clicks reach it only then.
        Control tap = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        tap.SetAnchorsPreset(LayoutPreset.FullRect);
        tap.GuiInput += input =>
        {
            // Acts on release of the left button, not on press.
            if (input is InputEventMouseButton released
                && released.ButtonIndex == MouseButton.Left && !released.Pressed)
                _source.TakeMiddle();
        };
        slot.AddChild(tap);
        _middleSlot = slot;
        _middleTap = tap;
        // State is set to Lying before the animation starts, so SyncMiddle treats a card that is
        // still being dealt in as lying.
        _middleState = MiddleState.Lying;
        if (dealt)
            DealIn(slot, at.Position, MiddleTilt, true);
        else
        {
            slot.Position = at.Position;
            slot.Rotation = MiddleTilt;
        }
    }

    /// <summary>
    /// Keeps the partner's card on the table in step with the server's view:
    /// lays it, makes it takeable when it may be taken, and once it is off the
    /// table either lets it go into the trick it was played to or takes it up.
    /// </summary>
    private void SyncMiddle(SeatView view)
    {
        // The card stays on the table only in the tile style; the other style uses the ShowMiddle
        // panel instead.
        if (!TableLayout.Tiles)
            return;
        // With no middle card, or no hokm named yet, any card still held is dropped.
        if (view.Middle is not Card middle || !view.Named)
        {
            if (_middleState != MiddleState.None)
                ForgetTheMiddle();
            return;
        }
        // While a deal or ceremony runs, laying is left for a later sync.
        if (_middleState == MiddleState.None && view.MiddleLying
            && !_dealing && !_ceremony.Running)
            LayMiddle(middle, view, false);
        // Going and InTheFan are left alone. TakeUp's tween finishes Going, and InTheFan stays
        // until a view with no middle resets it to None.
        if (_middleState != MiddleState.Lying || _middleSlot is not CardSlot slot)
            return;
        if (!view.MiddleLying)
        {
            // The partner played exactly this card, so it went into the trick. The slot is dropped
            // without flying, and InTheFan stops later syncs from treating it as lying again.
            if (view.Played.Contains(new CardPlay(Seats.Partner(view.Hakem), middle)))
            {
                _middleIntoTrick = middle;
                ForgetTheMiddle();
                _middleState = MiddleState.InTheFan;
                return;
            }
            // The card left the table without being played by the partner, so it is flown into its
            // holder's hand or fan.
            TakeUp(view);
            return;
        }
        // Each sync snaps the card back to its trick place in case the layout changed. During a
        // deal this is skipped so DealIn's animation keeps control of the position.
        if (!_dealing)
        {
            int place = TableLayout.PlaceFromMe(Seats.Partner(view.Hakem), view.Me, view.Direction);
            slot.Position = _layout.TrickCard(place).Position;
        }
        bool playable = view.CanTakeMiddle && !_dealing && !_ceremony.Running;
        // With the --take-middle launch argument, the card is taken as soon as it becomes
        // takeable.
        if (playable && _args.Contains("--take-middle"))
        {
            _source.TakeMiddle();
            return;
        }
        if (_middleTap is Control tap)
            tap.MouseFilter = playable ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        // The card repaints only when its playable flag changes.
        if (slot.Playable != playable)
        {
            slot.Playable = playable;
            slot.Repaint();
        }
    }

    /// <summary>
    /// The partner's card going from the middle into its holder's hand or fan.
    /// </summary>
    private void TakeUp(SeatView view)
    {
        if (_middleSlot is not CardSlot slot)
            return;
        // Going makes SyncMiddle ignore the card while it is in flight, and taps are switched off
        // at once.
        _middleState = MiddleState.Going;
        if (_middleTap is Control tap)
            tap.MouseFilter = MouseFilterEnum.Ignore;
        slot.Playable = false;
        // A ZIndex of 5 draws the card over siblings at the default index while it flies.
        slot.ZIndex = 5;
        Seat partner = Seats.Partner(view.Hakem);
        bool mine = partner == view.Me;
        int place = TableLayout.PlaceFromMe(partner, view.Me, view.Direction);
        // The target is the last slot of the holder's row once the card joins it. A hand of 4
        // gives cards = 5, so the card flies to index 4 of a five-card layout.
        int cards = (mine ? _hand.Count : _shown[(int)partner]) + 1;
        Rect2 at = mine ? _layout.MyCard(cards - 1, cards) : _layout.TheirCard(place, cards - 1, cards);
        float angle = mine ? _layout.MyCardAngle(cards - 1, cards) : _layout.TheirCardAngle(place, cards - 1, cards);
        Tween fly = slot.CreateTween();
        fly.TweenProperty(slot, "position", at.GetCenter() - slot.Size / 2, 0.45)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
        fly.Parallel().TweenProperty(slot, "rotation", angle, 0.45);
        // The scale is the ratio of the target size to the slot size, so the card lands at the
        // size of a hand or fan card.
        fly.Parallel().TweenProperty(slot, "scale", at.Size / slot.Size, 0.45);
        slot.Hop(0.45);
        // The card is flipped only when it flies to another seat's fan; it stays face up when it
        // comes to me.
        if (!mine)
            slot.Flip(0.315, false, 0.0675);
        Sound.Play("deal");
        // The deal and the card are captured so the landing callback can tell whether the table
        // has moved on.
        int deal = _dealNumber;
        Card card = slot.Card;
        fly.TweenCallback(Callable.From(() =>
        {
            if (deal != _dealNumber || _middleSlot != slot)
                return; // the deal moved on under the fly (restore or close).
            ForgetTheMiddle();
            _middleState = MiddleState.InTheFan;
            SeatView now = _source.View;
            if (mine)
            {
                // The card joins my order only if the server's hand holds it and it is not listed
                // already, so no card is listed twice.
                if (now.Hand.Contains(card) && !_order.Contains(card))
                    _order.Add(card);
            }
            else
            {
                // Never past the server's own count of that seat's cards.
                _shown[(int)partner] = Mathf.Min(_shown[(int)partner] + 1, now.CardsLeft[(int)partner]);
                SyncFan(now, partner, false);
            }
            _drawn = -1;
        }));
    }

    /// <summary>
    /// Frees the slot and clears both references and the state. It leaves _middleIntoTrick alone;
    /// callers set or clear that themselves.
    /// </summary>
    private void ForgetTheMiddle()
    {
        _middleSlot?.QueueFree();
        _middleSlot = null;
        _middleTap = null;
        _middleState = MiddleState.None;
    }

    /// <summary>
    /// A fixed 440 by 150 panel. The door button leaves the comeback and, if the source is a
    /// WiredTable, that table, then loads the door scene; each leave call is null-conditional.
    /// </summary>
    private Control BuildWaiting()
    {
        Drawn panel = new()
        {
            Size = new Vector2(440, 150),
            Visible = false,
            MouseFilter = MouseFilterEnum.Stop,
        };
        panel.Paint = (on, size) => on.DrawStyleBox(Look.Plate(), new Rect2(Vector2.Zero, size));
        _waitingTitle = Look.Text(string.Empty, new Rect2(20, 20, 400, 34), 26, Look.GoldBright, HorizontalAlignment.Center);
        panel.AddChild(_waitingTitle);
        _waitingLine = Look.Text(string.Empty, new Rect2(20, 58, 400, 24), 16, Look.BoneDim, HorizontalAlignment.Center);
        panel.AddChild(_waitingLine);
        Button back = _waitingOut = Look.Ghost("the door");
        back.Position = new Vector2(140, 96);
        back.Size = new Vector2(160, 40);
        back.Pressed += () => { _comeback?.Leave(); (_source as WiredTable)?.Leave(); GetTree().ChangeSceneToFile("res://scenes/Door.tscn"); };
        panel.AddChild(back);
        return panel;
    }

    /// <summary>
    /// The chrome told what the view says now: the status line, the score sheet, the note and the
    /// purse, the sort button and the run's lead.
    /// </summary>
    private void UpdateChrome(SeatView view, bool waiting)
    {
        var line = StatusLine(view);
        SetStatus(line);
        // The status line is hidden while waiting or when it is empty.
        _status.Visible = !waiting && line.Length > 0;
        _sheet.HandsUs = _source.ScoreUs;
        _sheet.HandsThem = _source.ScoreThem;
        (_sheet.TricksUs, _sheet.TricksThem) = TricksTaken(view);
        _sheet.ToWin = _source.GameTo;
        _sheet.QueueRedraw();
        // In the corners the hokm plate is the one board: it keeps the score the sheet would.
        (int, int, int, int)? board = TableLayout.OneBoard ? (_sheet.HandsUs, _sheet.HandsThem, _sheet.TricksUs, _sheet.TricksThem) : null;
        // The nullable tuple is compared first, so the plate is only redrawn when its score
        // changes or when it switches between board and no board.
        if (_hokm.Score != board) { _hokm.Score = board; _hokm.QueueRedraw(); }
        _note.Text = _source.Note;
        _purse.Visible = !waiting && _source.Purse is not null;
        // The purse text is only rewritten when the source has a purse value.
        if (_source.Purse is { } coins) _purse.Text = Words.Grouped(coins);
        // The sort button needs at least two cards in hand.
        _sort.Visible = !waiting && _hand.Count > 1;
        UpdateRun(view, waiting);
        // The hakem's panel shows while the source waits on our hokm and no deal or ceremony runs.
        _chooser.Visible = !waiting && _source.WaitingOnMyHokm && !_dealing && !_ceremony.Running;
        // An idle table says where it is and what it waits for, with the door on the panel.
        _waitingTitle.Text = _source.Note;
        _waitingLine.Text = _source.Status;
        _waiting.Visible = waiting;
        // The end of the game is opened once, when the source's game is over, and filled again as
        // the word after it (farr, flames, badges) comes in; the school ends its own.
        if (_source.GameOver && !InSchool)
        {
            // _endHeard keeps the dim from being switched on again. ShowAccount still runs on
            // every update, so later word can fill it in.
            if (!_endHeard) { _endHeard = true; _dim.Visible = true; }
            ShowAccount(view);
        }
    }

    private void PlaceChrome(bool waiting)
    {
        TableLayout l = _layout;
        _table.Position = l.TableCentre - l.TableAxes;
        _table.Size = l.TableAxes * 2;
        _table.QueueRedraw();
        if (_ring is not null)
        {
            _ring.Position = l.RingRect.Position;
            _ring.Size = l.RingRect.Size;
            _ring.QueueRedraw();
        }
        if (_glass is not null)
        {
            Vector2 pane = l.RingRect.Position;
            _glass.Position = pane;
            _glass.Size = l.RingRect.Size;
            // When seated, the warp moves a pane-local point to table coordinates by adding pane,
            // tilts it, then moves it back by subtracting pane.
            _glass.Warp = TableLayout.Seated
                ? point => l.Tilt(point + pane) - pane
                : null;
        }
        for (int i = 0; i < _dishes.Length; i++)
        {
            TextureRect dish = _dishes[i];
            if (dish is not null)
            {
                Rect2 dishAt = l.Plate(i);
                dish.Position = dishAt.Position;
                dish.Size = dishAt.Size;
            }
        }
        _sheet.Position = l.ScoreSheet.Position;
        _sheet.Visible = !waiting && !TableLayout.OneBoard;
        _hokm.Position = l.HokmPlate.Position;
        _hokm.Size = l.HokmPlate.Size;
        _hokm.Visible = !waiting;
        // boards is true when naras is offered and a sign texture exists; it adds a second jewel
        // width to the sign.
        bool boards = _source.View.NarasOffered && Tiles.NarasSign() is not null;
        // The sign's size is 4% of the layout height but never under 18; a height of 600 gives 24.
        float size = Mathf.Max(18f, l.Height * 0.040f);
        float width = Look.Bold.GetStringSize(SignLine, HorizontalAlignment.Left, -1, Mathf.RoundToInt(size * SignWords)).X
            + size * SignJewel + (boards ? size * SignJewel : 0);
        float pairDeeper = boards ? size * (SignJewel - 1) / 2 : 0;
        _narasSign.Size = new Vector2(width, size);
        _narasSign.Position = new Vector2(l.HokmPlate.GetCenter().X - width / 2,
            l.HokmPlate.End.Y + _hokm.Hangs + pairDeeper + size * EarlyTilt);
        _narasSign.Visible = !waiting && SignLine.Length > 0;
        _narasSign.MouseFilter = _source.View.NarasOffered ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        _narasSign.MouseDefaultCursorShape = _source.View.NarasOffered ? CursorShape.PointingHand : CursorShape.Arrow;
        _narasSign.QueueRedraw();
        _narasTap.Position = l.HokmPlate.Position;
        _narasTap.Size = l.HokmPlate.Size;
        _narasTap.Visible = !waiting && _source.View.NarasOffered;
        _status.Position = l.Status.Position;
        _status.Size = l.Status.Size;
        _note.Position = new Vector2(l.HokmPlate.Position.X, l.HokmPlate.End.Y + 4);
        _note.Size = new Vector2(l.HokmPlate.Size.X, 20);
        _note.HorizontalAlignment = HorizontalAlignment.Right;
        _purse.Position = l.PurseLeft.Position;
        _purse.Size = l.PurseLeft.Size;
        _myName.Position = l.MyName.Position;
        _myName.Size = l.MyName.Size;
        _myName.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(l.Height * 0.036f));
        _say.Position = l.SayButton.Position;
        _say.Size = l.SayButton.Size;
        _throw.Position = l.ThrowButton.Position;
        _throw.Size = l.ThrowButton.Size;
        _say.Visible = _throw.Visible = !waiting;
        _sort.Position = l.SortButton.Position;
        _sort.Size = l.SortButton.Size;
        // The halo is twice the button's size and offset by half the button's size, so it is
        // centred on the button.
        _sortHalo.Position = l.SortButton.Position - l.SortButton.Size * 0.5f;
        _sortHalo.Size = l.SortButton.Size * 2;
        PlaceRun(l);
        _note.Visible = !TableLayout.Tiles;
        _exit.Position = l.ExitButton.Position;
        _exit.Size = l.ExitButton.Size;
        _exit.Visible = !waiting;
        _view.Position = l.ViewButton.Position;
        _view.Size = l.ViewButton.Size;
        _view.Visible = !waiting;
        _pilesHome.Position = l.PilesHomeButton.Position;
        _pilesHome.Size = l.PilesHomeButton.Size;
        float tab = l.SortButton.Position.Y - 12;
        float throwRight = l.ThrowButton.End.X;
        // In the corners layout the tray stands at the corner opening, shifted by the tray's
        // width, and is capped 2% of the height above my first card.
        if (TableLayout.Corners)
        {
            Vector2 rests = l.CornerOpens;
            _tray.Stand(new Vector2(rests.X + Tray.Extent.X,
                Mathf.Min(rests.Y, l.MyCard(0, 1).Position.Y - l.Height * 0.02f)));
            // Only narrow layouts cap the phrases' anchor above my first card in the same way.
            rests = l.Narrow ? new Vector2(rests.X, Mathf.Min(rests.Y, l.MyCard(0, 1).Position.Y - l.Height * 0.02f)) : rests;
            _phrases.Position = new Vector2(rests.X, Mathf.Max(8, rests.Y - Phrases.Extent.Y));
        }
        else
        {
            _tray.Stand(new Vector2(throwRight, tab));
            // Phrases stay at least 8 px from the left and right edges and sit above the sort
            // button's tab, never above y = 8.
            _phrases.Position = new Vector2(
                Mathf.Clamp(l.SayButton.Position.X, 8f, Mathf.Max(8, l.Width - Phrases.Extent.X - 8)),
                Mathf.Max(8, tab - Phrases.Extent.Y));
        }
        bool canCallMiddle = _source.View.CanCallMiddle;
        _middleCall.Visible = canCallMiddle;
        bool canCallNaras = _source.View.CanCallNaras;
        _noHokmRow.Visible = canCallNaras;
        // For example, with the middle call and naras both offered the chooser is 1.20h + 0.36h =
        // 1.56h tall.
        Vector2 chooserSize = (canCallMiddle ? _chooserTall : _chooserShort) + new Vector2(0, canCallNaras ? _noHokmRise : 0);
        // The row starts at the bottom of the base chooser, pulled up a little: by 0.36 * 0.04 of
        // the layout height in the tile style, or by 6 px otherwise.
        _noHokmRow.Position = new Vector2(0, (canCallMiddle ? _chooserTall : _chooserShort).Y - (TableLayout.Tiles ? _layout.Height * 0.36f * 0.04f : 6));
        // The chooser is only resized and repainted when its size actually changes.
        if (_chooser.Size != chooserSize)
        {
            _chooser.Size = chooserSize;
            _chooser.QueueRedraw();
        }
        // The chooser is centred 20 px above the table centre; the middle and waiting panels are
        // centred on it exactly.
        _chooser.Position = l.TableCentre - _chooser.Size / 2 - new Vector2(0, 20);
        _middle.Position = l.TableCentre - _middle.Size / 2;
        _waiting.Position = l.TableCentre - _waiting.Size / 2;
        _dim.Position = Vector2.Zero;
        _dim.Size = Size;
    }

    private void Refresh()
    {
        Frames.Begin();
        _layout = TableLayout.Of(this, true);
        SeatView view = _source.View;
        // The table counts as idle with no hand, no tah-bor, nothing on the table, no score, no
        // hand just over and the game not over. Idle is passed on as waiting.
        bool idle = view.Hand.Count == 0 && _source.TahBor is null
            && _source.OnTable.Count == 0 && _source.ScoreUs == 0 && _source.ScoreThem == 0
            && _source.HandJustOver is null && !_source.GameOver;
        bool alone = _source.Vote is { Alone: true };
        // Pile spots are marked at both keepers' places unless the hakem is being hidden.
        if (!idle && !_hidingHakem)
        {
            _layout.PilesAt[KeeperPlace(view, true)] = true;
            _layout.PilesAt[KeeperPlace(view, false)] = true;
        }
        WarmTheFlourishes();
        Frames.Step("layout");
        PlaceChrome(idle);
        Frames.Step("PlaceChrome");
        // During an alone vote only the plates and chrome are updated and the card syncs are
        // skipped. _hidingHakem is set here and is not cleared in this method.
        if (alone)
        {
            _hidingHakem = true;
            UpdatePlates(view, false);
            if (_source.Flips.Count > 0 && _source.Swapped is (Seat playOne, Seat playTwo))
                SeatAsBefore(view, (playOne, playTwo));
            UpdateChrome(view, idle);
            QueueRedraw();
            return;
        }
        // A ceremony that starts returns early, after the chrome is still updated.
        if (!idle && StartCeremony(view))
        {
            // The ceremony begins now, but the rest of the board is still told.
            UpdateChrome(view, idle);
            QueueRedraw();
            return;
        }
        SayMiddle(view);
        if (!TableLayout.Tiles)
            ShowMiddle(view);
        // Deal planning and standing the pack happen only in the tile style.
        if (TableLayout.Tiles)
            PlanDeal(view);
        if (TableLayout.Tiles)
            StandThePack(view);
        SyncLeft(view);
        SyncMiddle(view);
        SyncEarly(view);
        SyncRun(view);
        Frames.Step("middle+early+run");
        RebuildTheirs(view);
        Frames.Step("RebuildTheirs");
        RebuildOnTable(view);
        Frames.Step("RebuildOnTable");
        RebuildPiles(view);
        Frames.Step("RebuildPiles");
        RebuildHand(view);
        Frames.Step("RebuildHand");
        UpdatePlates(view, idle);
        Frames.Step("UpdatePlates");
        UpdateChrome(view, idle);
        Frames.Step("UpdateChrome");
        QueueRedraw();
    }

    /// <summary>
    /// Putting everything back between games: the middle card, the deal under
    /// way, and every card that was moving on the table.
    /// </summary>
    private void ForgetTheDeal()
    {
        ForgetTheMiddle();
        ForgetTheEarly();
        ForgetTheRun();
        _middleIntoTrick = null;
        _restBegun = false;
        _roundPlanned = -1;
        _dealWaits = false;
        _packStood = false;
        _launches.Clear();
        _order.Clear();
        _seenMine.Clear();
        // Zeroes every seat's shown count, so TakeUp's cap against CardsLeft starts fresh.
        Array.Clear(_shown);
        foreach (List<CardSlot> fan in _fans)
            fan.Clear();
        ForgetTheLeft();
        _hokmLit = false;
        _hokmAt = -1;
        // The new deal number makes pending callbacks from ShowMiddle and TakeUp see a changed
        // deal and stop. It also lets SayMiddle and ShowMiddle fire again for the next deal.
        _dealNumber++;
        WashTheFaces();
    }
}
