/*
 * Runs the door screen from frame to frame. AskThePurse opens a quiet connection that only fetches
 * account details. PurseAnswered then either keeps that connection as a quiet talk line or lets it
 * go. _Process polls the connection each frame and decides whether to send the player to a table,
 * rebuild a page or report trouble. Show tears the page down and builds the chosen panel again,
 * keeping the pages laid over the door. These methods share _online, _purseOnly, _quietTalk,
 * _panel and _corner, and LetGo returns all of the per-connection state to idle.
 */
using System;
using System.Linq;
using System.Threading;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Godot;
using Quamevel.Hokm.Bots;

namespace Quamevel.Hokm;

/// <summary>
/// The first thing the player sees: the room and its doors to each way of playing.
/// </summary>
public partial class DoorView : Control
{
    /// <summary>
    /// Quietly connects to hear the purse, and, when signed in, everything the door shows
    /// about the account: ranks, roads, letters, friends, cups and the shop.
    /// </summary>
    private void AskThePurse()
    {
        // Nothing happens when the session is unknown or a connection is already open, so a second
        // call never opens a second line.
        if (!Session.Known || _online != null)
        {
            return;
        }

        // When Connect reports failure, none of the purse state below is set.
        if (!Connect(true, false))
        {
            return;
        }

        // Setting _purseOnly lets PurseAnswered time this connection. It also lets _Process drop
        // the line, rather than change page, when it hangs up or reports a seat.
        _purseOnly = true;
        _online.ForTheCup = Session.ToTheCup;
        // The cup flag moves onto this connection and is cleared in Session, so only one
        // connection acts on it.
        Session.ToTheCup = false;
        if (Session.SignedIn)
        {
            _online.AskRank();
            _online.AskRoad();
            // Each game's board is asked for its road here. AskMyRankBoard later reads each
            // board's Rank.
            foreach (string game in GameLines.Games)
            {
                _online.BoardOf(game).AskRoad();
            }

            _online.AskLetter();
            _online.AskPass();
        }

        if (Session.SignedIn)
        {
            _online.ListenForTalk(true);
            _online.AskFriends();
            _online.AskChats();
            _online.AskInvites();
            _online.AskBids();
            // The pending invite's three parts are passed to ClaimInvite in tuple order.
            // Session.PendingInvite is not cleared here.
            var pending = Session.PendingInvite;
            if (pending.HasValue)
            {
                var invite = pending.Value;
                _online.ClaimInvite(invite.Item1, invite.Item2, invite.Item3);
            }

            // The token is sent only when it is non-empty and differs both from Session.PushSaid
            // and from the one already sent this run. LetGo does not reset _pushSaidThisRun, so
            // reconnecting does not send the same token again.
            if (Godot.FileAccess.FileExists(PushFile))
            {
                string token = Godot.FileAccess.GetFileAsString(PushFile).Trim();
                if (!string.IsNullOrEmpty(token) && token != Session.PushSaid && token != _pushSaidThisRun)
                {
                    _online.SayPushToken(token);
                    _pushSaidThisRun = token;
                }
            }
        }

        if (Session.SignedIn)
        {
            _online.AskCups();
            _online.OpenShop();
        }

        // Resets the clock that PurseAnswered compares with its 8-second limit. Also clears the
        // boards already asked, so AskMyRankBoard asks each board once more on this new
        // connection.
        _purseWaited = 0;
        _rankBoardsAsked.Clear();
    }

    /// <summary>
    /// Once a game's rank is heard, asks for the top of the board that rank belongs to, once each.
    /// </summary>
    private void AskMyRankBoard()
    {
        // _Process calls this every frame, so the guard also covers the time before sign-in and
        // after LetGo.
        if (_online == null || !Session.SignedIn)
        {
            return;
        }

        // "hokm" is put in front of GameLines.Games so the main game's board is checked along with
        // the others.
        foreach (string game in GameLines.Games.Prepend("hokm"))
        {
            GameBoard board = _online.BoardOf(game);
            // A game is recorded only after its top has been asked for. A game whose rank has not
            // arrived is tried again on the next frame.
            if (_rankBoardsAsked.Contains(game))
            {
                continue;
            }

            // Only a rank that carries a step leads to a request. The first item of LadderLines.Of
            // for that step picks the board that is asked for.
            if (board.Rank?.Step is int step)
            {
                _rankBoardsAsked.Add(game);
                board.AskTop(LadderLines.RankBoard(LadderLines.Of(step).Item1));
            }
        }
    }

    /// <summary>
    /// True once the quiet purse call has heard what it asked for, or has waited long enough.
    /// A signed-in player keeps listening for talk; anyone else lets the line go.
    /// </summary>
    private bool PurseAnswered(double delta)
    {
        // False for any connection that is not the quiet purse one, so _Process goes on to its
        // later checks.
        if (!_purseOnly || _online == null)
        {
            return false;
        }

        // Godot's delta is in seconds, so _purseWaited counts seconds toward the 8-second limit.
        _purseWaited += delta;
        // For a guest, the shop and cups count as done because they were never asked. The shop
        // also counts as done once it has reported trouble.
        bool shopDone = !Session.SignedIn || _online.ShopHeard || _online.ShopTrouble != null;
        bool cupsDone = !Session.SignedIn || _online.CupsHeard;
        bool allHeard = _online.PurseHeard && _online.LanguagesSettled && cupsDone && shopDone;
        // Keeps waiting while anything is missing, unless the line has hung up. For example, after
        // 8.0 summed seconds it stops waiting even if the cups never came.
        if (!allHeard && !_online.HungUp && _purseWaited < 8)
        {
            return false;
        }

        // A signed-in player whose line is still listening keeps it. _purseOnly gives way to
        // _quietTalk, so _Process stops timing this connection but still drops it on quiet returns
        // to a table.
        if (Session.SignedIn && _online.Listening && !_online.HungUp)
        {
            _purseOnly = false;
            _quietTalk = true;
            // The doors are rebuilt only when they are showing, uncovered, and their corner state
            // has changed since the last build.
            if (_panel == Panel.Doors && !Covered && _corner != CornerState())
            {
                Show(Panel.Doors);
            }

            return true;
        }

        // LetGo also clears _purseOnly, so this method returns false on every later frame until
        // another purse call.
        LetGo();
        if (_panel == Panel.Doors && !Covered && _corner != CornerState())
        {
            Show(Panel.Doors);
        }

        // True makes _Process end the frame here.
        return true;
    }

    /// <summary>
    /// "--room" opens the room straight away; "--keep" keeps a hall instead, and "--start"
    /// starts that hall a few seconds later.
    /// </summary>
    private void RoomFromTheCommandLine()
    {
        string[] args = Launch.Said;
        // _roomShown makes this run at most once, and only when "--room" was passed.
        if (_roomShown || !args.Contains("--room"))
        {
            return;
        }

        _roomShown = true;
        // Deferred, so the panel changes after the current call has finished rather than in the
        // middle of it.
        Callable.From(() =>
        {
            if (args.Contains("--keep"))
            {
                KeepAHall();
            }
            else
            {
                Show(Panel.Room);
            }

            // _hall is read after KeepAHall or Show has run. The local copy means the timer starts
            // that hall even if _hall changes later.
            var hall = _hall;
            if (hall != null && args.Contains("--start"))
            {
                // A one-shot 6-second timer from the scene tree.
                GetTree().CreateTimer(6).Timeout += hall.Start;
            }
        }).CallDeferred();
    }

    /// <summary>
    /// The height the door page is laid out for: the screen's height, or less when the
    /// width between the safe margins cannot hold the door at that height.
    /// </summary>
    private float Tall => Mathf.Min(H, (W - Safe * 2) / DoorWide * DoorHigh);

    /// <summary>
    /// Lays out the player's seat with its right edge at right. To its left goes a column holding
    /// either a sign-in button with the sign-in offer, or the farr tile above the coin chip. Both
    /// paths record _purseRect.
    /// </summary>
    private void TileMe(float right, float top, float wide, float gap)
    {
        var plate = Tiles.Piece("my-plaque");
        string personName = Session.Name;
        var miniFace = FaceArt.Of(FaceArt.Mine);
        string wearing = Thrones.Mine;
        var throne = Thrones.Has(wearing) ? Thrones.Throne(wearing, true) : null;
        var miniFrame = Tiles.Piece("round-frame");
        // The plate sits on the seat: the window keeps its size and centre exactly, and the
        // plate hangs under it.
        float miniScale = throne == null ? 1 : wide / throne.Picture.GetWidth();
        float miniHigh = throne == null ? wide * 1.12f : throne.Picture.GetHeight() * miniScale;
        // The plate keeps its own aspect at 85% of the seat width. It is 0 when there is no plate
        // texture.
        float plateHigh = plate == null ? 0 : wide * 0.85f * plate.GetHeight() / plate.GetWidth();
        // Only 60% of the plate is added because the plate starts 40% of its height above
        // miniHigh, overlapping the seat. Its bottom edge therefore lands exactly on the tile's
        // bottom.
        var miniSize = new Vector2(wide, miniHigh + plateHigh * 0.6f);
        // The seat is your face in your frame, or, till you dress it, the initial in the
        // plain round frame.
        var me = Bare(miniSize, (on, s) =>
        {
            if (throne != null)
            {
                // The throne's window centre and half-size are scaled with the picture. The face
                // is drawn 3% larger and before the throne picture, so the frame covers its edge.
                var mat = throne.Window.GetCenter() * miniScale;
                var madius = throne.Window.Size / 2 * miniScale;
                var bedded = madius * 1.03f;
                if (miniFace != null)
                {
                    Tiles.DrawInOval(on, miniFace, mat, bedded);
                }
                else
                {
                    Tiles.DrawInitial(on, mat, bedded, personName, false);
                }

                var miniRect = new Rect2(Vector2.Zero, throne.Picture.GetSize() * miniScale);
                on.DrawTextureRect(throne.Picture, miniRect, false);
            }
            else
            {
                // Without a throne, the plain frame is drawn at the full width, and its height
                // follows the frame texture's aspect.
                float squareHigh = miniFrame == null ? s.X : s.X * miniFrame.GetHeight() / miniFrame.GetWidth();
                if (miniFrame != null)
                {
                    on.DrawTextureRect(miniFrame, new Rect2(0, 0, s.X, squareHigh), false);
                }

                // RoundWindowCentre is scaled component by component to the frame's drawn size.
                // The radius is 45.5% of the width on both axes.
                var mat = Tiles.RoundWindowCentre * new Vector2(s.X, squareHigh);
                var madius = new Vector2(s.X, s.X) * 0.455f;
                if (miniFace != null)
                {
                    Tiles.DrawInOval(on, miniFace, mat, madius);
                }
                else
                {
                    Tiles.DrawInitial(on, mat, madius, personName, false);
                }

                Tiles.DrawWindowEdge(on, mat, madius);
            }
            if (plate == null)
            {
                return;
            }

            // The plate hangs under the window, a little narrower than the seat.
            float plateWide = s.X * 0.85f;
            var plateRect = new Rect2((s.X - plateWide) / 2, miniHigh - plateHigh * 0.4f,
                plateWide, plateHigh);
            on.DrawTextureRect(plate, plateRect, false);
            // Starts at 42% of the plate height and shrinks one step at a time while the name is
            // wider than 72% of the plate, never below 9. For example, a 40 px plate starts at
            // size 17.
            int plateSize = Mathf.RoundToInt(plateHigh * 0.42f);
            while (plateSize > 9 && Look.Serif.GetStringSize(personName, fontSize: plateSize).X
                   > plateWide * 0.72f)
            {
                plateSize--;
            }

            // The baseline sits at the plate's middle plus 0.34 of the font size, which puts the
            // text roughly in the vertical centre.
            on.DrawString(Look.Serif,
                new Vector2(plateRect.Position.X, plateRect.Position.Y + plateHigh * 0.5f
                                                                       + plateSize * 0.34f),
                personName, HorizontalAlignment.Center, plateWide, plateSize, Tiles.DayInk);
        });
        me.Position = new Vector2(right - wide, top);
        me.Pressed += ShowMyProfile;
        // A drawn badge on the corner while there are new looks to see.
        if (Session.NewLooks.Count > 0)
        {
            // The badge is 20% of the seat width, near its top-right corner. It ignores the mouse
            // so presses still reach the seat.
            float badge = miniSize.X * 0.2f;
            me.AddChild(new Drawn
            {
                Size = new Vector2(badge, badge),
                Position = new Vector2(miniSize.X * 0.76f, miniSize.X * 0.06f),
                MouseFilter = MouseFilterEnum.Ignore,
                Paint = (on, s) => MyPage.DrawNew(on, s / 2, s.X * 0.36f),
            });
        }
        AddChild(me);
        var chip = TilePurse();
        var chipSize = new Vector2(Tall * 0.17f, Tall * 0.058f);
        // The column is as wide as the wider of the chip and the nominal chip size. farX is its
        // centre, one gap to the left of the seat.
        float farCol = Mathf.Max(chip.Size.X, chipSize.X);
        float farX = right - wide - gap - farCol / 2;
        // mcY is the top of the next row in the column. It starts 1% of H below top.
        float mcY = top + H * 0.01f;
        if (!Session.SignedIn)
        {
            var go = Kit.Button("sign in", new Vector2(chipSize.X, Kit.Tall(Tall) * 0.85f),
                Mathf.RoundToInt(Tall * 0.027f), Kit.Kind.Main);
            go.MouseDefaultCursorShape = CursorShape.PointingHand;
            go.Position = new Vector2(farX - chipSize.X / 2, mcY);
            go.Pressed += SignInAtTheDoor;
            AddChild(go);
            // The step uses the nominal chip height, not the button's actual height.
            mcY += chipSize.Y + H * 0.012f;
            // Under the button, what signing in brings.
            int letters = Mathf.RoundToInt(Tall * 0.024f);
            string said = Words.T("sign in for {0} coins and the free chests", 500);
            var invite = new Control
            {
                Position = new Vector2(farX - farCol / 2, mcY),
                Size = new Vector2(farCol, H * PassPlaqueHigh),
                MouseFilter = MouseFilterEnum.Ignore,
            };
            // The offer is painted on the control's Draw signal. The first line's baseline sits
            // one font size down.
            invite.Draw += () => invite.DrawMultilineString(Look.Serif, new Vector2(0, letters),
                said, HorizontalAlignment.Center, farCol, letters, modulate: Tiles.Cream);
            AddChild(invite);
            // For a guest, _purseRect covers the sign-in button. The early return means no coin
            // chip is added.
            _purseRect = new Rect2(go.Position, go.Size);
            return;
        }

        // Signed in: show the account's coin balance on the main door.
        mcY = TileFarr(farX, farCol, mcY);
        chip.Position = new Vector2(farX - chip.Size.X / 2, mcY);
        AddChild(chip);
        _purseRect = new Rect2(chip.Position, chip.Size);
    }

    /// <summary>
    /// The farr of the open door's game above the purse, with the place on its board when one is
    /// known; it opens that board. Returns where the next row starts.
    /// </summary>
    private float TileFarr(float x, float wide, float top)
    {
        // Returns top unchanged when the game has no farr, so the caller puts the next row where
        // the farr would have gone.
        var game = BoardGame;
        var farr = Session.FarrOf(game);
        if (farr == null)
        {
            return top;
        }

        int? place = Session.RankPlaceOf(game);
        float high = Tall * 0.05f;
        var tile = Bare(new Vector2(wide, high), (on, s) =>
        {
            // The farr mark fills a square as tall as the tile at its left. The text is centred in
            // the remaining width, s.X - s.Y.
            Tiles.DrawFarr(on, new Vector2(s.Y * 0.5f, s.Y * 0.5f), s.Y * 0.9f);
            int size = Mathf.RoundToInt(s.Y * 0.5f);
            // The place is added to the label only when RankPlaceOf returned a value. Otherwise
            // the label is just the number.
            string said = place is { } at ? Words.T("{0} farr · no. {1}", Words.N(farr.Farr), Words.N(at)) : Words.N(farr.Farr);
            on.DrawString(Look.Bold, new Vector2(s.Y, s.Y * 0.5f + size * 0.36f), said,
                HorizontalAlignment.Center, s.X - s.Y, size, Tiles.Cream);
        });
        tile.Position = new Vector2(x - wide / 2, top);
        tile.MouseDefaultCursorShape = CursorShape.PointingHand;
        // game is captured now, so the press opens the board of the game that was open when the
        // tile was laid.
        tile.Pressed += () => ShowBoardOf(game);
        AddChild(tile);
        // The next row starts below the tile plus a gap of 1% of H.
        return top + high + H * 0.01f;
    }

    /// <summary>
    /// The balance on its own, in the money's own tile, and it opens the kiosk.
    /// </summary>
    private Control TilePurse() =>
        Kit.Purse(Tall, W, Safe, Session.Purse, ShowTheKiosk);

    private float W => Size.X;
    /// <summary>
    /// On the Online page, H is a laid-out height of Kit.Unit(Size) times _grown rather than the
    /// control's height. Extra gives the part of Size.Y outside Kit.Unit(Size).
    /// </summary>
    private float H => _panel == Panel.Online ? Kit.Unit(Size) * _grown : Size.Y;

    /// <summary>
    /// How far the Online page's extra height reaches above and below the screen.
    /// </summary>
    private float Extra => _panel == Panel.Online ? Size.Y - Kit.Unit(Size) : 0;
    private float Safe => TableLayout.Of(this).Safe;

    /// <summary>
    /// The order matters because most branches end the frame early. _straightThrough runs Walk once
    /// and skips everything else that frame.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_straightThrough)
        {
            _straightThrough = false;
            Walk();
            return;
        }

        // These watchers run on every frame, whether or not there is a connection.
        WatchForInvites(delta);
        WatchTheInvitePage();
        TypeTheSignInCode();
        LookForTheCode(delta);
        TypeFromTheFile();
        WatchTheAgain();
        WatchTheSend();
        WatchTheVouch(delta);
        WatchForANewer();
        // The Online page is rebuilt when Newer.Closing differs from the value last seen.
        if (_panel == Panel.Online && _closingSeen != Newer.Closing)
        {
            Show(Panel.Online);
        }

        WatchTheSiteUpdate(delta);
        TurnTheSuns();
        WatchTheSeason();
        // DoorHome is set only while the uncovered door is showing. Every other state clears it.
        TableTabs.DoorHome = _panel != Panel.Doors || Covered ? null : _fanHome;
        GuideAtTheDoor(delta);
        // With a connection, the side-game seats are checked first in a fixed order (Pasur,
        // Khabis, Shelem), then the main seat, and only then is the connection updated.
        if (_online != null)
        {
            if (_online.PasurSeated)
            {
                // When a quiet line reports a Pasur return the player was not called to, the line
                // is dropped instead of sending the player to that table. The Khabis and Shelem
                // branches follow the same rule.
                if (_online.PasurBack && (_purseOnly || _quietTalk) && !_online.CalledTo.HasValue)
                {
                    LetGo();
                    return;
                }

                ToThePasurTable();
                return;
            }

            // The offer for a game is acted on only when the player is not already seated at an
            // earlier game in the order.
            SitAtPasurWhenOffered();
            if (_online.KhabisSeated)
            {
                if (_online.KhabisBack && (_purseOnly || _quietTalk) && !_online.CalledTo.HasValue)
                {
                    LetGo();
                    return;
                }

                ToTheKhabisTable();
                return;
            }

            SitAtKhabisWhenOffered();
            if (_online.ShelemSeated)
            {
                if (_online.ShelemBack && (_purseOnly || _quietTalk) && !_online.CalledTo.HasValue)
                {
                    LetGo();
                    return;
                }

                ToTheShelemTable();
                return;
            }

            SitAtShelemWhenOffered();
            if (_online.Seated)
            {
                // The main table is entered only after the seat has held for one summed second.
                _seatedFor += delta;
                if (_seatedFor >= 1)
                {
                    BackToTheTable();
                }

                return;
            }

            // The connection and its talk advance only when no seat has taken the frame.
            _online.Update(delta);
            _online.TalkTick(delta);
            var cupWaits = _online?.CupWaits;
            if (cupWaits.HasValue)
            {
                LiveTables.Heard(cupWaits.Value);
            }

            // A fallen queue ends the frame, before the back-at-table and purse checks.
            if (_online.QueueFell)
            {
                QueueFell();
                return;
            }

            if (_online.BackAtTable)
            {
                // A quiet line that is back at a table it was not called to, with no game started,
                // is dropped rather than followed.
                if ((_purseOnly || _quietTalk) && !_online.CalledTo.HasValue && _online.Started == null)
                {
                    LetGo();
                    return;
                }

                // While the player's own page is open and the purse is not yet heard, that page
                // stays instead of the table opening.
                if (_mine != null && !_online.PurseHeard)
                {
                    MyPageStays();
                    return;
                }

                BackToTheTable();
                return;
            }

            // PurseAnswered returning true ends the frame, whether it kept the line or let it go.
            AskMyRankBoard();
            if (PurseAnswered(delta))
            {
                return;
            }

            GiftAsked(delta);
            // A hang-up during sign-out or renaming is handled by their own branches below, not
            // here.
            if (_online.HungUp && !_signingOut && !_renaming)
            {
                if (_panel == Panel.SignIn)
                {
                    // On the sign-in page, the line is handed to StillAtTheDoor without LetGo.
                    StillAtTheDoor();
                    return;
                }

                if (_panel == Panel.Erase)
                {
                    // On the erase page, StillErasing runs only while no parting time is set and
                    // the account is not forgotten. Both cases return without LetGo.
                    if (!_online.PartingOn.HasValue && !_online.Forgotten)
                    {
                        StillErasing();
                    }

                    return;
                }

                // The page, the chosen price and the side games' queues are read before LetGo,
                // which clears the connection; they are put back only if a fresh connection opens,
                // where the side games' SitAt...WhenOffered checks sit at them again.
                bool atThePrices = _panel == Panel.Online;
                int? price = _chosenPrice;
                var queued = (_online.PasurQueuedAt ?? _pasurSitAt, _online.KhabisQueuedAt ?? _khabisSitAt, _online.ShelemQueuedAt ?? _shelemSitAt);
                GiftHungUp();
                LetGo();
                // The connection is reopened only for the prices page, so its price and queues can
                // come back.
                if (atThePrices && Connect(false, true))
                {
                    _chosenPrice = price;
                    (_pasurSitAt, _khabisSitAt, _shelemSitAt) = queued;
                }

                // These run after LetGo, so each page laid over the door sees _online as null when
                // it is told of the hang-up.
                CupsHungUp();
                PatoqHungUp();
                LadderHungUp();
                PasurHallHungUp();
                KhabisHallHungUp();
                ShelemHallHungUp();
                LetterHungUp();
                PassHungUp();
                SashHungUp();
                MineHungUp();
                ShopHungUp();
                PairsHungUp();
                return;
            }

            if (_signingOut && !_online.LeavingDoor)
            {
                // The trouble is read before LetGo clears _online, then kept in _refused, which
                // LetGo does not reset. LetGo also clears _signingOut.
                string trouble = _online.DoorTrouble;
                LetGo();
                _refused = trouble;
                if (_panel == Panel.Doors && !Covered)
                {
                    Show(Panel.Doors);
                }
            }
            else if ((HallChoosing || HallQueuedAt.HasValue) && _pricesAsked != HallRoomsSaid
                     && _panel == Panel.Online)
            {
                // Only one of these else-if branches acts per frame. The prices page is rebuilt
                // when the hall's rooms text differs from the one last shown.
                _pricesAsked = HallRoomsSaid;
                Show(Panel.Online);
            }
            else if (_panel == Panel.Online && _queuesSeen != HallQueuesTold)
            {
                // Queue changes on the prices page are passed to QueuesHeard rather than
                // rebuilding the page.
                _queuesSeen = HallQueuesTold;
                QueuesHeard();
            }
            else if (_seen != _online.Version)
            {
                // The rename result and the panel updates below run only when the connection's
                // version has moved.
                _seen = _online.Version;
                if (_renaming && !_online.Renaming)
                {
                    // Renaming ends once the connection no longer reports it. Trouble goes to the
                    // player's page as Refused, otherwise as Named.
                    _renaming = false;
                    string trouble = _online.DoorTrouble;
                    if (trouble != null)
                    {
                        _mine?.Refused(trouble);
                    }
                    else
                    {
                        _mine?.Named();
                    }
                }

                switch (_panel)
                {
                    case Panel.SignIn:
                        if (_online.SignedInAs != null)
                        {
                            bool stayed = _online.Stayed;
                            // A fresh sign-in, with tiles on and a code asked for, goes to the
                            // invite page. _inviteSeen is set first so talk already heard is not
                            // counted as new.
                            if (!stayed && Tiles.On && AsksForACode())
                            {
                                Guide.Meet("signin");
                                _inviteSeen = _online.TalkVersion;
                                Show(Panel.Invite);
                                break;
                            }

                            // Otherwise the player returns to the doors or to the prices,
                            // depending on where the sign-in started. The guide clock then
                            // restarts.
                            Show(_backToDoors ? Panel.Doors : Panel.Online);
                            Guide.Meet("signin");
                            Guide.Visit();
                            _guideSince = 0;
                            if (stayed)
                            {
                                // A kept account is greeted on the door line.
                                _refused = "welcome back: your account is staying";
                                SayTheDoorLine();
                            }
                        }
                        else
                        {
                            Show(Panel.SignIn);
                        }

                        break;
                    case Panel.Erase:
                        Show(Panel.Erase);
                        break;
                    case Panel.Doors:
                        if (!Covered)
                        {
                            // The doors are rebuilt when their corner state has changed. If only
                            // the trouble text may differ, just the door line is refreshed.
                            if (_corner != CornerState())
                            {
                                Show(Panel.Doors);
                            }
                            else if (_trouble != null)
                            {
                                SayTheDoorLine();
                            }
                        }

                        break;
                }
            }
        }

        // Reached with or without a connection unless an earlier branch returned. _fresh makes
        // ShowTables run once.
        ForgetTheSilent();
        if (!_fresh)
        {
            return;
        }

        _fresh = false;
        ShowTables();
    }

    public override void _ExitTree()
    {
        // The _listening token is cancelled before the connection is let go.
        _listening.Cancel();
        TableTabs.DoorHome = null;
        // Delegate equality compares the target and the method. HeraldOpens is cleared only while
        // it still points at this view's ShowTheCupOf, so a handler set elsewhere is kept.
        if (Newer.HeraldOpens == (Action<long>)ShowTheCupOf)
        {
            Newer.HeraldOpens = null;
        }

        Newer.AtThePrices = false;
        LetGo();
    }

    private void LetGo()
    {
        // Leave runs before the reference is dropped. All per-connection flags and queued
        // side-game seats return to idle, but _refused, _pushSaidThisRun and _rankBoardsAsked are
        // left as they are.
        _online?.Leave();
        _online = null;
        _seatedFor = 0;
        _seen = 0;
        _purseOnly = false;
        _quietTalk = false;
        _giftAsked = false;
        _backToDoors = false;
        _signingOut = false;
        (_pasurSitAt, _khabisSitAt, _shelemSitAt) = (null, null, null);
    }

    /// <summary>
    /// Everything the door's corners show; when it changes, the doors are laid again.
    /// </summary>
    private static string CornerState() =>
        $"{Session.SignedInAs}|{Session.Purse}|{Session.Name}|{Session.CupsEntered(CupsGame)}|{Session.CupsOn(CupsGame)}|{Session.TalkUnread}|{Session.CircleAsks}|{Session.HelpUnread}|{BoardGame}|{Session.FarrOf(BoardGame)?.Farr}|{Session.RoadOf(BoardGame) != null}|{Session.RankOf(BoardGame)?.Place}|{Session.RankPlaceOf(BoardGame)}|{InviteMetal(Session.InviteEarned)}|{Session.NewLooks.Count}|{LanternShown}";

    private string DoorLine()
    {
        // The first line found wins: the command-line line, then what a table said, then the
        // connection's trouble (except in purse mode), then a refusal, then gift trouble.
        string line = DoorLineShown ?? _tableSaid ?? (_purseOnly ? null : _online?.DoorTrouble)
            ?? _refused ?? _giftTrouble;
        if (line != null)
        {
            return line;
        }

        // With nothing to say, the line reads "signing out" while the connection is leaving, and
        // is empty otherwise.
        return _online is { LeavingDoor: true } ? "signing out" : string.Empty;
    }

    private void SayTheDoorLine()
    {
        // Does nothing until a panel has created the label, and after Show has cleared it.
        if (_trouble == null)
        {
            return;
        }

        string line = DoorLine();
        _trouble.Text = line;
        // The font size is fitted to the label's width so the line stays on one row.
        _trouble.AddThemeFontSizeOverride("font_size",
            Look.Fits(Look.Bold, Words.T(line), DoorLineSize, _trouble.Size.X));
    }

    /// <summary>
    /// A door line given on the command line after "--door-line", if any.
    /// </summary>
    private static string DoorLineShown
    {
        get
        {
            int at = Array.IndexOf(Launch.Said, "--door-line");
            if (at < 0)
            {
                return null;
            }

            // ElementAtOrDefault gives null when "--door-line" is the last argument.
            return Launch.Said.ElementAtOrDefault(at + 1);
        }
    }

    private void WatchTheSeason()
    {
        _ = SeasonNow.Open;
        // Only the version is compared, so a redraw is queued once per season change rather than
        // every frame.
        if (_seasonSeen == SeasonNow.Version)
        {
            return;
        }

        _seasonSeen = SeasonNow.Version;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Priority is the season's picture, then the lantern room (doors with tiles only), then
        // the tile ground, or the card door without tiles.
        var lantern = _panel == Panel.Doors && Tiles.On ? DoorPicture("res://assets/door/lantern/room.jpg") : null;
        var ground = Tiles.SeasonDoor() ?? lantern ?? (Tiles.On ? Tiles.Ground() : CardArt.Door());
        if (ground == null)
        {
            Look.DrawCloth(this, Size);
            Look.DrawVignette(this, Size);
            return;
        }

        // Cover scaling: the larger ratio fills both axes and crops the overflow evenly. For
        // example, a 1000×1000 picture on 1920×1080 scales by 1.92, to 1920×1920, drawn 420 above
        // the top.
        float scale = Mathf.Max(W / ground.GetWidth(), H / ground.GetHeight());
        var drawn = ground.GetSize() * scale;
        DrawTextureRect(ground, new Rect2((Size - drawn) / 2, drawn), false);
        // The night veil is skipped over the lantern picture.
        if (lantern == null)
        {
            Night.DrawVeil(this, Size, Tiles.On);
        }
    }

    private void Show(Panel panel)
    {
        // Typed fields are cleared only when entering these panels from elsewhere, so rebuilding
        // the same panel keeps what was typed.
        if (panel == Panel.SignIn && _panel != Panel.SignIn)
        {
            _typedAddress = null;
            _typedDigits = string.Empty;
        }

        if (panel == Panel.Erase && _panel != Panel.Erase)
        {
            _typedDigits = string.Empty;
        }

        if (panel != Panel.Doors)
        {
            _tableSaid = null;
        }

        _laying = null;
        var area = GetParentAreaSize();
        // The doors fill the parent area. Other panels get Kit.Page's rectangle.
        var page = panel == Panel.Doors ? new Rect2(Vector2.Zero, area) : Kit.Page(area);
        // _seating is true only while this method seats or sizes the control.
        _seating = true;
        if (panel == Panel.Online)
        {
            Kit.Seat(this, true);
        }
        else
        {
            Kit.Unseat(this);
            Position = page.Position;
            Size = page.Size;
        }

        _seating = false;
        _panel = panel;
        QueueRedraw();
        Newer.AtThePrices = panel == Panel.Online;
        // A freed or dying card is forgotten so the kept list below never holds it.
        if (_newerCard != null && (!IsInstanceValid(_newerCard) || _newerCard.IsQueuedForDeletion()))
        {
            _newerCard = null;
        }

        // The pages laid over the door survive a change of panel; everything else is laid anew.
        Control[] kept =
        {
            _shop, _cups, _patoq, _ladder, _giftOpening, _letter, _pass, _mine, _sash, _newerCard,
            _pairs, _pasurHall, _khabisHall, _shelemHall,
        };
        // Every child not in kept is freed. Null entries in kept never match a child.
        foreach (Node child in GetChildren())
        {
            if (Array.IndexOf(kept, child) < 0)
            {
                child.QueueFree();
            }
        }

        // These references pointed into the children just freed, so they are cleared before the
        // build sets them again.
        _list.Clear();
        _tables = null;
        _code = null;
        _lan = null;
        _trouble = null;
        _sit = null;
        switch (panel)
        {
            case Panel.Room:
                if (Tiles.On)
                {
                    BuildTileRoom();
                }
                else
                {
                    BuildRoom();
                }

                break;
            case Panel.Online:
                if (Tiles.On)
                {
                    BuildTilePrices();
                }
                else
                {
                    BuildOnline();
                }

                break;
            case Panel.SignIn:
                if (Tiles.On)
                {
                    BuildTileSignIn();
                }
                else
                {
                    BuildSignIn();
                }

                break;
            case Panel.Erase:
                if (Tiles.On)
                {
                    BuildTileErase();
                }
                else
                {
                    BuildErase();
                }

                break;
            case Panel.Invite:
                BuildTileInvite();
                break;
            case Panel.Settings:
                if (Tiles.On)
                {
                    BuildTileGear();
                }
                else
                {
                    BuildSettings();
                }

                break;
            default:
                BuildDoors();
                break;
        }

        // The stamp is added after the panel's own children.
        _stamp = Stamp.Corner(Size);
        AddChild(_stamp);
        // Kept pages are moved to the end in list order, so they draw over the new page and the
        // stamp. The four full-screen pages take this control's Size, and the others are seated
        // again.
        foreach (Control page2 in kept)
        {
            if (page2 == null)
            {
                continue;
            }

            MoveChild(page2, -1);
            if (page2 == _giftOpening || page2 == _letter || page2 == _pass || page2 == _newerCard)
            {
                page2.Size = Size;
            }
            else
            {
                Kit.Seat(page2, false);
            }
        }

        QueueRedraw();
    }

    /// <summary>
    /// The first evening asks whether the player knows cards, and offers the school if not.
    /// </summary>
    private void FirstEvening()
    {
        // Does nothing once the view has been freed or has left the tree.
        if (!IsInstanceValid(this) || !IsInsideTree())
        {
            return;
        }

        if (Session.Invite != null)
        {
            ShowThePatoqs();
        }

        // The question is added to the scene root, not to this view, so a later Show does not free
        // it.
        GetTree().Root.AddChild(new Choice("Have you ever played cards?", null, new (string, Action)[]
        {
            ("No, teach me", new Action(OpenTheSchool)),
            ("Yes, I know them", () => { }),
        }));
    }

    private void BuildDoors()
    {
        if (Tiles.On)
        {
            BuildTileDoor();
            return;
        }

        Title(Mathf.RoundToInt(H * 0.122f), H * 0.118f);
        Corners();
        // The ways are the chosen game's own, as the tiled door's are; the first window turns the
        // door to the next game, as the tiled door's drum does.
        var game = GameWays();
        // Wraps around: with three games and the chosen one at index 2, the first window turns to
        // index 0.
        int next = (Array.IndexOf(Games, Chosen) + 1) % Games.Length;
        (string Text, Action Go)[] ways =
        {
            (Games[next].Word, () => { TurnedTo(next); Show(Panel.Doors); }),
            ("Play online", game[0].Open),
            ("In this room", game[1].Open),
            ("Alone", game[2].Open),
            ("The school", game[3].Open),
            ("Tournament", null),
            ("Leaderboard", game[4].Open),
            ("Wild tables", null),
        };
        float windowWide = H * 0.186f;
        var windowSize = new Vector2(windowWide, H * 0.0616f);
        float step = H * 0.0829f;
        float margin = H * 0.028f;
        // The windows' right edge prefers W - Safe - 0.1955·H. It is kept at least margin plus one
        // window width past the wall, and at most margin inside the safe edge. Subtracting
        // windowWide then gives left.
        float left = Mathf.Min(Mathf.Max(W - Safe - H * 0.1955f, Wall() + margin + windowWide),
            W - Safe - margin) - windowWide;
        for (int i = 0; i < ways.Length; i++)
        {
            var (text, go) = ways[i];
            var window = new DoorWindow
            {
                Text = text,
                Lit = go != null,
                Position = new Vector2(left, H * 0.3103f + i * step),
                Size = windowSize,
            };
            if (go != null)
            {
                window.Pressed += go;
            }

            AddChild(window);
        }

        RoofGift(left);
        _trouble = Look.Text(string.Empty, new Rect2(0, H * 0.878f, W - H * 0.38f, 30), DoorLineSize,
            new Color("e8a33d"), HorizontalAlignment.Center, VerticalAlignment.Top, Look.Bold);
        SayTheDoorLine();
        AddChild(_trouble);
        AddChild(Look.Haloed(Look.Text(Chosen.Motto, new Rect2(0, H * 0.935f, W, 26), 15,
            new Color(Look.Cream, 0.82f), HorizontalAlignment.Center, VerticalAlignment.Top, Look.Spaced), 6));
        // _corner is recorded so _Process rebuilds the doors when anything the corners show
        // changes.
        _corner = CornerState();
        Listen();
    }

    private void Corners()
    {
        Me();
        Gear();
    }

    private void Me()
    {
        bool signedIn = Session.SignedIn;
        string name = Session.Name;
        string under = signedIn ? "SIGNED IN" : "GUEST";
        float nameWide = Look.Serif.GetStringSize(name, fontSize: 23).X;
        float underWide = Look.Spaced.GetStringSize(under, fontSize: 11).X;
        // 80 pixels leave room for the avatar, and the rest fits the wider of the name and the
        // status word.
        float wide = 80 + Mathf.Max(nameWide, underWide);
        var me = Bare(new Vector2(wide, 62), (on, _) =>
        {
            Look.DrawAvatar(on, new Vector2(33, 31), 26, name, FaceArt.Of(FaceArt.Mine), false);
            Look.DrawHaloed(on, Look.Serif, new Vector2(72, 33), name, 23, Look.Cream, 5);
            var dim = new Color(Look.Cream, 0.78f);
            Look.DrawHaloed(on, Look.Spaced, new Vector2(72, 50), under, 11, dim, 4);
        });
        me.Position = new Vector2(Safe + 18, 12);
        me.Pressed += ShowMyProfile;
        AddChild(me);
        // A signed-in player gets no sign-in button or offer.
        if (signedIn)
        {
            return;
        }

        var go = Look.Ivory("sign in", 16);
        go.Size = new Vector2(96, 38);
        go.Position = new Vector2(me.Position.X + wide + 8, 24);
        go.Pressed += SignInAtTheDoor;
        AddChild(go);
        string said = Words.T("sign in for {0} coins and the free chests", 500);
        var box = new Rect2(me.Position.X + 6, 78, 360, 48);
        // With tiles the offer is plain ink at 16, otherwise cream at 14 with a halo.
        AddChild(Tiles.On
            ? Look.Text(said, box, 16, Tiles.Ink, HorizontalAlignment.Left, VerticalAlignment.Top, null)
            : Look.Haloed(Look.Text(said, box, 14, new Color(Look.Cream, 0.82f), HorizontalAlignment.Left,
                VerticalAlignment.Top, null), 6));
    }
}
