using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

/// A page of the game is a sheet on a felt table. The table is the same in
/// every room; the sheet is where the page is. The sheet keeps the 16:9 the art
/// was drawn in and sits inside the screen. The room sets its content in
/// `Sheet` and can use everything on it; the live news tape is the one thing
/// that comes to the whole screen and takes the strip the sheet gives up.
public static class Kit
{
    static bool _scrollbarsDressed;

    /// The ivory of the sheet and of a note lying on it.
    public static Color Paper => Night.Pick(new Color("f5e8c9"), new Color("18213f"));
    /// Its hand-drawn edge.
    public static Color Edge => Night.Pick(new Color("b0935e"), new Color("9a7f4c"));
    /// The punchboard a suit button stands on.
    public static Color CardPaper => Night.Pick(new Color("fbf4e2"), new Color("212c50"));
    /// The tab of a page that has been opened — it lifts towards the sheet.
    public static Color TabPaper => Night.Pick(new Color("fdfbf5"), new Color("2a3762"));
    /// The navy of a bar's filled part.
    public static Color Navy => Night.Pick(EnamelNavy, new Color("34509c"));
    /// The ink written on paper.
    public static Color PaperInk => Night.Pick(EnamelNavy, new Color("eee2c3"));
    /// The red of what you press when you mean it.
    public static Color Crimson => Night.Pick(EnamelCrimson, new Color("e46a5e"));
    /// The enamel of the enamelled buttons — the stem-button's navy, the signal red of
    /// its danger.
    public static readonly Color EnamelNavy = new("16234f");
    public static readonly Color EnamelCrimson = new("a8151c");
    /// What sits on the navy enamel — the cream lettering.
    public static readonly Color OnNavy = new("f6ecd4");
    /// The edge a headline is outlined with.
    public static readonly Color TitleEdge = new("1e1712");
    /// Brightened on point. One number for every enamelled button in the kit, by
    /// day and by night alike.
    public static readonly Color Hover = new(1.15f, 1.15f, 1.15f, 1f);
    /// The sheet's own width over its height — 16:9.
    const float Squarest = 16f / 9f;

    /// A page that fills the screen passes this of itself: the live news tape
    /// comes to the whole screen above it. Set once, where a room is built.
    const string TakesTheWhole = "kit_whole";
    /// The metres a page has dropped its `Sheet` for the scrolling news.
    const string Dropped = "kit_drop";
    /// The metres a raised control has been lifted by for its parent's drop.
    const string Lifted = "kit_lift";
    /// Every page that has asked for the whole screen, in order down the screen.
    /// A page leaves it when it leaves the tree or is unseated.
    static readonly List<Control> Wholes = [];

    /// A button's face: an enamel plate for what you press, paper for a door, red
    /// for what you press when you mean it, paper in faded ink for what is
    /// already so or not on now.
    public enum Kind { Main, Plain, Danger, Quiet }

    /// The red of a wax seal.
    public static readonly Color WaxBurst = new("9b1c1f");

    /// The orange dot of something new, unread.
    public static readonly Color Flame = new("e8642a");

    /// The scrollbars of the whole game, dressed once in the sheet's edge colour.
    public static void DressScrollbars()
    {
        StyleBoxFlat Bar(Color colour, int thick)
        {
            var bar = new StyleBoxFlat { BgColor = colour, AntiAliasing = true };
            bar.SetCornerRadiusAll(8);
            // The margins on every side give the bar its thickness, here 3 on each side.
            bar.ContentMarginLeft = bar.ContentMarginRight = bar.ContentMarginTop = bar.ContentMarginBottom = thick;
            return bar;
        }

        // The guard is set before the theme is touched. The colours come from whichever of day or
        // night is on at the first call, and later calls change nothing.
        if (_scrollbarsDressed) return;
        _scrollbarsDressed = true;

        // The default theme is styled, so every scrollbar that has no theme of its own takes these
        // boxes.
        Theme theme = ThemeDB.GetDefaultTheme();
        foreach (var type in new[] { "VScrollBar", "HScrollBar" })
        {
            theme.SetStylebox("scroll", type, Bar(Edge with { A = 0.2f }, 3));
            theme.SetStylebox("scroll_focus", type, Bar(Edge with { A = 0.2f }, 3));
            theme.SetStylebox("grabber", type, Bar(Edge, 3));
            theme.SetStylebox("grabber_highlight", type, Bar(Edge.Darkened(0.15f), 3));
            theme.SetStylebox("grabber_pressed", type, Bar(Edge.Darkened(0.3f), 3));
        }
    }

    /// The size of the way out.
    public static Vector2 BackSize(float h) => new(h * 0.24f, h * 0.078f);

    /// Where the way out sits: the top left corner, inside the safe margin.
    public static Vector2 BackAt(float h, float safe) => new(safe + h * 0.03f, h * 0.03f);

    /// The button to press and the way out — the texture is sliced into corners,
    /// edges and a middle that stretches to fill the button.
    public static Button Button(string english, Vector2 size, int fontSize, Kind kind = Kind.Main)
    {
        Texture2D face = Tiles.Kit(kind == Kind.Main ? "button-main" : "button-plain");
        if (face == null)
        {
            // Without the kit's picture there is still a button.
            Button plaque = Tiles.PlaqueButton(english, size, fontSize, forward: kind != Kind.Main);
            // The fallback plaque is given the red ink for a danger button. On the kit's face the
            // ink is set further down.
            if (kind == Kind.Danger) Ink(plaque, Tiles.RankRed);
            else if (kind == Kind.Quiet) Ink(plaque, PaperInk with { A = 0.55f });
            return plaque;
        }

        var button = new Button
        {
            Text = english,
            Size = size,
            CustomMinimumSize = size,
            FocusMode = Control.FocusModeEnum.None,
        };
        var styled = new KitBox { Texture = face, Tint = Night.Painted };
        // The press sinks the plaque by 3.5% of its height but never less than 2. A 95-high button
        // sinks round(3.3) = 3.
        float sunk = Mathf.Max(2f, Mathf.Round(size.Y * 0.035f));
        var pushed = new KitBox
        {
            Texture = Tiles.Kit(kind == Kind.Main ? "button-main-down" : "button-plain-down") ?? face,
            Sink = sunk,
            Tint = new Color(0.9f, 0.9f, 0.9f, 1f) * Night.Painted,
        };
        pushed.ContentMarginTop = sunk * 2f; // keeps its text where the resting one's is
        foreach (var state in new[] { "normal", "hover", "disabled" })
            button.AddThemeStyleboxOverride(state, styled);
        button.AddThemeStyleboxOverride("pressed", pushed);
        // Without this the focus ring comes back around the rounded texture.
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        button.AddThemeFontOverride("font", Look.Bold);
        button.AddThemeFontSizeOverride("font_size", fontSize);
        Ink(button, kind switch
        {
            Kind.Main => OnNavy,
            Kind.Danger => Crimson,
            Kind.Quiet => PaperInk with { A = 0.55f },
            _ => PaperInk,
        });
        // Disabled words keep the ink's colour at 45% opacity. A danger button fades to the plain
        // ink, not to red.
        button.AddThemeColorOverride("font_disabled_color", new Color(kind == Kind.Main ? OnNavy : PaperInk, 0.45f));
        // Brightened on point.
        button.MouseEntered += () => button.Modulate = Hover;
        button.MouseExited += () => button.Modulate = Colors.White;
        return button;
    }

    /// The colour writing on enamel is cut in.
    static void Ink(Button button, Color colour)
    {
        // The disabled colour is not set here. Callers that want it set it themselves.
        foreach (var state in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
            button.AddThemeColorOverride(state, colour);
    }

    /// The height of a button, as a share of the screen's height.
    public static float Tall(float h) => h * 0.088f;

    /// A button as wide as its words, and never narrower than `least`.
    public static Button Fitting(string english, float h, float least, Kind kind)
    {
        int size = Mathf.RoundToInt(h * 0.032f);
        // The width is the translated words at the font size, plus 0.17 of the height shared
        // between the two sides.
        float wide = Look.Bold.GetStringSize(Words.T(english), HorizontalAlignment.Left, -1f, size).X + h * 0.17f;
        return Button(english, new Vector2(Mathf.Max(least, wide), Tall(h)), size, kind);
    }

    /// The way out: a plain plaque with an arrow drawn on it, and what it leads
    /// back to written beside the arrow.
    public static Button Back(float h, float safe, Action pressed, string english = "the door",
        Func<string, Texture2D> enamel = null, Color? ink = null)
    {
        Vector2 extent = BackSize(h);
        // Room for the words is the plaque's width less the arrow's 0.55 of its height and a
        // further 1.1 of it. At h = 1080 the plaque is 259.2x84.24, which leaves about 120 for the
        // words.
        int fontSize = Look.Fits(Look.Bold, Words.T(english), Mathf.RoundToInt(h * 0.03f), extent.X - extent.Y * 0.55f - extent.Y * 1.1f);
        Button button = Raised(Button(english, extent, fontSize, Kind.Plain));
        button.Position = BackAt(h, safe);
        button.Pressed += pressed;
        if (ink is Color black)
        {
            Ink(button, black);
            button.AddThemeColorOverride("font_disabled_color", black with { A = 0.45f });
        }
        // The words move right, leaving the left of the plaque to the arrow.
        float sunk = extent.Y * 0.55f;
        // If Button fell back to the plaque, its boxes are not KitBox and the words keep their
        // place.
        var styled = button.GetThemeStylebox("normal") as KitBox;
        if (styled != null)
        {
            // The box is copied, so moving the words changes only this button's box.
            var resting = styled.Copy();
            resting.ContentMarginLeft = sunk;
            Texture2D plaque = enamel?.Invoke("button-plain");
            // A picture passed in through enamel replaces the kit's face and drops the night tint.
            if (plaque != null) { resting.Texture = plaque; resting.Tint = Colors.White; }
            foreach (var state in new[] { "normal", "hover", "disabled" })
                button.AddThemeStyleboxOverride(state, resting);

            if (button.GetThemeStylebox("pressed") is KitBox pushed)
            {
                var sunken = pushed.Copy();
                sunken.ContentMarginLeft = sunk;
                Texture2D plaque2 = enamel?.Invoke("button-plain-down");
                if (plaque2 != null) { sunken.Texture = plaque2; sunken.Tint = new Color(0.9f, 0.9f, 0.9f, 1f); }
                button.AddThemeStyleboxOverride("pressed", sunken);
            }
        }
        // The arrow follows the plaque down while it is pressed.
        float drop = button.GetThemeStylebox("pressed") is KitBox d ? d.Sink : 0f;
        Drawn arrow = null;
        // The handlers are made before the arrow exists and capture the variable, so the guard
        // covers any press made before it is assigned.
        button.ButtonDown += () => { if (arrow != null) arrow.Position = new Vector2(0f, drop); };
        button.ButtonUp += () => { if (arrow != null) arrow.Position = Vector2.Zero; };
        void Draw(CanvasItem on, Vector2 s)
        {
            float middle = s.Y * 0.5f;
            // The arrow points left. Its tip is 0.42 of the height in from the left edge and its
            // tail is 0.36 of the height further on. The line starts slightly inside the head so
            // its square end stays hidden.
            float tip = s.Y * 0.42f;
            float tail = tip + s.Y * 0.36f;
            float line = Mathf.Max(2f, s.Y * 0.075f);
            float head = s.Y * 0.16f;
            Color colour = ink ?? PaperInk;
            on.DrawLine(new Vector2(tip + line * 0.4f, middle), new Vector2(tail, middle), colour, line, true);
            on.DrawColoredPolygon(
                [new Vector2(tip, middle), new Vector2(tip + head * 1.3f, middle - head), new Vector2(tip + head * 1.3f, middle + head)],
                colour);
        }
        arrow = new Drawn { Size = extent, MouseFilter = Control.MouseFilterEnum.Ignore, Paint = Draw };
        button.AddChild(arrow);
        return button;
    }

    /// A round enamel button, with a picture drawn over its face.
    public static Button Round(float diameter, bool main, Action<CanvasItem, Vector2> picture = null)
    {
        Texture2D face = Tiles.Kit(main ? "round-main" : "round-plain");
        var button = new Button
        {
            Size = new Vector2(diameter, diameter),
            CustomMinimumSize = new Vector2(diameter, diameter),
            FocusMode = Control.FocusModeEnum.None,
        };
        // Every state is empty, so the drawn child is the whole face, and pressing gives no
        // visible change beyond the hover tint.
        foreach (var state in new[] { "normal", "hover", "pressed", "disabled", "focus" })
            button.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        button.AddChild(new Drawn
        {
            Size = button.Size,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Paint = (on, s) =>
            {
                if (face != null)
                    on.DrawTextureRect(face, new Rect2(Vector2.Zero, s), false, Night.Painted);
                else
                    on.DrawCircle(s / 2f, s.X / 2f, main ? EnamelNavy : Tiles.Cream);
                picture?.Invoke(on, s);
            },
        });
        // Brightened on point.
        button.MouseEntered += () => button.Modulate = Hover;
        button.MouseExited += () => button.Modulate = Colors.White;
        return button;
    }

    /// A small round act at the end of a row: a cross in a ring, its words on hover.
    public static Button MadeAct(Rect2 row, float h, string english)
    {
        float side = Mathf.Min(row.Size.Y * 0.8f, h * 0.05f);
        var button = new Button
        {
            Flat = true,
            Size = new Vector2(side, side),
            Position = new Vector2(row.End.X - side - h * 0.01f, row.Position.Y + (row.Size.Y - side) / 2f),
            TooltipText = english,
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
        };
        button.AddChild(new Drawn
        {
            Size = button.Size,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Paint = (on, s) =>
            {
                float r = s.X / 2f, line = Mathf.Max(1.5f, s.X * 0.08f);
                on.DrawArc(s / 2f, r - line, 0, Mathf.Tau, 32, PaperInk with { A = 0.6f }, line, true);
                float arm = r * 0.36f;
                on.DrawLine(s / 2f - new Vector2(arm, arm), s / 2f + new Vector2(arm, arm), Crimson, line, true);
                on.DrawLine(s / 2f + new Vector2(-arm, arm), s / 2f + new Vector2(arm, -arm), Crimson, line, true);
            },
        });
        button.MouseEntered += () => button.Modulate = Hover;
        button.MouseExited += () => button.Modulate = Colors.White;
        return button;
    }

    /// The tip of one blade of a fan of <paramref name="blades"/> standing on <paramref name="root"/>:
    /// the fan spreads <paramref name="spread"/> across, reaches <paramref name="reach"/> up and stands
    /// <paramref name="lift"/> off its root; blade 0 is the leftmost.
    public static Vector2 Fan(Vector2 root, float reach, float spread, float lift, int blade, int blades) =>
        new(root.X - spread / 2f + spread * (blade + 0.5f) / Mathf.Max(1, blades), root.Y - lift - reach);

    /// The page's one name: where it is, set beside the way out.
    public static Label Title(string english, float h, float safe, float room = -1f)
    {
        int size = Mathf.RoundToInt(h * 0.05f);
        Font face = Look.Title(size);
        string text = Words.T(english);
        if (Words.Capitals && text.Length > 0) text = Words.Capital(text);
        // The title starts 0.04 of the height past the way out. At h = 1080 with no safe margin
        // that is 32.4 + 259.2 + 43.2 = 334.8.
        float from = BackAt(h, safe).X + BackSize(h).X + h * 0.04f;
        float wide = face.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X + h * 0.02f;
        // A positive room caps the width, and the font is then fitted to it. Room zero or below
        // means no cap.
        if (room > 0f) wide = Mathf.Min(wide, room);
        // The label is 1.3 times the font size tall and is centred on the way-out plaque's height,
        // so the two line up.
        float top = BackAt(h, safe).Y + (BackSize(h).Y - size * 1.3f) / 2f;
        var label = Raised(Look.Text(text, new Rect2(from, top, wide, size * 1.3f), size, PatoqView.Paper,
            HorizontalAlignment.Left, VerticalAlignment.Top, face));
        // The text has already been through Words.T, and this stops the label translating it a
        // second time.
        label.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        if (room > 0f) Look.Fit(label, face, size, room);
        // The wordmark's own edge.
        label.AddThemeColorOverride("font_outline_color", TitleEdge);
        // The outline grows with the font at a twelfth of its size, and is never below 3.
        label.AddThemeConstantOverride("outline_size", Mathf.Max(3, size / 12));
        return label;
    }

    /// The ground of a page, laid over the whole screen whatever the control's size.
    public static Control Ground(Vector2 size, string page) =>
        new Drawn
        {
            Size = size,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Paint = (on, s) => DrawGround(on, s, page),
        };

    public static void DrawGround(CanvasItem on, Vector2 s, string page)
    {
        Rect2 whole = Whole(on, s);
        // The transform is reset afterwards, so later drawing on the same canvas item is not
        // shifted.
        on.DrawSetTransform(whole.Position, 0f);
        PaintGround(on, whole.Size, page);
        on.DrawSetTransform(Vector2.Zero, 0f);
    }

    /// The page's own picture, covering the screen; the felt where there is none.
    static void PaintGround(CanvasItem on, Vector2 s, string page)
    {
        Texture2D picture = Tiles.PageGround(page);
        if (picture == null)
        {
            PatoqView.DrawFelt(on, s);
            return;
        }

        // The picture is scaled to cover the screen, not fit inside it. A 1024x1024 picture on
        // 1920x1080 takes max(1.875, 1.05) = 1.875 and is drawn at 1920x1920, starting 420 above
        // the top.
        float scale = Mathf.Max(s.X / picture.GetWidth(), s.Y / picture.GetHeight());
        Vector2 drawn = new Vector2(picture.GetWidth(), picture.GetHeight()) * scale;
        on.DrawTextureRect(picture, new Rect2((s - drawn) / 2f, drawn), false);
        Night.DrawVeil(on, s, false);
    }

    /// ── The page, room by room ────────────────────────────────────────────

    /// The sheet: the whole width of the screen, and as tall as the ratio allows,
    /// centred top to bottom.
    public static Rect2 Page(Vector2 screen)
    {
        // The sheet is the full width and at most 16:9 tall. On 1920x1200 it is 1080 high and
        // starts at y = 60. On a screen wider than 16:9 it takes the full height and keeps the
        // full width.
        float high = Mathf.Min(screen.Y, screen.X / Squarest);
        return new Rect2(0f, (screen.Y - high) / 2f, screen.X, high);
    }

    /// And the sheet's height, the unit a room measures by.
    public static float Unit(Vector2 size) => Mathf.Min(size.Y, size.X / Squarest);

    /// A room calls this once, before its controls are made, for a page that
    /// fills the screen rather than sitting on the sheet.
    public static void Seat(Control page, bool whole = false)
    {
        // The mark is set before anything is measured, so a later call with whole false, as NewsIs
        // makes, still takes the whole-screen path below.
        if (whole) page.SetMeta(TakesTheWhole, true);
        Vector2 screen = page.GetParentAreaSize();
        if (!page.HasMeta(TakesTheWhole))
        {
            Rect2 sheet = Page(screen);
            page.Position = sheet.Position;
            page.Size = sheet.Size;
            return;
        }
        // A page is listed once however often it is seated, and it leaves the list when it leaves
        // the tree.
        if (!Wholes.Contains(page))
        {
            Wholes.Add(page);
            page.TreeExited += () => Wholes.Remove(page);
        }
        // A page inside one that has already dropped for the news takes the same
        // drop and fills its parent, so the drop is not taken twice.
        if (page.GetParent() is Control by && by.HasMeta(Dropped))
        {
            page.SetMeta(Dropped, by.GetMeta(Dropped));
            Lift(page, by.GetMeta(Dropped).AsSingle());
            page.Position = Vector2.Zero;
            page.Size = screen;
            return;
        }
        // A page that asks for the whole screen gives the news tape a band of its
        // own to scroll into, and lays its cards out between the tape and the bottom
        // of the screen.
        float drop = NewsDrop(screen);
        page.SetMeta(Dropped, drop);
        Lift(page, drop);
        page.Position = new Vector2(0f, drop);
        page.Size = new Vector2(screen.X, screen.Y - drop);
    }

    /// Raised controls already on the page follow its new drop.
    static void Lift(Control page, float drop)
    {
        foreach (var child in page.GetChildren())
            if (child is Control head && head.HasMeta(Lifted))
            {
                head.Position += new Vector2(0f, head.GetMeta(Lifted).AsSingle() - drop);
                head.SetMeta(Lifted, drop);
            }
    }

    /// Forgets what `Seat` marked on a page.
    public static void Unseat(Control page)
    {
        // Removing the marks means the next Seat places the page on the sheet again, unless whole
        // is passed.
        Wholes.Remove(page);
        if (page.HasMeta(Dropped)) page.RemoveMeta(Dropped);
        if (page.HasMeta(TakesTheWhole)) page.RemoveMeta(TakesTheWhole);
    }

    /// Whether the news tape has a strip of its own above the cards.
    public static bool NewsUnder(Vector2 screen)
    {
        // No room above the sheet, no strip.
        if (screen.Y <= Unit(screen) + 1f) return false;
        // A visible page that takes the whole screen carries it.
        return Wholes.Any(page => GodotObject.IsInstanceValid(page) && page.IsInsideTree() && page.IsVisibleInTree());
    }

    /// The foot of the strip at the top of the sheet.
    public static float NewsTop(Vector2 screen) => Unit(screen) * 0.115f;

    /// The tape's own height, and the pages that carry it when it changes.
    public static float NewsTall { get; private set; }
    public static void NewsIs(float tall)
    {
        // Tiny changes to the height are ignored, so a steady tape does not lay every page out
        // again each frame.
        if (Mathf.IsEqualApprox(tall, NewsTall)) return;
        NewsTall = tall;

        // Every whole-screen page is laid out again, outer pages first, so a page inside one that
        // has dropped takes its parent's new drop.
        Wholes.Sort((a, b) => Depth(a).CompareTo(Depth(b)));
        static int Depth(Control page) =>
            GodotObject.IsInstanceValid(page) && page.IsInsideTree() ? page.GetPath().GetNameCount() : 0;
        foreach (var page in Wholes.ToArray())
        {
            if (!GodotObject.IsInstanceValid(page) || !page.IsInsideTree()) continue;
            // whole: false is enough here, since TakesTheWhole is already on every page in the
            // list.
            Seat(page, whole: false);
        }
    }

    /// How far a whole-screen page drops for the news tape — the tape and a little
    /// more, but never more than the room left beside the sheet.
    static float NewsDrop(Vector2 room)
    {
        // No tape, or no height reported for it yet, means no drop.
        if (NewsTall <= 0f) return 0f;
        // On a 1920x1200 screen Unit is min(1200, 1080) = 1080, which leaves 120 beside the sheet.
        // A 60 tape asks for 60 + 75.6 = 135.6 and is held to 120. On a screen already 16:9 the
        // room is 0, so the drop is always 0.
        return Mathf.Min(room.Y - Unit(room), NewsTall + Unit(room) * 0.07f);
    }

    /// A control placed by the screen's top stays there when its parent has
    /// dropped for the news: on entering the tree it is lifted by the drop.
    static T Raised<T>(T head) where T : Control
    {
        head.TreeEntered += () =>
        {
            // The lift is applied each time the control enters the tree, using the drop its parent
            // carries at that moment. A parent without a drop leaves it where it is.
            if (head.GetParent() is Control by && by.HasMeta(Dropped))
            {
                head.Position -= new Vector2(0f, by.GetMeta(Dropped).AsSingle());
                head.SetMeta(Lifted, by.GetMeta(Dropped));
            }
        };
        return head;
    }

    /// Where the whole screen is, as seen from a control drawing on it.
    public static Rect2 Whole(CanvasItem on, Vector2 s)
    {
        // A control outside the tree has no place on the screen, so it draws into its own size
        // instead.
        if (on is not Control host || !host.IsInsideTree())
            return new Rect2(Vector2.Zero, s);

        // The origin moves back by the host's global position, so drawing from there covers the
        // viewport whatever the host's own size and place.
        return new Rect2(-host.GlobalPosition, host.GetViewportRect().Size);
    }

    /// A button drawn straight onto a canvas, with what it says in it.
    public static void DrawButton(CanvasItem on, Rect2 rect, Kind kind, string english, int fontSize)
    {
        Texture2D face = Tiles.Kit(kind == Kind.Main ? "button-main" : "button-plain");
        if (face != null)
            new KitBox { Texture = face, Tint = Night.Painted }.Draw(on.GetCanvasItem(), rect);
        else
        {
            var styled = new StyleBoxFlat { BgColor = kind == Kind.Main ? EnamelNavy : Tiles.Cream, AntiAliasing = true };
            // The fallback corner radius is half the height, which gives rounded ends.
            styled.SetCornerRadiusAll(Mathf.RoundToInt(rect.Size.Y / 2f));
            on.DrawStyleBox(styled, rect);
        }

        Color ink = kind switch
        {
            Kind.Main => OnNavy,
            Kind.Danger => Crimson,
            _ => PaperInk,
        };
        PatoqView.Write(on, Look.Bold, Words.T(english), fontSize, ink,
            rect.Position.X, rect.Size.X, rect.GetCenter().Y + fontSize * 0.36f, HorizontalAlignment.Center, false);
    }

    /// The purse in the top right corner: the coins on a plain plaque, and a round
    /// button with a plus beside it. Both open the same thing.
    public static Control Purse(float h, float w, float safe, long? coins, Action open, bool plus = true)
    {
        float tall = h * 0.078f;
        // The purse is right-aligned against the safe margin. Its width is the plaque plus, when
        // plus is set, the round button and a gap of 0.01 of the height.
        float wide = PurseWide(h, coins);
        float round = tall * 0.92f;
        Control purse = Raised(new Control
        {
            Size = new Vector2(wide + (plus ? round + h * 0.01f : 0f), tall),
            MouseFilter = Control.MouseFilterEnum.Pass,
        });
        purse.Position = new Vector2(w - safe - h * 0.03f - purse.Size.X, h * 0.03f);

        // The label stays empty so that the coin and number drawn by the child are the only
        // writing on it.
        Button plate = Button(string.Empty, new Vector2(wide, tall), Mathf.RoundToInt(tall * 0.42f), Kind.Plain);
        plate.Pressed += open;
        plate.AddChild(new Drawn
        {
            Size = plate.Size,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Paint = (on, s) => DrawPurseWords(on, s, coins),
        });
        purse.AddChild(plate);
        if (!plus) return purse;

        Button more = Round(round, true, (on, s) =>
        {
            Vector2 centre = s / 2f;
            float arm = s.X * 0.2f;
            float line = Mathf.Max(2f, s.X * 0.08f);
            on.DrawLine(centre - new Vector2(arm, 0f), centre + new Vector2(arm, 0f), OnNavy, line, true);
            on.DrawLine(centre - new Vector2(0f, arm), centre + new Vector2(0f, arm), OnNavy, line, true);
        });
        // The round button sits a 0.01-height gap past the plaque and is centred on its height,
        // since it is 0.92 as tall.
        more.Position = new Vector2(wide + h * 0.01f, (tall - round) / 2f);
        more.Pressed += open;
        purse.AddChild(more);
        return purse;
    }

    /// The width of the purse's plaque: its margins, the coin and the number.
    public static float PurseWide(float h, long? coins)
    {
        float tall = h * 0.078f;
        // A null coin count gives empty words, so the plaque is just the coin and its margins.
        string text = coins is long count ? Words.PurseShort(count) : string.Empty;
        float words = Look.Bold.GetStringSize(text, HorizontalAlignment.Left, -1f, Mathf.RoundToInt(tall * 0.42f)).X;
        // This sum must match DrawPurseWords: a 0.5 margin, a 0.56 coin, a 0.18 gap, the words,
        // then a 0.55 margin, each a share of the plaque's height. With a height of 84 and words
        // of 100 it comes to 42 + 47 + 15.1 + 100 + 46.2, about 250.
        return tall * 0.5f + tall * 0.56f + tall * 0.18f + words + tall * 0.55f;
    }

    /// Where the purse's plaque is on the screen.
    public static Rect2 PurseRect(float h, float w, float safe, long? coins, bool plus)
    {
        float tall = h * 0.078f;
        float wide = PurseWide(h, coins);
        // These numbers repeat Purse's layout: the round button is 0.92 of the height with a
        // 0.01-height gap. Change one and the other must follow, or the rect misses the drawn
        // plaque.
        float whole = wide + (plus ? tall * 0.92f + h * 0.01f : 0f);
        return new Rect2(w - safe - h * 0.03f - whole, h * 0.03f, wide, tall);
    }

    /// The coin and the number on the purse's plaque.
    public static void DrawPurseWords(CanvasItem on, Vector2 s, long? coins)
    {
        int size = Mathf.RoundToInt(s.Y * 0.42f);
        float coin = s.Y * 0.56f;
        string text = coins is long count ? Words.PurseShort(count) : string.Empty;
        float left = s.Y * 0.5f;
        var centre = new Vector2(left + coin / 2f, s.Y / 2f);
        // The kit's coin is used where it draws. Otherwise Look draws one in the ink.
        if (!Tiles.DrawCoin(on, centre, coin, 1f))
            Look.DrawCoin(on, centre, coin, PaperInk);
        // The baseline sits 0.36 of the font size below the middle, which roughly centres the
        // figures on the coin.
        on.DrawString(Look.Bold, new Vector2(left + coin + s.Y * 0.18f, s.Y / 2f + size * 0.36f), text,
            HorizontalAlignment.Left, -1f, size, PaperInk);
    }

    /// The purse drawn straight onto a canvas.
    public static void DrawPurse(CanvasItem on, Vector2 s, long? coins)
    {
        Texture2D face = Tiles.Kit("button-plain");
        if (face != null)
            new KitBox { Texture = face, Tint = Night.Painted }.Draw(on.GetCanvasItem(), new Rect2(Vector2.Zero, s));
        DrawPurseWords(on, s, coins);
    }

    /// The felt table as a control.
    public static Control Felt(Vector2 size) =>
        new Drawn
        {
            Size = size,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Paint = (on, s) => PatoqView.DrawFelt(on, s),
        };

    /// The sheet as a control, at `where`; it stops the mouse.
    public static Control Sheet(Rect2 where, float h) =>
        new Drawn
        {
            Position = where.Position,
            Size = where.Size,
            MouseFilter = Control.MouseFilterEnum.Stop,
            Paint = (on, s) => DrawPanel(on, new Rect2(Vector2.Zero, s), h, 0.11f),
        };

    /// The sheet of paper, with its edge and shadow and a sun in each corner.
    public static void DrawPanel(CanvasItem on, Rect2 rect, float h, float corners = 0.11f)
    {
        var panel = new StyleBoxFlat
        {
            BgColor = Paper,
            BorderColor = Edge,
            ShadowColor = new Color(0f, 0f, 0f, 0.3f),
            ShadowSize = Mathf.Max(4, Mathf.RoundToInt(h * 0.016f)),
            ShadowOffset = new Vector2(0f, h * 0.006f),
            AntiAliasing = true,
        };
        panel.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(h * 0.0045f)));
        panel.SetCornerRadiusAll(Mathf.RoundToInt(h * 0.016f));
        on.DrawStyleBox(panel, rect);

        // One sun in each corner — the room's own where it has one, the kit's
        // otherwise.
        float across = Mathf.Min(h * 0.06f, Mathf.Min(rect.Size.X, rect.Size.Y) * 0.2f);
        // Each sun's centre is inset by its own half width plus a margin of 0.012 of the unit, so
        // the whole disc stays inside the corner.
        float inset = h * 0.012f + across / 2f;
        var corners4 = new[]
        {
            new Vector2(rect.Position.X + inset, rect.Position.Y + inset),
            new Vector2(rect.End.X - inset, rect.Position.Y + inset),
            new Vector2(rect.Position.X + inset, rect.End.Y - inset),
            new Vector2(rect.End.X - inset, rect.End.Y - inset),
        };
        foreach (var centre in corners4)
            if (!PanelSuns.Light(on, centre, across)) DrawSun(on, centre, across);
    }

    /// The kit's sun, dimmed at night; nothing without the kit.
    public static void DrawSun(CanvasItem on, Vector2 centre, float across)
    {
        Texture2D sun = Tiles.Kit("sun");
        if (sun == null) return;
        on.DrawTextureRect(sun, new Rect2(centre - new Vector2(across, across) / 2f, new Vector2(across, across)), false,
            Night.Pick(Colors.White, new Color(0.32f, 0.36f, 0.52f, 1f)));
    }

    /// The pull-up tab: glowing when chosen, with a drop shadow when not.
    /// Returns true: the tab has been drawn.
    public static bool DrawTab(CanvasItem on, Vector2 size, bool chosen)
    {
        var tab = new StyleBoxFlat
        {
            BgColor = TabPaper,
            BorderColor = chosen ? PaperInk : PaperInk with { A = 0.7f },
            ShadowColor = chosen ? new Color(1f, 0.96f, 0.82f, Night.On ? 0.35f : 0.75f) : new Color(0f, 0f, 0f, 0.25f),
            ShadowSize = Mathf.Max(3, Mathf.RoundToInt(size.X * (chosen ? 0.09f : 0.04f))),
            ShadowOffset = chosen ? Vector2.Zero : new Vector2(0f, size.Y * 0.012f),
            AntiAliasing = true,
        };
        tab.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(size.X * (chosen ? 0.028f : 0.02f))));
        tab.SetCornerRadiusAll(Mathf.RoundToInt(size.X * 0.08f));
        on.DrawStyleBox(tab, new Rect2(Vector2.Zero, size));
        // The tab is always drawn, so the result is always true.
        return true;
    }

    /// A card of the punchboard, its edge darker when lit.
    public static void DrawCard(CanvasItem on, Rect2 rect, float h, bool lit = false)
    {
        var card = new StyleBoxFlat
        {
            BgColor = CardPaper,
            BorderColor = lit ? PaperInk : PaperInk with { A = 0.35f },
            ShadowColor = new Color(0f, 0f, 0f, 0.14f),
            ShadowSize = Mathf.Max(2, Mathf.RoundToInt(h * 0.006f)),
            ShadowOffset = new Vector2(0f, h * 0.003f),
            AntiAliasing = true,
        };
        card.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(h * (lit ? 0.004f : 0.0018f))));
        card.SetCornerRadiusAll(Mathf.RoundToInt(h * 0.018f));
        on.DrawStyleBox(card, rect);
    }

    /// The sheet as a style box, at one corner radius.
    public static StyleBoxFlat Slip(float radius = 14f)
    {
        var slip = new StyleBoxFlat
        {
            BgColor = Paper,
            BorderColor = Edge,
            ShadowColor = new Color(0f, 0f, 0f, 0.3f),
            ShadowSize = 8,
            ShadowOffset = new Vector2(0f, 3f),
            AntiAliasing = true,
        };
        slip.SetBorderWidthAll(2);
        slip.SetCornerRadiusAll(Mathf.RoundToInt(radius));
        return slip;
    }

    /// A quiet control: the punchboard card with the writing on it in the
    /// paper's ink.
    public static Button Quiet(string english, int fontSize)
    {
        StyleBoxFlat Box(Color paper, float line)
        {
            var box = new StyleBoxFlat { BgColor = paper };
            box.BorderColor = PaperInk with { A = line };
            box.AntiAliasing = true;
            box.SetBorderWidthAll(1);
            box.SetCornerRadiusAll(8);
            box.ContentMarginLeft = 10f;
            box.ContentMarginRight = 10f;
            return box;
        }
        var button = new Button { Text = english, FocusMode = Control.FocusModeEnum.None };
        var resting = Box(CardPaper, 0.35f);
        button.AddThemeStyleboxOverride("normal", resting);
        button.AddThemeStyleboxOverride("disabled", resting);
        button.AddThemeStyleboxOverride("hover", Box(TabPaper, 0.8f));
        button.AddThemeStyleboxOverride("pressed", Box(Paper, 0.8f));
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        button.AddThemeFontOverride("font", Look.Serif);
        button.AddThemeFontSizeOverride("font_size", fontSize);
        Ink(button, PaperInk);
        return button;
    }

    /// The texture's own corners go at their own size and the middle stretches —
    /// however narrow a button comes out, its corners are never squashed.
    public static void NineSlice(CanvasItem on, Texture2D picture, Rect2 to, float cut, float corner)
    {
        int wide = picture.GetWidth(), tall = picture.GetHeight();
        // cut is measured in the picture's pixels and corner in the target. The target needs to be
        // at least 2·corner wide and tall for the middle row and column to keep a positive size.
        float[] x = { 0, cut, wide - cut, wide };
        float[] y = { 0, cut, tall - cut, tall };
        float[] across = { to.Position.X, to.Position.X + corner, to.End.X - corner, to.End.X };
        float[] down = { to.Position.Y, to.Position.Y + corner, to.End.Y - corner, to.End.Y };

        for (int v = 0; v < 3; v++)
            for (int u = 0; u < 3; u++)
                on.DrawTextureRectRegion(picture,
                    new Rect2(across[u], down[v], across[u + 1] - across[u], down[v + 1] - down[v]),
                    new Rect2(x[u], y[v], x[u + 1] - x[u], y[v + 1] - y[v]));
    }

    /// The text box a page asks with — the kit's field plate where there is one.
    public static LineEdit Field(string placeholder, float h, int fontSize, int maxLength = 0,
        LineEdit.VirtualKeyboardTypeEnum keys = LineEdit.VirtualKeyboardTypeEnum.Default)
    {
        var field = Look.Field(placeholder, fontSize, maxLength, true, keys);
        Texture2D plate = Tiles.Kit("field");
        if (plate == null) return field;

        var box = new KitBox { Texture = plate, Middle = 0f, Tint = Night.Painted };
        // Room for the writing — the box's corners would otherwise cover the
        // first letters.
        box.ContentMarginLeft = h * 0.05f;
        box.ContentMarginRight = h * 0.05f;
        field.AddThemeStyleboxOverride("normal", box);
        // The same box is used when focused, so the field does not change look while typing.
        field.AddThemeStyleboxOverride("focus", box);
        field.AddThemeColorOverride("font_color", PaperInk);
        field.AddThemeColorOverride("caret_color", PaperInk);
        // The placeholder colour is only changed at night. By day the theme's own stays.
        if (Night.On)
            field.AddThemeColorOverride("font_placeholder_color", PaperInk with { A = 0.5f });

        return field;
    }

    /// The kit's round plate scaled to `size`, for a menu's check beads and a
    /// slider's grip; null without the kit.
    public static ImageTexture Bead(int size, bool main = false)
    {
        Image image = Tiles.Kit(main ? "round-main" : "round-plain")?.GetImage();
        if (image == null) return null;

        // Image.Resize does not work on a compressed image, so it is decompressed first.
        if (image.IsCompressed()) image.Decompress();
        image.Resize(size, size, Image.Interpolation.Lanczos);
        return ImageTexture.CreateFromImage(image);
    }

    /// A popup menu dressed as a punchboard card, with the kit's beads for its
    /// checks.
    public static void DressMenu(PopupMenu menu, float h, int fontSize)
    {
        int pad = Mathf.RoundToInt(h * 0.012f);
        var card = new StyleBoxFlat { BgColor = CardPaper, BorderColor = Edge, AntiAliasing = true };
        card.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(h * 0.0035f)));
        card.SetCornerRadiusAll(Mathf.RoundToInt(h * 0.016f));
        card.SetContentMarginAll(pad);
        var hover = new StyleBoxFlat { BgColor = Edge with { A = 0.24f }, AntiAliasing = true };
        hover.SetCornerRadiusAll(Mathf.RoundToInt(h * 0.01f));

        // The transparent background lets the card's rounded corners show through and not be
        // filled in square.
        menu.TransparentBg = true;
        menu.AddThemeStyleboxOverride("panel", card);
        menu.AddThemeStyleboxOverride("hover", hover);
        menu.AddThemeFontOverride("font", Look.Bold);
        menu.AddThemeFontSizeOverride("font_size", fontSize);
        foreach (var state in new[] { "font_color", "font_hover_color" })
            menu.AddThemeColorOverride(state, PaperInk);
        menu.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(h * 0.03f));
        menu.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(h * 0.016f));
        menu.AddThemeConstantOverride("item_start_padding", Mathf.RoundToInt(h * 0.02f));
        menu.AddThemeConstantOverride("item_end_padding", Mathf.RoundToInt(h * 0.02f));

        // The beads are 95% of the font size so that checks sit within the line.
        int beadSize = Mathf.RoundToInt(fontSize * 0.95f);
        ImageTexture checked_ = Bead(beadSize, main: true);
        if (checked_ != null)
            foreach (var state in new[] { "radio_checked", "checked" })
                menu.AddThemeIconOverride(state, checked_);
        ImageTexture unchecked_ = Bead(beadSize, main: false);
        if (unchecked_ != null)
            foreach (var state in new[] { "radio_unchecked", "unchecked" })
                menu.AddThemeIconOverride(state, unchecked_);
    }

    /// Heading for a section on a read page, in cobalt.
    public static Label Heading(string english, Rect2 where, float h) =>
        Look.Text(english, where, Mathf.RoundToInt(h * 0.042f), Tiles.Cobalt,
            HorizontalAlignment.Left, VerticalAlignment.Top, Look.Bold);

    /// Running prose on a read page, added to `on`.
    public static Label Prose(Control on, string english, Rect2 where, float h, float scale = 1f, Color? colour = null)
    {
        var label = Look.Text(english, where, Mathf.RoundToInt(h * 0.03f * scale),
            colour ?? Tiles.InkSoft);

        on.AddChild(label);
        // The label cannot shrink narrower than the column, so its wrap matches what Stack
        // measured.
        label.CustomMinimumSize = new Vector2(where.Size.X, 0f);
        label.Size = where.Size;
        return label;
    }

    /// Running prose set under a column of `wide`, placed by an accumulated top
    /// edge — measured through the same shaper the label draws with, so the next
    /// line never lands on this one. Returns the top of the next.
    public static float Stack(Control on, string english, float x, float top, float wide, float h, float scale = 1f, Color? colour = null)
    {
        int size = Mathf.RoundToInt(h * 0.03f * scale);
        // The width is fixed before the string is added, so the line count reflects wrapping at
        // the column's width.
        var shaper = new TextParagraph { Width = wide };
        shaper.AddString(Words.T(english), Look.Serif, size);
        // A quarter of the font size is added for each line. With a size of 32, three lines and
        // 120 measured, the label is 144 tall, and the next begins 0.02 of the unit lower still.
        float measured = shaper.GetSize().Y + shaper.GetLineCount() * size * 0.25f;

        Prose(on, english, new Rect2(x, top, wide, measured), h, scale, colour);
        return top + measured + h * 0.02f;
    }

    /// A slider on a thin rounded bar, navy where it is filled, with the kit's
    /// bead for its grip.
    public static HSlider Slider(float h, Vector2 size, double most, double step, double value)
    {
        var control = new HSlider
        {
            MinValue = 0,
            MaxValue = most,
            Step = step,
            Value = value,
            Size = size,
            CustomMinimumSize = size,
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
        };

        float line = Mathf.Max(3f, h * 0.008f);

        StyleBoxFlat Bar(Color colour)
        {
            var box = new StyleBoxFlat { BgColor = colour };
            // Half the line above and below gives the bar the thickness of line, at least 3.
            box.ContentMarginTop = line / 2f;
            box.ContentMarginBottom = line / 2f;
            box.AntiAliasing = true;
            box.SetCornerRadiusAll(Mathf.RoundToInt(line));
            return box;
        }

        control.AddThemeStyleboxOverride("slider", Bar(Tiles.InkSoft with { A = 0.3f }));
        control.AddThemeStyleboxOverride("grabber_area", Bar(Navy));
        control.AddThemeStyleboxOverride("grabber_area_highlight", Bar(Navy));

        // Without the kit the slider keeps the theme's own grabber icon.
        ImageTexture grip = Bead(Mathf.RoundToInt(h * 0.05f));
        if (grip != null)
        {
            control.AddThemeIconOverride("grabber", grip);
            control.AddThemeIconOverride("grabber_highlight", grip);
        }

        return control;
    }

    /// A gold check on a cobalt disc.
    public static void DrawWorn(CanvasItem on, Vector2 at, float r)
    {
        on.DrawCircle(at, r, Tiles.DayCobalt);
        on.DrawArc(at, r, 0f, Mathf.Tau, 32, Tiles.Gold, Mathf.Max(1.5f, r * 0.12f), antialiased: true);
        on.DrawPolyline(
            [at + new Vector2(-r * 0.45f, 0f), at + new Vector2(-r * 0.1f, r * 0.36f), at + new Vector2(r * 0.5f, -r * 0.36f)],
            Tiles.Gold, Mathf.Max(2f, r * 0.2f), antialiased: true);
    }

    /// Where a run begins, from whatever edge the language begins from.
    public static float Along(Rect2 inside, float from, float wide) =>
        Words.Rtl ? inside.End.X - from - wide : inside.Position.X + from;
}
