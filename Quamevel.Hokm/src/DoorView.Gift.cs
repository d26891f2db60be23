/*
 * Draws the game's card mark, loads door pictures, lays out the gear screen, handles back
 * navigation and platform notifications, and stages the gift chests on the door. A chest opens in
 * steps. One of the three Open… handlers connects, records which kind was asked in _giftAsked,
 * _badgeAsked and _givenAsked, and asks the shop to open. GiftAsked, given elapsed seconds on each
 * call, waits up to ten seconds for the shop to be heard. It then hands off to OpenGift,
 * OpenBadgeGift or OpenGivenGift, which start the opening and pass it to ShowOpening for the
 * animation. The gift spot's Busy check reads that same shared state, and GiftHungUp clears it.
 */
using FileAccess = Godot.FileAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Timer = Godot.Timer;

namespace Quamevel.Hokm;

public partial class DoorView : Control {
  /// <summary>The game's mark: a tilted card carrying a seven and a heart, in the hearts'
  /// <see cref="SuitArt.Crimson"/>.</summary>
  internal static void DrawSeven(CanvasItem on, Vector2 mark, float size, Color ink) {
    // The card's proportions follow size: for size 100 the card is 62 wide and 86 tall.
    var paper = new Vector2(size * 0.62f, size * 0.86f);
    // Everything drawn after this is rotated by minus six degrees around mark, so the card is laid
    // centred on the origin. The transform is reset at the end, or later draws on the same canvas
    // item would keep the tilt.
    on.DrawSetTransform(mark, Mathf.DegToRad(-6f));
    var rect = new Rect2(-paper / 2, paper);
    on.DrawRect(rect, Kit.CardPaper);
    // The outline is never thinner than one pixel: size 30 gives 0.6, which is raised to 1.
    on.DrawRect(rect, ink, false, Mathf.Max(1f, size * 0.02f), true);
    // The digit's font size is 62% of the card's height: size 100 gives a height of 86 and a font
    // size of 53.
    var digit = Mathf.RoundToInt(paper.Y * 0.62f);
    // The text box spans the card's full width from its left edge, so centre alignment puts the
    // seven in the middle. Its baseline sits 18% of the height below the centre.
    on.DrawString(Look.Bold, new Vector2(-paper.X / 2, paper.Y * 0.18f), "7",
        HorizontalAlignment.Center, paper.X, digit, SuitArt.Crimson);
    // The heart sits lower, 32% of the height below the centre, at a fifth of the card's height.
    SuitArt.Draw(on, Suit.Hearts, new Vector2(0, paper.Y * 0.32f), paper.Y * 0.2f, SuitArt.Crimson);
    on.DrawSetTransform(Vector2.Zero, 0f);
  }

  /// <summary>A door picture, read once and cached. Null when no such file ships.</summary>
  internal static Texture2D DoorPicture(string path) {
    // The cache also keeps null results, so a missing picture is looked for only once per path.
    if (DoorPictures.TryGetValue(path, out var cached)) return cached;
    Texture2D texture = null;
    // Imported resources are tried first. Otherwise a plain file is read as an Image from its
    // operating-system path.
    if (ResourceLoader.Exists(path))
      texture = GD.Load<Texture2D>(path);
    else if (FileAccess.FileExists(path)) {
      var image = Image.LoadFromFile(ProjectSettings.GlobalizePath(path));
      // A null or empty image leaves the texture null.
      if (image != null && !image.IsEmpty()) {
        // Mipmaps keep the picture smooth when it is drawn scaled down.
        image.GenerateMipmaps();
        texture = ImageTexture.CreateFromImage(image);
      }
    }
    // The assignment both stores the result in the cache and returns it.
    return DoorPictures[path] = texture;
  }

  /// <summary>The gear's own screen: sound, table music, flourishes, support and privacy. The
  /// panel's height follows the stack of lines laid on it.</summary>
  private void BuildTileGear() {
    var goHome = Tiles.PlaqueButton("the door", new Vector2(H * 0.2f, H * 0.065f), Mathf.RoundToInt(H * 0.03f), false);
    goHome.Position = new Vector2(Safe + H * 0.03f, H * 0.03f);
    goHome.Pressed += GoHome;
    AddChild(goHome);
    // The panel is capped by both screen sides: at 1920×1080 it is min(1536, 1134) = 1134 wide.
    var width = Mathf.Min(W * 0.8f, H * 1.05f);
    // This height is only a starting value. The frame is resized at the end to fit the lines laid
    // on it.
    var high = H * 0.56f;
    var panel = new Rect2((W - width) / 2, H * 0.115f, width, high);
    var frame = new Drawn {
        Position = panel.Position, Size = panel.Size, MouseFilter = MouseFilterEnum.Ignore,
        Paint = Tiles.DrawPanel,
    };
    AddChild(frame);
    var pad = width * Edge;
    var wide = width - pad * 2;
    var body = Mathf.RoundToInt(H * 0.04f);
    var leading = Words.Along(HorizontalAlignment.Left);
    // y is a running cursor that each section moves down past its own rows.
    var y = panel.Position.Y + high * Edge;
    var head = body * 1.75f;
    var bar = H * 0.026f;
    var buttonSize = new Vector2(H * 0.2f, H * 0.065f);
    var gap = H * 0.02f;
    // There are two columns with a gap between them: wide 1000 and gap 20 give columns 490 wide.
    var half = (wide - gap) / 2;
    // In right-to-left layouts column 0 starts at the panel's right edge and later columns move
    // leftward.
    float Column(int column) => Words.Rtl
        ? panel.End.X - pad - half - column * (half + gap)
        : panel.Position.X + pad + column * (half + gap);
    var thick = Mathf.Max(3, H * 0.006f);
    var bead = Bead(Mathf.RoundToInt(H * 0.036f));
    // Each entry holds a label, its current volume and a setter. The slider writes every change
    // straight back to Session.
    var sounds = new (string What, float Loud, Action<float> Set)[] {
      ("music", Session.Music, loud => Session.Music = loud),
      ("effects", Session.Effects, loud => Session.Effects = loud),
    };
    for (var column = 0; column < sounds.Length; ++column) {
      var sound = sounds[column];
      var what = sound.What;
      var loud = sound.Loud;
      var set = sound.Set;
      AddChild(Look.Text(what, new Rect2(Column(column), y, half, body * 1.4f), body,
          Tiles.Cobalt, leading, VerticalAlignment.Top, Look.Bold));
      // The range runs 0 to 1 in steps of 0.05, which gives 21 positions. The slider takes no
      // keyboard focus.
      var slider = new HSlider {
          MinValue = 0, MaxValue = 1, Step = 0.05, Value = loud,
          Position = new Vector2(Column(column), y + head),
          Size = new Vector2(half, H * 0.05f), FocusMode = FocusModeEnum.None,
          MouseDefaultCursorShape = CursorShape.PointingHand,
      };
      // The unfilled track is InkSoft with SunEdge alpha, while the filled part and its highlight
      // are Cobalt.
      slider.AddThemeStyleboxOverride("slider", Bar(Tiles.InkSoft with { A = SunEdge }, thick));
      slider.AddThemeStyleboxOverride("grabber_area", Bar(Tiles.Cobalt, thick));
      slider.AddThemeStyleboxOverride("grabber_area_highlight", Bar(Tiles.Cobalt, thick));
      // The same bead serves the normal and highlighted states, so the knob looks the same on
      // hover.
      slider.AddThemeIconOverride("grabber", bead);
      slider.AddThemeIconOverride("grabber_highlight", bead);
      slider.ValueChanged += value => set((float)value);
      AddChild(slider);
    }
    // The cursor moves past the label, the slider's height and a bar's gap.
    y += head + H * 0.05f + bar;               // the rule that closes their stack
    // Table music takes column 1 on the same row as the flourishes label in column 0. Both labels
    // are laid at this y.
    AddChild(Look.Text("table music", new Rect2(Column(1), y, half, body * 1.4f), body,
        Tiles.Cobalt, leading, VerticalAlignment.Top, Look.Bold));
    var tabSize = new Vector2(H * 0.1f, buttonSize.Y);
    // Three tune tabs are numbered 1 to 3. The current tab is drawn in the other style and gets no
    // handler, so pressing it does nothing.
    for (var i = 0; i < 3; ++i) {
      var tune = i + 1;
      var current = Session.TableTune == tune;
      var check = Tiles.PlaqueButton(Words.N(tune), tabSize, Mathf.RoundToInt(H * 0.03f), !current);
      // Translation is turned off so the numbers are not run through the translator.
      check.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
      // In right-to-left layouts the tabs run leftward from the column's right edge.
      check.Position = new Vector2(Words.Rtl ? Column(1) + half - tabSize.X - i * (tabSize.X + gap)
          : Column(1) + i * (tabSize.X + gap), y + head);
      if (!current) check.Pressed += () => Session.TableTune = tune;
      AddChild(check);
    }
    AddChild(Look.Text("flourishes", new Rect2(Column(0), y, half, body * 1.4f), body,
        Tiles.Cobalt, leading, VerticalAlignment.Top, Look.Bold));
    y += head;
    // Each pair holds the calm flag and its label. The button that matches the current
    // Session.FlourishesCalm is inert.
    var offers = new[] { (false, "in full"), (true, "calm") };
    for (var i = 0; i < offers.Length; ++i) {
      var (calm, word) = offers[i];
      var current = Session.FlourishesCalm == calm;
      var check = Tiles.PlaqueButton(word, buttonSize, Mathf.RoundToInt(H * 0.03f), !current);
      var x = Words.Rtl
          ? panel.End.X - pad - buttonSize.X - i * (buttonSize.X + gap)
          : panel.Position.X + pad + i * (buttonSize.X + gap);
      check.Position = new Vector2(x, y);
      if (!current) check.Pressed += () => Session.FlourishesCalm = calm;
      AddChild(check);
    }
    y += buttonSize.Y + bar;                          // the rule that closes their stack
    AddChild(Look.Text("support", new Rect2(panel.Position.X + pad, y,
        wide, body * 1.4f), body, Tiles.Cobalt, leading, VerticalAlignment.Top, Look.Bold));
    y += head;
    var supportSize = new Vector2(H * 0.34f, buttonSize.Y);
    var speak = Tiles.PlaqueButton("write to support", supportSize, Mathf.RoundToInt(H * 0.03f), true);
    speak.Position = new Vector2(Words.Rtl ? panel.End.X - pad - speak.Size.X : panel.Position.X + pad, y);
    speak.Pressed += ShowSupport;
    // The unread badge appears only for a signed-in player with a positive count.
    if (Session.SignedIn && Session.HelpUnread > 0)
      speak.AddChild(Badge(speak.Size, Session.HelpUnread, Tiles.Gold, Tiles.RankRed, Tiles.Cream));
    AddChild(speak);
    // Debug builds get an extra button to the flourish ground, placed on the side opposite the
    // support button.
    if (OS.IsDebugBuild()) {
      var trial = Tiles.PlaqueButton("زمین آزمایش جلوه\u200Cها", new Vector2(H * 0.34f, H * 0.065f),
          Mathf.RoundToInt(H * 0.03f), true);
      trial.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
      trial.Position = new Vector2(Words.Rtl ? panel.Position.X + pad : panel.End.X - pad - trial.Size.X, y);
      trial.Pressed += ShowFeel;
      AddChild(trial);
    }
    y += buttonSize.Y + bar;                          // the rule that closes their stack
    AddChild(Look.Text("privacy", new Rect2(panel.Position.X + pad, y,
        wide, body * 1.4f), body, Tiles.Cobalt, leading, VerticalAlignment.Top, Look.Bold));
    y += head;
    var pair = new Vector2(H * 0.34f, buttonSize.Y);
    var policy = Tiles.PlaqueButton("privacy policy", pair, Mathf.RoundToInt(H * 0.03f), true);
    policy.Position = new Vector2(Words.Rtl ? panel.End.X - pad - pair.X : panel.Position.X + pad, y);
    // The privacy address is handed to the system's own opener.
    policy.Pressed += () => OS.ShellOpen(PrivacyAt);
    AddChild(policy);
    // Only the label depends on sign-in. Both labels lead to EraseAtTheDoor.
    var erase = Tiles.PlaqueButton(Session.SignedIn
        ? "delete my account" : "forget this device", pair, Mathf.RoundToInt(H * 0.03f), false);
    // The erase button follows the policy button in reading order, one gap away.
    erase.Position = new Vector2(Words.Rtl ? policy.Position.X - gap - pair.X : policy.Position.X + pair.X + gap, y);
    erase.Pressed += EraseAtTheDoor;
    AddChild(erase);
    // The frame's height runs from the panel's top to the last row's bottom, plus the same high *
    // Edge margin used at the top.
    var bottom = y + buttonSize.Y;
    frame.Size = new Vector2(width, bottom + high * Edge - panel.Position.Y);
  }

  /// <summary>A slider's track: a rounded bar as thick as asked.</summary>
  private static StyleBoxFlat Bar(Color colour, float thick) {
    var style = new StyleBoxFlat { BgColor = colour };
    // Half the thickness as top and bottom content margins gives the track its height. A corner
    // radius equal to the thickness rounds its ends.
    style.ContentMarginTop = thick / 2;
    style.ContentMarginBottom = thick / 2;
    style.AntiAliasing = true;
    style.SetCornerRadiusAll(Mathf.RoundToInt(thick));
    return style;
  }

  /// <summary>A slider's knob: a gold bead ringed in cobalt, its edge softened by a pixel.</summary>
  private static ImageTexture Bead(int size) {
    var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
    var radius = size / 2f;
    for (var x = 0; x < size; ++x) {
      for (var y = 0; y < size; ++y) {
        // This is the distance from the pixel's centre to the image's centre.
        var reach = new Vector2(x + 0.5f - radius, y + 0.5f - radius).Length();
        // The inner 72% of the radius is gold and the outer ring is cobalt.
        var colour = reach <= radius * 0.72f ? Tiles.Gold : Tiles.Cobalt;
        // Alpha is the radius minus the distance, clamped to 0–1. Pixels are full inside, fade
        // over the last pixel and vanish outside. With size 36 (radius 18), a pixel at distance
        // 17.6 gets alpha 0.4.
        image.SetPixel(x, y, colour with { A = Mathf.Clamp(radius - reach, 0f, 1f) });
      }
    }
    return ImageTexture.CreateFromImage(image);
  }

  private void GoHome() {
    LetGo();
    MusicPlayer.Begin(MusicPlayer.Place.Door);
    Show(Panel.Doors);
  }

  /// <summary>The flourish ground takes the screen in the door's place; leaving it opens the door again.</summary>
  private void ShowFeel() {
    LetGo();
    // Listening is cancelled before this view is freed.
    _listening.Cancel();
    var tree = GetTree();
    var ground = new FlourishGround();
    ground.SetAnchorsPreset(LayoutPreset.FullRect);
    // The ground joins the root and becomes the current scene before this view is queued for
    // freeing, so a scene is always in place.
    tree.Root.AddChild(ground);
    tree.CurrentScene = ground;
    QueueFree();
  }

  /// <summary>Back one screen, for Escape and a phone's back button. True when the step was taken.</summary>
  private bool StepBack() {
    // A sheet handles its own back, so here the step is simply reported as taken.
    if (Covered) return true;
    // From the doors, Escape returns false and leaves the event unhandled.
    if (_panel == Panel.Doors) {
      // only a phone's back button closes the game, and only from the doors
      if (!GoBack.FromPhone) return false;
      GD.Print("back at the door: the game closes");
      GetTree().Quit();
      return true;
    }
    if (_panel == Panel.Erase) {
      // From the erase screen, a parting under way or a forgotten device goes to the doors.
      // Otherwise the player returns to the gear.
      if (_online?.PartingOn is not null || _online?.Forgotten == true) GoHome();
      else BackToTheGear();
      return true;
    }
    // Out of the room as its own door button goes: a kept table is closed and a join let go.
    if (_panel == Panel.Room) CloseHall();
    GoHome();
    return true;
  }

  public override void _UnhandledInput(InputEvent @event) {
    // The || short-circuits, so GoBack.Step runs only for cancel presses. The event is consumed
    // only when Step reports true.
    if (!@event.IsActionPressed("ui_cancel") || !GoBack.Step(phone: false)) return;
    GetViewport().SetInputAsHandled();
  }

  public override void _Notification(int what) {
    if (what == NotificationWMGoBackRequest) GoBack.Step(phone: true);
    if (what == NotificationApplicationPaused) LeaveForANewer();
    // Either resuming or regaining focus triggers both return checks.
    if (what == NotificationApplicationResumed || what == NotificationApplicationFocusIn) {
      BackFromTheMail();
      BackFromTheBrowser();
    }
  }

  /// <summary>Whether a sheet is up over the panel; these handle their own back.</summary>
  private bool Covered => _shop != null || _cups != null || _patoq != null
      || _ladder != null || _giftOpening != null || _myCards != null || _letter != null
      || _pass != null || _sash != null || _help != null || _mine != null || _looks != null;

  /// <summary>The gift on a tiled door: two rows of chests on a shelf, with the letter's spot
  /// over the first when there is a letter.</summary>
  private void TileGift(float from, float wide, float top, float high) {
    var tin = Tiles.Bazaar("tin");
    // The chest's aspect comes from the tin art, falling back to 1.05 when there is no tin art.
    var aspect = tin == null ? 1.05f : (float)tin.GetWidth() / tin.GetHeight();
    // Sizes are measured in thousandths of the width: wide 1000 gives a unit of 1.
    var unit = wide / 1000f;
    // The two rows share what is left after 261 units: high 600 at unit 1 gives chests 169.5 tall.
    var chestHigh = (high - 261f * unit) / 2f;
    var chest = new Vector2(chestHigh * aspect, chestHigh);
    var colGap = 36f * unit;
    // This left margin centres three chests and two gaps.
    var left = (wide - chest.X * 3f - colGap * 2f) / 2f;
    // The shelf is the lower row's top: 600 − 91 − 169.5 = 339.5 in the example above.
    var shelf = high - 91f * unit - chestHigh;
    var rowUp = chestHigh + 15f * unit;
    // When a letter is shown, TopFrom of 1 gives the first top-row slot over to the letter.
    var topFrom = LetterShown ? 1 : 0;
    Gift(new GiftSpot {
        Painted = true, Beside = true, WordsUnder = true, WordsHigh = 81f * unit, TwoRows = true,
        ColGap = colGap, RowUp = rowUp, TopFrom = topFrom, ShelfAt = shelf - 31f * unit,
        Lead = GiftSpot.LeadNow, Chest = chest, Caption = Mathf.RoundToInt(Tall * 0.027f),
        CaptionWide = wide * 0.8f, Origin = new Vector2(left, shelf),
        Position = new Vector2(from, top), Size = new Vector2(wide, high),
    });
    if (topFrom > 0) {
      // The letter spot covers the first top-row slot at 70% of a chest's width, inset 15% on each
      // side.
      AddChild(new LetterSpot {
          Position = new Vector2(from + left + chest.X * 0.15f, top + shelf - rowUp),
          Size = new Vector2(chest.X * 0.7f, chestHigh),
          Open = ShowTheLetter,
      });
    }
  }

  /// <summary>The gift on the pictured door: one row standing on the door's sill, shrunk to the
  /// room left before the windows.</summary>
  private void RoofGift(float windows) {
    // Without a picture the sill sits at fixed fractions of the screen.
    var sill = new Vector2(W * 0.59f, H * 0.72f);
    var picture = CardArt.Door();
    if (picture != null) {
      // The picture is scaled to cover the screen and centred, and the sill keeps its fractions of
      // the drawn picture. A 1000×500 picture on 1920×1080 gets scale 2.16 and is drawn 2160×1080
      // at offset (−120, 0), which puts the sill's x at 1154.4.
      var scale = Mathf.Max(W / picture.GetWidth(), H / picture.GetHeight());
      var drawn = picture.GetSize() * scale;
      sill = (Size - drawn) / 2f + new Vector2(0.59f, 0.72f) * drawn;
    }
    // The left edge centres a full-size chest on the sill.
    var left = sill.X - H * 0.095f / 2f;
    var room = windows - H * 0.03f - left;
    var lead = GiftSpot.LeadNow;
    var across = GiftSpot.AcrossOf(lead);
    // The shrink factor is the room over the full row's width, clamped to 0.6–1. A room that fits
    // 80% of the row gives 0.8.
    var chest = new Vector2(H * 0.095f, H * Edge) * Mathf.Clamp(room / (H * 0.095f * across), 0.6f, 1f);
    // The width is never below the room. At the 0.6 floor the row can run past the room.
    var wide = Mathf.Max(chest.X * across, room);
    Gift(new GiftSpot {
        Painted = false, Lead = lead, Chest = chest, Caption = 15, CaptionWide = wide,
        Position = new Vector2(left, sill.Y - chest.Y), Size = new Vector2(wide, chest.Y + 44f),
    });
  }

  /// <summary>Stands the gift in the room, wired to this door's openings. Nothing for an unknown player.</summary>
  private void Gift(GiftSpot spot) {
    // _gift is cleared first, so for an unknown player it stays null and the openings fall back to
    // a fixed start rectangle.
    _gift = null;
    if (!Session.Known) return;
    spot.Open = OpenTheGift;
    spot.OpenBadge = OpenTheBadgeChest;
    spot.OpenGiven = OpenTheGivenChest;
    // Busy mirrors the guards in the Open… handlers.
    spot.Busy = () => _giftAsked || _giftOpening != null;
    // The rebuild is deferred out of the spot's own call, and happens only while the doors are
    // shown and uncovered.
    spot.Stale = () => Callable.From(() => {
      if (_panel == Panel.Doors && !Covered) Show(Panel.Doors);
    }).CallDeferred();
    AddChild(spot);
    _gift = spot;
  }

  private void OpenTheGift() {
    // Nothing happens while a request or animation is pending, or when no free chest waits.
    if (_giftAsked || _giftOpening != null || Session.FreeChestsWaiting <= 0) return;
    _backToDoors = true;
    // If Connect fails, no request state is set.
    if (!Connect(false, false)) return;
    _giftTrouble = null;
    _giftAsked = true;
    // Clearing both badge and given makes GiftAsked take the free-chest path.
    _badgeAsked = null;
    _givenAsked = null;
    _giftWaited = 0;
    // The shop is asked only if it has not been heard yet. If it has, the next GiftAsked opens at
    // once.
    if (!_online.ShopHeard) _online.OpenShop();
  }

  private void OpenTheGivenChest() {
    // Only the first given chest in the list is opened per request.
    if (_giftAsked || _giftOpening != null || GiftSpot.Given is not { Count: >= 1 } given) return;
    _backToDoors = true;
    if (!Connect(false, false)) return;
    _giftTrouble = null;
    _giftAsked = true;
    _badgeAsked = null;
    _givenAsked = given[0];
    _giftWaited = 0;
    if (!_online.ShopHeard) _online.OpenShop();
  }

  private void OpenTheBadgeChest() {
    // Only the first asked badge chest is opened per request.
    if (_giftAsked || _giftOpening != null || GiftSpot.Asked is not { Count: >= 1 } asked) return;
    _backToDoors = true;
    if (!Connect(false, false)) return;
    _giftTrouble = null;
    _giftAsked = true;
    _badgeAsked = asked[0];
    _givenAsked = null;
    _giftWaited = 0;
    if (!_online.ShopHeard) _online.OpenShop();
  }

  /// <summary>Waits on the shop for the chest asked for; opens it once heard, or gives up on
  /// trouble, a hang-up or ten seconds of silence.</summary>
  private void GiftAsked(double delta) {
    if (!_giftAsked || _online == null) return;
    _giftWaited += delta;
    if (_online.ShopHeard) {
      _giftAsked = false;
      // Given chests come first, then badge chests, then a free chest. If no free chest is found,
      // nothing opens.
      if (_givenAsked is { } given)
        OpenGivenGift(_online, given);
      else if (_badgeAsked is { } badge)
        OpenBadgeGift(_online, badge);
      else if (Kiosk.Free(_online.Chests) is { } free)
        OpenGift(_online, free, false);
      _badgeAsked = null;
      _givenAsked = null;
      return;
    }
    // Waiting goes on while there is no trouble, no hang-up and less than ten seconds have passed.
    if (_online.ShopTrouble == null && !_online.HungUp && _giftWaited < 10) return;
    _giftAsked = false;
    _badgeAsked = null;
    _givenAsked = null;
    // Only a timeout sets its own trouble message here.
    if (_online.ShopTrouble == null && !_online.HungUp)
      _giftTrouble = "the house did not answer";
    SayTheDoorLine();
  }

  private void OpenGift(WiredTable wire, Boxed free, bool sample) {
    // Only one opening runs at a time on a wire.
    if (wire.Opening) return;
    // The purse is read before opening (0 when unset) and given to the animation as its starting
    // amount.
    var before = Session.Purse.GetValueOrDefault();
    if (sample)
      ShopView.SampleOpen(GetTree(), wire, free);
    else
      wire.OpenChest(free.Id);
    var arts = Kiosk.Arts(wire.Chests);
    var coming = GiftSpot.Coming;
    string art;
    // The art is the first coming art if there is one. Otherwise it is the art named for this
    // chest's id, else the first kiosk art.
    if (coming is { Count: >= 1 })
      art = coming[0];
    else
      art = arts.TryGetValue(free.Id, out var named) ? named.Item1 : Kiosk.Art[0];
    // The animation starts from the live spot's chest, or from a fixed rectangle near the lower
    // left.
    var from = _gift != null && IsInstanceValid(_gift)
        ? _gift.ChestRect
        : new Rect2(Safe + H * 0.03f, H * 0.715f, H * 0.09f, H * 0.085f);
    // free is passed as !sample, so only real free openings ask the shop again afterward.
    ShowOpening(wire, art, arts, before, from, !sample);
  }

  private void OpenBadgeGift(WiredTable wire, (string Badge, int Steps) asked, bool sample = false) {
    if (wire.Opening) return;
    var before = Session.Purse.GetValueOrDefault();
    if (sample) {
      // A sample fakes the server's reply after 1.1 seconds.
      GetTree().CreateTimer(1.1).Timeout += () => {
        var laid = Kiosk.Laid(wire.Chests);
        // Four or more steps take laid index 2, otherwise index 1, capped at the last index. With
        // two laid chests, 5 steps give index 1.
        var chest = laid[Math.Min(asked.Steps >= 4 ? 2 : 1, laid.Length - 1)];
        // The prize is the midpoint of the chest's range by integer division: 100 to 301 gives
        // 200.
        var won = (chest.Least + chest.Most) / 2;
        Session.Purse = before + won;
        // The line is overheard as though the server had sent it.
        wire.Overhear(Net.HonourLines.Chest(chest.Id, won, new[] { "hokm.throw.tea" }));
      };
    } else {
      wire.OpenBadgeChest(asked.Badge, asked.Steps);
    }
    var from = _gift != null && IsInstanceValid(_gift)
        ? _gift.BadgeRect
        : new Rect2(Safe + H * 0.03f, H * 0.715f, H * 0.09f, H * 0.085f);
    ShowOpening(wire, GiftSpot.BadgeChestArt(asked.Steps), Kiosk.Arts(wire.Chests), before, from, false);
  }

  private void OpenGivenGift(WiredTable wire, (long From, string Art) given, bool sample = false) {
    if (wire.Opening) return;
    var before = Session.Purse.GetValueOrDefault();
    if (sample) {
      GetTree().CreateTimer(1.1).Timeout += () => {
        var laid = Kiosk.Laid(wire.Chests);
        // An art not in Kiosk.Art gives −1, which is clamped to the first laid chest.
        var chest = laid[Math.Clamp(Array.IndexOf(Kiosk.Art, given.Art), 0, laid.Length - 1)];
        var won = (chest.Least + chest.Most) / 2;
        Session.Purse = before + won;
        wire.Overhear(Net.Lines.Gifted(given.From, chest.Id, won, new[] { "hokm.throw.tea" }));
      };
    } else {
      wire.OpenGivenChest(given.From);
    }
    var from = _gift != null && IsInstanceValid(_gift)
        ? _gift.GivenRect
        : new Rect2(Safe + H * 0.03f, H * 0.715f, H * 0.09f, H * 0.085f);
    ShowOpening(wire, given.Art, Kiosk.Arts(wire.Chests), before, from, false);
  }

  /// <summary>Plays a chest coming off, from where the gift stood to the purse.</summary>
  private void ShowOpening(WiredTable wire, string art, Dictionary<string, (string, string)> arts,
      long before, Rect2 from, bool free) {
    // The animation covers the whole view.
    _giftOpening = new ChestOpening(wire, art, arts, before, _purseRect, from) { Size = Size };
    _giftOpening.Done += () => {
      _giftOpening = null;
      // Afterward, a free opening re-asks the shop, but only if its wire is still the live
      // connection. Sample wires are not.
      if (free && wire == _online) _online.OpenShop();
      if (_panel == Panel.Doors && !Covered) Show(Panel.Doors);
      // AfterAChest runs only when the last spill carried goods.
      if (wire.LastSpill is { Goods: { Count: > 0 } }) AfterAChest();
    };
    AddChild(_giftOpening);
  }

  private void GiftHungUp() {
    _giftAsked = false;
    _badgeAsked = null;
    _givenAsked = null;
    // An opening that has already been answered is left to finish. Only an unanswered one is
    // removed.
    if (_giftOpening == null || _giftOpening.Answered) return;
    _giftOpening.QueueFree();
    _giftOpening = null;
  }

  /// <summary>Plays a sample chest when the command line asks for one, once per run.</summary>
  private void GiftFromTheCommandLine() {
    var badge = Launch.Said.Contains("--badge-chest");
    var given = Launch.Said.Contains("--given-chest");
    // This returns unless at least one chest flag was given. _giftShown limits the sample to one
    // per run.
    if (_giftShown || !(badge | given) && !Launch.Said.Contains("--free-chest")) return;
    _giftShown = true;
    // After 0.6 seconds, the given chest takes precedence, then the badge chest, then the free
    // chest. A flag whose list is empty falls through to the next.
    GetTree().CreateTimer(0.6).Timeout += () => {
      var wire = ShopView.SampleWire();
      if (given && GiftSpot.Given is { Count: >= 1 } gifts) {
        OpenGivenGift(wire, gifts[0], true);
        return;
      }
      if (badge && GiftSpot.Asked is { Count: >= 1 } asks) {
        OpenBadgeGift(wire, asks[0], true);
        return;
      }
      if (Kiosk.Free(wire.Chests) is { } free) OpenGift(wire, free, true);
    };
  }
}
