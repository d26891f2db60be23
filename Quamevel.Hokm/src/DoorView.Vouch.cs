using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Quamevel.Cards;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;
using Godot;

namespace Quamevel.Hokm;

public partial class DoorView : Control
{
    /// <summary>
    /// The screen where words, and the sound under them, are chosen.
    /// </summary>
    private void BuildSettings()
    {
        Title(40, 26f);
        var box = PanelBox(new Vector2(560, 300), 200);
        box.AddChild(Look.Text("the language", new Rect2(30, 26, 500, 34), 26, Look.GoldBright));
        var offered = Words.Offered;
        var words = new OptionButton
        {
            AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled,
            Position = new Vector2(Words.Rtl ? 290 : 30, 70), Size = new Vector2(240, 40), FocusMode = FocusModeEnum.None,
        };
        words.AddThemeFontOverride("font", Look.Serif);
        words.AddThemeFontSizeOverride("font_size", DoorLineSize);

        // Its own window, which redraws to the engine's OWN theme when nothing
        // stops it; its OWN translation, which a parent's switch never spreads to.
        var list = words.GetPopup();
        // Translation is off on the list as well as on the button, so each language's name stays
        // in its own script whatever the current language is.
        list.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        list.AddThemeFontOverride("font", Look.Serif);
        list.AddThemeFontSizeOverride("font_size", DoorLineSize);
        for (var i = 0; i < offered.Count; i++)
        {
            words.AddItem(offered[i].Name, i);
            // Only the entry whose code matches the current language is selected; with no match
            // the button keeps its default selection.
            if (offered[i].Code == Words.Code)
            {
                words.Select(i);
            }
        }

        words.ItemSelected += index =>
        {
            Words.Choose(offered[(int)index].Code);
            // The screen is rebuilt rather than relabelled, because the popup and the labels were
            // built with translation turned off and would keep the old words.
            Show(Panel.Settings);      // rebuilt in the new language
        };
        box.AddChild(words);

        box.AddChild(Look.Text("sound", new Rect2(30, 140, 500, 34), 26, Look.GoldBright));
        var sound = new HSlider
        {
            MinValue = 0, MaxValue = 1, Step = 0.05, Value = Session.Sound,
            Position = new Vector2(30, 190), Size = new Vector2(500, 32), FocusMode = FocusModeEnum.None,
        };
        sound.ValueChanged += loud =>
        {
            Session.Sound = (float)loud;
        };
        box.AddChild(sound);
    }


    private void Listen()
    {
        // A fresh token for this door, cancelling the last.
        _listening.Cancel();
        _listening = new CancellationTokenSource();
        var until = _listening.Token;

        // The token passed in is the only way this listening stops: Walk and the next Listen both
        // cancel it.
        Task.Run(() => Beacon.Listening(table =>
        {
            // The key joins the code with the address, so the same code heard from two places
            // stays two rows, and a new table at a known address replaces the old one's row.
            var key = $"{table.Code}@{table.Where}";     // a place holds whatever table is there NOW
            var known = _found.TryGetValue(key, out var before);
            // At fifty rows only tables already known are updated; a new one is dropped until a
            // silent one is forgotten and frees a place.
            if (!known && _found.Count >= 50)
            {
                return;                                  // a door full of unjoinable rows is no welcome
            }
            // This runs on the listening task rather than the engine's thread, so both maps are
            // written there while the frame reads them.
            _found[key] = table;
            _heard[key] = Stopwatch.GetTimestamp();
            // The list is only marked for redrawing when a table is new or its announcement
            // changed; a repeat of the same announcement just renews its time.
            if (!known || before != table)
            {
                _fresh = true;
            }
        }, until, null));
    }

    /// <summary>
    /// A table heard a while ago and not since is gone.
    /// </summary>
    private void ForgetTheSilent()
    {
        // One timestamp is taken for the whole pass, so every table is measured against the same
        // moment.
        var now = Stopwatch.GetTimestamp();
        foreach (var (key, heard) in _heard)
        {
            var silent = Stopwatch.GetElapsedTime(heard, now);
            // A table is dropped after more than five silent seconds. The list is only marked for
            // redrawing when this pass removed the entry from both maps, so a row another pass
            // already took is not counted twice.
            if (silent.TotalSeconds > 5 && _heard.TryRemove(key, out _) && _found.TryRemove(key, out _))
            {
                _fresh = true;
            }
        }
    }

    /// <summary>
    /// This phone opens a table: a table THIS program keeps.
    /// </summary>
    private void KeepATable()
    {
        try
        {
            var (source, code) = Keeper.Keep(Session.Name, _lanAllowed, TimeSpan.FromMinutes(2), 7787);
            Session.Source = source;
            GD.Print("keeping table " + code);
            Walk();
        }
        catch (Exception trouble)
        {
            Trouble(trouble, NotJustNow);
        }
    }

    /// <summary>
    /// Sits at the table the CODE names: one heard announcing in this room when
    /// there is one, otherwise the code is looked for on the network.
    /// </summary>
    private void JoinByCode()
    {
        var code = _code?.Text.Trim() ?? string.Empty;
        if (code.Length != 4)
        {
            Trouble("a code is four digits");
            return;
        }
        // Only tables of the game chosen in this room count, so the same code on another game's
        // table is neither a clash nor a match.
        var heard = _found.Values.Where(table => table.Code == code && table.Game == RoomGame).ToArray();
        // Two announcing tables can share a code, since the key also holds the address; the code
        // alone cannot choose between them.
        if (heard.Count() > 1)
        {
            Trouble("two tables in this room have that code: pick yours from the list by its name");
            return;
        }
        if (heard.Count() == 1)
        {
            JoinHere(heard.Single().Where);
            return;
        }
        // Pasur, haft khabis and shelem tables are only joined through this room, so a code not
        // heard here ends with a message instead of a search on the network.
        if (_pasurChosen)
        {
            Trouble("no pasur table in this room has that code");
            return;
        }
        if (_khabisChosen)
        {
            Trouble("no haft khabis table in this room has that code");
            return;
        }
        if (_shelemChosen)
        {
            Trouble("no shelem table in this room has that code");
            return;
        }
        // Only hokm reaches the network search, and only when no table in this room announced
        // the code.
        Session.Source = Keeper.Find(Session.Name, code, _lanAllowed);
        Walk();
    }

    private void Join(IPEndPoint where)
    {
        try
        {
            Session.Source = Keeper.Sit(where, Session.Name);
            Walk();
        }
        catch (Exception trouble)
        {
            Trouble(trouble, "the table did not answer: check the connection and try again");
        }
    }

    private void Walk()
    {
        // Listening stops before the scene changes, so the background task does not keep writing
        // into the maps of a view that is leaving.
        _listening.Cancel();
        GetTree().ChangeSceneToFile("res://scenes/Table.tscn");
    }

    private void Trouble(string what)
    {
        if (_trouble is not null)
        {
            // The caller passes words already in the reader's language, or words that are shown
            // untranslated.
            _trouble.Text = what;      // not translated here
        }
        GD.PrintErr(what);
    }

    /// <summary>
    /// What a tapped door could not be done as: the reason the network gave when the
    /// house spoke, otherwise the one shared line, never the exception's text underneath.
    /// </summary>
    private void Trouble(Exception trouble, string said)
    {
        GD.PrintErr(trouble.GetType().Name + ": " + trouble.Message);
        if (_trouble is not null)
        {
            // A wire exception carries the house's own reason, which is shown as it stands; any
            // other exception shows only the translated shared line, and its text goes to the log.
            _trouble.Text = trouble is HokmWireException ? trouble.Message : Words.T(said);
        }
    }

    private static Label Fitted(Control panel, string text, Rect2 where, int size, Color colour)
    {
        var label = Look.Text(Words.T(text), where, size, colour);
        Look.Fit(label, Look.Serif, size, where.Size.X);
        panel.AddChild(label);
        // The label's width is held at the rectangle's after fitting, so the fitted text keeps its
        // place instead of shrinking the label around it.
        label.CustomMinimumSize = new Vector2(where.Size.X, 0);
        label.Size = where.Size;
        return label;
    }

    /// <summary>
    /// The game's name across the top, in cream with a halo, and under it a crest:
    /// a rule fading in towards a suit mark and out again.
    /// </summary>
    private void Title(int size, float top)
    {
        var title = Look.Text((Chosen.Key == "hokm" ? "Hokm: Card Game of Kings" : Chosen.Word).ToUpperInvariant(), new Rect2(0, top, W, size + 12),
            size, Look.Cream, HorizontalAlignment.Center, VerticalAlignment.Top, Look.Title(size));
        AddChild(Look.Haloed(title, 9));

        // For a title of size 40 the crest is 100 wide; each rule then stops 10 short of the
        // middle, leaving room for the spade.
        var width = size * 2.5f;
        var crest = new Drawn
        {
            Position = new Vector2(W / 2 - width / 2, top + size + 20),
            Size = new Vector2(width, 18),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        crest.Paint = (on, s) =>
        {
            void Rule(float from, float to, Color start, Color end)
            {
                on.DrawPolylineColors(new[] { new Vector2(from, 9f), new Vector2(to, 9f) }, new[] { start, end });
            }

            var clear = new Color(Look.Cream, 0f);
            var cream = new Color(Look.Cream, 0.85f);
            var gap = s.X * 0.1f;
            // The two rules fade from clear at the edges to cream at the middle, so the crest is
            // brightest around the mark.
            Rule(0, s.X / 2 - gap, clear, cream);
            Rule(s.X / 2 + gap, s.X, cream, clear);
            SuitArt.Draw(on, Suit.Spades, new Vector2(s.X / 2, 9f), size * 0.22f, cream, false);
        };
        AddChild(crest);
    }

    /// <summary>
    /// A plate of the given size, centred at the given top edge, with a way back
    /// to the doors.
    /// </summary>
    private Control PanelBox(Vector2 size, float top)
    {
        var box = new Drawn
        {
            Position = new Vector2((W - size.X) / 2, top),
            Size = size,
            MouseFilter = MouseFilterEnum.Stop,
        };
        box.Paint = (on, s) => on.DrawStyleBox(Look.Plate(false, 14f, false), new Rect2(Vector2.Zero, s));

        // Going back lets the door's connection go, and closes a table kept or joined in the room,
        // before the doors are shown again.
        void Home() { LetGo(); CloseHall(); Show(Panel.Doors); }

        AddChild(box);
        // With the painted tiles the way back is the game's own plaque at the top
        // corner; without them, a link just above the plate.
        if (Tiles.On)
        {
            // With the painted tiles the plaque is added to the view and not to the plate, so it
            // sits in the screen's corner inside the safe margin.
            var plaque = Tiles.PlaqueButton("the door", new Vector2(H * 0.2f, H * 0.065f), Mathf.RoundToInt(H * 0.03f), false);
            plaque.Position = new Vector2(Safe + H * 0.03f, H * 0.03f);
            plaque.Pressed += Home;
            AddChild(plaque);
            return box;
        }
        var back = Look.Link("‹  the door", 16);
        back.Position = new Vector2(0, -38);
        back.Size = new Vector2(120, 32);
        back.Alignment = HorizontalAlignment.Left;
        back.Pressed += Home;
        box.AddChild(back);
        return box;
    }

    /// <summary>
    /// One vouching provider's door in the provider's own button shape - Apple's
    /// black pill, Google's white one - with its painted mark.
    /// </summary>
    private Button VouchButton(string provider, float wide)
    {
        var apple = provider == "apple";
        var height = H * 0.082f;
        var button = new Button
        {
            Text = Words.T(apple ? "Continue with Apple" : "Continue with Google"),
            Size = new Vector2(wide, height),
            CustomMinimumSize = new Vector2(wide, height),
            Icon = Vouching.Mark(provider, Mathf.RoundToInt(H * 0.036f)),
            FocusMode = FocusModeEnum.None,
        };
        var fill = apple ? Godot.Colors.Black : Godot.Colors.White;
        foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
        {
            var box = new StyleBoxFlat
            {
                BgColor = state == "pressed" ? fill.Lerp(Godot.Colors.Gray, 0.25f) : fill,
                BorderColor = apple ? Godot.Colors.Black : new Color("#747775"),
                ContentMarginLeft = H * 0.02f,
                ContentMarginRight = H * 0.02f,
            };
            box.SetBorderWidthAll(1);
            // The corner radius is an eighth of a percent of the height, rounded. For example, H
            // 720 gives 5.76, which rounds to 6.
            box.SetCornerRadiusAll(Mathf.RoundToInt(H * (1f / 125f)));
            button.AddThemeStyleboxOverride(state, box);
        }
        var ink = apple ? Godot.Colors.White : new Color("#1f1f1f");
        foreach (var state in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
        {
            button.AddThemeColorOverride(state, ink);
        }
        button.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(H * 0.027f));
        button.Pressed += () => AskToVouch(provider, false);
        return button;
    }


    /// <summary>The providers' doors side by side, each at its share of the panel less a gap.</summary>
    private void VouchButtons(Control sheet, Rect2 inside, float top)
    {
        var providers = Vouching.Offered().ToArray();
        var gap = H * 0.02f;
        // The providers share the width less one gap between each pair. For example, with a width
        // of 600, H 720 (a gap of 14.4) and two providers, each button is 292.8 wide.
        var wide = (inside.Size.X - gap * (providers.Length - 1)) / providers.Length;
        for (var i = 0; i < providers.Length; i++)
        {
            var door = VouchButton(providers[i].Provider, wide);
            Put(sheet, door, inside, i * (wide + gap), top);
        }
    }

    /// <summary>
    /// The provider could not tell whether this person already has an account:
    /// they say so themselves, or open a new one.
    /// </summary>
    private void BuildHeld()
    {
        var (sheet, inside) = KitCard("do you already have an account?");
        var top = inside.Position.Y;
        Kit.Prose(sheet, "Apple hid your address, so we can't tell.", new Rect2(inside.Position.X, top, inside.Size.X, H * 0.1f), H, 1f);
        var have = Kit.Fitting("I have an account", H, H * 0.34f, Kit.Kind.Main);
        have.Pressed += () =>
        {
            _online?.VouchHaveAccount();
            Show(Panel.SignIn);
        };
        Put(sheet, have, inside, 0, top + H * 0.16f);
        var open = Kit.Fitting("a new account", H, H * 0.34f, Kit.Kind.Plain);
        open.Pressed += () =>
        {
            if (StillAtTheDoor())
            {
                _online!.VouchOpen();
            }
        };
        Put(sheet, open, inside, 0, top + H * 0.27f);
        KitTrouble(sheet, inside);
    }

    /// <summary>
    /// The six digits the browser shows, typed back here; what has been typed is
    /// kept in its own field, so it survives the page being rebuilt.
    /// </summary>
    private void BuildErrandCode(int left)
    {
        var (sheet, inside) = KitCard("the code the browser shows");
        var top = inside.Position.Y;
        Kit.Prose(sheet, "type the six digits the browser shows now.", new Rect2(inside.Position.X, top, inside.Size.X, H * 0.09f), H, 1f);
        if (left < 5)
        {
            Kit.Prose(sheet, Words.T("{0} tries left", left), new Rect2(inside.Position.X, top + H * Edge, inside.Size.X, H * 0.06f), H, 1f, Tiles.Ink);
        }
        var wide = H * 0.34f;
        var digits = KitField(sheet, "000000", new Rect2(Kit.Along(inside, 0, wide), top + H * 0.17f, wide, H * 0.09f), 7, LineEdit.VirtualKeyboardTypeEnum.Number);
        digits.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(H * 0.045f));
        digits.Alignment = HorizontalAlignment.Center;
        digits.Text = _errandTyped;
        // Every keystroke is copied to the field, so the rebuild caused by the house's asks does
        // not lose what was typed.
        digits.TextChanged += text => _errandTyped = text;
        // Focus and a caret at the end let typing go on after a rebuild, right where it stopped.
        digits.GrabFocus();
        digits.CaretColumn = digits.Text.Length;
        var go = Kit.Fitting("go on", H, H * 0.24f, Kit.Kind.Main);
        go.Pressed += () => SayErrandCode(digits.Text);
        digits.TextSubmitted += SayErrandCode;
        Put(sheet, go, inside, wide + H * 0.04f, top + H * 0.18f);
        var notNow = Kit.Fitting("not now", H, H * 0.24f, Kit.Kind.Plain);
        notNow.Pressed += () =>
        {
            // Not now clears the errand's word, what was typed and the house's errand together, so
            // the watcher stops looking and the page starts again clean.
            _errandWord = null;
            _errandTyped = string.Empty;
            _online?.ForgetErrand();
            Show(Panel.SignIn);
        };
        Put(sheet, notNow, inside, 0, top + H * 0.31f);
        KitTrouble(sheet, inside);
    }

    private void SayErrandCode(string typed)
    {
        var word = _errandWord;
        // An empty code, a finished errand, or a lost connection to the door sends nothing.
        if (word is null || string.IsNullOrWhiteSpace(typed) || !StillAtTheDoor())
        {
            return;
        }
        // The typed text is cleared before it is sent, so the rebuilt page starts empty for the
        // next try.
        _errandTyped = string.Empty;
        _online!.LookAtErrand(word, typed);
    }

    /// <summary>
    /// Asking for a provider's say-so: Google's own sheet on a phone that offers it,
    /// the BROWSER everywhere else.
    /// </summary>
    private void AskToVouch(string provider, bool tie)
    {
        // Whether this is a tie or a sign-in is remembered here, because the answer arrives frames
        // later in WatchTheSheet or on the errand.
        _vouchTie = tie;
        if (provider == "google" && Vouching.OnThePhone)
        {
            // A new nonce for each ask; the watcher treats its presence as meaning a sheet is
            // open.
            _sheetNonce = Vouching.Nonce();
            Vouching.AskGoogle(_sheetNonce);
            return;
        }
        SendTheBrowser(provider);
    }

    /// <summary>
    /// Sending the browser to the provider: the errand is asked for on this door's
    /// connection, and its word comes back in <see cref="WatchTheErrand"/>.
    /// </summary>
    private void SendTheBrowser(string provider)
    {
        if (!StillAtTheDoor())
        {
            return;
        }
        // The provider is remembered until the errand's word comes back, because the browser
        // address needs both.
        _errandProvider = provider;
        _online!.SendErrand(_vouchTie);
    }

    // --- Provider sign-in --------------------------------------------------

    /// <summary>
    /// The sign-in page's holdings, once a frame: a launch argument's press, the
    /// provider's sheet, the browser errand, and the page redrawn when what the
    /// house holds or asks changes.
    /// </summary>
    private void WatchTheVouch(double delta)
    {
        // A consumed launch argument, not a door.
        var wish = Array.IndexOf(Launch.Said, "--vouch-press");
        // The launch argument presses only once, only on the sign-in page, and only once a
        // connection exists; the flag stops it pressing again every frame.
        if (!_vouchPressed && wish >= 0 && wish + 1 < Launch.Said.Length && _panel == Panel.SignIn && _online is not null)
        {
            _vouchPressed = true;
            AskToVouch(Launch.Said[wish + 1], false);
        }
        WatchTheSheet();
        WatchTheErrand(delta);
        var wire = _online;
        if (wire is null)
        {
            return;
        }
        if (wire.TiesFresh)
        {
            // The flag is cleared before the page is told, so each change of ties reaches the page
            // once.
            wire.TiesFresh = false;
            _mine?.Tied(wire.Ties);
        }
        // The page is rebuilt only when what the house holds or asks changes, never every frame,
        // so a half-typed code is not redrawn needlessly.
        if (_panel == Panel.SignIn && _heldShown != wire.VouchHeld.HasValue)
        {
            _heldShown = wire.VouchHeld.HasValue;
            Show(Panel.SignIn);
        }
        if (_panel == Panel.SignIn && _askedShown != wire.ErrandAsks)
        {
            _askedShown = wire.ErrandAsks;
            Show(Panel.SignIn);
        }
    }

    /// <summary>
    /// The answer of Google's sheet: a ready token signs in (or ties) at once, a
    /// closed sheet is forgotten, and a failed one falls back to the BROWSER.
    /// </summary>
    private void WatchTheSheet()
    {
        var nonce = _sheetNonce;
        if (nonce is null)
        {
            return;
        }
        switch (Vouching.Answer)
        {
            case "ready":
            {
                // The nonce is cleared first, so a ready answer is acted on once even though this
                // runs every frame.
                _sheetNonce = null;
                var token = Vouching.Token();
                // The token is taken even when the door has lost its connection; in that case it
                // is simply not sent.
                if (!StillAtTheDoor())
                {
                    return;
                }
                if (_vouchTie)
                {
                    _online!.VouchTie("google", nonce, token);
                    return;
                }
                _online!.Vouch("google", nonce, token);
                break;
            }
            case "closed":
                _sheetNonce = null;
                // A closed sheet is forgotten quietly: nothing falls back to the browser.
                Vouching.Forget();
                return;
            case "failed":
                _sheetNonce = null;
                Vouching.Forget();
                // A failed sheet goes on through the browser with the same tie-or-sign-in choice.
                SendTheBrowser("google");
                break;
            default:
                return;
        }
    }

    /// <summary>
    /// The errand going out, and the house looked at for its answer - checked every
    /// frame. The errand is looked at again every three seconds until the house asks
    /// for the code, it is over, or the ten minutes run out.
    /// </summary>
    private void WatchTheErrand(double delta)
    {
        // The errand's word came back: the browser is sent to the provider's page
        // with it - or, when a launch argument names a file, the address is written
        // there instead.
        if (_online?.ErrandSent is { } stored && _errandProvider is { } handedTo)
        {
            // The sent word is taken only once; clearing it stops the browser being opened again
            // on the next frame.
            _online.ErrandSent = null;
            _errandWord = stored;
            // The deadline counts from the moment the word came back, in milliseconds of engine
            // time.
            _errandUntil = Time.GetTicksMsec() + ErrandLasts;
            // The first look waits three seconds, giving the browser time to open.
            _errandLookIn = 3.0;
            var wish = Array.IndexOf(Launch.Said, "--vouch-word");
            if (wish >= 0 && wish + 1 < Launch.Said.Length)
            {
                System.IO.File.WriteAllText(Launch.Said[wish + 1], Vouching.ErrandAt(handedTo, stored));
            }
            else
            {
                OS.ShellOpen(Vouching.ErrandAt(handedTo, stored));
            }
            return;
        }
        if (_errandWord is not { } word)
        {
            return;
        }
        // Once the errand is over or time has run out, both sides forget it and the looking stops.
        if (_online is { ErrandOver: true } || Time.GetTicksMsec() > _errandUntil)
        {
            _errandWord = null;
            _online?.ForgetErrand();
            return;
        }
        // While the house is asking for the code, looking is paused; the answer comes from the
        // code typed in.
        if (_online?.ErrandAsks is not null)
        {
            return;       // already spoken for: the page holds
        }
        // The countdown runs on the frame's delta, so the three seconds follow real time whatever
        // the frame rate.
        _errandLookIn -= delta;
        if (_errandLookIn > 0)
        {
            return;
        }
        _errandLookIn = 3.0;
        if (StillAtTheDoor())
        {
            _online!.LookAtErrand(word, null);
        }
    }

    /// <summary>
    /// Back from the browser: the errand is looked at again at once
    /// (<see cref="WatchTheErrand"/>).
    /// </summary>
    private void BackFromTheBrowser()
    {
        // A zero countdown means the next frame's watch looks at the errand at once, unless the
        // house is already asking for the code.
        _errandLookIn = 0;
    }

    /// <summary>
    /// Asking the house for this account's ties, on the door's connection.
    /// </summary>
    private void AskMyTies()
    {
        _backToDoors = true;
        if (Connect(false))
        {
            _online!.AskTies();
        }
    }

    /// <summary>
    /// Tying a provider to the signed-in account from My Page, on the door's connection.
    /// </summary>
    private void TieFromMyPage(string provider)
    {
        _backToDoors = true;
        if (Connect(false))
        {
            AskToVouch(provider, true);
        }
    }

    // --- My Page -----------------------------------------------------------

    /// <summary>
    /// The door's own page, over the door. <paramref name="tab"/> opens a named tab;
    /// <paramref name="choosing"/> is handed to the page along with it.
    /// </summary>
    private void ShowMyPage(string? tab = null, string? choosing = null)
    {
        _chairKept = false;
        if (_mine is not null)
        {
            // A rebuilt page opens on the tab that was showing unless another is named.
            tab ??= _mine.Tab;
            _mine.QueueFree();
        }
        var page = new MyPage { Size = Size };
        if (tab is not null)
        {
            page.Open(tab, choosing);
        }
        page.Closed += () =>
        {
            // A page closing late must not clear the slot when a newer page has already taken it.
            if (_mine == page)
            {
                _mine = null;
            }
            page.QueueFree();
            Show(Panel.Doors);
        };
        page.SignIn += () =>
        {
            LeaveMyPage(page);
            SignInAtTheDoor();
        };
        page.SignedOut += () =>
        {
            LeaveMyPage(page);
            SignOutAtTheDoor();
        };
        page.Erasing += () =>
        {
            LeaveMyPage(page);
            EraseAtTheDoor();
        };
        page.Purse += ShowTheKiosk;
        page.Support += () =>
        {
            LeaveMyPage(page);
            ShowSupport();
        };
        page.NameKept += name => RenameOnMyPage(page, name);
        page.CupMailChanged += TellCupMail;
        page.TiesWanted += AskMyTies;
        page.VouchAsked += TieFromMyPage;
        page.ClockChanged += () => _online?.TellClock();
        page.MyCards += () => ShowMyCards("back");
        page.MyBadges += ShowMySash;
        page.MyBacks += ShowMyBacks;
        page.MyTables += ShowMyTables;
        page.MyTableLook += ShowMyTableLook;
        page.AskedTheHouse += () =>
        {
            if (_chairKept)
            {
                return;
            }
            // A house kept by a seated table is not connected to again from here.
            _backToDoors = true;
            if (Connect(false))
            {
                page.Wire = _online;
            }
        };
        AddChild(page);
        _mine = page;
    }

    /// <summary>
    /// Leaving the page for somewhere else.
    /// </summary>
    private void LeaveMyPage(MyPage page)
    {
        if (_mine == page)
        {
            _mine = null;
        }
        page.QueueFree();
    }

    /// <summary>
    /// Naming this player: kept on THIS phone when no one is signed in, asked of
    /// the house otherwise.
    /// </summary>
    private void RenameOnMyPage(MyPage page, string name)
    {
        // Without a sign-in the name is tidied to at most 16 and kept on this phone, with no house
        // involved.
        if (!Session.SignedIn)
        {
            Session.Name = Lines.Tidy(name, 16);
            page.Named();
            return;
        }
        if (_chairKept)
        {
            page.Refused("the house did not answer: check the connection and try again");
            return;
        }
        _backToDoors = true;
        if (!Connect(false))
        {
            return;
        }
        // The rename is marked as waiting so that, if the connection is let go, MyPageStays can
        // tell the page it failed.
        _renaming = true;
        _online!.Rename(name);
        page.Waiting();
    }
    private void ShowMySash()
    {
        if (_sash is not null)
        {
            return;
        }
        _backToDoors = true;
        // A sampled badge page needs no connection at all.
        var sampled = Launch.Said.Contains("--sash-sample");
        if (!sampled && !_chairKept && !Connect(false))
        {
            return;
        }
        var sash = new SashView { Size = Size, BackLabel = "back" };
        sash.Wire = sampled ? SashView.Sample() : _online;
        sash.Closed += () =>
        {
            if (_sash == sash)
            {
                _sash = null;
            }
            sash.QueueFree();
            _mine?.Fresh();
        };
        AddChild(sash);
        _sash = sash;
    }

    /// <summary>
    /// The backs page from My Page, on the door's wire; back to My Page.
    /// </summary>
    private void ShowMyBacks()
    {
        if (_looks is not null)
        {
            return;
        }
        var page = new BacksPage { Size = Size, Wire = _online };
        page.Closed += () => LeaveLooks(page);
        AddChild(page);
        _looks = page;
    }

    /// <summary>
    /// The tables page from My Page, on the door's wire; back to My Page.
    /// </summary>
    private void ShowMyTables()
    {
        if (_looks is not null)
        {
            return;
        }
        var page = new TablesPage { Size = Size, Wire = _online };
        page.Closed += () => LeaveLooks(page);
        AddChild(page);
        _looks = page;
    }

    /// <summary>
    /// The table look page from My Page; its cards visit refreshes it on the way back.
    /// </summary>
    private void ShowMyTableLook()
    {
        if (_looks is not null)
        {
            return;
        }
        var page = new LookPage
        {
            Size = Size,
            Wire = Launch.Said.Contains("--me-sample") ? SashView.Sample() : _online,
        };
        page.Closed += () => LeaveLooks(page);
        page.MyCards += () =>
        {
            ShowMyCards("back");
            // The cards page is hooked only if it opened; the table look is refreshed only while
            // it still exists.
            if (_myCards is { } cards)
            {
                cards.Closed += () =>
                {
                    if (GodotObject.IsInstanceValid(page))
                    {
                        page.Fresh();
                    }
                };
            }
        };
        AddChild(page);
        _looks = page;
    }

    /// <summary>
    /// Back out of a looks page - to My Page. The slot is cleared DEFERRED: the
    /// page's own close can still be on the stack, and the next frame is after it
    /// has unwound.
    /// </summary>
    private void LeaveLooks(Control page)
    {
        // The slot is cleared a frame later, so a second open during the page's own close is still
        // turned away.
        Callable.From(() =>
        {
            if (_looks == page)
            {
                _looks = null;
            }
        }).CallDeferred();
        page.QueueFree();
        if (_mine is not null)
        {
            _mine.Fresh();
            return;
        }
        // No page behind it: fall back to the doors, never a void.
        Show(Panel.Doors);
    }

    /// <summary>
    /// The door's connection is let go while My Page stays: the page loses its wire,
    /// and a rename that was waiting is told it did not go through.
    /// </summary>
    private void MyPageStays()
    {
        // Whether a rename was waiting is read before LetGo, which may change the state it depends
        // on.
        var answer = _renaming;
        LetGo();
        _renaming = false;
        // From here on the page's asks for the house are ignored until it is rebuilt.
        _chairKept = true;
        if (_mine is null)
        {
            return;
        }
        _mine.Wire = null;
        if (answer)
        {
            _mine.Refused("the house did not answer: check the connection and try again");
        }
    }

    /// <summary>
    /// The page's connection went away under it: connect again and hand the page
    /// the new wire, when it still wants the house.
    /// </summary>
    private void MineHungUp()
    {
        var mine = _mine;
        // Connecting again happens only when the page still exists and still wants the house.
        if (mine is null || !mine.WantsTheHouse || !Connect(false))
        {
            return;
        }
        _mine.Wire = _online;
    }

    /// <summary>
    /// The badges page from the doors, on the door's connection or a sampled wire.
    /// </summary>
    private void ShowTheSash()
    {
        if (_sash is not null)
        {
            return;
        }
        _backToDoors = true;
        var sampled = Launch.Said.Contains("--sash-sample");
        if (!sampled && !Connect(false))
        {
            return;
        }
        if (sampled && Launch.Said.Contains("--sash-theirs"))
        {
            // A SAMPLED act: on the sampled wire, not a real host.
            _sash = new SashView { Size = Size, Whose = "42", TheirAccount = 42, TheirName = "Sara", Wire = SashView.Sample("42") };
            // Closing returns to the doors, since the badge page here is opened from them.
            _sash.Closed += () =>
            {
                _sash = null;
                Show(Panel.Doors);
            };
            AddChild(_sash);
            return;
        }
        _sash = new SashView { Size = Size };
        _sash.Wire = sampled ? SashView.Sample() : _online;
        _sash.Closed += () =>
        {
            _sash = null;
            Show(Panel.Doors);
        };
        AddChild(_sash);
    }

    /// <summary>
    /// The badges page lost its connection: connect again and hand it the new
    /// wire, unless it is sampled.
    /// </summary>
    private void SashHungUp()
    {
        // A sampled badge page is never given a real connection.
        if (_sash is null || _sash.Sampled || !Connect(false))
        {
            return;
        }
        _sash.Wire = _online;
    }
}
