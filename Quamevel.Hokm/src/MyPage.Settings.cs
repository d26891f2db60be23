/*
 * Builds the settings page of this control from state kept in fields and in shared settings, along
 * with the games-list heading, the player cards and the Play Games sign-in wait. The tabs are
 * drawn down one side, and the chosen section's rows of name, about text and control are collected
 * into a list, measured, then placed on a scrolling sheet whose position is remembered per section
 * in _rowsAt. Almost every control writes its choice to Session or another shared setting and then
 * calls Build, which redraws the whole page. For that reason, fields such as _section,
 * _addressShown, _tiesAsked and _tuneHeard must keep their state across rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public partial class MyPage : Control
{
    /// <summary>The games you got back, heading and the page's first search in one row.</summary>
    private void AddGamesHead(Rect2 room, string heading, out Rect2 under)
    {
        // The top band is 6.5% of H, and the back pill is centred in it. With H=1000 and a
        // 40-pixel pill, top is 65 and the pill sits 12.5 below the room's top.
        float top = H * 0.065f;
        // Back clears the open group through OpenGroup(null), which also rebuilds the page.
        var back = Pill("record", Kind.Plain, () => OpenGroup(null), 0, false, "back");
        back.Position = new Vector2(
            room.Position.X + Along(room.Size.X, 0, back.Size.X), room.Position.Y + (top - back.Size.Y) / 2f);
        AddChild(back);

        // The heading label spans the full width of the top band and is centred both ways.
        var line = Look.Text(
            heading,
            new Rect2(room.Position, new Vector2(room.Size.X, top)),
            Body, Tiles.Cobalt, HorizontalAlignment.Center, VerticalAlignment.Center,
            Look.Bold);
        line.HorizontalAlignment = HorizontalAlignment.Center;
        // The heading is shown exactly as passed, without the engine's automatic translation.
        line.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        AddChild(line);
        // The body starts below the band plus a gap of 1.2% of H, and under takes all the height
        // left down to the room's bottom edge.
        float body = room.Position.Y + top + H * 0.012f;
        under = new Rect2(room.Position.X, body, room.Size.X, room.End.Y - body);
    }

    /// <summary>
    /// The scroll offset and the shown count are reset before Build, so the new group opens at its
    /// top with the first batch of games; Build reads these fields, so the order matters.
    /// </summary>
    private void OpenGroup(string key)
    {
        _group = key;
        _scrolled = 0;
        _shown = GamesAtATime;
        Build();
    }

    /// <summary>Anyone, from anywhere, in a window of their own.</summary>
    private void OpenPlayed(Sitter sitter)
    {
        // Wire is read once so the card and its report callback share one instance; with no wire,
        // nothing opens.
        var wire = Wire;
        if (wire == null) return;
        // In sample mode the report action does nothing; otherwise it reports this account. The
        // last lambda reads PlayedReportSaid each time it is called.
        PlayerCard.Over(this, wire, sitter.Account, sitter.Name, false, _sample,
            _sample ? () => { } : () => wire.ReportPlayed(sitter.Account),
            () => wire.PlayedReportSaid, "record");
    }

    /// <summary>One game, the two of you, its own place.</summary>
    private void OpenPlayed(Sitter sitter, string game)
    {
        var wire = Wire;
        // This version passes the game, so the card opens on that one game, and it gives no report
        // callback.
        if (wire != null) PlayerCard.Over(this, wire, sitter.Account, sitter.Name, false, _sample, back: "record", game: game);
    }

    /// <summary>
    /// Asks Play Games to sign in, then looks every half second whether it
    /// has answered; once it has, tells it and rebuilds the page.
    /// </summary>
    private async void ConnectPlayGames()
    {
        // The wait is at most 120 ticks of 0.5 s, so 60 s. If Play Games is still asking by then,
        // the loop ends without telling it or rebuilding.
        PlayGames.SignIn();
        for (int i = 0; i < 120; i++)      // a minute
        {
            await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
            // The page may have left the tree during the wait; stopping here keeps it from
            // rebuilding a page that is gone.
            if (!IsInsideTree()) return;
            if (!PlayGames.Asking) { PlayGames.Tell(); Build(); return; }
        }
    }

    private void AddSettings(Rect2 room)
    {
        // The same flag drives both the dot on the about tab and the dot on the support button.
        bool needsHelp = Session.SignedIn && Session.HelpUnread > 0;
        var body = AddSections(room, needsHelp);
        // The clocks view replaces the game section's rows entirely, so nothing below is built.
        if (_clocks && _section == "game") { AddClocks(body); return; }
        // The bool in each row marks about text that is the user's own data, such as the address
        // or a connected account. That text is neither translated nor given the page's direction.
        var rows = new List<(string Name, string About, bool Switch, Control Knob)>();
        float h = H;
        switch (_section)
        {
            case "account":
                if (Session.SignedIn)
                {
                    // When the address is shown, the about line is the signed-in address itself,
                    // which is why the flag is true only then.
                    rows.Add(("signed in", _addressShown
                        ? Session.SignedInAs
                        : "your address is shown to nobody",
                        _addressShown, Pill(_addressShown ? "hide" : "show address", Kind.Plain, () => { _addressShown = !_addressShown; Build(); })));
                    rows.Add(("tournament news by email", "a letter when your tournament table sits down", false,
                        Switch(Session.CupMail, on => { Session.CupMail = on; EmitSignal(SignalName.CupMailChanged, on); })));
                    // _tiesAsked outlives rebuilds, so TiesWanted is emitted once per page rather
                    // than on every Build.
                    if (Vouching.Any && !_tiesAsked)
                    {
                        _tiesAsked = true;
                        EmitSignal(SignalName.TiesWanted);
                    }
                    foreach (var (label, provider) in Vouching.Offered())
                    {
                        // _ties may still be null before an answer arrives, which makes shown null
                        // and the provider appear unconnected.
                        var shown = _ties?.FirstOrDefault(t => t.Item1 == label);
                        // With no match, or a match with a null label, the row offers connect.
                        // With a match, it shows the tie's own text untranslated. Both pills emit
                        // VouchAsked with the provider.
                        rows.Add(shown is not { Item1: not null } at ? (label, "sign in with one press, no code", false,
                                Pill("connect", Kind.Plain, () => EmitSignal(SignalName.VouchAsked, provider))) :
                            (label, at.Item2 ?? "", true, Pill("connected", Kind.Quiet, () => EmitSignal(SignalName.VouchAsked, provider))));
                    }
                }
                else rows.Add(("a guest on this device", "sign in, and your coins, your rank and your badges are kept", false, Pill("sign in", Kind.Main, () => EmitSignal(SignalName.SignIn), h * 0.26f)));
                // If Play Games is in, the row opens it; if it is there but not in, the row starts
                // the sign-in wait; otherwise there is no row.
                if (PlayGames.In) rows.Add(("Play Games", "your badges are on your Google profile too", false, Pill("open", Kind.Plain, PlayGames.Show)));
                else if (PlayGames.There) rows.Add(("Play Games", "connect, and your badges are on your Google profile too", false, Pill("connect", Kind.Plain, ConnectPlayGames)));
                break;
            case "about":
                bool unread = needsHelp;
                var write = Pill("write to support", Kind.Plain, () => EmitSignal(SignalName.Support));
                // An unread answer adds a small square in the pill's top-left corner, 14 pixels
                // across at H=1000. It ignores the mouse so presses still reach the pill.
                if (unread) write.AddChild(new Drawn { Size = write.Size, MouseFilter = MouseFilterEnum.Ignore, Paint = (c, _) => { c.DrawRect(new Rect2(2, 2, H * 0.014f, H * 0.014f), Kit.Flame); } });
                rows.Add(("support", "your questions to the house, and its answers", false, write));
                rows.Add(("Discord", "where the players are, and the news of the game", false, Pill("open", Kind.Plain, () => OS.ShellOpen(DoorView.DiscordAt))));
                rows.Add(("privacy", "what the house keeps about you, and for how long", false, Pill("privacy policy", Kind.Plain, () => OS.ShellOpen(DoorView.PrivacyAt))));
                // Sets _licences and rebuilds the page.
                rows.Add(("licences", "the engine, the fonts and what else the game is built with", false, Pill("open", Kind.Plain, () => { _licences = true; Build(); })));
                break;
            case "sound":
                // Each loudness slider runs from 0 to 1 in steps of 0.05.
                rows.Add(("sound", "how loud the game is", false, Loudness(Session.Sound, loud => Session.Sound = loud)));
                // The music player is refreshed so the new loudness is heard at once.
                rows.Add(("music", "the door's tune and the tune under the table", false, Loudness(Session.Music, loud => { Session.Music = loud; MusicPlayer.Refresh(); })));
                rows.Add(("effects", "the cards, the calls and the flourishes", false, Loudness(Session.Effects, loud => Session.Effects = loud)));
                rows.Add(("table music", "which tune plays under the table", false, Tunes()));
                break;
            default:
                rows.Add(("language", "the words of the whole game", false, Languages()));
                rows.Add(("light or dark", "the colours of the whole game, the table too", false, NightWays()));
                // The full-screen row appears only when FullScreen.AtADesk is true.
                if (FullScreen.AtADesk) rows.Add(("full screen", "the game fills the whole screen, or sits in a window", false, Switch(Session.FullScreen, on => FullScreen.Choose(this, on))));
                rows.Add(("your clock", "hours and days are shown by it", false, ClockNow()));
                rows.Add(("flourishes", "in full, or calm with fewer sparks", false, FlourishWays()));
                // This row appears only when Reach.Known is true, and switching it rebuilds the
                // page.
                if (Reach.Known) rows.Add(("a card in one press", "with the keys or a controller: on, one press plays the card. off, the first lifts it and the second plays", false,
                    Switch(Session.OnePress, on => { Session.OnePress = on; Build(); })));
                rows.Add(("the chairs", "where everyone sits at the table", false, ChairWays()));
                if (CardArt.HasMirror) rows.Add(("the court cards", "a whole figure, or the same either way up", false, CourtWays()));
                rows.Add(("large index", "the rank and the suit big in the corner, for weak eyes", false,
                    Switch(Session.BigIndex, on => { Session.BigIndex = on; Build(); })));
                // The slider's 0..1 maps to a card size of 1..1.3 and back. For example, a
                // CardSize of 1.15 shows as 0.5, and moving the slider to 1 stores 1.3.
                rows.Add(("card size", "your hand drawn larger at the next table; hold a card to read it large", false,
                    Loudness((Session.CardSize - 1f) / .3f, m => Session.CardSize = 1f + m * .3f)));
                // The story only exists on a road not yet walked.
                if (Session.RoadWalked < Road.Seeds.Length)
                    rows.Add(("the story", "told in your first games alone", false, Switch(Session.TellsTheStory,
                        on => Session.TellsTheStory = on)));
                rows.Add(("Sorush's hints", "a word the first time you meet something, and a few gifts on the way. off, the gifts wait too", false,
                    Switch(Guide.On, on => { Guide.Switch(on); Build(); })));
                break;
        }
        // h is read from H again because the layout below uses it.
        h = H;                     // the rows below read it
        bool account = _section == "account";
        // Only the account section keeps a footer, one button tall plus 3% of H, for the sign-out
        // and delete buttons.
        float footer = account ? Kit.Tall(H) + H * .03f : 0;
        // rowH is the least height any row gets, 11.5% of H.
        float rowH = H * .115f;
        room = body;
        var scroll = new ScrollContainer { Position = room.Position, Size = new Vector2(room.Size.X, room.Size.Y - footer),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(scroll);
        // The sheet leaves 2.5% of H for the scrollbar. Its height here is provisional and is
        // replaced once the rows are measured.
        var sheet = new Control { CustomMinimumSize = new Vector2(room.Size.X - H * .025f, rows.Count * rowH),
            MouseFilter = MouseFilterEnum.Pass };
        scroll.AddChild(sheet);
        float width = sheet.CustomMinimumSize.X;
        int nameSize = Mathf.RoundToInt(H * .033f), aboutSize = Mathf.RoundToInt(H * .023f);
        var lines = new List<(TextParagraph Name, TextParagraph About, bool Stacked, float Scale, float Top, float H)>();
        float total = 0;
        foreach (var (nm, about, hasSwitch, knob) in rows)
        {
            // The words get the sheet width less the knob and a 4%-of-H gap.
            float more = width - knob.Size.X - H * .04f;             // the words never go under the control
            // For example, with H=1000, width 500 and a 300-wide knob, more is 160, under 300, so
            // the knob moves below the words and they take the whole width.
            bool stacked = more < H * .3f;                           // too narrow to share a row: the control takes the room under
            if (stacked) more = width;
            // A stacked knob wider than the sheet is scaled down: a width of 500 with a 600 knob
            // gives 0.833. Otherwise the scale is 1.
            float squeeze = stacked ? Mathf.Min(1, width / knob.Size.X) : 1;
            var ten = RowLines(Look.Bold, Words.T(nm), nameSize, more, false);
            var small = RowLines(Look.Serif, hasSwitch ? about : Words.T(about), aboutSize, more, hasSwitch);
            float words = ten.GetSize().Y + small.GetSize().Y;
            // A stacked row needs the words, the scaled knob and 4.5% of H; a side-by-side row
            // needs the words and 3% of H. Either way it gets at least rowH.
            float h2 = Mathf.Max(rowH, stacked ? words + knob.Size.Y * squeeze + H * .045f : words + H * .03f);
            lines.Add((ten, small, stacked, squeeze, total, h2));
            total += h2;
        }
        // The sheet's final height is the sum of the measured row heights.
        sheet.CustomMinimumSize = new Vector2(width, total);
        string section = _section;
        var scrolled = scroll.GetVScrollBar();
        // The saved offset is restored only for the same section and only when it is above 0. The
        // bar's maximum and page are set first so the new bar can take the stored value before it
        // has been laid out.
        if (_rowsAt.Item1 == section && _rowsAt.Item2 > 0)
        {
            scrolled.MaxValue = sheet.CustomMinimumSize.Y;
            scrolled.Page = scroll.Size.Y;
            scroll.ScrollVertical = _rowsAt.Item2;
        }
        // Each scroll change stores the section captured at build time with the offset as a whole
        // number.
        scrolled.ValueChanged += at => _rowsAt = (section, (int)at);
        for (int row = 0; row < rows.Count; row++)
        {
            var knob = rows[row].Knob;
            var (title, about, _, _, top, tall) = lines[row];
            float words = title.GetSize().Y + about.GetSize().Y;
            // Stacked rows get a small top inset, while side-by-side rows centre their words: a
            // 120-tall row with 60 of words gets an inset of 30.
            float inset = lines[row].Stacked ? h * .015f : (tall - words) / 2f;
            var face = new Drawn { Position = new Vector2(0, top), Size = new Vector2(width, tall), MouseFilter = MouseFilterEnum.Ignore };
            // The paragraphs were laid out while measuring and are only drawn here, the title
            // above the about text.
            face.Paint = (c, _) =>
            {
                title.Draw(c.GetCanvasItem(), new Vector2(Along(width, 0, title.Width), inset), Kit.PaperInk);
                about.Draw(c.GetCanvasItem(), new Vector2(Along(width, 0, about.Width), inset + title.GetSize().Y), Kit.PaperInk);
            };
            sheet.AddChild(face);
            // A stacked knob sits below the words at the start edge, placed by its scaled width.
            // Otherwise it sits at the end edge, centred in the row's height.
            knob.Scale = Vector2.One * lines[row].Scale;
            knob.Position = lines[row].Stacked
                ? new Vector2(Along(width, 0, knob.Size.X * lines[row].Scale), top + inset + words + h * .012f)
                : new Vector2(Along(width, width - knob.Size.X, knob.Size.X), lines[row].Top + (lines[row].H - knob.Size.Y) / 2f);
            sheet.AddChild(knob);
        }
        // Only the account section has footer buttons.
        if (!account) return;
        // Both footer buttons share one baseline, one button height above the room's bottom.
        float bottom = room.End.Y - Kit.Tall(H);
        if (Session.SignedIn)
        {
            var out_ = Pill("sign out", Kind.Plain, () => EmitSignal(SignalName.SignedOut), H * .28f);
            out_.Position = new Vector2(room.Position.X + Along(room.Size.X, 0, out_.Size.X), bottom);
            AddChild(out_);
        }
        // One danger button emits Erasing; its words depend on whether the player is signed in.
        var delete = Pill(Session.SignedIn ? "delete my account" : "forget this device", Kind.Danger, () => EmitSignal(SignalName.Erasing));
        // Delete sits at the end edge, and sign out at the start edge.
        delete.Position = new Vector2(room.Position.X + Along(room.Size.X, room.Size.X - delete.Size.X, delete.Size.X), bottom);
        AddChild(delete);
    }

    /// <summary>
    /// One row's words, laid out once: direction and width fixed when the
    /// sheet is built, kept with the row until it is drawn.
    /// </summary>
    private static TextParagraph RowLines(Font font, string text, int size, float width, bool theirs)
    {
        // Text that is the player's own takes its direction from its content; other text follows
        // the page's direction.
        var direction = theirs ? TextServer.Direction.Auto
            : Words.Rtl ? TextServer.Direction.Rtl : TextServer.Direction.Ltr;
        // The width is kept at least 1 even when the space given is zero or less.
        var paragraph = new TextParagraph { Direction = direction, Width = Mathf.Max(1, width), Alignment = Words.Along(HorizontalAlignment.Left) };
        // The font size comes from Look.Fits for this text and width.
        paragraph.AddString(text, font, Look.Fits(font, text, size, width));
        return paragraph;
    }

    /// <summary>
    /// Draws the section tabs in a column, with a paper panel joined to the chosen tab, and returns
    /// the rectangle beside the tabs for the rows.
    /// </summary>
    private Rect2 AddSections(Rect2 room, bool unread)
    {
        int size = Mathf.RoundToInt(H * .03f);
        // The tab width is the widest translated section name plus 9.5% of H.
        float width = Sections.Max(s => Look.Measure(Words.T(s.Item2), size, Look.Bold)) + H * .095f;
        // The tab width is at least 19% of H but never over 30% of the room. With H=1000 and a
        // room 1200 wide, a measured 245 stays 245, and the cap is 360.
        Vector2 tab = new(Mathf.Min(Mathf.Max(width, H * .19f), room.Size.X * .3f), Kit.Tall(H) * .95f);
        float gap = H * .012f, line = Mathf.Max(2, Mathf.RoundToInt(H * .003f)), round = Mathf.RoundToInt(H * .016f), top = round + gap + H * .006f, back = H * .016f;
        bool rtl = Words.Rtl;
        void Draw(CanvasItem c, string name, Vector2 box, bool chosen, bool dot)
        {
            var paper = Kit.CardPaper;
            var ink = Kit.PaperInk with { A = .55f };
            c.DrawRect(new Rect2(0, 0, box.X, box.Y), chosen ? Tiles.Cobalt : paper);
            // Unchosen tabs get a dashed bottom edge, with dashes five lines long repeating every
            // nine lines.
            if (!chosen) for (float x = round; x < box.X - round; x += line * 9)
                    c.DrawRect(new Rect2(x, box.Y - line, line * 5, line), ink);
            var font = Look.Bold;
            int px = Look.Fits(font, Words.T(name), size, box.X - round);
            float under = box.Y - top - H * .01f;
            // The name's baseline is set so its ascent and descent centre it in the space below
            // top.
            c.DrawString(font, new Vector2(0, top + (under + font.GetAscent(px) - font.GetDescent(px)) / 2f), Words.T(name), HorizontalAlignment.Center, box.X, px, chosen ? paper : Tiles.Cobalt);
            // The unread dot sits in the tab's top-right corner.
            if (dot) c.DrawCircle(new Vector2(box.X - gap * 2, gap * 2), H * .011f, Kit.Flame);
        }
        // The chosen tab's y position uses FindIndex, which returns -1 for an unknown section;
        // clamping that to 0 puts the bridge at the first tab.
        float floatTop = top + Mathf.Max(0, System.Array.FindIndex(Sections, s => s.Item1 == _section)) * (tab.Y + gap);
        Drawn backing = new() { Position = room.Position, Size = room.Size, MouseFilter = MouseFilterEnum.Ignore };
        backing.Paint = (c, area) =>
        {
            // The panel runs from the seam to the far edge, and a short bridge of width back links
            // it to the chosen tab. For right-to-left, both are drawn from the left so the tabs
            // sit on the right.
            float seamAt = tab.X + back;
            c.DrawRect(new Rect2(rtl ? 0 : seamAt, 0, area.X - seamAt, area.Y), Kit.CardPaper);
            c.DrawRect(new Rect2(rtl ? area.X - seamAt : tab.X, floatTop, back, tab.Y), Kit.CardPaper);
        };
        AddChild(backing);
        foreach (var (key, name) in Sections)
        {
            bool chosen = key == _section;
            var pill = Bare(tab);
            // Each tab's y comes from its index in Sections times the tab height plus gap.
            pill.Position = new Vector2(room.Position.X + Along(room.Size.X, 0, tab.X), room.Position.Y + top + Array.FindIndex(Sections, s => s.Item1 == key) * (tab.Y + gap));
            bool dot = unread && key == "about" && !chosen;   // an unread support letter away
            Drawn face = new() { MouseFilter = MouseFilterEnum.Ignore, Size = tab };
            face.Paint = (c, _) => Draw(c, name, tab, chosen, dot);
            pill.AddChild(face);
            if (chosen) Pointer.Still(pill);                 // the current tab does nothing
            else
            {
                pill.MouseEntered += () => Pointer.Drift(face);
                pill.MouseExited += () => Pointer.Settle(face);
                // Choosing a tab stores its key and rebuilds the page with that section.
                pill.Pressed += () => { _section = key; Build(); };
            }
            AddChild(pill);
        }
        // The body starts 3% of H past the tabs plus a 1.2%-of-H gutter, and is slightly shorter
        // than the room.
        float seam = tab.X + H * .03f, gutter = H * .012f;
        var body = room.Size.X - seam - gutter;
        return new Rect2(room.Position.X + Along(room.Size.X, seam, body), room.Position.Y + H * .008f, body, room.Size.Y - H * .03f);
    }

    private Control Loudness(float now, Action<float> set)
    {
        // The slider runs from 0 to 1 in steps of 0.05, starting at the current value.
        var slide = Slider(new Vector2(H * .34f, H * .06f), 1, .05, now);
        slide.ValueChanged += loud => set((float)loud);
        return slide;
    }

    /// <summary>
    /// Table music: three tunes that ship with the game, one numbered button
    /// each, the chosen one lit.
    /// </summary>
    private Control Tunes()
    {
        float gap = H * .015f;
        Vector2 way = new(H * .11f, Kit.Tall(H) * .85f);
        Vector2 size = new(way.X * 3 + gap * 2, way.Y);
        Control group = new() { Size = size, CustomMinimumSize = size, MouseFilter = MouseFilterEnum.Pass };
        // The tunes are numbered 1 to 3, and each button captures its own number.
        for (int got = 0; got < 3; got++)
        {
            int tune = got + 1;
            bool chosen = Session.TableTune == tune;
            var pick = Kit.Button(Words.N(tune), way, Mathf.RoundToInt(H * .028f), chosen ? Kit.Kind.Main : Kit.Kind.Plain);
            pick.AutoTranslateMode = AutoTranslateModeEnum.Disabled;   // tune 1 and tune 2 are themselves, whatever tongue
            pick.Position = new Vector2(Along(size.X, got * (way.X + gap), way.X), 0);
            if (!chosen)
                pick.Pressed += () =>
                {
                    Session.TableTune = tune;
                    // The chosen tune plays at once. _tuneHeard marks that the door's music must
                    // come back when the page leaves.
                    Sound.Music(Session.TableTuneCue);
                    _tuneHeard = true;
                    Build();
                };
            group.AddChild(pick);
        }
        return group;
    }

    public override void _ExitTree()
    {
        // Only after a tune was sampled is the door's music started again.
        if (_tuneHeard) MusicPlayer.Begin(MusicPlayer.Place.Door);
    }

    private HSlider Slider(Vector2 size, double most, double step, double value) => Kit.Slider(H, size, most, step, value);

    /// <summary>
    /// The font size fits the label in the button's width less 1.15 times its height.
    /// </summary>
    private int WayWords(string said, Vector2 one) =>
        Look.Fits(Look.Bold, Words.T(said), Mathf.RoundToInt(H * .028f), one.X - one.Y * 1.15f);

    /// <summary>
    /// How much the game moves: the default keeps everything, the calmer one
    /// has fewer of the sparks. Everyone's, signed in or not.
    /// </summary>
    private Control FlourishWays()
    {
        float gap = H * .015f;
        Vector2 way = new(H * .19f, Kit.Tall(H) * .85f);
        Control group = new() { Size = new Vector2(way.X * 2 + gap, way.Y), CustomMinimumSize = new Vector2(way.X * 2 + gap, way.Y), MouseFilter = MouseFilterEnum.Pass };
        var choices = new (bool Calm, string Said)[] { (false, "in full"), (true, "calm") };
        for (int ix = 0; ix < choices.Length; ix++)
        {
            var (calm, said) = choices[ix];
            bool chosen = Session.FlourishesCalm == calm;
            var button = Kit.Button(said, way, WayWords(said, way), chosen ? Kit.Kind.Main : Kit.Kind.Plain);
            button.Position = new Vector2(Along(group.Size.X, ix * (way.X + gap), way.X), 0);
            if (!chosen)
                button.Pressed += () =>
                {
                    // The saved choice is in Session, while Flourishes.Calm is what the game
                    // applies now.
                    Session.FlourishesCalm = calm;
                    // Started with --calm, the flourishes stay calm either way.
                    Flourishes.Calm = calm || Launch.Said.Contains("--calm");
                    Build();
                };
            group.AddChild(button);
        }
        return group;
    }

    /// <summary>
    /// Light, dark, or as the phone: it changes the whole game. The page is
    /// rebuilt once chosen.
    /// </summary>
    private Control NightWays()
    {
        float gap = H * .015f;
        Vector2 way = new(H * .19f, Kit.Tall(H) * .85f);
        var choices = new (Night.Way Way, string Said)[] { (Night.Way.Light, "light"), (Night.Way.Dark, "dark"), (Night.Way.Phone, "as the phone") };
        float width = way.X * choices.Length + gap * (choices.Length - 1);
        Control group = new() { Size = new Vector2(width, way.Y), CustomMinimumSize = new Vector2(width, way.Y), MouseFilter = MouseFilterEnum.Pass };
        for (int ix = 0; ix < choices.Length; ix++)
        {
            var (way2, said) = choices[ix];
            bool chosen = Night.Chosen == way2;
            var button = Kit.Button(said, way, WayWords(said, way), chosen ? Kit.Kind.Main : Kit.Kind.Plain);
            button.Position = new Vector2(Along(group.Size.X, ix * (way.X + gap), way.X), 0);
            // The theme is applied through Night.Choose with this page, then the page is rebuilt
            // in the new colours.
            if (!chosen) button.Pressed += () => { Night.Choose(way2, this); Build(); };
            group.AddChild(button);
        }
        return group;
    }

    /// <summary>
    /// Where everyone sits at the table: at the sides, in the four corners,
    /// partner across, or from my chair.
    /// </summary>
    private Control ChairWays()
    {
        float gap = H * .015f;
        Vector2 way = new(H * .215f, Kit.Tall(H) * .85f);
        var choices = new (bool Corners, bool Seated, bool Chair, string Said)[]
        {
            (false, false, false, "at the sides"),
            (true, false, false, "four corners"),
            (true, true, false, "partner across"),
            (true, false, true, "from my chair"),
        };
        float width = way.X * choices.Length + gap * (choices.Length - 1);
        Control group = new() { Size = new Vector2(width, way.Y), CustomMinimumSize = new Vector2(width, way.Y), MouseFilter = MouseFilterEnum.Pass };
        for (int ix = 0; ix < choices.Length; ix++)
        {
            var (corners, seated, chair, said) = choices[ix];
            // "At the sides" matches whenever corners are off, whatever the other flags are. The
            // corner layouts must match both flags exactly, so corners on with seated on and chair
            // off lights "partner across".
            bool chosen = Session.TableCorners == corners && (!corners || Session.TableSeated == seated && Session.TableFromChair == chair);
            var button = Kit.Button(said, way, WayWords(said, way), chosen ? Kit.Kind.Main : Kit.Kind.Plain);
            button.Position = new Vector2(Along(group.Size.X, ix * (way.X + gap), way.X), 0);
            // Seated is written only for corner layouts, but from-my-chair is always written, so
            // picking "at the sides" clears it.
            if (!chosen) button.Pressed += () => { Session.TableCorners = corners; if (corners) Session.TableSeated = seated; Session.TableFromChair = chair; Build(); };
            group.AddChild(button);
        }
        return group;
    }

    /// <summary>
    /// The empty deck key maps to a named pack; any other key passes through unchanged.
    /// </summary>
    internal static string PackOf(string deck) => deck == "" ? "fereydun" : deck;
    /// <summary>
    /// Two keys get display names; any other key is shown as it is.
    /// </summary>
    internal static string DeckName(string deck) => deck switch { "" => "Fereydun's", "divan" => "Shab-e Divan", _ => deck };

    private Control CourtWays()
    {
        float gap = H * .015f;
        Vector2 way = new(H * .215f, Kit.Tall(H) * .85f);
        var choices = new (bool Mirror, string Said)[] { (false, "whole figure"), (true, "mirrored") };
        float width = way.X * choices.Length + gap * (choices.Length - 1);
        Control group = new() { Size = new Vector2(width, way.Y), CustomMinimumSize = new Vector2(width, way.Y), MouseFilter = MouseFilterEnum.Pass };
        for (int ix = 0; ix < choices.Length; ix++)
        {
            var (mirror, said) = choices[ix];
            // The button matching CardArt.Mirrored is lit, and pressing the other one applies it
            // through CardArt.Mirror and rebuilds the page.
            bool chosen = CardArt.Mirrored == mirror;
            var button = Kit.Button(said, way, WayWords(said, way), chosen ? Kit.Kind.Main : Kit.Kind.Plain);
            button.Position = new Vector2(Along(group.Size.X, ix * (way.X + gap), way.X), 0);
            if (!chosen) button.Pressed += () => { CardArt.Mirror(mirror); Build(); };
            group.AddChild(button);
        }
        return group;
    }
}
