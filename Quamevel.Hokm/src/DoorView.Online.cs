using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Godot;
using Quamevel.Accounts.Contract;
using Quamevel.Cards;
using Quamevel.Shelem.Core;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.HaftKhabis.Core;
using Quamevel.HaftKhabis.Bots;
using Quamevel.HaftKhabis.Net;
using Quamevel.Hokm.Net;
using Quamevel.Pasur.Core;
using Quamevel.Pasur.Bots;
using Quamevel.Pasur.Net;
using Quamevel.Hokm.Transport;

namespace Quamevel.Hokm;

public partial class DoorView : Control
{
    void Gear()
    {
        const float top = 12f;
        const int badgeSize = 52;
        const int pad = 16;

        if (!Session.SignedIn)
        {
            var wrench = Bare(new Vector2(badgeSize, 56f), (on, size) => Look.DrawWrench(on, size / 2, 34, Look.Cream));
            wrench.Position = new Vector2(W - Safe - pad - badgeSize, top);
            wrench.Pressed += () => Show(Panel.Settings);
            AddChild(wrench);
            // The wrench takes the purse's place when signed out, so the same rectangle is kept
            // for whichever sits at the right edge.
            _purseRect = new Rect2(wrench.Position, wrench.Size);
            return;
        }

        var balance = Session.Purse;
        var digits = balance == null ? string.Empty : balance.ToString();
        // The badge is 24 wide for the coin alone; with a balance, 10 more plus the text width, so
        // a 40-wide number gives 74.
        float badge = 24f + (balance == null
            ? 0f
            : 10f + Look.Serif.GetStringSize(digits, HorizontalAlignment.Left, -1f, 30).X);
        var purse = Bare(new Vector2(badge + 16, 56f), (on, size) =>
        {
            Look.DrawCoin(on, new Vector2(20f, size.Y / 2f), 24f, Look.Night);
            if (balance != null)
                Look.DrawHaloed(on, Look.Serif, new Vector2(42, 39), digits, 30, Look.Cream);
        });
        purse.Position = new Vector2(W - Safe - pad - purse.Size.X, top);
        purse.Pressed += ShowTheKiosk;
        AddChild(purse);
        _purseRect = new Rect2(purse.Position, purse.Size);

        var wrench2 = Bare(new Vector2(badgeSize, 56f), (on, size) => Look.DrawWrench(on, size / 2, 34, Look.Cream));
        wrench2.Position = new Vector2(purse.Position.X - badgeSize, top);
        wrench2.Pressed += () => Show(Panel.Settings);
        AddChild(wrench2);
    }

    float Wall()
    {
        var tex = CardArt.Door();
        if (tex == null) return 0f;
        // Scale to cover the screen; the returned x is 72% across the image as drawn, after
        // centering. Zero without art.
        float s = Mathf.Max(W / tex.GetWidth(), H / tex.GetHeight());
        var size = tex.GetSize() * s;
        return (W - size.X) / 2 + 0.72f * size.X;
    }

    internal static Button Bare(Vector2 size, Action<CanvasItem, Vector2> paint)
    {
        var button = new PlateButton { CustomMinimumSize = size, Size = size, Paint = paint };
        var flat = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            button.AddThemeStyleboxOverride(state, flat);
        button.MouseDefaultCursorShape = CursorShape.PointingHand;
        button.MouseEntered += () => button.Modulate = new Color(1.12f, 1.12f, 1.12f);
        button.MouseExited += () => button.Modulate = Colors.White;
        return button;
    }

    void ShowTheKiosk()
    {
        if (!Session.SignedIn && !System.Array.Exists(Launch.Said, argument => argument == "--bazaar-sample"))
        {
            SignInAtTheDoor();
            return;
        }

        // Read before Connect and before the shop opens, since showing other panels changes
        // _panel; closing the shop uses it to return to the prices only while a table is still
        // being chosen or queued for.
        bool fromPrices = _panel == Panel.Online;
        _backToDoors = true;
        // Connect shows the doors and the trouble itself when it fails, so nothing more is done
        // here.
        if (!Connect()) return;
        _shop = new ShopView { Wire = _online, Size = Size };
        _shop.Closed += () =>
        {
            _shop = null;
            // Out of the prize wall, not out of the door: the table is still
            // there, if we are still walking in on it.
            Show((fromPrices && (HallChoosing || HallQueuedAt != null)) ? Panel.Online : Panel.Doors);
        };
        _shop.SignIn += () =>
        {
            _shop = null;
            SignInAtTheDoor();
        };
        _shop.MyCards += () => ShowMyCards("the bazaar");
        GuideOnAPage("bazaar");
        AddChild(_shop);
    }

    void ShopHungUp()
    {
        // Only while the shop is open: the shop is handed the new connection because the old one
        // is gone after a reconnect.
        if (_shop == null || !Connect()) return;
        _shop.Wire = _online;
        _online.OpenShop();
    }

    void ShowMyCards(string backTo)
    {
        var page = new MyCardsView { Size = Size, BackTo = backTo, Wire = _online };
        page.Closed += () =>
        {
            void Gone()
            {
                // Deferred so a page opened in the same frame is not cleared; the check keeps a
                // newer page from being forgotten when an older one closes.
                if (_myCards == page) _myCards = null;
            }
            Callable.From(Gone).CallDeferred();
            page.QueueFree();
        };
        AddChild(page);
        _myCards = page;
    }

    void ShowMyProfile() => ShowMyProfile(false);

    void ShowMyProfile(bool facesOpen) =>
        ShowMyPage(facesOpen ? "look" : null, facesOpen ? "face" : null);

    // The room: where everyone who walked in from the street waits for a
    // table somebody kept. Two seats across, with the list of tables that
    // are kept and the keeping of one of your own, and under them the way
    // to walk into a table by its code.

    void BuildRoom()
    {
        Title(40, 26);
        Corners();
        var panel = PanelBox(new Vector2(900, 440), 150);
        // The room breathes as the tiled one does: a kept table's seats and start, and a join ticked
        // until its deal arrives.
        _hereShown = -1;
        _chairs.Clear();
        AddChild(new Ticker { Tick = TickRoom });

        const float left = 30f;
        const float right = 450f;

        // Once a table is kept, the plate shows the keeper's side of the room, laid on paper as the
        // tiled room lays it: the code, the seats filling, start and close.
        if (RoomKept)
        {
            _roomMiddle = new Drawn
            {
                Position = new Vector2(left, 26), Size = new Vector2(840, 340), MouseFilter = MouseFilterEnum.Ignore,
                Paint = (on, size) => on.DrawRect(new Rect2(Vector2.Zero, size), Kit.Paper),
            };
            panel.AddChild(_roomMiddle);
            BuildKeeping();
            _trouble = Look.Text(string.Empty, new Rect2(left, 380, 840, 30), 15, new Color("e8a33d"));
            panel.AddChild(_trouble);
            return;
        }

        panel.AddChild(Look.Text("keep a table", new Rect2(left, 26, 380, 34), 26, Look.GoldBright));
        panel.AddChild(Look.Text("you deal. the others walk in from the list on the right, or type the code you read out.",
            new Rect2(left, 62, 380, 60), 15, Look.BoneDim));

        var keep = Look.Ivory("keep a table", 22);
        keep.Position = new Vector2(left, 130);
        keep.Size = new Vector2(380, 54);
        keep.Pressed += KeepAHall;
        panel.AddChild(keep);
        // Khabis and Shelem show their setup choices under the keep button, as the tiled room does.
        if (_khabisChosen) AddKhabisRoomChoices(panel.Position + new Vector2(left + 280, 330));
        if (_shelemChosen) AddShelemRoomChoices(panel.Position + new Vector2(left + 380, 330));

        // Whether strangers off the same network may find you by name.
        _lan = new CheckBox
        {
            Text = "let the whole network in",
            ButtonPressed = _lanAllowed,
            Position = new Vector2(left, 200),
            Size = new Vector2(380, 32)
        };
        _lan.AddThemeFontOverride("font", Look.Serif);
        _lan.AddThemeFontSizeOverride("font_size", 16);
        _lan.AddThemeColorOverride("font_color", Look.Bone);
        _lan.AddThemeColorOverride("font_hover_color", Look.Bone);
        _lan.AddThemeColorOverride("font_pressed_color", Look.Bone);
        _lan.AddThemeColorOverride("font_hover_pressed_color", Look.Bone);
        _lan.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        _lan.Toggled += on => _lanAllowed = on;
        panel.AddChild(_lan);

        panel.AddChild(Look.Text("tables in this room", new Rect2(right, 26, 420, 34), 26, Look.GoldBright));

        _tables = new VBoxContainer { Position = new Vector2(right, 68), Size = new Vector2(420, 160) };
        _tables.AddThemeConstantOverride("separation", 8);
        panel.AddChild(_tables);
        ShowTables();

        panel.AddChild(Look.Text("or type the code", new Rect2(right, 250, 420, 26), 16, Look.BoneDim));

        _code = Look.Field("4821", 26, 4, keys: LineEdit.VirtualKeyboardTypeEnum.Number);
        _code.Position = new Vector2(right, 282);
        _code.Size = new Vector2(150, 54);
        _code.Alignment = HorizontalAlignment.Center;
        _code.TextSubmitted += _ => JoinByCode();
        panel.AddChild(_code);

        var sit = Look.Ivory("sit down", FitsTimes);
        sit.Position = new Vector2(right + 166, 282);
        sit.Size = new Vector2(150, 54);
        sit.Pressed += JoinByCode;
        panel.AddChild(sit);

        _trouble = Look.Text(string.Empty, new Rect2(left, 380, 840, 30), 15, new Color("e8a33d"));
        panel.AddChild(_trouble);

        Listen();
    }

    void ShowTables()
    {
        if (_tables == null) return;
        foreach (Node child in _list) child.QueueFree();
        _list.Clear();

        // This room keeps and joins the chosen game's tables, so only those heard are listed.
        var heard = _found.Values.Where(table => table.Game == RoomGame).ToArray();
        if (heard.Length == 0)
        {
            var none = Look.Text("nobody is keeping one yet", new Rect2(0, 0, 420, 40), 17, Look.BoneDim);
            none.CustomMinimumSize = new Vector2(420, 40);
            _tables.AddChild(none);
            _list.Add(none);
            return;
        }
        foreach (var found in heard)
        {
            var ivory = Look.Ghost(Words.T("{0}      table {1}", found.Name, found.Code), 19, false);
            ivory.CustomMinimumSize = new Vector2(420, 52);
            ivory.Alignment = HorizontalAlignment.Left;
            IPEndPoint where = found.Where;
            ivory.Pressed += () => JoinHere(where);
            _tables.AddChild(ivory);
            _list.Add(ivory);
        }
    }

    void PlayOnline()
    {
        // A table already kept online is reopened instead of starting a second one.
        var own = LiveTables.Own(pasur: false);
        if (own != null)
        {
            LiveTables.Open(own, GetTree());
            return;
        }
        // Every game-mode flag is cleared so SitDownAt falls through to the plain table unless a
        // mode sets one again.
        _pricesPasur = false;
        _pricesKhabis = false;
        _pricesShelem = false;
        _backToDoors = false;
        _pricesSample = false;
        if (!Connect(play: true)) return;
        // Cleared after Connect as well, since an existing connection is reused and Connect then
        // leaves these untouched.
        _pricesAsked = 0;
        _chosenPrice = null;
        _chosenRounds = 0;
        Show(Session.SignedIn ? Panel.Online : Panel.SignIn);
    }

    /// <summary>
    /// Out of the account, in the way that is thanked for, and back on the
    /// street: the hang-up was signing out, and nothing said it was.
    /// </summary>
    void SignOutAtTheDoor()
    {
        LetGo();
        _backToDoors = true;
        if (!Connect()) return;
        // Set before the sign-out call, so the hang-up that follows is taken as the sign-out and
        // not as a fault.
        _signingOut = true;
        _online.SignOut();
        Show(Panel.Doors);
    }

    void SignInAtTheDoor()
    {
        _backToDoors = true;
        if (!Connect()) return;
        Show(Panel.SignIn);
    }

    /// <summary>
    /// False when it could not be done, after having said why.
    /// </summary>
    bool Connect(bool quiet = false, bool play = false)
    {
        // A quiet call skips the build check, so it says nothing and never refuses on that ground.
        if (!quiet && ShutToThisBuild()) return false;

        _purseOnly = false;
        _quietTalk = false;
        // A play connection cannot reuse one made for the door that still keeps a chair: it is
        // left and dropped so a fresh one is made with ForOwn set, and the seat count starts over.
        if (play && _online is { ForTheDoor: true, ChairKept: true })
        {
            _online.Leave();
            _online = null;
            _seatedFor = 0;
        }
        // One connection is kept per view: any surviving one is reused as is, and the reset of the
        // counters and choices below happens only for a new one.
        if (_online != null) return true;
        try
        {
            _online = Keeper.Online(Session.Server, Session.Name, Session.Secret);
            // The two flags are always opposite: a connection is made either for the door (shop,
            // sign-in, sign-out) or for playing.
            _online.ForTheDoor = !play;
            _online.ForOwn = play;
            _seen = 0;
            _refused = null;
            _giftTrouble = null;
            _pricesAsked = 0;
            _chosenPrice = null;
            return true;
        }
        catch (Exception error)
        {
            // On failure _online stays null, so callers must stop when this returns false; the
            // doors are shown first so the trouble line has a panel to land on.
            Show(Panel.Doors);
            Trouble(error, "the house did not answer: check the connection and try again");
            return false;
        }
    }

    void BuildOnline()
    {
        Title(40, 26);
        Corners();
        _closingSeen = Newer.Closing;
        // Until the house has sent the chosen game's prices, no tiles are drawn and sitting stays
        // disabled.
        bool asking = _online == null || !HallChoosing;
        var panel = PanelBox(new Vector2(760, 440), 150);
        panel.AddChild(Look.Text(
            asking
                ? Words.T("asking {0} what a table costs", Session.Server)
                : "what shall the table cost?",
            new Rect2(30, 26, 700, 34), 26, Look.GoldBright));
        Paragraph(panel,
            Words.T("everyone puts in the same. the winning pair takes the table, less ten in a hundred: five to the house, and five to the jar that tournaments give as prizes.") +
            (Session.Purse is { } purse ? " " + Words.T("you have {0}.", purse) : string.Empty),
            new Rect2(30, 62, 700, 50), 15);

        if (!asking && _online != null)
        {
            IReadOnlyList<int> rooms = PricesOf(_chosenRounds);
            // At most four tiles to a row; more prices wrap into further rows. With three prices
            // each tile is (700 - 24) / 3, about 225 wide.
            int count = Math.Min(4, rooms.Count);
            var tile = new Vector2((700 - (count - 1) * 12f) / count, 74);
            for (int i = 0; i < rooms.Count; i++)
            {
                int price = rooms[i];
                // With no known purse, no price is marked as out of reach.
                bool poor = Session.Purse is { } purse2 && purse2 < price;
                bool chosen = _chosenPrice == price;
                var button = new PriceTile { Price = price, Poor = poor, Chosen = chosen };
                button.Position = new Vector2(30 + (i % count) * (tile.X + 12), 120 + (i / count) * (tile.Y + 12));
                button.Size = tile;
                button.Pressed += () =>
                {
                    _chosenPrice = price;
                    Show(Panel.Online);
                };
                panel.AddChild(button);
            }
        }

        _sit = Look.Ivory(_chosenPrice is { } chosenPrice ? Words.T("sit down at {0}", chosenPrice) : "sit down", FitsTimes);
        _sit.Position = new Vector2(30, 366);
        _sit.Size = new Vector2(200, 50);
        // Needs a chosen price, known prices and a signed-in person; the press handler checks the
        // price again.
        _sit.Disabled = asking || _chosenPrice == null || !Session.SignedIn;
        _sit.Pressed += () =>
        {
            if (_chosenPrice is { } price) SitDownAt(price);
        };
        panel.AddChild(_sit);

        var away = Look.Ghost("never mind", DoorLineSize, false);
        away.Position = new Vector2(244, 369);
        away.Size = new Vector2(140, 44);
        away.Pressed += () =>
        {
            LetGo();
            Show(Panel.Doors);
        };
        panel.AddChild(away);

        _trouble = Look.Text(string.Empty, new Rect2(400, 376, 330, 30), 15, new Color("e8a33d"));
        panel.AddChild(_trouble);

        panel.AddChild(Look.Text(
            Session.SignedIn
                ? Words.T("signed in as {0}", Session.Name)
                : "a guest: sign in to sit down",
            new Rect2(400, 340, 330, 28), 14, Look.BoneDim, HorizontalAlignment.Right));
    }

    void BuildSignIn()
    {
        Title(40, 26);
        Corners();

        var panel = PanelBox(new Vector2(560, 400), 170);
        string sent = _online?.CodeWentTo;
        // A code already sent switches the page from asking for an address to typing the digits.
        panel.AddChild(Look.Text(sent == null ? (!_backToDoors ? "sign in to play online" : "sign in") : "the code", new Rect2(30, 26, 500, 34), 26, Look.GoldBright));

        if (sent == null)
        {
            Paragraph(panel, !_backToDoors
                ? "online tables are played for coins, and coins belong to a person, not a phone. give an address and we post you six digits. there is no password here and never will be."
                : "your purse follows you, not this phone. give an address and we post you six digits. there is no password here and never will be.",
                new Rect2(30, 64, 500, 60), 15);

            var box = Look.Field("you@example.com", DoorLineSize, 254,
                keys: LineEdit.VirtualKeyboardTypeEnum.EmailAddress);
            box.Position = new Vector2(30, 140);
            box.Size = new Vector2(500, 52);
            // Typed text survives a rebuild of the panel; only with none does the stored address
            // show.
            box.Text = _typedAddress ?? Session.Email;
            box.TextChanged += text => _typedAddress = text;
            panel.AddChild(box);
            box.GrabFocus();
            box.CaretColumn = box.Text.Length;

            var ask = Look.Ivory("post me a code", FitsTimes);
            ask.Position = new Vector2(30, 216);
            ask.Size = new Vector2(220, 50);
            ask.Pressed += () => Knock(box.Text);
            box.TextSubmitted += text => Knock(text);
            panel.AddChild(ask);
            HoldTheSend(ask);

            Paragraph(panel, "whatever we know about your address, the answer to this is the same, so nobody can find out who has an account here by asking.",
                new Rect2(30, 286, 500, 50), 13);
        }
        else
        {
            int minutes = _online.CodeMinutes;
            Paragraph(panel, minutes == 1
                ? Words.T("{0} digits went to {1}. they are good once, for a minute.", _online.CodeDigits, sent)
                : Words.T("{0} digits went to {1}. they are good once, for {2} minutes.", _online.CodeDigits, sent, minutes),
                new Rect2(30, 64, 500, 50), 15);

            // Space for the digits that were asked for, which is six, and
            // not only while the six are what was sent: a code the field
            // cuts down to four is a code that cannot be typed in full.
            var digits = Look.Field(new string('0', Math.Max(1, _online.CodeDigits)), 30, _online.CodeDigits,
                keys: LineEdit.VirtualKeyboardTypeEnum.Number);
            digits.Position = new Vector2(30, 140);
            digits.Size = new Vector2(240, 58);
            digits.Alignment = HorizontalAlignment.Center;
            digits.Text = _typedDigits;
            digits.TextChanged += text => _typedDigits = text;
            panel.AddChild(digits);
            digits.GrabFocus();
            digits.CaretColumn = digits.Text.Length;
            _codeBox = digits;

            var go = Look.Ivory("that is me", FitsTimes);
            go.Position = new Vector2(292, 142);
            go.Size = new Vector2(180, 54);
            go.Pressed += () => ShowCode(digits.Text);
            digits.TextSubmitted += text => ShowCode(text);
            panel.AddChild(go);

            var again = Look.Ghost("a different address", 16, false);
            again.Position = new Vector2(30, 216);
            again.Size = new Vector2(200, 44);
            again.Pressed += () =>
            {
                _online?.StopKnocking();
                _typedDigits = string.Empty;
                Show(Panel.SignIn);
            };
            panel.AddChild(again);
        }

        // The house's reason for refusing, when there is one, before its
        // plain status.
        string refused = _online?.DoorTrouble;
        // While choosing prices, the status line is left empty.
        string trouble = _online == null ? "not connected" : (_online.Choosing ? string.Empty : _online.Status);
        _trouble = Fitted(panel, refused ?? trouble, new Rect2(30, 346, 500, 40), 15,
            refused != null ? new Color("e8a33d") : Look.BoneDim);

        var back = Look.Ghost("not now", DoorLineSize, false);
        back.Position = new Vector2(390, 216);
        back.Size = new Vector2(140, 44);
        back.Pressed += () =>
        {
            // Someone who came to play and is signed in goes back to the prices; everyone else
            // goes to the doors.
            Show((_backToDoors || !Session.SignedIn) ? Panel.Doors : Panel.Online);
        };
        panel.AddChild(back);
    }

    static void Paragraph(Control panel, string text, Rect2 where, int size)
    {
        var label = Look.Text(text, where, size, Look.BoneDim);
        panel.AddChild(label);
        label.CustomMinimumSize = new Vector2(where.Size.X, 0);
        label.Size = where.Size;
    }

    void Knock(string email)
    {
        // The send can be held back (see HoldTheSend); then presses do nothing.
        if (KnockOut) return;
        // A light check only: an @ and at least three characters, so "a@b" passes.
        if (!email.Contains('@') || email.Trim().Length < 3) return;

        // A connection that was hung up on is remade before asking, or the ask goes nowhere.
        if (!StillAtTheDoor()) return;

        Session.Email = email;
        _typedAddress = null;
        _typedDigits = string.Empty;

        // The time of the ask is kept in milliseconds since the engine started.
        _codeAsked = Time.GetTicksMsec();

        _online.Knock(email);
        Show(Panel.SignIn);
    }

    void ShowCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return;

        // Knocking and showing the papers are two questions, but the
        // street is one: a reconnection in between of either is the
        // other's too.
        if (!StillAtTheDoor()) return;
        _online.ShowCode(code);
    }

    /// <summary>
    /// A fresh question of the same street, for an asking that is being
    /// made again: <c>true</c> when there is one to ask of.
    /// <para>
    /// The world underneath has to be remade after a hang-up, because the
    /// client in it is made of what it was asked and cannot have a second
    /// question: without this, a sweep the host had hung up on would spin
    /// at a dead object until somebody quit the game and made them again,
    /// by hand, from values that were still held.
    /// </para></summary>
    bool StillAtTheDoor()
    {
        // A live connection is used as it stands; only one that was hung up on is remade.
        if (_online is { HungUp: false }) return true;

        // What is re-asked is what was asked, not the house's last word: a
        // hang-up has itself been given by then, and there is nothing left
        // held from the ring it came on.
        var awaited = _online?.Awaited;
        var proof = _online?.VouchHeld;
        string claim = _online?.ClaimAfterSignIn;
        // LetGo and Connect overwrite _backToDoors through the callers' paths, so it is saved here
        // and put back, keeping "not now" pointing where it did.
        bool elsewhere = _backToDoors;
        // The held values are read before LetGo, because after it _online no longer holds them.
        LetGo();
        if (!Connect()) return false;
        _backToDoors = elsewhere;

        // Before the proof: the ring it is now told about belongs to the
        // thing it is asking of, which has to exist first.
        if (awaited != null) _online.Await(awaited);
        // TakeOver comes after Await, once the new connection exists; a null proof or claim is
        // passed on as it was held.
        _online.TakeOver(proof, claim);
        return true;
    }

    /// <summary>
    /// Sits this person down in the table the host is holding, at the
    /// chosen entry.
    /// </summary>
    void SitDownAt(int entry)
    {
        if (_online == null) return;
        _queueTrouble = null;
        _seatedFor = 0;
        _online.HoldAtTable = true;
        if (_pricesShelem)
        {
            // Only 505 or 200 rounds are sent; any other choice becomes 200.
            _online.SitAtShelem(entry, _chosenRounds == 505 ? 505 : 200, _shelemJokers);
            Show(Panel.Online);
            return;
        }
        if (_pricesKhabis)
        {
            // Only 5 or 3 rounds are sent; any other choice becomes 3.
            _online.SitAtKhabis(entry, _khabisPlayers, _chosenRounds == 5 ? 5 : 3);
            Show(Panel.Online);
            return;
        }
        if (_pricesPasur)
        {
            _online.SitAtPasur(entry);
            Show(Panel.Online);
            return;
        }
        // The price is remembered only for a table with no rounds chosen.
        if (_chosenRounds == 0) Session.LastPrice = entry;
        _online.SitAt(entry, _chosenRounds);
        Show(Panel.Online);
    }

    /// <summary>
    /// Steps out of the queue and back to the prices, keeping the price
    /// that was chosen.
    /// </summary>
    void LeaveTheQueue()
    {
        var last = _chosenPrice;
        LetGo();
        // LetGo clears the choice, so it is put back, but only if the new connection could be
        // made.
        if (Connect(play: true)) _chosenPrice = last;
        Show(Panel.Online);
    }

    /// <summary>
    /// The queue fell through. The choice survives: unless the table turned
    /// this one away, the same price and rounds are held out again on a
    /// fresh connection.
    /// </summary>
    void QueueFell()
    {
        // Read before LetGo drops the connection that holds them.
        var last = _online?.QueuedAt;
        int rounds = _online?.QueuedRounds ?? 0;
        string why = _online?.TurnedAwayWhy;
        LetGo();
        if (!Connect(play: true)) return;
        _chosenPrice = last;
        _chosenRounds = rounds;
        _queueTrouble = why;
        // A table that turned this person away is not asked again: the reason is shown and the
        // choice kept, but nothing is queued.
        if (why == null && last is { } price)
        {
            _online.Wants = price;
            _online.WantsRounds = rounds;
            _online.HoldAtTable = true;
        }
        Show(Panel.Online);
    }

    /// <summary>
    /// Keeps the connection and leaves the door for the hall: the list
    /// carried along, so the hall has a headline to show the moment it
    /// opens rather than one made from nothing. There is no second
    /// connection to the host; there is one, and it has walked.
    /// </summary>
    void BackToTheTable()
    {
        if (_online == null) return;
        // The connection is handed to the session and cleared here, so this view does not let go
        // of the one the hall now uses.
        Session.Source = _online;
        _online = null;
        Walk();
    }
}
