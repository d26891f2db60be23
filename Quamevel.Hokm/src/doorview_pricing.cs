/*
 * Builds the online price panel: it decides which table lengths the house prices, settles on one
 * length and one price, and lays out the tabs, the table with its arrows and dots, the payout line
 * and the sit or leave button. BuildTilePrices drives everything and reads the house data through
 * PricesOf, HasSpot and WaitingAt. Nearest snaps a remembered price onto the current list.
 * ChooseLength and StepTo store a new choice in _chosenRounds or _chosenPrice and call
 * Show(Panel.Online). StepTo then expects _stage to hold the stage of the freshly built panel, so
 * it can slide the old stage out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Shelem.Core;

namespace Quamevel.Hokm;

public partial class DoorView
{
    private void BuildTilePrices()
    {
        // Clears references to controls from an earlier build, so QueuesHeard and StepTo never
        // reach stale nodes; only the branches that build them set them again.
        _pricedTable = null;
        _waitingWords = null;
        _lookingWords = null;
        _swipeFrom = null;
        _stage = null;
        _closingSeen = Newer.Closing;
        var queuedAt = HallQueuedAt;
        // The player counts as joining while queued. The panel is closed when there is no online
        // data at all, or when the hall is not choosing and the player is not queued.
        var joining = queuedAt is not null;
        var closed = _online is null || (!HallChoosing && joining is false);
        // Shelem and Khabis offer two fixed values each; the others take their rounds from
        // Lengths. Every candidate is kept only if the house prices it.
        var shown = closed
            ? Array.Empty<int>()
            : _pricesShelem
                ? new[] { 200, 505 }.Where(HasSpot).ToArray()
                : _pricesKhabis
                    ? new[] { 3, 5 }.Where(HasSpot).ToArray()
                    : Lengths.Select(one => one.Rounds).Where(HasSpot).ToArray();
        // While queued, the length is locked to the queued one. Pasur has a single length, stored
        // as 0.
        if (joining)
        {
            _chosenRounds = _pricesShelem ? _online!.ShelemQueuedAt!.Value.GamTo
                : _pricesKhabis ? _online!.KhabisQueuedAt!.Value.Hands
                : _pricesPasur ? 0 : _online!.QueuedRounds;
        }
        if (_pricesKhabis && _online?.KhabisQueuedAt is { } asked)
        {
            _khabisPlayers = asked.Players;
        }
        if (_pricesShelem && _online?.ShelemQueuedAt is { } askedShelem)
        {
            _shelemJokers = askedShelem.Jokers;
        }
        // A remembered length the house no longer offers falls back to the first shown. For
        // example, 7 with shown {0, 5} becomes 0.
        if (shown.Length > 0 && Array.IndexOf(shown, _chosenRounds) is < 0)
        {
            _chosenRounds = shown[0];
        }
        var allPrices = shown.Select(PricesOf).ToArray();
        var have = PricesPurseNow;
        // When the purse is unknown, nothing counts as too dear.
        bool TooDear(int price) => have is { } money && price > money;
        // A length is full when even its cheapest price, at index 0 because PricesOf sorts
        // ascending, exceeds the purse.
        var allFull = allPrices.Select(prices => prices.Length > 0 && TooDear(prices[0])).ToArray();
        // If every length is too dear, none is marked, so the player can still browse them all.
        if (allFull.All(shut => shut))
        {
            allFull = new bool[allPrices.Length];
        }
        // After the check above, the chosen length is in shown, so the index is valid. The choice
        // moves to the first affordable length, but not while queued.
        if (joining is false && shown.Length > 0 && allFull[Array.IndexOf(shown, _chosenRounds)])
        {
            var spot = Array.FindIndex(allFull, shut => shut is false);
            if (spot >= 0)
            {
                _chosenRounds = shown[spot];
            }
        }
        var where = Array.IndexOf(shown, _chosenRounds);
        var offered = where >= 0 ? allPrices[where] : Array.Empty<int>();
        // The dearest affordable price, because the list is ascending. For example, offered {100,
        // 500, 1000} with balance 600 gives 500. When nothing is affordable, LastOrDefault on int?
        // gives null.
        int? held = have is { } balance
            ? offered.Where(price => price <= balance).Select(price => (int?)price).LastOrDefault()
            : null;
        // In order of preference: the queued price if it is offered; else the remembered price
        // snapped by Nearest; else, on a zero-rounds table that is neither Pasur nor Khabis, the
        // last price played; else the dearest affordable price; else the first price with someone
        // waiting; else the cheapest.
        var fitting = offered.Length == 0
            ? 0
            : queuedAt is { } queued && offered.Contains(queued)
                ? queued
                : _chosenPrice is { } remembered
                    ? Nearest(remembered, offered)
                    : _chosenRounds == 0 && _pricesPasur is false && _pricesKhabis is false
                        && Session.LastPrice is { } lastPlayed && offered.Contains(lastPlayed)
                        ? lastPlayed
                        : held ?? offered.FirstOrDefault(price => WaitingAt(price) > 0, offered.FirstOrDefault());
        // Skipped on an empty list, so a 0 never overwrites the remembered price.
        if (offered.Length > 0)
        {
            _chosenPrice = fitting;
        }
        var place = offered.Length == 0 ? null : Tables.PlaceAt(fitting, offered)?.Name;
        AddChild(Kit.Ground(Size, "online"));
        // These default to no growth and no lift. They are recomputed below only when Extra is
        // positive.
        _grown = 1f;
        _lift = 0f;
        AddChild(Kit.Back(H, Safe, () => { LetGo(); Show(DoorView.Panel.Doors); }, "the door"));
        var purse = Kit.Purse(H, W, Safe, PricesPurseNow, ShowTheKiosk, true);
        AddChild(purse);
        var sheet = new Rect2(Safe + (H * 0.03f), H * 0.28f, W - (2f * (Safe + (H * 0.03f))), (H * 0.675f) + Extra);
        var tabWidth = H * 0.125f;
        var tabGap = H * 0.016f;
        // n tabs and n-1 gaps. For example, 3 tabs give 3*0.125H + 2*0.016H = 0.407H.
        var tabRun = (allPrices.Length * tabWidth) + (Math.Max(0, allPrices.Length - 1) * tabGap);
        var titleLeft = Kit.BackAt(H, Safe).X + Kit.BackSize(H).X + (H * 0.04f);
        var titleSize = (int)MathF.Round(H * 0.05f);
        var spoken = _pricesShelem ? "Shelem online" : _pricesKhabis ? "Haft khabis online" : _pricesPasur ? "Pasur online" : "Play online";
        var titleWidth = Look.Title(titleSize).GetStringSize(Words.T(spoken), HorizontalAlignment.Left, -1f, titleSize).X + (H * 0.02f);
        var titleMargin = H * 0.035f;
        // In right-to-left layouts the tabs end at the sheet's right margin. Otherwise they start
        // after the title or the sheet margin, whichever is further right.
        var listLeft = Words.Rtl
            ? sheet.End.X - titleMargin - tabRun
            : Math.Max(sheet.Position.X + titleMargin, titleLeft + titleWidth + (H * 0.04f));
        // In right-to-left layouts this is the room between the title's left edge and the tabs, at
        // least 0.1H. Otherwise it is the measured title width.
        var titleX = Words.Rtl ? Math.Max(H * 0.1f, listLeft - (H * 0.03f) - titleLeft) : titleWidth;
        AddChild(Kit.Title(spoken, H, Safe, titleX));
        // Horizontal span, in global coordinates, between the end of the title and the purse.
        Newer.PricesRoom = (GlobalPosition.X + titleLeft + Math.Min(titleWidth, titleX) + (H * 0.02f),
            GlobalPosition.X + purse.Position.X - (H * 0.02f));
        // The plain paper card. It is added only when the price has no place picture.
        _pricedTable = new Drawn
        {
            Position = sheet.Position,
            Size = sheet.Size,
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = Pill,
        };
        // Error line under the sheet. Its text is set only at the end of a full build.
        _trouble = Look.Text(
            string.Empty,
            new Rect2(0, sheet.End.Y + H * 0.004f, W, H * 0.04f),
            (int)MathF.Round(H * 0.024f),
            PatoqView.Paper);
        // Without prices, only the card and a waiting note are shown.
        if (closed || offered.Length == 0)
        {
            AddChild(_pricedTable);
            AddChild(Look.Text(
                "asking the house what a table costs",
                new Rect2(sheet.Position.X, sheet.Position.Y + (sheet.Size.Y * 0.45f), sheet.Size.X, H * 0.05f),
                (int)MathF.Round(H * 0.03f),
                Tiles.InkSoft));
            AddChild(_trouble);
            return;
        }
        var tabText = shown.Select(LengthName).ToArray();
        // One font size shared by every tab, chosen from all the labels and the tab width.
        var tabSize = TabFont(tabText, tabWidth);
        Button opened = null;
        for (var index = 0; index < allPrices.Length; index++)
        {
            var rounds = shown[index];
            // In right-to-left layouts the slots are mirrored, so the first length sits rightmost.
            var spot = Words.Rtl ? allPrices.Length - 1 - index : index;
            var title = _pricesShelem ? "shelem" : _pricesKhabis ? "khabis" : _pricesPasur ? "pasur"
                : Array.Find(Lengths, one => one.Rounds == rounds).Title;
            var play = _pricesShelem ? "shelem" : _pricesKhabis ? "khabis" : _pricesPasur ? "pasur"
                : Array.Find(Lengths, one => one.Rounds == rounds).Play;
            var tab = HallCard(tabText[index], title, play, index == where, allFull[index],
                new Vector2(tabWidth, tabWidth * 1.36f), tabSize, () => ChooseLength(rounds));
            tab.Position = new Vector2(listLeft + (spot * (tabWidth + tabGap)), sheet.Position.Y - (H * 0.13f));
            // While queued, the other lengths are faded and ignore the mouse.
            if (joining && index != where)
            {
                tab.Disabled = true;
                tab.MouseFilter = Control.MouseFilterEnum.Ignore;
                tab.Modulate = new Color(1, 1, 1, 0.55f);
            }
            // The selected tab grows by a tenth, rises and tilts about its bottom centre. It is
            // held back and added after the table so it draws above the other tabs.
            if (index == where)
            {
                tab.PivotOffset = new Vector2(tabWidth / 2f, tabWidth * 1.36f);
                tab.Scale = new Vector2(1.1f, 1.1f);
                tab.Position -= new Vector2(0, H * 0.025f);
                tab.RotationDegrees = Words.Rtl ? 4f : -4f;
                opened = tab;
            }
            else
            {
                AddChild(tab);
            }
        }
        // With a place picture the table goes onto the clipped stage; otherwise it goes straight
        // onto this view.
        Control onTable = this;
        if (place is not null)
        {
            onTable = AddPlace(place, sheet);
        }
        else
        {
            AddChild(_pricedTable);
        }
        // Added last so it floats over the other length tabs.
        if (opened is not null)
        {
            AddChild(opened);
        }
        var dear = TooDear(fitting);
        // A taller sheet grows the table and lifts it. For example, Extra = 0.2H gives a sheet
        // 0.875H high, so width = (0.875H - 0.04H) / 0.6 ≈ 1.39H when 0.75W is larger, and _grown
        // ≈ 1.39.
        if (Extra > 0)
        {
            var curtain = H;
            var width = Math.Min((sheet.Size.Y - (curtain * 0.04f)) / 0.6f, W * 0.75f);
            _grown = Math.Max(1f, width / curtain);
            _lift = sheet.GetCenter().Y + (curtain * 0.02f) - (H * 0.65f);
        }
        var seats = new Vector2(W / 2f, (H * 0.53f) + _lift);
        var bar = new Vector2(H * 0.36f, H * 0.165f);
        // Tells AddTable whether the chosen price is the dearest the purse covers.
        AddTable(onTable, seats, bar, fitting, offered, held == fitting, dear, place);
        if (_pricesKhabis)
        {
            AddKhabisPlayers(sheet, joining is false);
        }
        if (_pricesShelem)
        {
            AddShelemJokers(sheet, joining is false);
        }
        var at = Array.IndexOf(offered, fitting);
        var cardWidth = H * 0.105f;
        // The arrow offset is whichever is smaller: just past the bar, or inside half the sheet.
        var right = Math.Min(bar.X + (H * 0.2f) + (cardWidth / 2), (sheet.Size.X / 2) - (H * 0.05f) - (cardWidth / 2));
        // The first pass builds the cheaper arrow (index at-1), the second the dearer one (at+1).
        // Right-to-left flips which side each appears on. Each is live only when not queued and
        // its target index exists.
        foreach (var dearer in new[] { false, true })
        {
            var to = at + (dearer ? 1 : -1);
            var rightward = dearer != Words.Rtl;
            var arrow = Arrow(rightward, cardWidth, joining is false && to >= 0 && to < offered.Length, () => StepTo(offered[to], dearer ? 1 : -1));
            arrow.Position = new Vector2(seats.X + (rightward ? right : -right) - (cardWidth / 2), seats.Y - (cardWidth / 2));
            AddChild(arrow);
        }
        AddDots(offered, fitting, TooDear, new Vector2(seats.X, (H * 0.765f) + _lift), joining is false, place is not null);
        var small = (int)MathF.Round(H * 0.026f);
        // The house keeps a tenth, and pair games split the rest in two. For example, price 100
        // with HallSeats 4 gives 400*90/100 = 360, then 180 each; integer division truncates.
        var players = fitting * HallSeats;
        var single = _pricesPasur || _pricesKhabis;
        var takes = players * 90 / 100 / (single ? 1 : 2);
        var takesText = single ? "the winner takes {0}" : "each of the winning pair takes {0}";
        // While queued, "looking for players" replaces the payout line and is kept in
        // _lookingWords.
        _lookingWords = joining
            ? OnGround(Look.Text("looking for players", new Rect2(sheet.Position.X, (H * 0.785f) + _lift, sheet.Size.X, small * 1.4f), (int)MathF.Round(small * 1.1f), place is not null ? PatoqView.Paper : Tiles.Ink), place is not null)
            : null;
        AddChild(_lookingWords ?? OnGround(Look.Text(Words.T(takesText, Words.Grouped(takes)),
            new Rect2(sheet.Position.X, (H * 0.785f) + _lift, sheet.Size.X, small * 1.4f), (int)MathF.Round(small * 1.1f), place is not null ? PatoqView.Paper : Tiles.Ink), place is not null));
        if (joining)
        {
            _sit = PlainButton("leave the queue", H * 0.5f, LeaveTheQueue);
            _sit.Position = new Vector2((W - _sit.Size.X) / 2f, (H * 0.818f) + _lift);
            AddChild(_sit);
        }
        else
        {
            // Sitting is enabled only for a signed-in or sample player who can afford the price
            // while the hall is not closing.
            var dims = (Session.SignedIn || _pricesSample) && dear is false && Newer.Closing is false;
            _sit = MainButton(
                dear ? "not enough in the purse" : Words.T("sit down at {0}", Words.Grouped(fitting)), H * 0.5f, StartPlay);
            _sit.Position = new Vector2((W - _sit.Size.X) / 2f, (H * 0.818f) + _lift);
            _sit.Disabled = dims is false;
            if (dims is false)
            {
                _sit.Modulate = new Color(1, 1, 1, 0.55f);
            }
            AddChild(_sit);
        }
        var signed = Session.SignedIn || _pricesSample;
        var fee = signed ? "a tenth to the house and the weekly jar" : "a guest: sign in to sit down";
        var paper = signed ? (place is null ? Tiles.InkSoft : new(PatoqView.Paper, 0.9f)) : Tiles.RedInk;
        AddChild(OnGround(Look.Text(fee, new Rect2(sheet.Position.X, (H * 0.908f) + _lift, sheet.Size.X, small * 1.3f), (int)MathF.Round(small * 0.85f), paper), place is not null));
        // _queueTrouble is shown here, with an empty line when there is none.
        _trouble.Text = _queueTrouble ?? string.Empty;
        AddChild(_trouble);
    }

    /// <summary>
    /// Returns the house's prices for one length. Non-positive entries are dropped, duplicates
    /// removed and the rest sorted ascending; held, Nearest, the arrows and the full check all read
    /// that order.
    /// </summary>
    private int[] PricesOf(int rounds)
    {
        // Without online data every length is unpriced, so HasSpot hides them all.
        if (_online is null)
        {
            return Array.Empty<int>();
        }
        if (_pricesShelem)
        {
            return ShelemPricesOf(rounds);
        }
        if (_pricesKhabis)
        {
            return KhabisPricesOf(rounds);
        }
        // Pasur is priced only at 0 rounds. Otherwise 0 means the regular rooms, and any other
        // length is looked up among the short rooms, empty when missing.
        var offered = _pricesPasur
            ? (rounds is 0 ? _online.PasurRooms : Array.Empty<int>())
            : rounds is 0
                ? _online.Rooms
                : _online.ShortRooms.TryGetValue(rounds, out var shortPrices) ? shortPrices : Array.Empty<int>();
        return offered.Where(price => price > 0).Distinct().OrderBy(price => price).ToArray();
    }

    /// <summary>Whether the house prices a table of this length at all.</summary>
    private bool HasSpot(int rounds) => PricesOf(rounds).Length > 0;

    /// <summary>The sheet the prices lie on when the place has no picture: a shadowed paper card.</summary>
    private void Pill(CanvasItem on, Vector2 size)
    {
        var box = new StyleBoxFlat
        {
            BgColor = Kit.Paper,
            ShadowColor = new Color(0, 0, 0, SunEdge),
            ShadowSize = Math.Max(4, (int)MathF.Round(H * 0.016f)),
            ShadowOffset = new Vector2(0, H * 0.006f),
            AntiAliasing = true,
        };
        // Same radius as the place card in AddPlace, so both sheets share one outline.
        box.SetCornerRadiusAll((int)MathF.Round(H * 0.016f));
        on.DrawStyleBox(box, new Rect2(Vector2.Zero, size));
    }

    /// <summary>A step to the next price either way: a round chevron, quiet when there is no step to take.</summary>
    private static Button Arrow(bool rightward, float size, bool live, Action step)
    {
        // A faint disc under a chevron whose tip points the way of the step.
        var arrow = Bare(new Vector2(size, size), (on, s) =>
        {
            on.DrawCircle(s / 2, s.X * 0.46f, new Color(Tiles.Cobalt, 0.12f), true, -1, true);
            float way = rightward ? 1f : -1f, reach = s.X * 0.14f;
            var tip = s / 2 + new Vector2(way * reach, 0);
            var tail = s / 2 - new Vector2(way * reach, 0);
            on.DrawPolyline(new[] { tail + new Vector2(0, -reach * 1.6f), tip, tail + new Vector2(0, reach * 1.6f) },
                Tiles.Cobalt, Mathf.Max(2f, s.X * 0.07f), true);
        });
        // A quiet arrow gets no press handler, so pressing it does nothing.
        if (!live) Quiet(arrow);
        else
        {
            arrow.MouseDefaultCursorShape = CursorShape.PointingHand;
            arrow.Pressed += step;
        }
        return arrow;
    }

    /// The second call: the kit's plain button when its art is shipped, a paper pill otherwise.
    private Button PlainButton(string text, float wide, Action press)
    {
        Button button;
        // Uses the kit's plain button only when its art can be found; otherwise it draws a paper
        // pill in the panel's colours.
        if (Tiles.Kit("button-plain") != null)
        {
            var fontSize = Look.Fits(Look.Bold, Words.T(text), Mathf.RoundToInt(H * 0.034f), wide - Kit.Tall(H) * 1.3f);
            button = Kit.Button(text, new Vector2(wide, Kit.Tall(H)), fontSize, Kit.Kind.Plain);
        }
        else
        {
            button = Pill(text, Kit.Paper, Kit.Paper.Darkened(0.05f), Kit.Paper.Darkened(0.12f), Tiles.Cobalt,
                Look.Bold, Mathf.RoundToInt(H * 0.034f), H * 0.075f, wide);
        }
        button.MouseDefaultCursorShape = CursorShape.PointingHand;
        button.Pressed += press;
        return button;
    }

    /// <summary>Sits down at the chosen price.</summary>
    private void StartPlay()
    {
        // With no remembered price, pressing does nothing.
        if (_chosenPrice is { } price) SitDownAt(price);
    }

    /// <summary>
    /// Zero rounds is the classic length; any other value is shown as a round count.
    /// </summary>
    private static string LengthName(int rounds)
        => rounds is 0 ? Words.T("Classic") : Words.T("{0} rounds", rounds);

    /// <summary>
    /// Stacks a shadowed paper card, a clipped window holding the place picture, and a border drawn
    /// on top. It returns the stage inside the window and records it in _stage for StepTo.
    /// </summary>
    private Control AddPlace(string place, Rect2 sheet)
    {
        var line = Math.Max(2, (int)MathF.Round(H * 0.0045f));
        var corner = (int)MathF.Round(H * 0.016f);
        var height = H;
        AddChild(new Drawn
        {
            Position = sheet.Position,
            Size = sheet.Size,
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, size) =>
            {
                var box = new StyleBoxFlat
                {
                    BgColor = Kit.Paper,
                    ShadowColor = new Color(0, 0, 0, SunEdge),
                    ShadowSize = Math.Max(4, (int)MathF.Round(height * 0.016f)),
                    ShadowOffset = new Vector2(0, height * 0.006f),
                    AntiAliasing = true,
                };
                box.SetCornerRadiusAll(corner);
                on.DrawStyleBox(box, new Rect2(Vector2.Zero, size));
            },
        });
        var window = new Control
        {
            Position = sheet.Position,
            Size = sheet.Size,
            ClipContents = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(window);
        // Offsetting the stage by -sheet.Position lets its children use this view's coordinates
        // while the window clips them to the sheet.
        var stage = new Control
        {
            Position = -sheet.Position,
            Size = Size,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        window.AddChild(stage);
        stage.AddChild(PlaceGround(place, sheet, corner));
        _stage = stage;
        AddChild(new Drawn
        {
            Position = sheet.Position,
            Size = sheet.Size,
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, size) =>
            {
                var box = new StyleBoxFlat
                {
                    DrawCenter = false,
                    BorderColor = Kit.Edge,
                    AntiAliasing = true,
                };
                box.SetBorderWidthAll(line);
                box.SetCornerRadiusAll(corner);
                on.DrawStyleBox(box, new Rect2(Vector2.Zero, size));
            },
        });
        return stage;
    }

    /// <summary>
    /// Scales the picture to cover the sheet, keeping its aspect. For example, an 800x400 sheet and
    /// a 1000x1000 picture give scale max(0.8, 0.4) = 0.8, so the picture is drawn 800x800 and
    /// centred, and the UVs crop its top and bottom.
    /// </summary>
    private Control PlaceGround(string place, Rect2 sheet, float corner)
    {
        var ground = Tables.Ground(place);
        return new Drawn
        {
            Size = Size,
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, _) =>
            {
                if (ground is not null)
                {
                    var scale = Math.Max(sheet.Size.X / ground.GetWidth(), sheet.Size.Y / ground.GetHeight());
                    var drawn = new Vector2(ground.GetWidth(), ground.GetHeight()) * scale;
                    var from = sheet.GetCenter() - (drawn / 2);
                    var points = Rounded(sheet, corner, top: true, foot: true);
                    on.DrawPolygon(points, new[] { Colors.White }, points.Select(point => (point - from) / drawn).ToArray(), ground);
                }
                // From 0.66H (plus lift) down to the sheet's foot, a shade grows from clear to
                // 0.62 black, giving the table a floor.
                var band = new Rect2(sheet.Position.X, (H * 0.66f) + _lift, sheet.Size.X, sheet.End.Y - ((H * 0.66f) + _lift));
                if (band.Size.Y > 0)
                {
                    var floor = Rounded(band, corner, top: false, foot: true);
                    on.DrawPolygon(floor, floor.Select(point => new Color(0, 0, 0, 0.62f * (point.Y - band.Position.Y) / band.Size.Y)).ToArray());
                }
            },
        };
    }

    /// <summary>
    /// Outlines a rectangle clockwise on screen. A rounded corner adds seven points over a quarter
    /// turn and a square corner adds one, so a fully rounded box has 28 points.
    /// </summary>
    private static Vector2[] Rounded(Rect2 rect, float corner, bool top, bool foot)
    {
        var points = new System.Collections.Generic.List<Vector2>();
        void Arc(Vector2 middle, float from)
        {
            for (var step = 0; step <= 6; step++)
            {
                points.Add(middle + (Vector2.Right.Rotated(from + (MathF.PI / 2f * step / 6f)) * corner));
            }
        }
        if (top)
        {
            // Starting at π, the arc runs from the left side up to the top; with y pointing down,
            // 3π/2 points up.
            Arc(rect.Position + new Vector2(corner, corner), MathF.PI);
        }
        else
        {
            points.Add(rect.Position);
        }
        if (top)
        {
            Arc(new Vector2(rect.End.X - corner, rect.Position.Y + corner), 3f * MathF.PI / 2f);
        }
        else
        {
            points.Add(new Vector2(rect.End.X, rect.Position.Y));
        }
        if (foot)
        {
            Arc(rect.End - new Vector2(corner, corner), 0f);
        }
        else
        {
            points.Add(rect.End);
        }
        if (foot)
        {
            Arc(new Vector2(rect.Position.X + corner, rect.End.Y - corner), MathF.PI / 2f);
        }
        else
        {
            points.Add(new Vector2(rect.Position.X, rect.End.Y));
        }
        return points.ToArray();
    }

    /// <summary>
    /// Over a place picture, a dark outline scaled to the font, at least 3, keeps the line
    /// readable.
    /// </summary>
    private static Label OnGround(Label line, bool place)
    {
        if (place)
        {
            line.AddThemeColorOverride("font_outline_color", Kit.TitleEdge);
            line.AddThemeConstantOverride("outline_size", Math.Max(3, line.GetThemeFontSize("font_size") / 7));
        }
        return line;
    }

    private void ChooseLength(int rounds)
    {
        // Stores the tab's length and rebuilds the panel; BuildTilePrices then settles the price
        // for that length.
        _chosenRounds = rounds;
        Show(Panel.Online);
    }

    // The same price if it is offered, else the nearest one, the cheaper on a tie.
    internal static int Nearest(int price, int[] prices)
        => prices.Contains(price)
            ? price
            : prices.OrderBy(one => Math.Abs((long)one - price)).ThenBy(one => one).First();

    private void StepTo(int price, int way)
    {
        // Re-choosing the same price neither rebuilds nor slides.
        if (price == _chosenPrice)
        {
            return;
        }
        _chosenPrice = price;
        // The old stage is reused for a slide only if it is still a live node not queued for
        // deletion and there is a direction.
        var old = _stage is { } stage && GodotObject.IsInstanceValid(stage)
            && stage.IsQueuedForDeletion() is false && way != 0
            ? stage
            : null;
        // Detached before Show(Panel.Online), so it can be put back into the new window
        // afterwards.
        old?.GetParent()?.RemoveChild(old);
        Show(Panel.Online);
        if (old is null)
        {
            return;
        }
        // Without a new stage, because the new price has no place, there is nothing to slide
        // beside, so the old stage is freed.
        if (_stage is not { } newStage)
        {
            old.QueueFree();
            return;
        }
        var window = newStage.GetParent<Control>();
        window.AddChild(old);
        // Placed just above the new stage, so the old picture draws over it as it leaves.
        window.MoveChild(old, newStage.GetIndex() + 1);
        // Stepping dearer left-to-right gives a negative width. The new stage then enters from the
        // right and the old one leaves to the left; right-to-left layouts mirror this.
        var width = window.Size.X * (way > 0 != Words.Rtl ? -1 : 1);
        var rest = newStage.Position;
        newStage.Position = rest + new Vector2(-width, 0);
        newStage.CreateTween().SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out)
            .TweenProperty(newStage, "position", rest, SlideSeconds);
        old.Position = rest;
        var gone = old.CreateTween().SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        gone.TweenProperty(old, "position", rest + new Vector2(width, 0), SlideSeconds);
        // Freed only once its slide has finished.
        gone.TweenCallback(Callable.From(old.QueueFree));
    }

    /// <summary>
    /// Redraws the card and refreshes the waiting words, where they exist, for the chosen price.
    /// </summary>
    private void QueuesHeard()
    {
        if (_pricedTable is { } pill && GodotObject.IsInstanceValid(pill))
        {
            pill.QueueRedraw();
        }
        if (_waitingWords is { } words && GodotObject.IsInstanceValid(words) && _chosenPrice is { } price)
        {
            words.Text = WaitingWords(price);
        }
    }

    /// <summary>
    /// Players waiting at a price for the current length. The count is 0 without online data or
    /// without an entry; short queues are keyed by price and round count together.
    /// </summary>
    private int WaitingAt(int price)
        => _pricesShelem
            ? ShelemWaitingAt(price)
            : _pricesKhabis
                ? KhabisWaitingAt(price)
                : (_pricesPasur
            ? _online?.PasurQueues.GetValueOrDefault(price) ?? 0
            : _chosenRounds is 0
                ? _online?.Queues.TryGetValue(price, out var waiting) is true ? waiting : 0
                : _online?.ShortQueues.TryGetValue((price, _chosenRounds), out var waitingShort) is true ? waitingShort : 0);
}
