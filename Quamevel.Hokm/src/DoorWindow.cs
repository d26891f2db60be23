using Godot;

namespace Quamevel.Hokm
{
    /// <summary>One window of the door. A lit one is a button that draws
    /// your chair in. A dark one is disabled and lets the mouse through.
    /// Either kind carries a pair of palm trees at its sill.
    ///
    /// The windows never dim through a filter. The lit/dark contrast comes
    /// from their own colours, so a window looks the same on every screen.
    ///
    /// WHY a <c>Button</c> and not a <c>Control</c> with a <c>GuiInput</c>: a
    /// lit window's whole reason to exist is that clicking it draws your chair
    /// in. A Control that only listens for clicks is a decoration wearing an
    /// action's clothes. The moment it looks pressable it has to BE pressable.</summary>
    public partial class DoorWindow : Button
    {
        public bool Lit { get; init; } = true;

        public override void _Ready()
        {
            // A dark window is disabled and ignores the mouse together, so it neither presses nor
            // swallows clicks meant for what lies under it.
            Disabled = !Lit;
            MouseFilter = Lit ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
            var box = new StyleBoxFlat
            {
                BgColor = Lit ? Look.Amber : Look.NightPane,
                BorderColor = Lit ? Look.AmberDeep : new Color(Look.Night, 0.9f),
                AntiAliasing = true,
            };
            box.SetBorderWidthAll(2);
            box.SetCornerRadiusAll(3);    // a window, not a pill.
            // Hover and press copies keep the same border and corners, and change only the fill.
            var hover = (StyleBoxFlat)box.Duplicate();
            hover.BgColor = new Color("ffb765");
            var press = (StyleBoxFlat)box.Duplicate();
            press.BgColor = new Color("e08f3c");
            var ink = Lit ? Look.Night : new Color(Look.Cream, 0.3f);

            AddThemeStyleboxOverride("normal", box);
            AddThemeStyleboxOverride("hover", hover);
            AddThemeStyleboxOverride("pressed", press);
            AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
            // The disabled look reuses the normal box, so a dark window keeps its night colours
            // instead of the theme's greyed style.
            AddThemeStyleboxOverride("disabled", box);
            AddThemeFontOverride("font", Look.Bold);
            // The label scales with the window's height as it stands at ready: a window 100 high
            // gets a font of 38.
            AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(Size.Y * 0.38f));
            // Every state shares one ink, so the text never changes colour on hover, press or
            // focus.
            AddThemeColorOverride("font_color", ink);
            AddThemeColorOverride("font_hover_color", ink);
            AddThemeColorOverride("font_pressed_color", ink);
            AddThemeColorOverride("font_focus_color", ink);
            AddThemeColorOverride("font_disabled_color", ink);
        }

        public override void _Draw()
        {
            // A dark window draws its trees at 0.55 alpha, so they fade along with the pane.
            var dark = Lit ? Look.Night : new Color(Look.Night, 0.55f);
            // Two trees at the sill, one either side of the handle, and the
            // frame's own bottom edge is floor enough that they stand on
            // something.
            void Plant(Vector2 foot)
            {
                // The trees scale with the window's height: at 100 high a tree is 33 tall and
                // about 20 wide at the foot.
                var huge = Size.Y * 0.33f;
                var girth = huge * 0.62f;
                DrawColoredPolygon(new[]
                {
                    foot + new Vector2(-girth / 2, 0), foot + new Vector2(girth / 2, 0),
                    foot + new Vector2(girth * 0.36f, -huge * 0.42f),
                    foot + new Vector2(-girth * 0.36f, -huge * 0.42f),
                }, dark);
                // Three fronds, at i = -1, 0 and 1, fan left, straight up and right from the top
                // of the trunk.
                for (var i = -1; i <= 1; i++)
                {
                    var tip = new Vector2(i * girth * 0.42f, -huge);
                    DrawColoredPolygon(new[]
                    {
                        foot + new Vector2(0, -huge * 0.4f),
                        foot + tip + new Vector2(-girth * 0.13f, huge * 0.2f),
                        foot + tip,
                    }, dark);
                }
            }
            // The handle, the only marking on a lit window besides its frame.
            if (Lit)
                DrawRect(new Rect2(2, 2, Size.X * 0.085f, Size.Y - 4), new Color("ffc27a"));
            // The left tree stands just clear of the handle's width, and the right one mirrors it
            // from the other edge, 3 above the bottom.
            Plant(new Vector2(Size.X * 0.085f + 4, Size.Y - 3));
            Plant(new Vector2(Size.X - Size.X * 0.085f - 4, Size.Y - 3));
        }
    }
}
