/*
 * Builds the friends and messages side page inside a Godot Control, plus the shelf tablet that
 * opens it. AddFriends draws the two tabs and, on the friends tab, the friend-code row. It then
 * either gives the area to AddChat for the chosen conversation, or fills a scrolling column
 * through AddFriendRows (which calls AddInvites and FriendRow) or AddChatList. Buttons only set
 * view fields such as _friendsTab, _chatOn, _asking, _emojiOpen and _chatTyped and then call
 * Fresh(). The builders read those fields, so their values decide what is built next. Server
 * actions go through WiredTable methods like FriendDeed, OpenChat, ReadChat, WriteChat and
 * TakeInviteChest.
 */
using System;
using System.Linq;
using Godot;
using Quamevel.Accounts;
using static Quamevel.Hokm.Kit;

namespace Quamevel.Hokm
{
    /// <summary>
    /// The friends &amp; messages panel: your list (away ones last), pending requests,
    /// who you had a table with, sent ones with a take-back line, invites, and the chats.
    /// </summary>
    public sealed partial class PatoqView : Control
    {
        /// <summary>The friends page beside the shelf: its two tabs, my code and the ways to send
        /// it, then the friends or the chats below, or the one chat open.</summary>
        private void AddFriends(WiredTable wire, int scrolled)
        {
            // The panel is drawn over the Side rect, and every later position is measured from it.
            var sheet = Side;
            AddPanel(sheet);
            // Insets the working room by H*0.05 on each side and H*0.04 at top and bottom. With H
            // = 1000 and a 600×900 sheet, the room is 500×820, starting 50 in and 40 down.
            var room = new Rect2(sheet.Position.X + H * 0.05f, sheet.Position.Y + H * 0.04f,
                sheet.Size.X - H * 0.1f, sheet.Size.Y - H * 0.08f);
            int size = Mathf.RoundToInt(H * 0.023f);
            var tabs = Row();
            tabs.Position = room.Position;
            // The tab row follows the language's reading direction, so in right-to-left the first
            // tab sits at the right.
            tabs.LayoutDirection = Words.Rtl ? Control.LayoutDirectionEnum.Rtl : Control.LayoutDirectionEnum.Ltr;
            // Each tab has a fixed key, which is stored in _friendsTab and compared later, and a
            // phrase that is only translated for display.
            foreach ((string key, string said) in new[] { ("friends", "my friends"), ("messages", "messages") })
            {
                string text = Words.T(said);
                // The pill's width is the bold text's measured width plus H*0.07 of padding.
                // Choosing a tab also clears _chatOn, so coming back to messages shows the list,
                // not the last chat.
                tabs.AddChild(Pill(text, _friendsTab == key,
                    new Vector2(Look.Bold.GetStringSize(text, HorizontalAlignment.Left, -1, size).X + H * 0.07f, H * 0.055f),
                    size, () => { _friendsTab = key; _chatOn = null; Fresh(); }));
            }
            AddChild(tabs);
            // Everything under the tabs starts H*0.075 below the room's top.
            float top = room.Position.Y + H * 0.075f;
            var below = new Rect2(room.Position.X, top, room.Size.X, room.End.Y - top);
            // The open chat replaces both the code row and the list. Its back action clears
            // _chatOn and tells the wire to close the chat before rebuilding. The return skips the
            // scroll page entirely.
            if (_friendsTab == "messages" && _chatOn is { } chat)
            {
                AddChat(wire, below, chat.Pair, chat.Other, chat.Name, false, () =>
                {
                    _chatOn = null;
                    wire.CloseChat();
                    Fresh();
                });
                return;
            }
            // The code row appears only on the friends tab, so the list starts higher on the
            // messages tab.
            if (_friendsTab != "messages")
            {
                // My code, and the ways to hand it on or to add a friend by theirs.
                var mine = Row();
                mine.Position = new Vector2(room.Position.X, top);
                mine.Size = new Vector2(room.Size.X, H * 0.068f);
                mine.LayoutDirection = tabs.LayoutDirection;
                var said = Cell(Words.T("my code: {0}", wire.FriendCode), Small, Tiles.Ink, Look.Bold, 0, true);
                said.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                mine.AddChild(said);
                string code = wire.FriendCode;
                // The property pattern rejects both null and an empty code, so the share and copy
                // buttons appear only when a code exists. The add button below is shown either
                // way.
                if (code is { Length: > 0 })
                {
                    float icon = H * 0.055f;
                    // Each share button passes its service's share-URL prefix together with the
                    // code to SendFriendCode.
                    mine.AddChild(IconButton("whatsapp", "send on WhatsApp", icon, () => SendFriendCode("https://wa.me/?text=", code)));
                    mine.AddChild(IconButton("telegram", "Telegram", icon, () => SendFriendCode("https://t.me/share/url?url=", code)));
                    mine.AddChild(IconButton("copy", "copy", icon, () => CopyFriendCode(code)));
                }
                // Sets _asking to "friend" and clears _friendSent before rebuilding, so the page
                // can show the ask-by-code form from a fresh state.
                mine.AddChild(Simple("add with a code", Kind.Main, () => { _asking = "friend"; _friendSent = false; Fresh(); },
                    0f, "plus", wire.TalkAsked, true, true));
                AddChild(mine);
                // The scroll page starts H*0.085 lower to clear the code row, which is H*0.068
                // tall.
                top += H * 0.085f;
            }
            // _page is kept in a field, while the scroll offset arrives from the caller as
            // 'scrolled'.
            _page = new ScrollContainer
            {
                Position = new Vector2(room.Position.X, top),
                Size = new Vector2(room.Size.X, room.End.Y - top),
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            };
            // The column is H*0.03 narrower than the scroll area, and that width is passed on as
            // 'wide' to the row builders.
            var column = new VBoxContainer { CustomMinimumSize = new Vector2(room.Size.X - H * 0.03f, 0) };
            column.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.012f));
            column.LayoutDirection = Words.Rtl ? Control.LayoutDirectionEnum.Rtl : Control.LayoutDirectionEnum.Ltr;
            _page.AddChild(column);
            AddChild(_page);
            if (_friendsTab == "messages")
                AddChatList(column, wire, column.CustomMinimumSize.X);
            else
                AddFriendRows(column, wire, column.CustomMinimumSize.X);
            // Back to where it was scrolled once the list has been laid out.
            var page = _page;
            // Captures the local 'page' rather than _page, so a later rebuild that replaces _page
            // can't redirect this write. After one more frame, the validity check skips the write
            // if that page has already been freed.
            Callable.From(async () =>
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                if (GodotObject.IsInstanceValid(page)) page.ScrollVertical = scrolled;
            }).CallDeferred();
        }

        /// <summary>The friends' tablet at the top of the shelf, lit while their page shows, with
        /// the count of what waits to be read.</summary>
        private void AddFriendsTablet(VBoxContainer column, float wide, float high)
        {
            // Without a wire there is no tablet at all, and nothing is added to the column.
            if (Wire is not { } wire) return;
            // Every button state gets an empty style box, so only the Drawn face below is seen, in
            // every state.
            var card = new Button { CustomMinimumSize = new Vector2(wide, high), FocusMode = FocusModeEnum.None };
            var none = new StyleBoxEmpty();
            foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
                card.AddThemeStyleboxOverride(state, none);
            card.MouseDefaultCursorShape = CursorShape.PointingHand;
            card.Pressed += () =>
            {
                // Like the circles' tablets, it takes no tap while the player is in a lobby.
                if (Wire?.Lobby != null) return;
                _friendsShown = true;
                Fresh();
            };
            // The selection, height and unread count are copied when the card is built. The paint
            // closure draws those copies, so a new count shows only when the card is built again.
            bool chosen = _friendsShown;
            float h = H;
            int waiting = wire.TalkUnread;
            card.AddChild(new Drawn
            {
                MouseFilter = MouseFilterEnum.Ignore,
                Size = card.CustomMinimumSize,
                Paint = (on, size) =>
                {
                    DrawListCard(on, size, chosen, h);
                    // Icon radius is 30% of the card height. The text begins after the icon's
                    // margin, its diameter and a gap. For a 300×100 card: r = 30, begins = 22 + 60
                    // + 15 = 97, ends = 300 − 97 − 30 = 173.
                    float r = size.Y * 0.3f;
                    float begins = size.Y * 0.22f + r * 2 + size.Y * 0.15f;
                    float ends = size.X - begins - size.Y * 0.3f;
                    // Each x is passed through Mirror with its span's length and the card width;
                    // adding r to the icon's start gives its centre.
                    DrawTabPicture(on, "people", new Vector2(Mirror(size.Y * 0.22f, r * 2, size.X) + r, size.Y / 2), r, []);
                    Write(on, Look.Bold, Words.T("friends and messages"), Mathf.RoundToInt(size.Y * 0.24f), Tiles.Cobalt,
                        Mirror(begins, ends, size.X), ends, size.Y * 0.58f, Words.Along());
                    // The red badge is drawn only for a positive count, so zero or a negative
                    // count leaves the card plain.
                    if (waiting <= 0) return;
                    // The badge sits near the end edge, H-relative to the card height, with the
                    // number centred on it in cream.
                    var dot = new Vector2(Mirror(size.X - size.Y * 0.3f, size.Y * 0.2f, size.X) + size.Y * 0.1f, size.Y * 0.28f);
                    on.DrawCircle(dot, size.Y * 0.13f, Tiles.RankRed, true, -1, true);
                    Write(on, Look.Bold, Words.N(waiting), Mathf.RoundToInt(size.Y * 0.16f), Tiles.Cream,
                        dot.X - size.Y * 0.13f, size.Y * 0.26f, dot.Y + size.Y * 0.06f, HorizontalAlignment.Center);
                },
            });
            column.AddChild(card);
        }

        private void AddFriendRows(VBoxContainer column, WiredTable wire, float wide)
        {
            void Heading(string english) => column.AddChild(Label(english, Body, Tiles.Cobalt, Look.Bold, wide));
            // Until the friends list has been heard, only the waiting line is shown. Requests,
            // invites and settings stay hidden.
            if (!wire.FriendsHeard) { column.AddChild(Label("asking the house about your friends", Small, Tiles.InkSoft, Look.Serif, wide)); return; }
            // Incoming requests come first. Each one offers yes, no and block, sent as FriendDeed
            // verbs with that account id.
            if (wire.AsksIn.Count > 0)
            {
                Heading("asking to be your friend");
                foreach (var mate in wire.AsksIn)
                {
                    var row = Row();
                    row.AddChild(Cell(mate.Handle, Small, Tiles.Ink, Look.Bold, wide * 0.4f, true));
                    row.AddChild(Simple("yes", Kind.Main, () => wire.FriendDeed("yes", mate.AccountId), wide * 0.14f));
                    row.AddChild(Simple("no", Kind.Plain, () => wire.FriendDeed("no", mate.AccountId), wide * 0.12f));
                    row.AddChild(Simple("block", Kind.Danger, () => wire.FriendDeed("block", mate.AccountId), wide * 0.14f));
                    column.AddChild(row);
                }
                Rule(column, wide);
            }
            // Invites always appear between the incoming requests and the friends list.
            AddInvites(column, wire, wide);
            Heading("my friends");
            if (wire.Friends.Count == 0)
                column.AddChild(Label("no friends yet. send your code to someone, or add theirs", Small, Tiles.InkSoft, Look.Serif, wide));
            // False sorts before true, so away friends fall to the end. Each group is then ordered
            // by handle under the current culture.
            foreach (var mate in wire.Friends.OrderBy(mate => mate.Where == "away").ThenBy(mate => mate.Handle, StringComparer.CurrentCulture))
                column.AddChild(FriendRow(wire, mate, wide));
            // Handles already tied to the player — friends, sent requests and received requests —
            // are gathered here. Last-table players are matched against them by handle, not
            // account id.
            var known = wire.Friends.Concat(wire.AsksOut).Concat(wire.AsksIn).Select(mate => mate.Handle).ToHashSet();
            var met = Session.LastTable.Where(entry => !known.Contains(entry.Wore)).ToArray();
            if (met.Length > 0)
            {
                Rule(column, wide);
                Heading("from your last game");
                foreach (var entry in met)
                {
                    var row = Row();
                    row.AddChild(Cell(entry.Wore, Small, Tiles.Ink, Look.Bold, wide * 0.45f, true));
                    // A last-table player is asked by seat number, not by account, through
                    // AskBySeat.
                    row.AddChild(Simple("be friends", Kind.Plain, () => wire.AskBySeat(entry.Seat), wide * 0.2f, "plus", wire.TalkAsked));
                    column.AddChild(row);
                }
            }
            // Sent requests can be withdrawn with the same "drop" verb that removes a friend.
            if (wire.AsksOut.Count > 0)
            {
                Rule(column, wide);
                Heading("waiting for their answer");
                foreach (var mate in wire.AsksOut)
                {
                    var row = Row();
                    row.AddChild(Cell(mate.Handle, Small, Tiles.Ink, Look.Serif, wide * 0.45f, true));
                    row.AddChild(Simple("take it back", Kind.Plain, () => wire.FriendDeed("drop", mate.AccountId), wide * 0.2f));
                    column.AddChild(row);
                }
            }
            // The visibility row has two pills. The one whose hidden flag equals wire.Hidden is
            // lit, and pressing either sends its flag through HideMe.
            Rule(column, wide);
            var showRow = Row();
            int size = Mathf.RoundToInt(H * 0.022f);
            var showLabel = Cell(Words.T("my friends see me"), Small, Tiles.InkSoft, Look.Serif, wide * 0.3f, false);
            showLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;  // let the pills centre on it
            showRow.AddChild(showLabel);
            foreach ((string word, bool hidden) in new[] { ("online", false), ("always offline", true) })
            {
                string text = Words.T(word);
                var pill = Pill(text, wire.Hidden == hidden,
                    new Vector2(Look.Bold.GetStringSize(text, HorizontalAlignment.Left, -1, size).X + H * 0.07f, H * 0.055f),
                    size, () => wire.HideMe(hidden));
                pill.SizeFlagsVertical = SizeFlags.ShrinkCenter;  // a table's row sizes to its tallest child
                showRow.AddChild(pill);
            }
            column.AddChild(showRow);
            // Blocked accounts are listed only when there are any; unblock goes through FriendDeed
            // with their id.
            if (wire.Blocked.Count > 0)
            {
                Rule(column, wide);
                Heading("blocked");
                foreach (var mate in wire.Blocked)
                {
                    var row = Row();
                    row.AddChild(Cell(mate.Handle, Small, Tiles.InkSoft, Look.Serif, wide * 0.45f, true));
                    row.AddChild(Simple("unblock", Kind.Plain, () => wire.FriendDeed("unblock", mate.AccountId), wide * 0.18f));
                    column.AddChild(row);
                }
            }
        }

        // Each invite is either waiting for its guest to reach Footman 2, or delivered:
        // its chest may be opened here. Below sit the running counts.
        private void AddInvites(VBoxContainer column, WiredTable wire, float wide)
        {
            column.AddChild(Label("bring a friend", Body, Tiles.Cobalt, Look.Bold, wide));
            column.AddChild(Label("a friend who comes with your code and reaches Footman 2 brings a king's chest, for you and for them", Small, Tiles.InkSoft, Look.Serif, wide));
            column.AddChild(Label("next friend: a king's chest", Body, Tiles.Ink, Look.Bold, wide));
            // Only delivered lines (Item1 true) get an open button. The date in each tuple is
            // discarded.
            foreach ((bool delivered, long invite, DateTime _, string guest) in wire.InviteLinesSaid.Where(line => line.Item1))
            {
                var row = Row();
                var name = Cell(Words.T("an invite gift: {0}", guest), Small, Tiles.Ink, Look.Bold, wide * 0.5f, false);
                // Automatic translation is off so the guest's name is not run through the
                // translation table.
                name.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled; // the name stays as typed
                row.AddChild(name);
                long shown = invite;
                // The button passes the invite id to OpenInviteChest, and the Opening flag is
                // handed to Simple with it.
                row.AddChild(Simple("open", Kind.Main, () => OpenInviteChest(wire, shown), wide * 0.16f, null, wire.Opening));
                column.AddChild(row);
            }
            // The counts line appears only once at least one person has come with the code. A zero
            // count hides it even if reached were positive.
            var (said, reached) = wire.InviteCounts;
            if (said > 0)
            {
                column.AddChild(Label(Words.T("{0} came with your code · {1} reached Footman 2", Words.N(said), Words.N(reached)), Small, Tiles.Ink, Look.Serif, wide));
            }
            // Lines not yet delivered are listed by guest name only. They are joined with an
            // Arabic comma in right-to-left, otherwise with ", ".
            var named = wire.InviteLinesSaid.Where(line => !line.Item1).Select(line => line.Item4).ToArray();
            if (named.Length > 0)
            {
                var list = Label(Words.T("on the way: {0}", string.Join(Words.Rtl ? "، " : ", ", named)), Small, Tiles.InkSoft, Look.Serif, wide);
                list.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled; // the names stay as typed
                column.AddChild(list);
            }
            // Shown only when the session records a non-empty inviter name.
            if (Session.InvitedBy.Length > 0)
            {
                var origin = Label(Words.T("you came with {0}'s code", Session.InvitedBy), Small, Tiles.InkSoft, Look.Serif, wide);
                origin.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled; // the name stays as typed
                column.AddChild(origin);
            }
            Rule(column, wide);
        }

        /// <summary>
        /// Starts taking an invite chest on the wire and plays a ChestOpening animation over the
        /// whole view.
        /// </summary>
        private void OpenInviteChest(WiredTable wire, long invite)
        {
            // A second tap is ignored while the wire is still opening a chest or an earlier
            // animation is still on screen.
            if (wire.Opening || _inviteOpening != null) return;
            // The purse before the take is handed to the animation; a missing purse counts as 0.
            long before = Session.Purse ?? 0;
            wire.TakeInviteChest(invite);
            var offer = Kiosk.Arts(wire.Chests);
            // Uses the "silver" offer's art when the chest offers include it, otherwise the second
            // entry of Kiosk.Art.
            string art = offer.TryGetValue("silver", out var silver) ? silver.Art : Kiosk.Art[1];
            // the banner's coins corner, and centred on the play field
            var corner = new Rect2(W - Safe - H * 0.3f, H * 0.03f, H * 0.25f, H * 0.07f);
            // A square H*0.12 wide, centred on the screen. With W = 1600 and H = 900 it spans x
            // 746–854 and y 396–504.
            var field = new Rect2(W / 2f - H * 0.06f, H / 2f - H * 0.06f, H * 0.12f, H * 0.12f);
            // ZIndex 50 and the view's own size let the animation lie over everything else on the
            // page.
            _inviteOpening = new ChestOpening(wire, art, offer, before, corner, field) { Size = Size, ZIndex = 50 };
            // On Done the field is cleared, so the next chest can open, and _drawn is set to -1.
            _inviteOpening.Done += () => { _inviteOpening = null; _drawn = -1; };
            AddChild(_inviteOpening);
        }

        private Control FriendRow(WiredTable wire, MateSaid mate, float wide)
        {
            var row = Row();
            var where = new Drawn { CustomMinimumSize = new Vector2(H * 0.03f, H * 0.03f), MouseFilter = MouseFilterEnum.Ignore };
            // The status dot is gold at a table, green when online, and beige for any other value,
            // away included.
            var colour = mate.Where switch { "table" => Tiles.Gold, "door" => new Color("3f9a52"), _ => new Color("b9ad93") };
            where.Paint = (on, size) => on.DrawCircle(size / 2f, size.X * 0.28f, colour);
            // the marker is smaller than the name's line height, so let it stand
            // at the middle of the line's height and not taller than the line
            where.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(where);
            // The name cell is wrapped by Sashed with the friend's account id and handle.
            row.AddChild(Sashed(Cell(mate.Handle, Small, Tiles.Ink, Look.Bold, wide * 0.30f, true), mate.AccountId, mate.Handle));
            row.AddChild(Cell(Where(mate), Tiny, Tiles.InkSoft, Look.Serif, wide * 0.2f, false));
            row.AddChild(Simple("write", Kind.Main, () =>
            {
                // Writing switches to the messages tab and opens a pair chat with this friend.
                // _readSent is reset so the newest incoming note there is marked read once the
                // thread shows.
                _friendsTab = "messages"; _chatOn = (true, mate.AccountId, mate.Handle); _readSent = 0; wire.OpenChat(true, mate.AccountId);
                Fresh();
            }, wide * 0.14f));
            row.AddChild(Simple("remove", Kind.Plain, () => wire.FriendDeed("drop", mate.AccountId), wide * 0.13f));
            row.AddChild(Simple("block", Kind.Danger, () => wire.FriendDeed("block", mate.AccountId), wide * 0.12f));
            return row;
        }

        /// <summary>
        /// Any Where value other than "table" or "door" reads as offline. Nard adds its own wording
        /// to the two online states.
        /// </summary>
        private static string Where(MateSaid mate) => mate.Where switch
        {
            "table" => Words.T(mate.Game == "nard" ? "at a nard table" : "at a table"),
            "door" => Words.T(mate.Game == "nard" ? "online in nard" : "online"),
            _ => Words.T("offline"),
        };

        /// <summary>
        /// A 1-pixel divider at the edge colour with 45% alpha, as wide as the column.
        /// </summary>
        private void Rule(VBoxContainer column, float wide) => column.AddChild(new ColorRect
        {
            Color = Kit.Edge with { A = 0.45f },
            CustomMinimumSize = new Vector2(wide, 1f),
        });

        // --- the message list
        private void AddChatList(VBoxContainer column, WiredTable wire, float wide)
        {
            // Until the chats have been heard, or when there are none, one line stands in for the
            // whole list.
            if (!wire.ChatsHeard) { column.AddChild(Label("asking the house about your messages", Small, Tiles.InkSoft, Look.Serif, wide)); return; }
            if (wire.Chats.Count == 0) { column.AddChild(Label("no messages yet. write to a friend from your friends", Small, Tiles.InkSoft, Look.Serif, wide)); return; }
            foreach (var chat in wire.Chats)
            {
                // the whole row is a button that opens the chat
                var row = new Button { CustomMinimumSize = new Vector2(wide, H * 0.085f), FocusMode = FocusModeEnum.None };
                var bare = new StyleBoxEmpty();
                foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
                    row.AddThemeStyleboxOverride(state, bare);
                row.MouseDefaultCursorShape = CursorShape.PointingHand;
                var shown = chat;
                // Tapping only records the chosen chat in _chatOn and rebuilds. AddChat then opens
                // it on the wire, because it finds no matching open chat.
                row.Pressed += () => { _chatOn = (shown.Pair, shown.Other, shown.Name); Fresh(); };
                var face = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = row.CustomMinimumSize };
                // H, Small and Tiny are copied into locals for the paint closure.
                float h = H; int small = Small, tiny = Tiny;
                face.Paint = (on, size) =>
                {
                    // The card is a filled rectangle with a 1-pixel cobalt outline, inset H*0.004
                    // at the sides and H*0.02 at the top and bottom.
                    on.DrawRect(new Rect2(H * 0.004f, H * 0.02f, size.X - H * 0.008f, size.Y - H * 0.04f), Tiles.Titanium, true);
                    on.DrawRect(new Rect2(H * 0.004f, H * 0.02f, size.X - H * 0.008f, size.Y - H * 0.04f), Tiles.Cobalt, false, 1f);
                    float tall = size.Y * 0.4f;
                    // The inner margin is H*0.012 in right-to-left and H*0.02 otherwise.
                    float inner = Words.Rtl ? H * 0.012f : H * 0.02f;
                    // The name is set in its own direction, whatever the language's.
                    Write(on, Look.Bold, shown.Name, small, Tiles.Ink, inner + h * 0.05f, size.X - H * 0.16f - h * 0.05f,
                        size.Y / 2f - tall * 0.1f, HorizontalAlignment.Left, true);
                    DrawPerson(on, new Vector2(inner + h * 0.01f, size.Y / 2f), h * 0.028f, Tiles.Cobalt);
                    // A chat with no last message draws an empty second line.
                    Write(on, Look.Serif, shown.Last ?? "", tiny, Tiles.InkSoft, inner + h * 0.05f, size.X - H * 0.16f - h * 0.05f,
                        size.Y / 2f + tall * 0.7f, HorizontalAlignment.Left, true);
                    // The play mark sits on a cobalt dot near the row's end edge. The offset is
                    // H*0.055 in right-to-left and H*0.047 otherwise.
                    on.DrawCircle(new Vector2(size.X - (Words.Rtl ? H * 0.055f : H * 0.047f), size.Y / 2f), h * 0.014f, Tiles.Cobalt);
                    DrawPlay(on, new Vector2(size.X - (Words.Rtl ? H * 0.055f : H * 0.047f), size.Y / 2f), h * 0.016f, Tiles.Gold);
                };
                row.AddChild(face);
                column.AddChild(row);
            }
        }

        /// <summary>A figure: a head over the curve of the shoulders, r across.</summary>
        private static void DrawPerson(CanvasItem on, Vector2 centre, float r, Color ink)
        {
            // The head is a circle of 0.3r raised 0.35r above the centre.
            on.DrawCircle(centre - new Vector2(0, r * 0.35f), r * 0.3f, ink, true, -1, true);
            // With y pointing down, the arc from π to 2π is the upper half, so it reads as
            // shoulders below the head.
            on.DrawArc(centre + new Vector2(0, r * 0.75f), r * 0.55f, Mathf.Pi, Mathf.Tau, 16, ink, 2f, true);
        }

        /// <summary>The play mark: a triangle pointing along the reading, r from its centre.</summary>
        private static void DrawPlay(CanvasItem on, Vector2 centre, float r, Color ink)
        {
            // The tip is r ahead along the reading direction. The base is 0.6r behind, spread
            // 0.85r up and down, so in right-to-left it points left.
            float way = Words.Rtl ? -1f : 1f;
            on.DrawColoredPolygon([centre + new Vector2(way * r, 0), centre + new Vector2(-way * r * 0.6f, -r * 0.85f),
                centre + new Vector2(-way * r * 0.6f, r * 0.85f)], ink);
        }

        private void AddChat(WiredTable wire, Rect2 room, bool pair, long other, string name, bool sets, Action back)
        {
            // Opens the wanted chat on the wire only when none is open or a different one is. Each
            // switch resets _readSent, so read marks start over for it.
            if (wire.Open == null || wire.Open.Pair != pair || wire.Open.Other != other) { _readSent = 0; wire.OpenChat(pair, other); }
            var open = wire.Open;
            float side = H * 0.06f;
            float top = room.Position.Y;
            // The back header is drawn only when a back action is given, and then the thread
            // starts below it.
            if (back != null)
            {
                var head = new HBoxContainer { Position = room.Position, Size = new Vector2(room.Size.X, side) };
                head.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.015f));
                head.LayoutDirection = Words.Rtl ? Control.LayoutDirectionEnum.Rtl : Control.LayoutDirectionEnum.Ltr;
                head.AddChild(Simple("back", Kind.Plain, back, icon: "back"));
                var heading = Cell(name, Body, Tiles.Cobalt, Look.Bold, room.Size.X * 0.6f, true);
                heading.SizeFlagsVertical = SizeFlags.ShrinkCenter;  // centre on the button beside it, not stretched
                head.AddChild(heading);
                AddChild(head);
                top += side + H * 0.01f;
            }
            float send = H * 0.075f;
            // Space for the emoji tray is kept above the input only while the tray is open and the
            // player may write.
            float trayHere = _emojiOpen && !open.Muted ? EmojiTray.Tall(H) + H * 0.01f : 0f;
            var scroll = new ScrollContainer
            {
                Position = new Vector2(room.Position.X, top),
                Size = new Vector2(room.Size.X, room.End.Y - top - send - H * 0.01f - trayHere),
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            };
            var thread = new VBoxContainer { CustomMinimumSize = new Vector2(scroll.Size.X - H * 0.03f, 0) };
            thread.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.008f));
            thread.LayoutDirection = Words.Rtl ? Control.LayoutDirectionEnum.Rtl : Control.LayoutDirectionEnum.Ltr;
            scroll.AddChild(thread);
            AddChild(scroll);
            float wide = thread.CustomMinimumSize.X;
            if (!open.Loaded)  // the messages come after the hello; never read as none
                thread.AddChild(Label("asking the house for the messages", Small, Tiles.InkSoft, Look.Serif, wide));
            else
            {
                // Older messages are offered only when the thread isn't whole and holds at least
                // 50 notes.
                if (!open.Whole && open.Notes.Count >= 50)
                    thread.AddChild(Simple("older messages", Kind.Plain, wire.OlderChat));
                if (open.Notes.Count == 0)
                    thread.AddChild(Label(pair ? "nothing said yet: say salam" : "nothing said in the circle yet", Small, Tiles.InkSoft, Look.Serif, wide));
                foreach (var note in open.Notes)
                    thread.AddChild(Bubble(wire, note, pair, sets, wide));
                // mark as read once per newest note this page shows, not every time
                // the panel redraws
                long newestShown = open.Notes.LastOrDefault(note => note.From != wire.MyAccount)?.Id ?? 0;
                if (newestShown > _readSent) { _readSent = newestShown; wire.ReadChat(); }
            }
            // let the thread lay out and end on its newest line
            Callable.From(() => { if (IsInstanceValid(scroll)) scroll.ScrollVertical = (int)scroll.GetVScrollBar().MaxValue; }).CallDeferred();
            var strip = new Rect2(room.Position.X, room.End.Y - send, room.Size.X, send);
            // In a muted chat a notice takes the strip's place, and no field, tray or send button
            // is built.
            if (open.Muted)
            {
                AddChild(Look.Text("the circle has stopped you writing in its group", strip, Small, Tiles.RedInk, HorizontalAlignment.Center));
                return;
            }
            // The strip holds the field, the emoji opener and the send button, with two gaps. With
            // H = 1000 and a 600-wide strip: send = 75, button = 200, gap = 15, emoji = 67.5,
            // field width = 600 − 200 − 67.5 − 30 = 302.5.
            float button = H * 0.2f, gap = H * 0.015f, emojiSize = send * 0.9f;
            var field = Kit.Field(Words.T(pair ? "write to {0}" : "write to the circle", name), H, Small, 500);
            // Typed text lives in _chatTyped, so it survives each rebuild of the field.
            field.Text = _chatTyped;
            // the placeholder names a person, and must stay in its own script
            field.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
            field.Position = new Vector2(Words.Rtl ? strip.Position.X + button + emojiSize + gap * 2 : strip.Position.X, strip.Position.Y);
            field.Size = new Vector2(strip.Size.X - button - emojiSize - gap * 2, send * 0.9f);
            field.TextChanged += _ => _chatTyped = field.Text;
            field.FocusEntered += () => _chatFocused = true;
            field.FocusExited += () => _chatFocused = false;
            // Submitting clears the kept text and sends what was typed.
            field.TextSubmitted += text => { _chatTyped = ""; wire.WriteChat(text); };
            AddChild(field);
            // If the field had focus before the rebuild, the new field takes it back after
            // deferral, so typing isn't interrupted.
            if (_chatFocused) Callable.From(() => { if (IsInstanceValid(field)) field.GrabFocus(); }).CallDeferred();
            var smiley = EmojiTray.Opener(emojiSize, _emojiOpen, () => { _emojiOpen = !_emojiOpen; Fresh(); });
            smiley.Position = new Vector2(Words.Rtl ? strip.Position.X + button + gap : strip.End.X - button - gap - emojiSize,
                strip.Position.Y);
            AddChild(smiley);
            // The tray sits right above the strip, its height trayHere less the gap. Each pick
            // copies the field's text into _chatTyped, and the tray's scroll is kept in
            // _emojiRolled.
            if (_emojiOpen) AddChild(EmojiTray.Strip(new Rect2(room.Position.X, strip.Position.Y - trayHere,
                room.Size.X, trayHere - H * 0.01f), H, field,
                picture => _chatTyped = field.Text, _emojiRolled, rolled => _emojiRolled = rolled));
            // The send button sends the field's current text and clears the kept copy, like
            // submitting with Enter.
            var send2 = Simple("send", Kind.Main, () => { _chatTyped = ""; wire.WriteChat(field.Text); },
                button, "send", wire.TalkAsked, false, false);
            send2.Position = new Vector2(Words.Rtl ? strip.Position.X : strip.End.X - button,
                strip.Position.Y + (send * 0.9f - send2.Size.Y) / 2f);
            AddChild(send2);
        }
    }
}
