using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Accounts.Contract;
using Godot;

namespace Quamevel.Hokm;

public partial class DoorView : Control
{
    /// A door's pictographic tile: the tea glass, the arch, the hourglass, Pasur's four cards, or the
    /// ranks glyph for any other picture.
    private static void DrawHallPicture(CanvasItem on, string picture, Vector2 centre, float r)
    {
        // Builds a closed arch outline: the foot, then the spring line, nine points up the left
        // curve, eight down the right, and the other foot. The right side starts at step 7 so the
        // apex is not added twice.
        Vector2[] Arch(float halfWide, float spring, float apex, float foot)
        {
            var points = new List<Vector2>
            {
                centre + new Vector2(-halfWide, foot),
                centre + new Vector2(-halfWide, spring),
            };
            // the left side rises to the apex, the right side comes back down to the spring line
            for (var step = 1; step <= 8; step++) points.Add(centre + Curve(-halfWide, step / 8f));
            for (var step = 7; step >= 0; step--) points.Add(centre + Curve(halfWide, step / 8f));
            points.Add(centre + new Vector2(halfWide, foot));
            return points.ToArray();

            Vector2 Curve(float side, float t)
            {
                var from = new Vector2(side, spring);
                var bend = new Vector2(side, apex + (spring - apex) * 0.35f);
                var to = new Vector2(0, apex);
                // A quadratic Bézier curve. The control point sits 35% of the way from the apex
                // down to the spring, which gives the arch its shoulders.
                return (1 - t) * (1 - t) * from + 2 * (1 - t) * t * bend + t * t * to;
            }
        }

        // Rows above "top" are left out. For top = -0.45 the first row at -0.8 is dropped, and
        // this smaller polygon is used for the tea inside the glass.
        Vector2[] Glass(float grow, float top)
        {
            var points = new List<Vector2>();
            float[] heights = [-0.8f, -0.45f, -0.1f, 0.25f, 0.62f];
            float[] halves = [0.5f, 0.42f, 0.3f, 0.36f, 0.4f];
            for (var i = 0; i < heights.Length; i++)
                if (heights[i] >= top) points.Add(centre + new Vector2(-halves[i] * r * grow, heights[i] * r));
            for (var i = heights.Length - 1; i >= 0; i--)
                if (heights[i] >= top) points.Add(centre + new Vector2(halves[i] * r * grow, heights[i] * r));
            return points.ToArray();
        }

        switch (picture)
        {
            case "pasur":
                DrawFourCards(on, centre, r * 2.2f, Kit.PaperInk);
                return;
            case "tea":
            {
                var saucer = centre + new Vector2(0, r * 0.78f);
                // The Y scale of 0.28 flattens the circle into an ellipse for the saucer. The
                // transform is reset right after so later shapes are not squashed.
                on.DrawSetTransform(saucer, 0, new Vector2(1, 0.28f));
                on.DrawCircle(Vector2.Zero, r * 0.85f, Tiles.Gold, true, -1, true);
                on.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
                var paper = PatoqView.Paper;
                // This changes a copy of the colour value, not the shared paper colour.
                paper.A = 0.9f;
                on.DrawColoredPolygon(Glass(1, -1), paper);
                on.DrawColoredPolygon(Glass(0.8f, -0.45f), new Color("a3261a"));
                var rim = Glass(1, -1);
                // The first point is repeated to close the outline.
                on.DrawPolyline([.. rim, rim[0]], Tiles.Gold, Mathf.Max(1, r * 0.06f), true);
                return;
            }
            case "arch":
                on.DrawColoredPolygon(Arch(r * 0.95f, -r * 0.1f, -r * 1.05f, r * 0.9f), PatoqView.Paper);
                on.DrawColoredPolygon(Arch(r * 0.55f, r * 0.05f, -r * 0.62f, r * 0.9f), Tiles.DayCobalt);
                on.DrawCircle(centre + new Vector2(0, -r * 0.84f), r * 0.1f, Tiles.Gold, true, -1, true);
                on.DrawLine(centre + new Vector2(-r * 0.95f, r * 0.9f), centre + new Vector2(r * 0.95f, r * 0.9f),
                    Tiles.Gold, Mathf.Max(1, r * 0.08f), true);
                return;
            case "glass":
            {
                var top = centre + new Vector2(0, -r * 0.82f);
                var bottom = centre + new Vector2(0, r * 0.82f);
                var half = r * 0.62f;
                on.DrawColoredPolygon([top + new Vector2(-half, 0), top + new Vector2(half, 0), centre], PatoqView.Paper);
                on.DrawColoredPolygon([bottom + new Vector2(-half, 0), bottom + new Vector2(half, 0), centre], PatoqView.Paper);
                on.DrawColoredPolygon([top + new Vector2(-half * 0.5f, r * 0.42f), top + new Vector2(half * 0.5f, r * 0.42f), centre],
                    Tiles.DayCobalt);
                on.DrawColoredPolygon([bottom + new Vector2(-half * 0.8f, -r * 0.04f), bottom + new Vector2(half * 0.8f, -r * 0.04f),
                    bottom + new Vector2(0, -r * 0.42f)], Tiles.DayCobalt);
                var stroke = Mathf.Max(1, r * 0.14f);
                on.DrawLine(top + new Vector2(-half * 1.2f, 0), top + new Vector2(half * 1.2f, 0), Tiles.Gold, stroke, true);
                on.DrawLine(bottom + new Vector2(-half * 1.2f, 0), bottom + new Vector2(half * 1.2f, 0), Tiles.Gold, stroke, true);
                return;
            }
            default:
                PatoqView.DrawTabPicture(on, "ranks", centre, r, []);
                return;
        }
    }

    /// The lock tile a locked door wears: the shipped picture if there is one, else a drawn padlock.
    internal static void DrawLock(CanvasItem on, Vector2 centre, float r)
    {
        var picture = Tiles.Online("lock");
        if (picture != null)
        {
            var high = r * 2.2f;
            // The picture's aspect ratio is kept at a height of 2.2·r. A zero-height texture would
            // divide by zero here.
            var wide = high * picture.GetWidth() / picture.GetHeight();
            on.DrawTextureRect(picture, new Rect2(centre.X - wide / 2, centre.Y - high / 2, wide, high), false);
            return;
        }
        on.DrawArc(centre + new Vector2(0, -r * 0.25f), r * 0.45f, Mathf.Pi, Mathf.Tau, 16, Tiles.Ink,
            Mathf.Max(1.5f, r * 0.22f), true);
        var body = new Rect2(centre + new Vector2(-r * 0.7f, -r * 0.25f), new Vector2(r * 1.4f, r * 1.1f));
        var box = new StyleBoxFlat { BgColor = Tiles.Ink, AntiAliasing = true };
        box.SetCornerRadiusAll(Mathf.RoundToInt(r * 0.2f));
        on.DrawStyleBox(box, body);
        on.DrawCircle(body.GetCenter(), r * 0.16f, Tiles.Gold, true, -1, true);
    }

    /// The main call-to-action: the kit's button when its art is shipped, a cobalt pill otherwise.
    private Button MainButton(string text, float wide, Action press)
    {
        Button button;
        if (Tiles.Kit("button-main") != null)
        {
            // The label size is shrunk to fit the width minus the kit's end caps, taken as 1.3
            // times the button height.
            var fontSize = Look.Fits(Look.Bold, Words.T(text), Mathf.RoundToInt(H * 0.034f), wide - Kit.Tall(H) * 1.3f);
            button = Kit.Button(text, new Vector2(wide, Kit.Tall(H)), fontSize, Kit.Kind.Main);
        }
        else
        {
            var high = H * 0.075f;
            button = Pill(text, Tiles.Cobalt, Tiles.Cobalt.Lightened(0.12f), Tiles.Cobalt.Darkened(0.15f), PatoqView.Paper,
                Look.Bold, Mathf.RoundToInt(H * 0.034f), high, wide);
        }
        button.MouseDefaultCursorShape = CursorShape.PointingHand;
        button.Pressed += press;
        return button;
    }

    /// A rounded, gold-rimmed pill button; the text shrinks to fit when a width is given.
    private static Button Pill(string text, Color fill, Color hover, Color pressed, Color ink, Font font, int size,
        float high, float wide)
    {
        StyleBoxFlat Box(Color background)
        {
            var box = new StyleBoxFlat { BgColor = background, BorderColor = Tiles.Gold, AntiAliasing = true };
            box.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(high * 0.03f)));
            box.SetCornerRadiusAll(Mathf.RoundToInt(high * 0.45f));
            box.ContentMarginLeft = box.ContentMarginRight = high * 0.4f;
            box.ShadowColor = new Color(0, 0, 0, 0.22f);
            box.ShadowSize = 3;
            box.ShadowOffset = new Vector2(0, 2);
            return box;
        }

        var button = new Button
        {
            Text = text,
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(wide, high),
            Size = new Vector2(wide, high),
            ClipText = false,
        };
        button.AddThemeStyleboxOverride("normal", Box(fill));
        button.AddThemeStyleboxOverride("hover", Box(hover));
        button.AddThemeStyleboxOverride("pressed", Box(pressed));
        // The disabled look reuses the normal fill, so only the font colour, which is also the
        // same, could tell the two apart.
        button.AddThemeStyleboxOverride("disabled", Box(fill));
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        button.AddThemeFontOverride("font", font);
        // A width of zero or less means the font size is not fitted. Otherwise 0.4·high of padding
        // on each side is taken off the width.
        button.AddThemeFontSizeOverride("font_size", wide > 0 ? Look.Fits(font, Words.T(text), size, wide - high * 0.8f) : size);
        foreach (var slot in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color",
                     "font_disabled_color", "font_hover_pressed_color" })
            button.AddThemeColorOverride(slot, ink);
        return button;
    }

    /// The purse: a coin, the player's coins in short form and a plus; tapping it opens the kiosk.
    private Control PricesPurse()
    {
        var high = H * 0.07f;
        var coins = PricesPurseNow;
        // With no coin count known the label is empty and takes no width.
        var number = coins is { } held ? Words.Short(held) : string.Empty;
        var numberSize = Mathf.RoundToInt(high * 0.46f);
        var coin = high * 0.56f;
        var numberWide = Look.Bold.GetStringSize(number, HorizontalAlignment.Left, -1, numberSize).X;
        var plus = high * 0.8f;
        // The width is the sum of the padding, coin, gap, number, gap, plus and padding. The paint
        // code below walks x across the same terms in the same order, so the two must change
        // together.
        var wide = high * 0.35f + coin + high * 0.18f + numberWide + high * 0.25f + plus + high * 0.1f;
        var purse = new Button
        {
            FocusMode = FocusModeEnum.None,
            Size = new Vector2(wide, high),
            CustomMinimumSize = new Vector2(wide, high),
        };
        foreach (var slot in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            purse.AddThemeStyleboxOverride(slot, new StyleBoxEmpty());
        purse.MouseDefaultCursorShape = CursorShape.PointingHand;
        purse.Pressed += ShowTheKiosk;
        purse.AddChild(new Drawn
        {
            Size = purse.Size,
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, size) =>
            {
                var middle = size.Y / 2;
                var x = high * 0.35f;
                on.DrawCircle(new Vector2(x + coin / 2, middle), coin / 2, Tiles.Gold, true, -1, true);
                x += coin + high * 0.18f;
                // Nudging the baseline by 0.35 of the font size roughly centres the digits
                // vertically.
                on.DrawString(Look.Bold, new Vector2(x, middle + numberSize * 0.35f), number, HorizontalAlignment.Left, -1,
                    numberSize, PatoqView.Paper);
                x += numberWide + high * 0.25f;
                var plusAt = new Vector2(x + plus / 2, middle);
                var arm = plus * 0.2f;
                var stroke = Mathf.Max(1, plus * 0.08f);
                on.DrawLine(plusAt - new Vector2(arm, 0), plusAt + new Vector2(arm, 0), PatoqView.Paper, stroke, true);
                on.DrawLine(plusAt - new Vector2(0, arm), plusAt + new Vector2(0, arm), PatoqView.Paper, stroke, true);
            },
        });
        return purse;
    }

    private void PlayKhabisOnline()
    {
        // a parked table knocking answers before a second is reserved
        var own = LiveTables.OwnKhabis;
        // An existing parked table is reopened and the whole ladder setup below is skipped.
        if (own != null) { LiveTables.Open(own, GetTree()); return; }
        // Exactly one game flag is set. The Hall* properties pick their source from these flags,
        // so a stale flag would read another game's queues.
        _pricesPasur = false; _pricesKhabis = true; _pricesShelem = false;
        _backToDoors = false;
        _pricesSample = false;
        // The stake and round choices are reset only after a connection is under way. A refused
        // connect leaves the previous choices untouched.
        if (!Connect(false)) return;
        // Khabis starts at 3 hands, Pasur at 0 (which means no rounds choice), and Shelem at a
        // game to 200.
        _pricesAsked = 0; _chosenPrice = null; _chosenRounds = 3;
        _khabisPlayers = Session.KhabisPlayers;
        Show(Session.SignedIn ? Panel.Online : Panel.SignIn);
    }

    /// A Khabis stakes card was picked — sit at that table once the house lists its rooms.
    private void SitAtKhabisWhenOffered()
    {
        // The pick is cleared only after the rooms arrive. Clearing it earlier would lose the
        // choice if the list is still empty on this update.
        if (_khabisSitAt is not { } pick || _online is not { KhabisRooms: { Length: > 0 } })
        { return; } // no pick waiting, or the list isn't in yet (try again next update)
        _khabisSitAt = null;
        _online.SitAtKhabis(pick.Item1, pick.Item2, pick.Item3);
        // The online panel is redrawn only while this is still the Khabis ladder on that panel, so
        // a late seat cannot repaint another game's sheet.
        if (_pricesKhabis && _panel == Panel.Online) Show(Panel.Online);
    }

    /// The house's Khabis stakes at <paramref name="hands"/> (3 or 5) in ascending order; nothing while
    /// there is no connection.
    private int[] KhabisPricesOf(int hands)
    {
        // Any hand count other than 3 or 5 yields no stakes, and so does a missing connection. The
        // room list is filtered, de-duplicated and sorted whatever the hand count is, so 3 and 5
        // show the same prices. For example, rooms [0, 50, 20, 50] become [20, 50].
        if (_online is not { } table || hands is not (3 or 5)) return [];
        return [.. table.KhabisRooms.Where(price => price > 0).Distinct().OrderBy(price => price)];
    }

    /// How many are waiting at the given Khabis stakes for the chosen seats and hands; 0 means an empty card.
    private int KhabisWaitingAt(int price) => _online is not { } table
        ? 0
        : table.KhabisQueues.GetValueOrDefault((price, _khabisPlayers, _chosenRounds));

    /// The seats-to-ask row for the Khabis house: two, three or four players.
    private void AddKhabisPlayers(Rect2 sheet, bool open)
    {
        var size = new Vector2(H * 0.15f, H * 0.062f);
        var gap = H * 0.012f;
        var cell = Mathf.RoundToInt(H * 0.026f);
        var stripW = 3 * size.X + 2 * gap; // three plates
        var left = Words.Rtl ? sheet.Position.X + H * 0.03f : sheet.End.X - H * 0.03f - stripW;
        var y = sheet.Position.Y + H * 0.02f;
        for (var seats = 2; seats <= 4; seats++)
        {
            var many = seats;
            var kind = many == _khabisPlayers ? Kit.Kind.Main : Kit.Kind.Plain;
            var plate = Kit.Button(Words.T("{0} players", many), size, cell, kind);
            // Plates run two, three, four from the left, and four, three, two in right-to-left
            // text. For many = 3 the offset is one plate plus one gap either way.
            plate.Position = new(left + (Words.Rtl ? 4 - many : many - 2) * (size.X + gap), y);
            // When the sheet is closed only the current count stays live and fully opaque; the
            // others are greyed to 0.55 alpha.
            if (!open && many != _khabisPlayers) { plate.Disabled = true; plate.Modulate = new(1, 1, 1, 0.55f); }
            // The press does nothing when the count is already chosen, which saves a sound and a
            // redraw. The choice is also stored in the session, so the next Khabis visit starts
            // from it.
            plate.Pressed += () => { if (_khabisPlayers != many) { _khabisPlayers = many; Session.KhabisPlayers = many; Sound.Play("tap"); Show(Panel.Online); } };
            AddChild(plate);
        }
    }

    /// The seats of one Khabis table: two sit top and bottom, three take the two sides and the bottom,
    /// four the top, both sides and the bottom.
    private Vector2[] KhabisSeats(Vector2 middle, Vector2 axes, float start) => _khabisPlayers switch
    {
        2 => [middle + new Vector2(0, -axes.Y), middle + new Vector2(0, axes.Y)],
        3 => [middle + new Vector2(start * axes.X, 0), middle + new Vector2(-start * axes.X, 0),
            middle + new Vector2(0, axes.Y)],
        _ => [middle + new Vector2(0, -axes.Y), middle + new Vector2(start * axes.X, 0),
            middle + new Vector2(-start * axes.X, 0), middle + new Vector2(0, axes.Y)],
    };

    private void ShowKhabisBoard()
    {
        // This is set even if the connect below fails, so closing returns to the doors.
        _backToDoors = true;
        // the board is on the wire unless this is a sample launch
        if (!Launch.Said.Contains("--ladder-sample") && !Connect(false, play: false)) return;
        OpenTheKhabisBoard();
    }

    /// The Khabis Hall over the door.
    private void OpenTheKhabisBoard()
    {
        _khabisHall = new LadderView { Size = Size, Khabis = true };
        // the sample launch serves its own ladders; otherwise the hall rides the wire
        if (!Launch.Said.Contains("--ladder-sample")) _khabisHall.Wire = _online;
        // Both handlers drop the reference before acting, so a later HallHungUp does not re-wire a
        // hall that has already closed.
        _khabisHall.Closed += () => { _khabisHall = null; Show(Panel.Doors); };
        _khabisHall.SignIn += () => { _khabisHall = null; SignInAtTheDoor(); };
        AddChild(_khabisHall);
    }

    /// Hand an open hall the current link again.
    private void KhabisHallHungUp()
    { if (_khabisHall is null || !Connect(false, play: false)) return; _khabisHall.Wire = _online; }

    /// Turn onto the Khabis table over the seated wire.
    private void ToTheKhabisTable()
    {
        // Order matters. The seated connection is handed to the next scene before the field is
        // cleared and the listener cancelled, so the table keeps the live link. The null-forgiving
        // marks assume a seated connection and a running listener.
        KhabisView.Next = _online!.TakeKhabis();
        _online = null;
        _khabisHall = null;
        _listening!.Cancel();
        GetTree().ChangeSceneToFile("res://scenes/Khabis.tscn");
    }

    /// The seats a ladder asks for — four at Hokm and Shelem, two at Pasur, the chosen count at Khabis.
    private int HallSeats => _pricesShelem ? 4 : _pricesKhabis ? _khabisPlayers : _pricesPasur ? 2 : 4;

    /// Does the house offer rooms at this ladder.
    private bool HallChoosing => _pricesShelem ? _online?.ShelemRooms is { Length: > 0 }
        : _pricesKhabis ? _online?.KhabisRooms is { Length: > 0 }
        : _pricesPasur ? _online?.PasurRooms is { Length: > 0 }
        : _online?.Choosing == true;

    /// Our queue entry at this ladder now.
    private int? HallQueuedAt => _pricesShelem ? _online?.ShelemQueuedAt?.Item1
        : _pricesKhabis ? _online?.KhabisQueuedAt?.Item1
        : _pricesPasur ? _online?.PasurQueuedAt
        : _online?.QueuedAt;

    private int HallQueuedWith => _pricesShelem ? _online?.ShelemQueuedWith ?? 0
        : _pricesKhabis ? _online?.KhabisQueuedWith ?? 0
        : _pricesPasur ? _online?.PasurQueuedWith ?? 0
        : _online?.QueuedWith ?? 0;

    private bool HallSeated => _pricesShelem ? _online?.ShelemSeated == true
        : _pricesKhabis ? _online?.KhabisSeated == true
        : _pricesPasur ? _online?.PasurSeated == true
        : _online?.Seated == true;

    private int HallRoomsSaid => _pricesShelem ? _online?.ShelemRooms.Length ?? 0
        : _pricesKhabis ? _online?.KhabisRooms.Length ?? 0
        : _pricesPasur ? _online?.PasurRooms.Length ?? 0
        : _online?.Rooms.Count ?? 0;

    /// <summary>
    /// Reads -1 with no connection, so it never equals a version the house has actually told.
    /// </summary>
    private int HallQueuesTold => _pricesShelem ? _online?.ShelemVersion ?? -1 : _pricesKhabis ?
        _online?.KhabisVersion ?? -1 : _pricesPasur ? _online?.PasurVersion ?? -1 : _online?.QueuesTold ?? -1;

    private void PlayPasurOnline()
    {
        // a parked table knocking answers before a second is reserved
        var own = LiveTables.Own(true);
        if (own != null) { LiveTables.Open(own, GetTree()); return; }
        _pricesPasur = true; _pricesKhabis = false; _pricesShelem = false;
        _backToDoors = false;
        _pricesSample = false;
        if (!Connect(false)) return;
        _pricesAsked = 0; _chosenPrice = null; _chosenRounds = 0;
        Show(Session.SignedIn ? Panel.Online : Panel.SignIn);
    }

    private void PlayShelemOnline()
    {
        var own = LiveTables.OwnShelem;
        if (own != null) { LiveTables.Open(own, GetTree()); return; }
        _pricesPasur = _pricesKhabis = false; _pricesShelem = true;
        _backToDoors = false;
        _pricesSample = false;
        if (!Connect(false)) return;
        _pricesAsked = 0; _chosenPrice = null; _chosenRounds = 200;
        _shelemJokers = Session.ShelemJokers; // the house we ask for, kept in the session
        Show(Session.SignedIn ? Panel.Online : Panel.SignIn);
    }

    /// A Shelem stakes card was picked — sit at that table once the house lists its rooms.
    private void SitAtShelemWhenOffered()
    {
        if (_shelemSitAt is not { } pick || _online is not { ShelemRooms: { Length: > 0 } })
        { return; }
        _shelemSitAt = null;
        _online.SitAtShelem(pick.Item1, pick.Item2, pick.Item3);
        if (_pricesShelem && _panel == Panel.Online) Show(Panel.Online);
    }

    /// The house's Shelem stakes for a game to <paramref name="gameTo"/> (200 or 505) in ascending order.
    private int[] ShelemPricesOf(int gameTo)
    {
        // Same shape as the Khabis list: only 200 or 505 pass, then zero and negative prices are
        // dropped and repeats merged into one ascending row.
        if (_online is not { } table || gameTo is not (200 or 505)) return [];
        return [.. table.ShelemRooms.Where(price => price > 0).Distinct().OrderBy(price => price)];
    }

    /// How many are waiting at the given Shelem stakes for the chosen rounds and jokers.
    private int ShelemWaitingAt(int price) => _online is not { } table
        ? 0
        : table.ShelemQueues.GetValueOrDefault((price, _chosenRounds, _shelemJokers));

    /// The "with jokers" switch on the Shelem stakes sheet.
    private void AddShelemJokers(Rect2 sheet, bool open)
    {
        var size = new Vector2(H * 0.17f, H * 0.062f);
        var left = Words.Rtl ? sheet.Position.X + H * 0.03f : sheet.End.X - H * 0.03f - size.X;
        var y = sheet.Position.Y + H * 0.02f;
        var plate = Kit.Button("with jokers", size, Mathf.RoundToInt(H * 0.026f),
            _shelemJokers ? Kit.Kind.Main : Kit.Kind.Plain);
        plate.Position = new(left, y);
        // A closed switch cannot be pressed. It is dimmed only when it is off, so a jokers house
        // that is already chosen stays readable.
        if (!open) { plate.Disabled = true; if (!_shelemJokers) plate.Modulate = new(1, 1, 1, 0.55f); }
        plate.Pressed += () =>
        {
            _shelemJokers = !_shelemJokers;
            Session.ShelemJokers = _shelemJokers;
            Sound.Play("tap");
            Show(Panel.Online);
        };
        AddChild(plate);
    }

    private void ShowShelemBoard()
    {
        _backToDoors = true;
        if (!Launch.Said.Contains("--ladder-sample") && !Connect(false, play: false)) return;
        OpenTheShelemBoard();
    }

    /// The Shelem Hall over the door.
    private void OpenTheShelemBoard()
    {
        _shelemHall = new LadderView { Size = Size, Shelem = true };
        // the sample launch serves its own ladders; otherwise the hall rides the wire
        if (!Launch.Said.Contains("--ladder-sample")) _shelemHall.Wire = _online;
        _shelemHall.Closed += () => { _shelemHall = null; Show(Panel.Doors); };
        _shelemHall.SignIn += () => { _shelemHall = null; SignInAtTheDoor(); };
        AddChild(_shelemHall);
    }

    /// Hand an open hall the current link again.
    private void ShelemHallHungUp()
    { if (_shelemHall is null || !Connect(false, play: false)) return; _shelemHall.Wire = _online; }

    /// Turn onto the Shelem table over the seated wire.
    private void ToTheShelemTable()
    {
        // Same handover as Khabis: take the table first, then drop our reference and stop
        // listening, then change scene.
        ShelemView.Next = _online!.TakeShelem();
        _online = null;
        _shelemHall = null;
        _listening!.Cancel();
        GetTree().ChangeSceneToFile("res://scenes/Shelem.tscn");
    }
}
