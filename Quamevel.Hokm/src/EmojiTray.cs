using System;
using Godot;

namespace Quamevel.Hokm
{
    /// <summary>The emoji you can actually send, because what you send is the
    /// bytes you type. Each glyph in the tray inserts at the caret and nothing
    /// more. A selection is replaced, and a field without focus takes it at
    /// its end. There is no catalogue and there are no stickers. There is no
    /// code between the keyboard and the wire.</summary>
    public static class EmojiTray
    {
        /// <summary>The tray's height for a screen of height <c>h</c>: three
        /// rows and a margin.</summary>
        public static float Tall(float h) => Cell(h) * 3 + h * 0.02f;

        private static float Cell(float h) => h * 0.064f;

        /// <summary>The round button that opens and closes the tray.</summary>
        public static Button Opener(float diameter, bool open, Action press)
        {
            var picture = PatoqView.Icon("smile", open ? Kit.OnNavy : Kit.PaperInk,
                Mathf.RoundToInt(diameter * 0.62f));
            var opener = Kit.Round(diameter, open, (on, s) =>
                on.DrawTextureRect(picture, new Rect2(s * 0.19f, s * 0.62f), false));
            opener.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
            opener.Pressed += press;
            return opener;
        }

        /// <summary>The tray itself: a card with a scrolling grid of glyphs.
        /// <c>typed</c> hears the field's new text and <c>roll</c> the scroll
        /// position, which <c>rolled</c> gives back when the tray is rebuilt.</summary>
        public static Control Strip(Rect2 @where, float h, LineEdit @field, Action<string> typed,
            int rolled, Action<int> roll)
        {
            var strip = new Control
            {
                Position = @where.Position,
                Size = @where.Size,
                MouseFilter = Control.MouseFilterEnum.Stop,
            };
            strip.AddChild(new Drawn
            {
                Size = @where.Size,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Paint = (on, s) => Kit.DrawCard(on, new Rect2(Vector2.Zero, s).Grow(-2), h, false),
            });
            var pad = h * 0.01f;
            var scroll = new ScrollContainer
            {
                Position = new Vector2(pad, pad),
                Size = @where.Size - new Vector2(pad * 2, pad * 2),
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            };
            strip.AddChild(scroll);
            var width = scroll.Size.X - h * 0.022f;
            // At least one column. The width leaves room for the scroll bar.
            var columns = Mathf.Max(1, Mathf.FloorToInt(width / Cell(h)));
            // Cells stretch across to fill the width, so no gap is left at the right edge.
            var cell = new Vector2(width / columns, Cell(h));
            var grid = new GridContainer { Columns = columns };
            grid.AddThemeConstantOverride("h_separation", 0);
            grid.AddThemeConstantOverride("v_separation", 0);
            scroll.AddChild(grid);

            var plain = new StyleBoxEmpty();
            var lit = new StyleBoxFlat { BgColor = new Color(Kit.Edge, 0.24f), AntiAliasing = true };
            lit.SetCornerRadiusAll(Mathf.RoundToInt(h * 0.012f));
            var size = Mathf.RoundToInt(Cell(h) * 0.56f);
            foreach (var one in All)
            {
                var key = new Button
                {
                    Text = one,
                    CustomMinimumSize = cell,
                    FocusMode = Control.FocusModeEnum.None,
                    AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled,
                    MouseDefaultCursorShape = Control.CursorShape.PointingHand,
                    MouseFilter = Control.MouseFilterEnum.Pass,
                };
                key.AddThemeStyleboxOverride("normal", plain);
                key.AddThemeStyleboxOverride("focus", plain);
                key.AddThemeStyleboxOverride("hover", lit);
                key.AddThemeStyleboxOverride("pressed", lit);
                key.AddThemeFontOverride("font", Look.Serif);
                key.AddThemeFontSizeOverride("font_size", size);
                key.Pressed += () =>
                {
                    // The field may have been freed since the tray was built.
                    if (!GodotObject.IsInstanceValid(@field)) return;
                    if (@field.HasSelection())
                    {
                        // A selection is deleted and deselected first, so the glyph goes where the
                        // selection was.
                        @field.DeleteText(@field.GetSelectionFromColumn(), @field.GetSelectionToColumn());
                        @field.Deselect();
                    }
                    else if (!@field.HasFocus())
                        @field.CaretColumn = @field.Text.Length;
                    @field.InsertTextAtCaret(one);
                    typed(@field.Text);
                };
                grid.AddChild(key);
            }
            scroll.GetVScrollBar().ValueChanged += value => roll((int)value);
            // Restoring the scroll is deferred until the container has laid out its grid, and it
            // is skipped if the tray is freed first.
            if (rolled > 0)
                Callable.From(() =>
                {
                    if (GodotObject.IsInstanceValid(scroll))
                        scroll.ScrollVertical = rolled;
                }).CallDeferred();
            return strip;
        }

        public static readonly string[] All =
        {
            "😀", "😁", "😂", "🤣", "😊", "😇", "🙂", "😉", "😍", "😘", "😋", "😜", "🤪", "😎",
            "🤩", "🥳", "🤔", "🤨", "😐", "🙄", "😏", "😴", "😅", "😬", "😢", "😭", "😤", "😡",
            "🤬", "😱", "😳", "🥺", "🤯", "😈", "🤡", "💀", "🙈", "🤫", "👀", "💤", "👍", "👎",
            "👏", "🙏", "🤝", "💪", "✌\uFE0F", "🤞", "👌", "🤙", "👋", "🙌", "🤦", "🤷", "✋", "👊",
            "❤\uFE0F", "💔", "🔥", "⭐", "✨", "💯", "🎉", "🏆", "👑", "🥇", "🎯", "💰", "☕", "🍵",
            "🌹", "🍀", "⏰", "💣", "⚡", "🎲", "🃏", "♠\uFE0F", "♥\uFE0F", "♦\uFE0F", "♣\uFE0F",
        };
    }
}
