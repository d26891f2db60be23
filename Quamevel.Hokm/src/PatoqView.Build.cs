/*
 * Rebuilds the whole circle screen from its fields each time Build runs. Build frees the old
 * children and keeps the invite chest and the player cards and sashes. It then stops early with a
 * short note when the player is not signed in or the circle list has not been heard yet. Otherwise
 * it settles which circle is chosen, applies command-line seating and any invite codes, and builds
 * the shelf (tablets and action buttons) and one main view: the lobby, the friends page, the
 * chosen circle's tabbed page, or a note. An open dialog named by `_asking` is laid over that and
 * ends the build; with no dialog, a trouble or news bar may close it. Handlers change fields such
 * as `_chosen`, `_tab` and `_asking` and then call `Fresh`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Net;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The circles: your family and your friends, gathered around one house of rules.
///
/// A shelf of circles and, beside it, the chosen circle's page: its boards, its titles, its
/// people, its talk and its settings.
/// </summary>
public partial class PatoqView : Control
{
    private void Build()
    {
        // A rename field from the previous build is about to be freed, so its text is copied into
        // `_renameText` first; `IsInstanceValid` skips a node that is already gone.
        _renameText = null;

        if (_renaming != null && GodotObject.IsInstanceValid(_renaming))
        {
            _renameText = _renaming.Text;
        }

        _renaming = null;

        // The vertical scroll of the old page is carried into the new one, unless `_fresh` is set,
        // which starts at the top; with no page from the last build it is 0.
        var scrolled = _fresh ? 0 : (_page?.ScrollVertical ?? 0);

        // `_fresh` is consumed by this one build.
        _fresh = false;

        // Everything goes but the opening chest and the players' cards and sashes.
        foreach (Node child in GetChildren())
        {
            if (child != _inviteOpening && child is not (PlayerCard or SashView))
            {
                // `QueueFree` only frees at the end of the frame, so these nodes still show up in
                // `GetChildren` until then.
                child.QueueFree();
            }
        }

        // Once the rest is built, the cards and sashes that stay move to the end, drawn above it.
        Callable.From(() =>
        {
            foreach (Node child in GetChildren())
            {
                if (child is (PlayerCard or SashView) && !child.IsQueuedForDeletion())
                {
                    // Index -1 moves the node to the last place among the children, so it is drawn
                    // after everything this build added.
                    MoveChild(child, -1);
                }
            }
        }).CallDeferred();

        // The old page's scroll container is being freed; only `AddPage` sets a new one, and only
        // for tabs other than talk.
        _page = null;

        QueueRedraw();

        // The back button calls `Leave`, which first gets up from any lobby and then signals
        // `Closed`.
        AddChild(Kit.Back(H, Safe, Leave, "the door"));

        // The title gets the width between the back button's right edge, plus a gap of 0.04 of H,
        // and the end of the shelf.
        var reserved = Shelf.End.X - Kit.BackAt(H, Safe).X - Kit.BackSize(H).X - (H * 0.04f);

        AddChild(Kit.Title("Circle", H, Safe, reserved));

        // Unless `_sample` is set, a signed-out player gets only the note and a sign-in button,
        // and nothing else is built.
        if (!Session.SignedIn && !_sample)
        {
            Quiet("a circle is kept on your account, so it follows you to every phone: sign in first");

            var inAt = Simple("sign in", Kind.Main, () => EmitSignal(SignalName.SignIn), H * 0.34f);

            // Centres the 0.34H-wide button in `Side`. For example, with H = 1000, Side at x 500
            // and 800 wide, the button is 340 wide and sits at x = 500 + (800 − 340) / 2 = 730.
            inAt.Position = new(Side.Position.X + ((Side.Size.X - (H * 0.34f)) / 2), H * 0.7f);

            AddChild(inAt);

            return;
        }

        // With no wire, or before the circle list has been heard, only a note is shown: a failure
        // line when the wire hung up or was unreached, and a waiting line otherwise.
        if (Wire is not { PatoqsHeard: true } wire)
        {
            Quiet((Wire?.HungUp == true || Wire?.Unreached == true) ? "the house did not answer" : "asking the house about your circles");

            return;
        }

        // `_chosen` is settled whenever it is unset or no longer in the list. The circle the wire
        // already shows is preferred, and is taken without a new request. Otherwise the first
        // circle goes through `Choose`, which also asks for its board. With an empty list
        // `_chosen` stays null.
        if (_chosen == null || !wire.Patoqs.Any(patoq => patoq.Id == _chosen))
        {
            _chosen = null;

            if (wire.Circle is { } shown && wire.Patoqs.Any(patoq => patoq.Id == shown.Id))
            {
                _chosen = shown.Id;
            }
            else if (wire.Patoqs.Count > 0)
            {
                Choose(wire.Patoqs[0].Id);
            }
        }

        // --patoq-seat ID sits at that table when not already at one; --autoplay lets a bot play.
        var commandLine = Launch.Said;
        // `IndexOf` gives -1 when the flag is absent. The length check below makes sure a value
        // follows it.
        var arrangement = Array.IndexOf(commandLine, "--patoq-seat");

        // The flag makes this happen once for this view, and only when not already in a lobby. For
        // example, with arguments "--patoq-seat 42 --autoplay", the player sits at "42" with a
        // `SimpleBot` set first.
        if (!_seatedFromTheCommandLine && arrangement >= 0 && arrangement + 1 < commandLine.Length && wire.Lobby == null)
        {
            _seatedFromTheCommandLine = true;

            if (commandLine.Contains("--autoplay"))
            {
                // The bot is set before `SitAtTable` is called.
                wire.PlaysForMe = new SimpleBot();
            }

            wire.SitAtTable(commandLine[arrangement + 1]);
        }

        if (wire.CodeTaken is { } taken)
        {
            // When the taken code is the one typed (trimmed, case-insensitive), the field is
            // emptied and an open join dialog closes. `CodeTaken` is cleared either way, so each
            // report is handled once.
            if (_codeTyped.Trim().Equals(taken, StringComparison.OrdinalIgnoreCase))
            {
                _codeTyped = "";

                if (_asking == "join")
                {
                    _asking = null;
                }
            }

            // Clearing it here stops the next build from acting on the same code again.
            wire.CodeTaken = null;
        }

        // A friend's invite brings its code here: one offer, once.
        var friendOffer = Session.FriendInvite;

        // `_friendOffered` remembers the last invite offered, so rebuilding does not reopen the
        // same one. This offer also needs a signed-in player. It opens the friends page with the
        // friend dialog prefilled and `_friendSent` reset.
        if (friendOffer != null && friendOffer != _friendOffered && Session.SignedIn)
        {
            _friendOffered = friendOffer;
            _friendCodeTyped = friendOffer;
            _friendsShown = true;
            _asking = "friend";
            _friendSent = false;
        }

        // A circle invite works the same way, once per code: it opens the join dialog with the
        // code typed in and `_joinSent` reset, so no old trouble shows in it.
        if (Session.Invite is { } offered && offered != _inviteOffered)
        {
            _inviteOffered = offered;
            _codeTyped = offered;
            _asking = "join";
            _joinSent = false;
        }

        // The shelf and its action buttons are built in every signed-in state, under whichever
        // view follows.
        AddTablets(wire);
        AddActions(wire);

        // Order of precedence: the lobby, then the friends page, then the chosen circle's page.
        // The page is only built once the wire's `Circle` is the chosen one; until then a note
        // stands in its place.
        if (wire.Lobby is { } lobby)
        {
            AddLobby(wire, lobby);
        }
        else if (_friendsShown)
        {
            AddFriends(wire, scrolled);
        }
        else if (wire.Circle is { } inside && inside.Id == _chosen)
        {
            AddPage(wire, inside, scrolled);
        }
        else if (wire.Patoqs.Count == 0)
        {
            Quiet("no circle yet. make one for your family or your friends, or join one with the code a friend sends you");
        }
        else
        {
            Quiet("asking the house about your circle");
        }

        // The build stops at the friend dialog while `_asking` stays set after `AddFriendAsking`,
        // so no bar is drawn over it; if it came back null, the build goes on to the bar.
        if (_asking == "friend")
        {
            AddFriendAsking(wire);

            if (_asking != null)
            {
                return;
            }
        }

        // The emblem dialog needs the chosen circle to be open and no lobby; otherwise the request
        // is dropped. The same stop-or-continue rule follows.
        if (_asking == "emblem")
        {
            if (wire.Circle is { } inside && inside.Id == _chosen && wire.Lobby == null)
            {
                AddEmblemAsking(wire, inside);
            }
            else
            {
                _asking = null;
            }

            if (_asking != null)
            {
                return;
            }
        }
        else if (_asking != null)
        {
            // Any other pending ask ("make" or "join") opens `AddAsking`, and the build ends
            // there.
            AddAsking(wire);

            return;
        }

        // On the friends page or the talk tab the bar shows talk messages, elsewhere circle
        // messages; in each case trouble is shown in place of news when both are set.
        var trouble = _friendsShown || _tab == "talk"
            ? (wire.TalkTrouble ?? wire.TalkNews)
            : (wire.PatoqTrouble ?? wire.PatoqNews);

        // A null or empty message leaves no bar.
        if ((trouble ?? "").Length <= 0)
        {
            return;
        }

        // The ink is red when `PatoqTrouble` is set and cobalt otherwise.
        var bar = Look.Text(
            trouble,
            new(0, 0, 1, 1),
            Small,
            wire.PatoqTrouble == null ? Tiles.Cobalt : Tiles.RedInk,
            HorizontalAlignment.Center
        );

        bar.AutowrapMode = TextServer.AutowrapMode.Off;

        var band = new StyleBoxFlat()
        {
            BgColor = Kit.Paper with { A = 0.95f },
            BorderColor = Kit.Edge,
            AntiAliasing = true
        };

        band.SetBorderWidthAll(1);
        band.SetCornerRadiusAll(Mathf.RoundToInt(H * 0.02f));
        band.SetContentMarginAll(H * 0.008f);

        band.ContentMarginLeft = band.ContentMarginRight = H * 0.025f;

        bar.AddThemeStyleboxOverride("normal", band);

        // The bar fits the measured text plus 0.06H of padding, capped at `Side`'s width. For
        // example, with text 300 wide, H = 1000 and Side 800 wide, the bar is min(800, 360) = 360.
        var width = Mathf.Min(Side.Size.X, Look.Serif.GetStringSize(
            Words.T(trouble), default, -1, Small).X + (H * 0.06f)
        );

        bar.Size = new(width, H * 0.045f);
        // The bar is centred across `Side`, near the bottom, moved down by `Extra`.
        bar.Position = new(Side.Position.X + ((Side.Size.X - width) / 2), (H * 0.945f) + Extra);

        AddChild(bar);
    }

    private void Leave()
    {
        // Gets up both when seated in a lobby and when a lobby has only been asked for, so leaving
        // never leaves a seat request behind.
        if (Wire is { } wire && (wire.Lobby != null || wire.LobbyAsked))
        {
            wire.GetUp();
        }

        EmitSignal(SignalName.Closed);
    }

    /// <summary>
    /// The circle on the page: its board, its title list, its people, its talk.
    /// </summary>
    private void Choose(long patoq)
    {
        _chosen = patoq;
        // The wire is pointed at the circle and asked for its board; the ranking request follows
        // only on the ranks tab.
        Wire?.LookAt(patoq);
        Wire?.AskBoard(patoq);
        AskShown(patoq);
    }

    /// <summary>
    /// Asks for the ranking the ranks tab shows, coins or cups.
    /// </summary>
    private void AskShown(long patoq)
    {
        // Nothing is asked in sample mode or on other tabs. Only the "coins" and "cups" boards
        // send a request; any other `_board` value sends none.
        if (_sample || _tab != "ranks")
        {
            return;
        }

        if (_board == "coins")
        {
            Wire?.AskCircleCoins(patoq);

            return;
        }

        if (_board == "cups")
        {
            Wire?.AskCircleCups(patoq);
        }
    }

    private void Quiet(string words)
    {
        // The note sits on a board in a fixed band of `Side`, from 0.34 to 0.66 of H down, with
        // its text inset 0.05H on each side.
        var sheet = Side;

        AddBoard(new(sheet.Position.X, H * 0.34f, sheet.Size.X, H * 0.32f));

        AddChild(Look.Text(
            words,
            new(sheet.Position.X + (H * 0.05f), H * 0.4f, sheet.Size.X - (H * 0.1f), H * 0.2f),
            Body,
            Tiles.InkSoft,
            HorizontalAlignment.Center
        ));
    }

    void AddTablets(WiredTable wire)
    {
        // The top 0.095H of the shelf is left for the make and join buttons; the scrolling column
        // fills the rest. `high` is each tablet's height.
        var shelf = Shelf;
        var high = H * 0.115f;
        var make = H * 0.095f;

        var scroll = new ScrollContainer()
        {
            Position = shelf.Position + new Vector2(0, make),
            Size = new(shelf.Size.X, shelf.Size.Y - make),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };

        var column = new VBoxContainer();

        column.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.015f));

        scroll.AddChild(column);
        AddChild(scroll);

        // Column order: the friends tablet, then one tablet per pending bid, then one per circle;
        // each is 0.03H narrower than the shelf.
        AddFriendsTablet(column, shelf.Size.X - (H * 0.03f), high);

        foreach (var invitation in wire.Bids)
        {
            column.AddChild(BidTablet(wire, invitation, shelf.Size.X - (H * 0.03f), high));
        }

        foreach (var patoq in wire.Patoqs)
        {
            // No circle is highlighted while the friends page is open.
            bool chosen = patoq.Id == _chosen && !_friendsShown;

            var card = new Button()
            {
                CustomMinimumSize = new(shelf.Size.X - (H * 0.03f), high),
                FocusMode = FocusModeEnum.None
            };

            var none = new StyleBoxEmpty();

            // Every state draws nothing, so the button only takes clicks and the `Drawn` child
            // does all the painting.
            foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            {
                card.AddThemeStyleboxOverride(state, none);
            }

            card.MouseDefaultCursorShape = CursorShape.PointingHand;

            // Presses do nothing while seated in a lobby. Otherwise they leave the friends page,
            // choose this circle and call `Fresh`.
            card.Pressed += () =>
            {
                if (Wire?.Lobby != null)
                {
                    return;
                }

                _friendsShown = false;

                Choose(patoq.Id);
                Fresh();
            };

            // Ignoring the mouse lets clicks through to the button underneath.
            var drawn = new Drawn()
            {
                MouseFilter = MouseFilterEnum.Ignore,
                Size = card.CustomMinimumSize
            };

            // The paint callback uses this local, which keeps the value H had when the tablet was
            // built.
            var right = H;
            // A circle with no known emblem passes the string default, null.
            var emblem = wire.Emblems.GetValueOrDefault(patoq.Id);

            drawn.Paint = (on, size) => DrawTablet(on, size, patoq, emblem, chosen, right);

            card.AddChild(drawn);
            column.AddChild(card);
        }
    }

    /// <summary>
    /// An invitation to join a circle: its emblem, its name, who sent it, and a join and a no
    /// below, so the card is taller than a circle's tablet by the row of buttons.
    /// </summary>
    Control BidTablet(WiredTable wire, PatoqBid bid, float wide, float high)
    {
        var right = H;
        var emblem = wire.Emblems.GetValueOrDefault(bid.Patoq);

        // The card is 1.62 tablet heights tall: the drawn part in the top tablet height and the
        // row of buttons below it.
        var card = new Control()
        {
            CustomMinimumSize = new(wide, high * 1.62f)
        };

        var drawn = new Drawn()
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Size = card.CustomMinimumSize
        };

        drawn.Paint = (on, size) =>
        {
            DrawListCard(on, size, true, right);

            // Mirrors an x range in right-to-left scripts. For example, with a card 400 wide,
            // start 22 and width 60, the range begins at 400 − 22 − 60 = 318.
            float From(float start, float width) => Words.Rtl ? size.X - start - width : start;

            var face = high * 0.3f;

            // The emblem's left edge is 0.22 of high in, its diameter is 2·face, and its centre is
            // one face further. With high = 100: face = 30, centre x = 22 + 30 = 52 (or 318 + 30 =
            // 348 in right-to-left, on a 400 card). Its y is the middle of the top tablet height,
            // not of the whole card.
            var centre = new Vector2(
                From(high * 0.22f, face * 2) + face,
                high / 2
            );

            Emblem.Draw(on, centre, face, emblem, bid.Name);

            var along = Words.Along();

            // The text starts after the emblem plus a 0.15 gap and leaves 0.3 of high at the far
            // side. With high = 100 and a 400-wide card: begins = 22 + 60 + 15 = 97, ends = 400 −
            // 97 − 30 = 273.
            var begins = (high * 0.22f) + (face * 2) + (high * 0.15f);
            var ends = size.X - begins - (high * 0.3f);

            Write(on, Look.Bold, bid.Name, Mathf.RoundToInt(high * 0.26f), Tiles.Cobalt, From(begins, ends), ends, high * 0.47f, along, true);

            // The sender's name is used when known; otherwise the second line falls back to the
            // member count alone.
            Write(
                on,
                Look.Serif,
                bid.ByName.Length > 0
                    ? Words.T("invited by {0} · {1} members", bid.ByName, bid.Members)
                    : Words.T("an invitation · {0} members", bid.Members),
                Mathf.RoundToInt(high * 0.18f),
                Tiles.InkSoft,
                From(begins, ends),
                ends,
                high * 0.75f,
                along
            );
        };

        card.AddChild(drawn);

        var gap = H * 0.012f;
        var side = high * 0.22f;
        // The two buttons split the width left after the side insets and one gap. With wide = 400,
        // high = 100 and H = 1000: side = 22, gap = 12, each button (400 − 44 − 12) / 2 = 172.
        var wideness = (wide - (side * 2) - gap) / 2;

        var join = Simple("join", Kind.Main, () => wire.AnswerBid(bid.Patoq, true), wideness, null, wire.PatoqAsked, true, true);
        var no = Simple("no", Kind.Plain, () => wire.AnswerBid(bid.Patoq, false), wideness, null, wire.PatoqAsked, true, true);

        var at = high * 0.92f;

        // In right-to-left scripts the two buttons swap places, so join stays on the side reading
        // starts from.
        join.Position = new(Words.Rtl ? side + wideness + gap : side, at);
        no.Position = new(Words.Rtl ? side : side + wideness + gap, at);

        card.AddChild(join);
        card.AddChild(no);

        return card;
    }

    /// <summary>
    /// A circle's tablet on the shelf.
    /// </summary>
    private static void DrawTablet(CanvasItem on, Vector2 size, PatoqSaid patoq, string emblem, bool chosen, float h)
    {
        // Beside what the emblem drew, on the side this script runs to.
        float From(float start, float width) => Words.Rtl ? size.X - start - width : start;

        // Uses the same layout as the bid card, with the tablet's own height in place of high.
        DrawListCard(on, size, chosen, h);

        var face = size.Y * 0.3f;

        var centre = new Vector2(
            From(size.Y * 0.22f, face * 2) + face,
            size.Y / 2
        );

        Emblem.Draw(on, centre, face, emblem, patoq.Name);

        var along = Words.Along();

        var begins = (size.Y * 0.22f) + (face * 2) + (size.Y * 0.15f);
        var ends = size.X - begins - (size.Y * 0.3f);

        // The name turns cobalt on the chosen circle; the second line gives the member count and
        // the player's translated role.
        Write(on, Look.Bold, patoq.Name, Mathf.RoundToInt(size.Y * 0.26f), chosen ? Tiles.Cobalt : Tiles.Ink, From(begins, ends), ends, size.Y * 0.47f, along);
        Write(on, Look.Serif, Words.T("{0} in it · {1}", patoq.Members, Words.T(patoq.Role)), Mathf.RoundToInt(size.Y * 0.18f), Tiles.InkSoft, From(begins, ends), ends, size.Y * 0.75f, along);
    }

    /// <summary>
    /// A row's card, shared by the circles' tablets and the invitations.
    /// </summary>
    internal static void DrawListCard(CanvasItem on, Vector2 size, bool chosen, float h) => Kit.DrawCard(on, new Rect2(Vector2.Zero, size).Grow(-3), h, chosen);

    /// <summary>
    /// The medallion for a circle with no badge: a quiet disc, no mark on it.
    /// </summary>
    internal static void DrawMedallion(CanvasItem on, Vector2 centre, float r)
    {
        // A disc in edge colour with a navy disc of 0.92 the radius on top, which leaves a rim of
        // 8% of the radius.
        on.DrawCircle(centre, r, Kit.Edge, true, -1, true);
        on.DrawCircle(centre, r * 0.92f, Kit.Navy, true, -1, true);
    }

    private void AddActions(WiredTable wire)
    {
        var shelf = Shelf;
        var between = H * 0.015f;
        // Each button takes half the shelf's width, less 0.03H and the gap between them; both are
        // `busy` while seated in a lobby.
        var half = (shelf.Size.X - (H * 0.03f) - between) / 2;
        var busy = wire.Lobby != null;

        var make = Simple("make a circle", Kind.Felt, () => Ask("make"), half, "plus", busy);
        var join = Simple("join with the code", Kind.Felt, () => Ask("join"), half, "join", busy);

        // In right-to-left scripts make goes on the right and join on the left.
        make.Position = new(shelf.Position.X + (Words.Rtl ? half + between : 0), shelf.Position.Y);
        join.Position = new(shelf.Position.X + (Words.Rtl ? 0 : half + between), shelf.Position.Y);

        AddChild(make);
        AddChild(join);
    }

    private void Ask(string what)
    {
        _asking = what;
        _joinSent = false;
        _drawn = -1;
    }

    private void AddAsking(WiredTable wire)
    {
        // One dialog serves both asks; `making` picks the title, the hint, the field's value and
        // the action.
        bool making = _asking == "make";

        var veil = new ColorRect()
        {
            Color = new(0, 0, 0, 0.45f),
            Position = Kit.Whole(this, Size).Position,
            Size = Kit.Whole(this, Size).Size,
            MouseFilter = MouseFilterEnum.Stop
        };

        // Any mouse press on the veil closes the dialog, and `MouseFilter.Stop` keeps presses from
        // reaching the controls beneath.
        veil.GuiInput += (e) =>
        {
            if (e is not InputEventMouseButton { Pressed: true })
            {
                return;
            }

            _asking = null;
            Fresh();
            AcceptEvent();
        };

        AddChild(veil);

        // The card is the screen width less both safe margins and 0.1H, capped at 0.7H. For
        // example, with W = 2000, Safe = 50 and H = 1000: min(1800, 700) = 700. It is centred,
        // then raised 0.04H.
        var cardWide = Mathf.Min(W - (Safe * 2) - (H * 0.1f), H * 0.7f);
        var cardHigh = H * 0.4f;

        var card = new Vector2((W - cardWide) / 2, (Size.Y - cardHigh) / 2 - (H * 0.04f));

        AddChild(Kit.Sheet(new(card, new(cardWide, cardHigh)), H));

        var inset = H * 0.07f;
        var inner = cardWide - (inset * 2);

        AddChild(Look.Text(
            making ? "make a circle" : "join with the code",
            new(card.X + inset, card.Y + (H * 0.045f), inner, Body * 1.5f),
            Body,
            Tiles.Cobalt,
            HorizontalAlignment.Center,
            VerticalAlignment.Top,
            Look.Bold
        ));

        var field = Kit.Field(
            Words.T(making ? "a name for a new circle" : "a friend's code"),
            H,
            Body,
            making ? 24 : 12,
            LineEdit.VirtualKeyboardTypeEnum.Default
        );

        // The field is refilled from the kept text on each rebuild, and every change goes through
        // `Fresh` with the new text.
        field.Text = making ? _nameTyped : _codeTyped;
        field.Position = new(card.X + inset, card.Y + (H * 0.11f));
        field.Size = new(inner, H * 0.07f);
        field.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        field.TextChanged += (text) => Fresh(keep: text);
        field.TextSubmitted += _ => Click();

        AddChild(field);

        // Claimed once the grab has run: a claim made while the frame is still being built has
        // nothing to take it and is dropped.
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(field) && field.IsInsideTree())
            {
                field.GrabFocus();
            }
        }).CallDeferred();

        // A trouble line shows only after a join was sent from this dialog. Without one, a note
        // says the code came from an invite when the typed code equals `Session.Invite`.
        var trouble = (!making && _joinSent) ? wire.PatoqTrouble : null;
        var sent = !making && trouble == null && Session.Invite is { } brought && brought.Equals(_codeTyped.Trim(), StringComparison.OrdinalIgnoreCase);

        if (trouble != null || sent)
        {
            AddChild(Look.Text(
                trouble ?? "a friend's invite brought this code: join with it",
                new(card.X + inset, card.Y + (H * 0.19f), inner, Small * 1.5f),
                Small,
                trouble == null ? Tiles.Cobalt : Tiles.RedInk,
                HorizontalAlignment.Center
            ));
        }

        var cross = (inner - (H * 0.02f)) / 2;

        // Makes the circle under the typed name, by the player's clock, or joins with the typed
        // code; nothing is sent for an empty field.
        void Click()
        {
            if (making)
            {
                // An empty or blank name sends nothing. A make closes the dialog at once, while a
                // join keeps it open and sets `_joinSent`, so a rebuild can show `PatoqTrouble` or
                // close it once `CodeTaken` matches.
                if (_nameTyped.Trim() is not { Length: > 0 } named) return;
                wire.FoundPatoq(named, Zone());
                _asking = null;
            }
            else
            {
                if (_codeTyped.Trim() is not { Length: > 0 } code) return;
                _joinSent = true;
                wire.JoinPatoq(code);
            }
            Fresh();
        }

        var leave = Simple("close", Kind.Plain, () =>
        {
            _asking = null;
            Fresh();
        }, cross);

        var click = Simple(
            making ? "make a circle" : "join with the code",
            Kind.Main,
            Click,
            cross,
            making ? "plus" : "join",
            !making && wire.PatoqAsked
        );

        // Close and the action button share the inner width with 0.02H between them, placed 0.13H
        // above the card's bottom.
        AddRow([leave, click], new(card.X + inset, card.Y + cardHigh - (H * 0.13f)), new(inner, H * 0.07f));
    }

    /// <summary>
    /// The name of the player's clock.
    /// </summary>
    private static string Zone() => MyClock.Name;

    /// <summary>
    /// A circle's page: its head, its tabs, and the chosen tab's page in the panel below them.
    /// </summary>
    void AddPage(WiredTable wire, CircleSaid circle, int scrolled)
    {
        var sheet = Side;

        // Rights come from the player's own entry in the list: `sets` opens the settings tab and
        // `owns` is passed to the people tab. With no entry, both are false.
        var mine = wire.Patoqs.FirstOrDefault(patoq => patoq.Id == circle.Id);

        bool sets = mine?.Sets == true;
        bool owns = mine?.Role == "owner";

        var shown = wire.Board is { } board && board.Id == circle.Id ? board : null;

        // A settings tab the player may not use falls back to ranks.
        if (_tab == "settings" && !sets)
        {
            _tab = "ranks";
        }

        // The panel sits below the head, a little wider than the sheet.
        var margin = H * 0.015f;
        var top = H * 0.25f;

        // The panel begins `margin` left of the sheet and ends at its right edge, running from
        // `top` to 0.055H above the sheet's bottom.
        var panel = new Rect2(
            sheet.Position.X - margin,
            top,
            sheet.Size.X + margin,
            sheet.End.Y - (H * 0.055f) - top
        );

        var tabs = Tabs.Where(tab => tab.Id != "settings" || sets).ToArray();

        // The tabs share at most six tenths of the panel's width, and none is wider than a set size.
        var coachBetween = H * 0.016f;

        // With H = 1000, a panel 1000 wide and four tabs with 16 between them: (600 − 48) / 4 =
        // 138, capped at 125. The row is then 4·125 + 48 = 548 wide.
        var coachWide = Mathf.Min(
            H * 0.125f,
            ((panel.Size.X * 0.6f) - (coachBetween * (tabs.Length - 1))) / tabs.Length
        );

        var row = (coachWide * tabs.Length) + (coachBetween * (tabs.Length - 1));
        var line = H * 0.035f;

        // The head takes the width left after the tab row, `line` and 0.05H, and sits at the end
        // away from the tabs: right in left-to-right scripts, left in right-to-left.
        var title = panel.Size.X - row - line - (H * 0.05f);

        AddHead(
            wire,
            circle,
            new(Words.Rtl ? panel.Position.X + (H * 0.02f) : panel.End.X - (H * 0.02f) - title, H * 0.045f, title, top - (H * 0.06f))
        );

        // The first three members' handles, for the tabs' faces.
        var handles = circle.Members.Take(3).Select(member => member.Handle).ToArray();

        // One size for every tab's words, set by the longest, between a floor and a ceiling.
        var longest = tabs.Max(tab => Words.T(tab.Label).Length);

        // With H = 1000 and tabs 125 wide: a 10-letter longest label gives 22·97.5 / 10 ≈ 214,
        // capped at 22. A 150-letter one gives about 14, raised to the floor of 16.
        var tabSize = Mathf.Max(
            Mathf.RoundToInt(H * 0.016f),
            Mathf.Min(Mathf.RoundToInt(H * 0.022f), Mathf.FloorToInt((H * 0.022f) * coachWide * 0.78f / longest))
        );

        Button active = null;

        for (var i = 0; i < tabs.Length; i++)
        {
            var (key, said) = tabs[i];
            var bilingual = Words.T(said);

            // Tab positions count in from the panel's left edge after `line` in left-to-right
            // scripts, and in from its right edge in right-to-left.
            float At(int index) => Words.Rtl ? panel.End.X - line - coachWide - (index * (coachWide + coachBetween)) : panel.Position.X + line + (index * (coachWide + coachBetween));

            var coach = CardTab(key, bilingual, key == _tab, new(coachWide, coachWide * 1.36f), tabSize, handles, () =>
            {
                _tab = key;
                // With `_page` dropped, the next `Build` reads a scroll of 0, so the new tab opens
                // at the top.
                _page = null;

                AskShown(circle.Id);
                Fresh();
            });

            coach.Position = new(At(i), top - (H * 0.13f));

            if (key == _tab)
            {
                // The chosen tab stands a little forward of the rest, tilted.
                coach.PivotOffset = new(coachWide / 2, coachWide * 1.36f);
                // The pivot sits at the tab's bottom centre, so the 1.1 scale and the 4° tilt grow
                // from its foot; the chosen tab is added after the panel.
                coach.Scale = new(1.1f, 1.1f);
                coach.Position -= new Vector2(0, H * 0.025f);
                coach.RotationDegrees = Words.Rtl ? 4f : -4f;

                active = coach;
            }
            else
            {
                AddChild(coach);
            }
        }

        // The panel first, then the coach that is forward, so the tab sits on top of its panel
        // instead of being drawn behind it.
        AddPanel(panel);

        if (active != null)
        {
            AddChild(active);
        }

        // The panel is drawn before the chosen tab so that the tab sits on top of it.
        var room = Room(panel, top);

        if (_tab == "talk")
        {
            // The talk tab fills the whole room with chat and makes no scrolling page, so `_page`
            // stays null.
            AddChat(wire, room, false, circle.Id, circle.Name, sets, null);
        }
        else
        {
            float talking = room.Position.Y, spoken = room.End.Y;

            // The ranks tab keeps a bar at the bottom for your own place.
            (string, string, string)? strip = _tab == "ranks" ? MyStrip(wire, circle, shown) : null;

            if (strip != null)
            {
                // The bar takes 0.075H from the page's bottom.
                spoken -= H * 0.075f;
            }

            var width = room.Size.X - (H * 0.01f);

            // The page scrolls, and only that: the head above it and the tabs stay where they
            // are.
            _page = new()
            {
                Position = new(room.Position.X, talking),
                Size = new(room.Size.X, spoken - talking),
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
            };

            // Filled at the room's width, less the scroll bar's.
            var inner = new VBoxContainer()
            {
                CustomMinimumSize = new(width - (H * 0.02f), 0)
            };

            inner.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.014f));

            _page.AddChild(inner);

            inner.LayoutDirection = Words.Rtl
                ? Control.LayoutDirectionEnum.Rtl
                : Control.LayoutDirectionEnum.Ltr;

            AddChild(_page);

            var page = _page;

            // Waits one process frame for layout before restoring the scroll. The page is held in
            // a local because a later build may replace `_page`, and `IsInstanceValid` skips a
            // page that has since been freed.
            Callable.From(async () =>
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // Once laid out, the page goes back to where it was scrolled.
                if (GodotObject.IsInstanceValid(page))
                {
                    page.ScrollVertical = scrolled;
                }
            }).CallDeferred();

            // "ranks" and any tab value not listed here fall to the boards.
            switch (_tab)
            {
                case "titles":
                    AddTitles(inner, shown, circle, inner.CustomMinimumSize.X);
                    break;

                case "people":
                    AddPeople(inner, wire, circle, shown, owns, sets, inner.CustomMinimumSize.X);
                    break;

                case "settings":
                    AddSettings(inner, wire, circle, inner.CustomMinimumSize.X);
                    break;

                default:
                    AddBoards(inner, wire, circle, shown, inner.CustomMinimumSize.X);
                    break;
            }

            // Your own place, in the bar at the bottom.
            if (strip is { } held)
            {
                // The bar starts 0.012H below the page's new bottom and is 0.062H tall.
                AddMine(held.Item1, held.Item2, held.Item3, new(room.Position.X, spoken + (H * 0.012f), width - (H * 0.02f), H * 0.062f));
            }
        }
    }

    /// <summary>
    /// The panel behind a circle's page, drawn as one sheet.
    /// </summary>
    private void AddPanel(Rect2 sheet)
    {
        // The paint callback keeps the value H had when the panel was built.
        var right = H;

        AddChild(new Drawn()
        {
            Position = sheet.Position,
            Size = sheet.Size,
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, s) => Kit.DrawPanel(on, new(Vector2.Zero, s), right, 0.11f)
        });
    }

    /// <summary>
    /// What a circle's panel leaves for its page: the panel less its margins.
    /// </summary>
    private Rect2 Room(Rect2 sheet, float panelTop)
    {
        // The room starts 0.05H below the panel's top, is inset 0.07H on each side and ends 0.035H
        // above the panel's bottom. With H = 1000 and a panel at x 485, 815 wide, from 250 down to
        // 900: x 555, y 300, 675 wide, 565 tall.
        var position = panelTop + (H * 0.05f);
        var margin = H * 0.07f;

        return new(
            sheet.Position.X + margin,
            position,
            sheet.Size.X - (margin * 2),
            sheet.End.Y - (H * 0.035f) - position
        );
    }
}
