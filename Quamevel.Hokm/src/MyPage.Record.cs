/*
 * Builds parts of the profile page: a language picker, a clock button with a searchable list of
 * time zones, an on/off switch, round and bare buttons with drawn faces, small drawing helpers,
 * and the record and showcase panels filled from the wire to the house. Every piece is added as a
 * child node. A choice writes to Session, may emit a signal, and calls Build() to lay the page out
 * again from fields such as _clocks, _clockTyped, _group and _placing. Ask requests data according
 * to the open tab. CardCame reports each new profile version, and the Add methods lay out what has
 * arrived, or a waiting line until it does. Pressable pieces pair an invisible Bare button, which
 * takes the input, with a Drawn child that paints and ignores the mouse, so a hover lift moves
 * only the face.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quamevel.Hokm;

public partial class MyPage : Control
{
    /// <summary>
    /// Lists each offered language by name, with its index as the item id, and selects the one
    /// matching Words.Code. Picking one applies it through Words.Choose, stores it in
    /// Session.Language and saves at once.
    /// </summary>
    OptionButton Languages()
    {
        var offered = Words.Offered;
        // The same size as the clock button in ClockNow, so the two buttons sit alike.
        var size = new Vector2(H * 0.34f, Kit.Tall(H) * 0.9f);
        var language = new OptionButton
        {
            AutoTranslateMode = AutoTranslateModeEnum.Disabled,
            Size = size,
            CustomMinimumSize = size,
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        // With the kit texture, one plate is shared by normal, hover and pressed, so the picker
        // keeps its look. Without it, translucent white fills are used, brighter for hover and
        // pressed.
        var face = Tiles.Kit("button-plain");
        if (face != null)
        {
            var plate = new KitBox { Texture = face };
            plate.ContentMarginLeft = plate.ContentMarginRight = H * 0.05f;
            foreach (string state in new[] { "normal", "hover", "pressed" })
                language.AddThemeStyleboxOverride(state, plate);
        }
        else
        {
            language.AddThemeStyleboxOverride("normal", Look.Fill(Colors.White with { A = 0.6f }));
            language.AddThemeStyleboxOverride("hover", Look.Fill(Colors.White with { A = 0.85f }));
            language.AddThemeStyleboxOverride("pressed", Look.Fill(Colors.White with { A = 0.85f }));
        }
        language.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        language.AddThemeFontOverride("font", Look.Bold);
        language.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(H * 0.032f));
        // Every font colour state is set to the same ink, so the text never changes colour as the
        // pointer moves or presses.
        foreach (string state in new[] { "font_color", "font_hover_color", "font_pressed_color",
                 "font_focus_color", "font_hover_pressed_color" })
            language.AddThemeColorOverride(state, Kit.PaperInk);
        language.AddThemeColorOverride("modulate_arrow", Kit.PaperInk);
        // The popup list turns off auto translation as well and is dressed at the same font size
        // as the button.
        PopupMenu switcher = language.GetPopup();
        switcher.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        Kit.DressMenu(switcher, H, Mathf.RoundToInt(H * 0.032f));
        // The id equals the index into offered, so the index that ItemSelected passes maps
        // straight back into the same captured list.
        for (int one = 0; one < offered.Count; one++)
        {
            language.AddItem(offered[one].Name, one);
            if (offered[one].Code == Words.Code) language.Select(one);
        }
        language.ItemSelected += pick => { Words.Choose(offered[(int)pick].Code); Session.Language = offered[(int)pick].Code; Launch.Save(); };
        // When _languagesDown is set, the popup of this new picker opens as soon as the picker is
        // ready.
        if (_languagesDown) language.Ready += () => language.ShowPopup();
        return language;
    }

    /// <summary>The clock's own line: the place it stands for and its hour now, or the hour
    /// now when no place is chosen.</summary>
    static string ClockSaid(string zone)
        => zone is null ? MyClock.Hour(DateTime.UtcNow) : MyClock.Place(zone) + "  " + MyClock.HourIn(zone);

    /// <summary>The clock as a plain button: pressing it opens the list of clocks.</summary>
    Button ClockNow()
    {
        // The label is the place and hour of the clock in use, or only the hour when no zone is
        // chosen.
        var were = Kit.Button(ClockSaid(MyClock.Name), new Vector2(H * 0.34f, Kit.Tall(H) * 0.9f),
            Mathf.RoundToInt(H * 0.03f), Kit.Kind.Plain);
        were.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        // Clears any earlier typing, so the list opens unfiltered, then rebuilds with _clocks set.
        were.Pressed += () => { _clocks = true; _clockTyped = string.Empty; Build(); };
        return were;
    }

    /// <summary>The list of clocks: a back button beside a panel, then the field for a city's
    /// name, and below it every clock standing. Pressing a clock puts it in use at once.</summary>
    void AddClocks(Rect2 room)
    {
        // Height of the top band that holds the back button and the panel beside it.
        float tall = Kit.Tall(H) + H * 0.02f;
        // Back leaves the list for the game section's rows.
        void GoTo() { _clocks = false; Build(); }
        var back = Kit.Fitting("back", H, H * 0.16f, Kit.Kind.Plain);
        back.Pressed += GoTo;
        back.Position = new Vector2(room.Position.X + Along(room.Size.X, room.Size.X - back.Size.X - H * 0.02f, back.Size.X), room.Position.Y);
        AddChild(back);
        // The panel takes the rest of the row: the room's width less the back button and H*0.06 of
        // spacing.
        float act = room.Size.X - back.Size.X - H * 0.06f;
        var panelOf = new Drawn { Position = new Vector2(room.Position.X + Along(room.Size.X, 0f, act), room.Position.Y), Size = new Vector2(act, tall), MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, s) => Kit.DrawPanel(on, new Rect2(Vector2.Zero, s), H, 0.11f) };
        AddChild(panelOf);
        float gap = H * 0.014f;
        float wide = room.Size.X - H * 0.025f;
        // As many columns fit as cells at least H*0.36 wide, counting one gap between cells, but
        // never fewer than two. For example, with H=1000 and wide=1000, gap is 14, 1014/374 is
        // 2.7, so 2 columns of (1000-14)/2 = 493.
        int across = Math.Max(2, (int)((wide + gap) / (H * 0.36f + gap)));
        var cell = new Vector2((wide - gap * (across - 1)) / across, Kit.Tall(H) * 0.85f);
        float fieldTall = H * 0.07f;
        var field = Kit.Field(Words.T("write a city's name"), H, Mathf.RoundToInt(H * 0.028f), 24, LineEdit.VirtualKeyboardTypeEnum.Default);
        // The field is made anew on every call, so its text comes back from _clockTyped.
        field.Text = _clockTyped;
        field.Position = new Vector2(room.Position.X, room.Position.Y + tall + H * 0.01f);
        field.Size = new Vector2(wide, fieldTall);
        field.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        field.Alignment = Words.Along(HorizontalAlignment.Left);
        // Stores under Lift.Under the height of two rows of cells plus one gap. For example, cells
        // 85 tall with gap 14 give (85+14)*2+14 = 212.
        field.SetMeta(Lift.Under, (cell.Y + gap) * 2f + gap);
        AddChild(field);
        // The scroll starts below the band, the field and their gaps, and takes the rest of the
        // room's height.
        float from = tall + fieldTall + H * 0.01f + gap;
        var scroll = new ScrollContainer { Position = new Vector2(room.Position.X, room.Position.Y + from),
            Size = new Vector2(room.Size.X, room.Size.Y - from), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(scroll);
        var list = new Control { MouseFilter = MouseFilterEnum.Pass };
        scroll.AddChild(list);
        // The name the tile faces compare against when they paint. A tile press updates it
        // together with Session.Clock.
        string inUse = MyClock.Name;
        // Rebuilds the tiles for the given typing. It runs once below and again on every change to
        // the field.
        void Rows(string asked)
        {
            // The old tiles are queued for freeing while the new ones are added at once.
            list.GetChildren().ToList().ForEach(one => one.QueueFree());
            // The zones the typing reaches, best first; blank typing reaches them all.
            var found = MyClock.Found(asked);
            // The rows are rounded up, and there is always at least one, so the scroll never
            // shrinks to nothing. For example, 5 clocks with 2 across gives 3 rows.
            list.CustomMinimumSize = new Vector2(wide, (cell.Y + gap) * Mathf.Max(1, (found.Count + across - 1) / across));
            int at = 0;
            void One(string zone)
            {
                // Tiles are numbered in the order found gives them. tile % across is the column
                // and tile / across the row. For example, with 3 across, tile 4 sits in column 1,
                // row 1.
                int tile = at++;
                var pressed = Bare(cell);
                // The ring's width grows with the tile's height but is never under 1.6.
                static float gold(Vector2 s) => Mathf.Max(1.6f, s.Y * 0.07f);
                pressed.Position = new Vector2(Along(wide, tile % across * (cell.X + gap), cell.X), tile / across * (cell.Y + gap));
                var face = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = cell };
                face.Paint = (on, s) =>
                {
                    // Worked out at paint time, so the highlight follows the current value of
                    // inUse.
                    bool chosen = zone == inUse;
                    var box = new Rect2(Vector2.Zero, s);
                    on.DrawStyleBox(Look.Fill(chosen ? Colors.White with { A = 0.92f } : new Color(0f, 0f, 0f, 0.36f)), box);
                    on.DrawStyleBox(Look.Ring(Colors.White with { A = 0.7f }, gold(s), H * 0.012f), box);
                    // The place, and under it the hour it reads now.
                    PatoqView.Write(on, Look.Bold, MyClock.Place(zone), Mathf.RoundToInt(H * 0.032f),
                        chosen ? Kit.PaperInk : Colors.White with { A = 0.6f }, s.X * 0.06f, s.X * 0.88f, s.Y * 0.48f, HorizontalAlignment.Center, false);
                    PatoqView.Write(on, Look.Serif, MyClock.HourIn(zone), Mathf.RoundToInt(H * 0.026f),
                        chosen ? Kit.PaperInk : Colors.White.Darkened(0.3f), s.X * 0.06f, s.X * 0.88f, s.Y * 0.84f, HorizontalAlignment.Center, false);
                };
                pressed.AddChild(face);
                // Hovering lifts only the face. The button under it stays put, so the pointer does
                // not leave it.
                pressed.MouseEntered += () => face.Position = new Vector2(0f, -H * 0.006f);
                pressed.MouseExited += () => face.Position = Vector2.Zero;
                // _clocks is left set, so after the rebuild the list is still shown, with this
                // zone highlighted and the typing cleared.
                pressed.Pressed += () => { Sound.Play("tap"); inUse = zone; Session.Clock = zone; EmitSignal(SignalName.ClockChanged); _clockTyped = string.Empty; Build(); };
                list.AddChild(pressed);
            }
            foreach (string zone in found) One(zone);
        }
        // Each change is kept in _clockTyped first, so the typing survives any later Build.
        field.TextChanged += typed => { _clockTyped = typed; Rows(typed); };
        field.TextSubmitted += typed =>
        {
            // Submitting blank text leaves the list, just as Back does.
            string city = typed.Trim();
            if (city == string.Empty) { GoTo(); return; }
            // Needs an exact, case-sensitive match with a place's name.
            var known = MyClock.Places.FirstOrDefault(place => place.Name == city);
            // A typed city is put in use only when it names a known place or is a zone offered.
            // Otherwise the text is just cleared.
            string zone = known.Id ?? (MyClock.Offered().Contains(city) ? city : null);
            // Unlike a tile press, this does not play a sound or set inUse; the rebuild that
            // follows draws the list again.
            if (zone != null) { Session.Clock = zone; EmitSignal(SignalName.ClockChanged); }
            _clockTyped = string.Empty;
            Build();
        };
        // The first fill uses the kept typing, so a rebuild shows the same filtered rows.
        Rows(_clockTyped);
        // Focus returns to the field only when there is typing and the launch arguments include
        // --keyboard. The call is deferred, so it runs after this build is done.
        if (_clockTyped.Length > 0 && Launch.Said.Contains("--keyboard"))
            Callable.From(field.GrabFocus).CallDeferred();
    }

    /// <summary>A switch: an oval button over its own drawn track, pressing it flips the value.
    /// The button and the drawn track are apart, so the drawing never owns the node that takes
    /// the press.</summary>
    Button Switch(bool on, Action<bool> flip)
    {
        // Twice as wide as it is tall, so the track has room for the knob to travel.
        Vector2 small = new Vector2(H * 0.14f, H * 0.07f);
        var control = Bare(small);
        var track = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = small };
        track.Paint = (on2, s) =>
        {
            // The track is fully rounded, its ends half its height.
            var band = new Rect2(Vector2.Zero, s);
            // The colours come from the value the switch was made with. A press passes the
            // opposite value to flip, and this picture does not change by itself.
            var rounded = Look.Fill(on ? Tiles.DayCobalt : new Color(0f, 0f, 0f, 0.36f));
            rounded.SetCornerRadiusAll(Mathf.RoundToInt(s.Y / 2f));
            rounded.ShadowColor = new Color(0f, 0f, 0f, 0.22f);
            rounded.ShadowOffset = new Vector2(0f, 2f);
            rounded.ShadowSize = 2;
            // The track shows the value the switch was made with.
            on2.DrawStyleBox(rounded, band);
            on2.DrawStyleBox(Look.Ring(on ? Tiles.Gold : Colors.White with { A = 0.45f }, Mathf.Max(1.5f, s.Y * 0.04f), s.Y / 2f), band);
            float head = s.Y * 0.72f;
            // room is how far the knob travels: width less height. Its centre sits half a height
            // from the left when off, and that far from the right when on. For example, a 140 by
            // 70 switch puts the knob at x=35 off and x=105 on.
            float room = s.X - s.Y;
            float at = on ? s.Y / 2f + room : s.Y / 2f;
            // A filled circle first, then a gold outline of the same radius over it.
            on2.DrawCircle(new Vector2(at, s.Y / 2f), head / 2f, on ? Colors.White : Colors.White.Darkened(0.35f));
            on2.DrawCircle(new Vector2(at, s.Y / 2f), head / 2f, Tiles.Gold, false, Mathf.Max(1.5f, head * 0.06f));
        };
        control.AddChild(track);
        control.Pressed += () => flip(!on);
        return control;
    }

    /// <summary>
    /// An invisible button: every state's style box is empty, so only its children are seen. It
    /// takes no focus and shows a pointing hand, serving as the pressable layer under the drawn
    /// faces.
    /// </summary>
    static Button Bare(Vector2 size)
    {
        var control = new Button { CustomMinimumSize = size, Size = size,
            FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
        var empty = new StyleBoxEmpty();
        foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            control.AddThemeStyleboxOverride(state, empty);
        return control;
    }

    /// <summary>A round button: a soft shadow, the fill and a gold ring, the icon on top, and a
    /// lift when the pointer comes over. Control and Drawn are split because the face is redrawn
    /// every time the pointer moves.</summary>
    /// <param name="icon">Draws the picture on the face.</param>
    static Button Round(float diameter, Color fill, Action<Godot.CanvasItem, Vector2> icon)
    {
        var small = new Vector2(diameter, diameter);
        var control = Bare(small);
        var face = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = small };
        face.Paint = (on, s) =>
        {
            // The shadow is the same circle pushed down 5% of the height. A radius of 0.46 of the
            // width leaves a margin for the ring and the lift.
            on.DrawCircle(s / 2f + new Vector2(0f, s.Y * 0.05f), s.X * 0.46f, new Color(0f, 0f, 0f, 0.25f), true, -1f, true);
            on.DrawCircle(s / 2f, s.X * 0.46f, fill, true, -1f, true);
            on.DrawArc(s / 2f, s.X * 0.46f, 0f, Mathf.Tau, 40, Tiles.Gold, Mathf.Max(1.5f, s.X * 0.05f), true);
            icon(on, s);
        };
        control.AddChild(face);
        // The lift is 5% of the diameter, moving only the face, as in the clock tiles.
        control.MouseEntered += () => face.Position = new Vector2(0f, -diameter * 0.05f);
        control.MouseExited += () => face.Position = Vector2.Zero;
        return control;
    }

    /// <summary>The pen button: a round face with a pen on it. A drawn sketch stands in when the
    /// kit has no pen.</summary>
    static Button PenButton(float diameter)
    {
        // The pen texture is looked up once when the button is made. Each paint then uses it, or
        // draws the sketch when there is none.
        var pen = Tiles.Kit("pen");
        return Round(diameter, Tiles.DayCobalt, (on, s) =>
        {
            if (pen is null) { DrawPen(on, s / 2f, s.X * 0.22f, Tiles.Gold); return; }
            Fit(on, pen, s / 2f, s.X * 0.6f, s.Y * 0.6f);
        });
    }

    /// <summary>A pen: a shaft and a lighter nib at 45 degrees.</summary>
    static void DrawPen(Godot.CanvasItem on, Vector2 at, float size, Color colour)
    {
        // along points up and to the right, since y grows downward, and across is at right angles
        // to it. The tip sits size below-left of the centre and the end size above-right.
        Vector2 along = new Vector2(1f, -1f).Normalized();
        Vector2 across = new Vector2(along.Y, -along.X);
        Vector2 tip = at - along * size;
        Vector2 end = at + along * size;
        float width = size * 0.34f;
        // The shaft starts 55% of the way from the tip. The quad from there to the end is the
        // shaft, and the lighter triangle back to the tip is the nib. Its full width is 0.68 of
        // size.
        Vector2 shaft = tip + along * size * 0.55f;
        on.DrawColoredPolygon(new[] { shaft + across * width, end + across * width,
            end - across * width, shaft - across * width }, colour);
        on.DrawColoredPolygon(new[] { tip, shaft + across * width, shaft - across * width },
            colour.Lightened(0.35f));
    }

    /// <summary>A padlock in ink: a shackle arc over a rounded body.</summary>
    static void DrawLock(Godot.CanvasItem on, Vector2 at, float size)
    {
        // The body is size wide and 0.75 size tall, its top 0.1 size above the centre. The shackle
        // is the upper half circle, π to τ, centred on the body's top edge.
        Rect2 body = new Rect2(at.X - size * 0.5f, at.Y - size * 0.1f, size, size * 0.75f);
        on.DrawArc(new Vector2(at.X, body.Position.Y), size * 0.3f, Mathf.Pi, Mathf.Tau, 16,
            Tiles.Ink, Mathf.Max(1.5f, size * 0.12f), true);
        var pill = new StyleBoxFlat { BgColor = Tiles.Ink, AntiAliasing = true };
        // The corner radius is kept at 2 or more, so small locks still look rounded.
        pill.SetCornerRadiusAll(Mathf.Max(2, Mathf.RoundToInt(size * 0.1f)));
        on.DrawStyleBox(pill, body);
    }

    /// <summary>A pill with round ends: its fill and an edge a twentieth of its height thick.</summary>
    static void DrawPill(Godot.CanvasItem on, Rect2 rect, Color fill, Color edge)
    {
        var pill = new StyleBoxFlat { BgColor = fill, BorderColor = edge, AntiAliasing = true };
        // The border is at least 1 pixel, and a radius of half the height makes round ends. For
        // example, a pill 40 tall gets a 2-pixel edge and a radius of 20.
        pill.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(rect.Size.Y * 0.05f)));
        pill.SetCornerRadiusAll(Mathf.RoundToInt(rect.Size.Y / 2f));
        on.DrawStyleBox(pill, rect);
    }

    /// <summary>Draws a picture at its natural shape, as large as fits around the centre. With an
    /// edge it gets a soft shadow under it and an ink ring around it. Returns where it was drawn.</summary>
    public static Rect2 Fit(Godot.CanvasItem on, Texture2D picture, Vector2 centre,
        float wide, float tall, bool edge = false, Color? tint = null)
    {
        // The smaller of the two scales is used, so the picture fits both ways and keeps its
        // shape. For example, a 200 by 100 picture in a 60 by 60 space gets ratio 0.3 and is drawn
        // 60 by 30.
        float ratio = Mathf.Min(wide / picture.GetWidth(), tall / picture.GetHeight());
        Vector2 drawn = picture.GetSize() * ratio;
        var rect = new Rect2(centre - drawn / 2f, drawn);
        if (edge)
        {
            // A transparent box, drawn only so its shadow falls under the picture.
            var shadow = new StyleBoxFlat { BgColor = new Color(0f, 0f, 0f, 0f),
                ShadowColor = new Color(0f, 0f, 0f, 0.3f), ShadowSize = 4,
                ShadowOffset = new Vector2(0f, 2f) };
            on.DrawStyleBox(shadow, rect);
        }
        on.DrawTextureRect(picture, rect, false, tint ?? Colors.White);
        // The ink ring goes over the picture, with a corner radius of at least 2.
        if (edge) on.DrawStyleBox(Look.Ring(Tiles.Ink with { A = 0.55f }, 1f, Mathf.Max(2f, drawn.X * 0.04f)), rect);
        return rect;
    }

    /// <summary>
    /// Does nothing unless WantsTheHouse is set. Without a wire it emits AskedTheHouse instead of
    /// asking.
    /// </summary>
    void AskTheHouse()
    {
        if (!WantsTheHouse) return;
        if (Wire is null)
        {
            EmitSignal(SignalName.AskedTheHouse);
            return;
        }
        Ask(Wire);
    }

    /// <summary>
    /// Only for a signed-in player. The player's own card is always asked for. The record tab also
    /// asks for the card of the door game when the wire maps that game to one. History is asked for
    /// on record or games, mottos while a motto is being chosen, and the sash for badges, a chosen
    /// badge, a slot being placed, or while no sash has come yet.
    /// </summary>
    void Ask(WiredTable wire)
    {
        if (!Session.SignedIn) return;
        wire.AskMyCard(null);
        if (_tab == "record")
        {
            string game = wire.CardGameOf(Session.DoorGame);
            if (game != null) wire.AskMyCard(game);
        }
        if (_tab is "record" or "games") wire.AskHistory(Session.DoorGame);
        if (_choosing == "motto") wire.AskMottos();
        if (_tab == "badges" || _badge != null || _placing.HasValue || wire.Sash is null)
            wire.AskSash();
    }

    /// <summary>
    /// Returns true once for each new ProfileVersion, remembered in _profiled. It also brings
    /// Session.Motto in line with the card's motto when they differ.
    /// </summary>
    bool CardCame(WiredTable wire)
    {
        if (wire.ProfileVersion == _profiled) return false;
        _profiled = wire.ProfileVersion;
        CardSaid card = wire.MyCard;
        if (card != null && Session.Motto != card.Head.Motto) Session.Motto = card.Head.Motto;
        return true;
    }

    void AddWaiting(Rect2 room, string asking)
    {
        // Shows the profile trouble if there is one. Otherwise it says the house did not answer
        // when there is no wire, or the wire is hung up or unreached. Otherwise it shows the given
        // asking line.
        string said = Wire?.ProfileTrouble
            ?? (Wire is null || Wire.HungUp || Wire.Unreached ? "the house did not answer" : asking);
        var label = Look.Text(said, new Rect2(room.Position.X, room.Position.Y + H * 0.1f, room.Size.X, H * 0.1f),
            Body, Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Center);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(label);
    }

    void AddRecord(Rect2 room)
    {
        if (!Session.SignedIn)
        {
            AddGuest(room, "the games behind you are kept on your account: sign in first");
            return;
        }
        // A door game that the wire maps to another card game is laid out by AddOtherRecord
        // instead.
        string game = Wire?.CardGameOf(Session.DoorGame);
        if (game != null)
        {
            AddOtherRecord(room, game);
            return;
        }
        IReadOnlyList<Quamevel.Hokm.Net.PastGame> behind = Wire?.Behind;
        if (behind != null)
        {
            // The list of one group is shown only when _group names a group and at least one past
            // game weighs above zero in it.
            int shown = Array.FindIndex(Groups, one => one.id == _group);
            if (shown >= 0 && behind.Any(past => Groups[shown].weigh(past) > 0))
            {
                AddGames(room, behind, Groups[shown]);
                return;
            }
        }
        // Otherwise the group is cleared, so the summary is shown and a stale group does not come
        // back on the next build.
        _group = null;
        CardSaid card = Wire?.MyCard;
        if (card is null || !card.Record.HasValue)
        {
            AddWaiting(room, "asking the house for your card");
            return;
        }
        WiredTable wire = Wire;
        // A name opens that player's card. A tile opens its group only when the index is within
        // Groups and some past game weighs in it; null leaves the tile inert. behind is the list
        // captured on this build.
        PlayerCard.LayRecord(this, room, card, H,
            (account, name) => PlayerCard.Over(this, wire, account, name, false, _sample, null, null, "record", null),
            tile =>
            {
                if (tile >= Groups.Length || behind is null || !behind.Any(past => Groups[tile].weigh(past) > 0))
                    return null;
                return () => OpenGroup(Groups[tile].id);
            },
            null);
    }

    void AddOtherRecord(Rect2 room, string game)
    {
        // The same flow as AddRecord, but with OtherGroups and the games behind on the given game.
        IReadOnlyList<GameBehind> behind = Wire?.BehindAt(game);
        if (behind != null)
        {
            int shown = Array.FindIndex(OtherGroups, one => one.id == _group);
            if (shown >= 0 && behind.Any(one => OtherGroups[shown].weigh(one) > 0))
            {
                var group = OtherGroups[shown];
                GameBehind[] games = behind.Where(one => group.weigh(one) > 0).ToArray();
                // The "games" group is headed with the count of every game behind. Other groups
                // show their label and the count of matching games.
                AddGamesHead(room, group.id == "games"
                    ? Words.T("your last {0} online games", behind.Count)
                    : Words.T(group.label) + " · " + Words.Grouped(games.Length), out Rect2 rest);
                LayOtherGames(rest, games, game);
                return;
            }
        }
        _group = null;
        WiredTable wire = Wire;
        // The card is looked up by the player's own account for this game. This needs a wire and
        // an account number above zero.
        CardSaid card = wire != null && wire.MyAccount > 0L ? wire.CardOf(wire.MyAccount, game) : null;
        if (card is null || !card.Record.HasValue)
        {
            AddWaiting(room, "asking the house for your card");
            return;
        }
        PlayerCard.LayRecord(this, room, card, H,
            (account, name) => PlayerCard.Over(this, wire, account, name, false, _sample, null, null, "record", game),
            tile =>
            {
                if (tile >= OtherGroups.Length || behind is null || !behind.Any(one => OtherGroups[tile].weigh(one) > 0))
                    return null;
                return () => OpenGroup(OtherGroups[tile].id);
            },
            game);
    }

    void AddShowcase(Rect2 room)
    {
        CardSaid card = Wire?.MyCard;
        if (card is null || card.Bare)
        {
            AddWaiting(room, "asking the house for your card");
            return;
        }
        float h = H;
        float gap = h * 0.016f;
        // Room is kept at the foot for the trouble line only when there is trouble to show.
        float foot = Wire.ProfileTrouble is null ? 0f : h * 0.05f;
        // Six slots are laid in 3 columns and 2 rows. For example, a 600 by 400 room with h=1000
        // and no trouble gives gap 16 and tiles 189.3 by 192.
        var tileSize = new Vector2((room.Size.X - gap * 2f) / 3f, (room.Size.Y - foot - gap) / 2f);
        for (int one = 0; one < 6; one++)
        {
            // The for-loop variable is shared by every pass, so the press handler keeps its own
            // copy of the slot index.
            int at = one;
            Quamevel.Hokm.Net.ProfileShown? shown = card.At(one);
            var pressed = Bare(tileSize);
            pressed.Position = new Vector2(room.Position.X + Along(room.Size.X, one % 3 * (tileSize.X + gap), tileSize.X),
                room.Position.Y + one / 3 * (tileSize.Y + gap));
            var face = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = tileSize };
            face.Paint = (on, s) => PlayerCard.DrawShown(on, new Rect2(Vector2.Zero, s), shown, h, true);
            pressed.AddChild(face);
            pressed.MouseEntered += () => face.Position = new Vector2(0f, -h * 0.006f);
            pressed.MouseExited += () => face.Position = Vector2.Zero;
            pressed.Pressed += () =>
            {
                _placing = at;
                // An empty slot is treated as kind "back". The sash is asked for when it has not
                // come yet, and the rebuild shows the placing.
                _placingKind = shown?.Kind ?? "back";
                WiredTable wire = Wire;
                if (wire != null && wire.Sash is null) wire.AskSash();
                Build();
            };
            if (shown.HasValue)
            {
                // The pen marks only filled slots. It ignores the mouse, so a press over it
                // reaches the tile.
                var pen = PenButton(h * 0.05f);
                pen.MouseFilter = MouseFilterEnum.Ignore;
                pen.Position = new Vector2(Along(tileSize.X, tileSize.X - h * 0.062f, h * 0.05f), h * 0.012f);
                face.AddChild(pen);
            }
            AddChild(pressed);
        }
        // The trouble line is drawn in the foot kept for it above.
        string trouble = Wire.ProfileTrouble;
        if (trouble is null) return;
        var said = Look.Text(trouble, new Rect2(room.Position.X, room.End.Y - foot, room.Size.X, foot),
            Small, Warning, HorizontalAlignment.Center, VerticalAlignment.Center);
        said.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(said);
    }
}
