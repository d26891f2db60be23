/*
 * Supplies the game's shared look: colour constants, lazily built fonts and shaders, themed
 * buttons, labels and text fields, and immediate-mode painters that draw onto any CanvasItem
 * inside its _Draw. Fonts are made once on first use and cached in static fields; Serif is the
 * root that Spaced, Bold and Title wrap, and it only gains its Persian and emoji fallbacks through
 * Behind. Each button factory builds its normal, hover and pressed boxes and passes them to Dress,
 * which applies one shared set of overrides. Text is sized by Fits and Fit, which shrink from a
 * requested size to a floor before resorting to wrapping.
 */
using System;
using Godot;


namespace Quamevel.Hokm
{
    // View-level style and painting helpers - no game logic lives here.
    public static class Look
    {
        public const string Name = "Hokm: Card Game of Kings";

        // The apps run at phone scale on a desktop window, and their floors
        // are phone-sized: text sits a step below its phone size here so the
        // font weight matches the pixel weight of the art, which is measured
        // on the same scale the pixels are.
        public const float Shrink = 0.72f;

        private const string SerifPath = "res://assets/fonts/Alegreya.ttf";
        /// <summary>
        /// Backing caches for Serif, Spaced and Bold; each stays null until its property is first
        /// read and is then reused for the life of the process.
        /// </summary>
        private static Font _serif, _spaced, _bold;

        /// <summary>
        /// Returns the largest size from the requested one down to a floor of Shrink times the
        /// request (never below 8) at which the text fits on one line; e.g. size 30 gives floor
        /// round(21.6) = 22, so it tries 30, 29, … and stops at 22 even if still too wide. A
        /// request at or under the floor, such as 6, is returned unchanged.
        /// </summary>
        public static int Fits(Font font, string text, int size, float width)
        {
            // The floor caps how far text may shrink; anything still too wide at the floor is left
            // to the caller.
            int floor = Mathf.Max(8, Mathf.RoundToInt(size * Shrink));
            int chosen = size;
            while (chosen > floor && font.GetStringSize(text, HorizontalAlignment.Left, -1, chosen).X > width)
            {
                chosen--;
            }
            return chosen;
        }

        /// <summary>
        /// Applies Fits to a label and, when even the floor size overflows, switches on word
        /// wrapping so the text breaks onto more lines instead of running out.
        /// </summary>
        public static void Fit(Label label, Font font, int size, float width)
        {
            // Trimming and clipping are turned off first so an overlong line is never cut or
            // ellipsised; it either shrinks or wraps.
            label.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
            label.ClipText = false;
            int chosen = Fits(font, label.Text, size, width);
            label.AddThemeFontSizeOverride("font_size", chosen);
            // Re-measures at the chosen size because Fits can return a size that still overflows
            // once it has reached its floor.
            if (font.GetStringSize(label.Text, HorizontalAlignment.Left, -1, chosen).X > width)
            {
                label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            }
        }

        /// <summary>
        /// Loads the bundled serif if present, otherwise uses the engine's fallback font; either
        /// way it passes through Behind once, on first read, before being cached.
        /// </summary>
        public static Font Serif => _serif ??= Behind(
            ResourceLoader.Exists(SerifPath) ? GD.Load<Font>(SerifPath) : ThemeDB.FallbackFont);

        private const string PersianPath = "res://assets/fonts/Vazirmatn-Regular.woff2";
        private const string EmojiPath = "res://assets/fonts/NotoColorEmoji.ttf";

        /// <summary>
        /// Appends the Persian and emoji fonts as fallbacks to both the given font and the engine
        /// fallback font, then returns the given font. Missing files are skipped, a font is never
        /// made its own fallback, and one already in the list is not added again, so repeat calls
        /// change nothing.
        /// </summary>
        public static Font Behind(Font font)
        {
            // Words.Start runs before any fallback is attached.
            Words.Start();
            foreach (string path in new[] { PersianPath, EmojiPath })
            {
                if (!ResourceLoader.Exists(path))
                {
                    continue;
                }
                Font extra = GD.Load<Font>(path);
                // When font is itself ThemeDB.FallbackFont, the second pass finds the extra font
                // already present and skips it.
                foreach (Font host in new[] { font, ThemeDB.FallbackFont })
                {
                    if (host != extra && !host.Fallbacks.Contains(extra))
                    {
                        // A new array is built and assigned back so the change goes through the
                        // Fallbacks setter rather than relying on editing the returned collection
                        // in place.
                        host.Fallbacks = new Godot.Collections.Array<Font>(host.Fallbacks) { extra };
                    }
                }
            }
            return font;
        }

        /// <summary>
        /// Serif with two extra units of glyph spacing, cached; used for the capitals style in
        /// DrawCaps.
        /// </summary>
        public static Font Spaced => _spaced ??= new FontVariation
        {
            BaseFont = Serif,
            SpacingGlyph = 2,
        };

        /// <summary>
        /// Figures in even columns, for tallies that line up: the system's monospace face, falling
        /// back through it to whatever the system has.
        /// </summary>
        public static Font Mono => _mono ??= new SystemFont { FontNames = ["DejaVu Sans Mono", "Menlo", "Consolas", "monospace"] };
        /// <summary>
        /// Cache for Mono, filled on first read.
        /// </summary>
        private static Font _mono;

        /// <summary>How wide <paramref name="text"/> runs on one line at <paramref name="size"/>.</summary>
        public static float Measure(string text, int size, Font font) =>
            font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;

        /// <summary>A plain fill of <paramref name="colour"/>, rounded a little, for a control's face.</summary>
        public static StyleBoxFlat Fill(Color colour)
        {
            // Anti-aliasing keeps the 8-pixel rounded corners smooth.
            var box = new StyleBoxFlat { BgColor = colour, AntiAliasing = true };
            box.SetCornerRadiusAll(8);
            return box;
        }

        /// <summary>
        /// Serif emboldened by 0.6, cached; DrawAvatar uses it for initials.
        /// </summary>
        public static Font Bold => _bold ??= new FontVariation
        {
            BaseFont = Serif,
            VariationEmbolden = 0.6f,
        };

        /// <summary>
        /// Unlike the cached fonts, every call builds a new variation, with spacing scaled to the
        /// size: size 40 gives round(4.0) = 4 units, size 24 gives round(2.4) = 2.
        /// </summary>
        public static Font Title(int size) => new FontVariation
        {
            BaseFont = Serif,
            SpacingGlyph = Mathf.RoundToInt(size * 0.10f),
            VariationEmbolden = 0.3f,
        };

        /// <summary>
        /// Backing caches for Rounded and Sheen; each shader is compiled from source once and
        /// shared by every material made from it.
        /// </summary>
        private static Shader _rounded, _sheen;

        /// <summary>
        /// Masks a canvas item to a rounded rectangle: d is the signed distance from the fragment
        /// to a box of the given size and corner radius, and alpha is scaled by -d over one screen
        /// pixel of d, giving about a one-pixel soft edge. The 0.0001 floor keeps the divide finite
        /// where d does not change. Because local is the raw vertex position, the size uniform must
        /// equal the drawn rectangle, with its origin at the top left.
        /// </summary>
        public static Shader Rounded => _rounded ??= new Shader
        {
            Code = "\n" +
"shader_type canvas_item;\n" +
"uniform vec2 size = vec2(96.0, 134.0);\n" +
"uniform float radius = 6.0;\n" +
"varying vec2 local;\n" +
"void vertex() { local = VERTEX; }\n" +
"void fragment() {\n" +
"    vec2 half_size = size * 0.5;\n" +
"    vec2 q = abs(local - half_size) - (half_size - vec2(radius));\n" +
"    float d = length(max(q, vec2(0.0))) + min(max(q.x, q.y), 0.0) - radius;\n" +
"    float pixel = max(length(vec2(dFdx(d), dFdy(d))), 0.0001);\n" +
"    COLOR.a *= clamp(-d / pixel, 0.0, 1.0);\n" +
"}",
        };

        /// <summary>
        /// Each call gives a fresh material over the shared Rounded shader, so size and radius are
        /// per instance.
        /// </summary>
        public static ShaderMaterial RoundedMaterial(Vector2 size, float radius)
        {
            var material = new ShaderMaterial { Shader = Rounded };
            material.SetShaderParameter("size", size);
            material.SetShaderParameter("radius", radius);
            return material;
        }

        /// <summary>
        /// Draws a tinted band of light sweeping across a rounded rectangle, with the same edge
        /// mask as Rounded. Each cycle lasts 4.5 seconds; along runs from 0 to 1 over the first 1.4
        /// seconds and the band is lit only while along &lt; 1, so the rest of the cycle is dark.
        /// The band is 35% of the width, slanted by 45% of the height, and brightens as sin(PI *
        /// across), peaking mid-band at 0.34 alpha; e.g. width 96 gives wide 33.6 and a left edge
        /// travelling from -93.9 to 96.
        /// </summary>
        public static Shader Sheen => _sheen ??= new Shader
        {
            Code = "\n" +
"shader_type canvas_item;\n" +
"uniform vec2 size = vec2(96.0, 134.0);\n" +
"uniform float radius = 6.0;\n" +
"uniform float phase = 0.0;\n" +
"varying vec2 local;\n" +
"void vertex() { local = VERTEX; }\n" +
"void fragment() {\n" +
"    vec2 half_size = size * 0.5;\n" +
"    vec2 q = abs(local - half_size) - (half_size - vec2(radius));\n" +
"    float d = length(max(q, vec2(0.0))) + min(max(q.x, q.y), 0.0) - radius;\n" +
"    float pixel = max(length(vec2(dFdx(d), dFdy(d))), 0.0001);\n" +
"    float inside = clamp(-d / pixel, 0.0, 1.0);\n" +
"\n" +
"    float along = mod(TIME + phase, 4.5) / 1.4;\n" +
"    float wide = size.x * 0.35;\n" +
"    float slant = size.y * 0.45;\n" +
"    float left = mix(-wide - slant, size.x, along);\n" +
"    float across = (local.x - slant * (1.0 - local.y / size.y) - left) / wide;\n" +
"    float light = (along < 1.0 && across > 0.0 && across < 1.0) ? sin(PI * across) : 0.0;\n" +
"    COLOR = vec4(1.0, 0.96, 0.82, 0.34 * light * inside);\n" +
"}",
        };

        /// <summary>
        /// Phase shifts the shared clock, so items given different phases sweep at different
        /// moments.
        /// </summary>
        public static ShaderMaterial SheenMaterial(Vector2 size, float radius, float phase)
        {
            var material = new ShaderMaterial { Shader = Sheen };
            material.SetShaderParameter("size", size);
            material.SetShaderParameter("radius", radius);
            material.SetShaderParameter("phase", phase);
            return material;
        }

        /// <summary>
        /// The standard translucent panel: a one-pixel gold border at 50% alpha, dropped to 35%
        /// when dashed; lit switches to the bright gold border and adds a 12-pixel glow of the same
        /// colour.
        /// </summary>
        public static StyleBoxFlat Plate(bool lit = false, float radius = 8, bool dashed = false)
        {
            var box = new StyleBoxFlat
            {
                BgColor = Lacquer,
                BorderColor = lit ? GoldBright : new Color(Gold, dashed ? 0.35f : 0.5f),
                AntiAliasing = true,
            };
            box.SetBorderWidthAll(1);
            box.SetCornerRadiusAll(Mathf.RoundToInt(radius));
            if (lit)
            {
                box.ShadowColor = new Color(GoldBright, 0.28f);
                box.ShadowSize = 12;
            }
            return box;
        }

        /// <summary>
        /// An opaque paper card whose shadow falls downward by half its size, e.g. shadow 6 is
        /// offset by 3.
        /// </summary>
        public static StyleBoxFlat PaperBox(float radius = 3, int shadow = 6)
        {
            var box = new StyleBoxFlat
            {
                BgColor = Paper,
                ShadowColor = Shadow,
                ShadowSize = shadow,
                ShadowOffset = new Vector2(0, shadow / 2f),
                AntiAliasing = true,
            };
            box.SetCornerRadiusAll(Mathf.RoundToInt(radius));
            return box;
        }

        /// <summary>
        /// An outline-only box; width and radius are rounded to whole pixels, and outside grows the
        /// drawn box past its rect on every side so the ring can surround a control rather than
        /// overlap it.
        /// </summary>
        public static StyleBoxFlat Ring(Color colour, float width, float radius = 0f, float outside = 0f)
        {
            var ring = new StyleBoxFlat
            {
                DrawCenter = false,
                BorderColor = colour,
                AntiAliasing = true,
            };
            ring.SetBorderWidthAll(Mathf.RoundToInt(width));
            ring.SetCornerRadiusAll(Mathf.RoundToInt(radius));
            ring.SetExpandMarginAll(outside);
            return ring;
        }

        /// <summary>
        /// Builds a wrapping label at an absolute position and size, defaulting to Serif and Bone.
        /// It ignores the mouse so it never takes clicks from the controls beneath it. The
        /// horizontal alignment is passed through Words.Along before it is set.
        /// </summary>
        public static Label Text(string text, Rect2 where, int size, Color? colour = null,
            HorizontalAlignment align = HorizontalAlignment.Left,
            VerticalAlignment valign = VerticalAlignment.Top,
            Font font = null)
        {
            var label = new Label
            {
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                Text = text,
                Position = where.Position,
                Size = where.Size,
                HorizontalAlignment = Words.Along(align),
                VerticalAlignment = valign,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            label.AddThemeFontOverride("font", font ?? Serif);
            label.AddThemeFontSizeOverride("font_size", size);
            label.AddThemeColorOverride("font_color", colour ?? Bone);
            return label;
        }

        /// <summary>
        /// Adds a dark outline behind the label's glyphs and returns the same label so it can wrap
        /// a Text call. Night here is Look's colour field.
        /// </summary>
        public static Label Haloed(Label label, int size = 6)
        {
            label.AddThemeColorOverride("font_outline_color", new Color(Night, 0.55f));
            label.AddThemeConstantOverride("outline_size", size);
            return label;
        }

        /// <summary>
        /// Draws the outline pass first and the filled text second, so the fill sits on top of the
        /// halo; the text passes through Words.T before either pass.
        /// </summary>
        public static void DrawHaloed(CanvasItem on, Font font, Vector2 at, string text,
            int size, Color colour, int halo = 5)
        {
            text = Words.T(text);
            on.DrawStringOutline(font, at, text, HorizontalAlignment.Left, -1, size,
                halo, new Color(Night, 0.55f));
            on.DrawString(font, at, text, HorizontalAlignment.Left, -1, size, colour);
        }

        /// <summary>
        /// With Words.Capitals on, the text is upper-cased and drawn in the spaced face at the
        /// given size; otherwise it stays as written in Serif two sizes larger, e.g. 14 becomes 16.
        /// </summary>
        public static void DrawCaps(CanvasItem on, string text, Vector2 at, int size,
            Color colour, HorizontalAlignment align = HorizontalAlignment.Left,
            float width = -1)
        {
            on.DrawString(Words.Capitals ? Spaced : Serif, at,
                Words.Capitals ? Words.Upper(Words.T(text)) : Words.T(text), align,
                width, Words.Capitals ? size : size + 2, colour);
        }

        /// <summary>
        /// A raised light button: hover and pressed are shallow duplicates of the normal box with
        /// their own fills, and pressed drops its shadow so the button seems pushed in.
        /// </summary>
        public static Button Ivory(string text, int size = 20)
        {
            var b = new Button { Text = text };
            var normal = new StyleBoxFlat
            {
                BgColor = new Color("efe6c9"),
                BorderColor = Gold,
                ShadowColor = new Color("8d7440"),
                ShadowSize = 2,
                ShadowOffset = new Vector2(0, 2),
                AntiAliasing = true,
            };
            normal.SetBorderWidthAll(1);
            normal.SetCornerRadiusAll(8);
            normal.ContentMarginLeft = 22;
            normal.ContentMarginRight = 22;
            var hover = (StyleBoxFlat)normal.Duplicate(false);
            hover.BgColor = new Color("f8f1de");
            var pressed = (StyleBoxFlat)normal.Duplicate(false);
            pressed.BgColor = new Color("e0d4b3");
            pressed.ShadowSize = 0;
            Dress(b, normal, hover, pressed, size, Ink);
            return b;
        }

        /// <summary>
        /// A transparent outlined button. On hover the paper tint is stronger on dark backgrounds
        /// (12% against 7%). Text ink is bright gold unless dark is set, in which case it is
        /// Tiles.InkSoft while Night.On holds and Look's InkSoft otherwise. Night is written in
        /// full because inside Look the bare name means the colour field.
        /// </summary>
        public static Button Ghost(string text, int size = 18, bool dark = false)
        {
            var b = new Button { Text = text };
            var normal = new StyleBoxFlat
            {
                BgColor = new Color(0f, 0f, 0f, 0f),
                BorderColor = new Color(Gold, 0.55f),
                AntiAliasing = true,
            };
            normal.SetBorderWidthAll(1);
            normal.SetCornerRadiusAll(8);
            normal.ContentMarginLeft = 18;
            normal.ContentMarginRight = 18;
            var hover = (StyleBoxFlat)normal.Duplicate(false);
            hover.BgColor = new Color(Paper, dark ? 0.12f : 0.07f);
            hover.BorderColor = dark ? Gold : GoldBright;
            var pressed = (StyleBoxFlat)normal.Duplicate(false);
            pressed.BgColor = new Color(Paper, 0.16f);
            Dress(b, normal, hover, pressed, size, dark ? Quamevel.Hokm.Night.On ? Tiles.InkSoft : InkSoft : GoldBright);
            return b;
        }

        /// <summary>
        /// A text-only button with empty boxes in every state.
        /// </summary>
        public static Button Link(string text, int size = 15)
        {
            var b = new Button { Text = text, Flat = true };
            var none = new StyleBoxEmpty();
            Dress(b, none, none, none, size, GoldBright);
            // Set after Dress, because Dress gives the hover state the same ink as the rest and
            // this later override replaces it.
            b.AddThemeColorOverride("font_hover_color", Bone);
            return b;
        }

        /// <summary>
        /// A circular button whose content is painted by the icon callback around its centre; a
        /// corner radius of half the diameter turns the box into a circle, and pressed reuses the
        /// hover box.
        /// </summary>
        public static Button Round(float diameter, Action<CanvasItem, Vector2> icon)
        {
            var b = new RoundButton
            {
                CustomMinimumSize = new Vector2(diameter, diameter),
                Size = new Vector2(diameter, diameter),
                Face = icon,
            };
            var normal = new StyleBoxFlat
            {
                BgColor = Lacquer,
                BorderColor = new Color(Gold, 0.55f),
                AntiAliasing = true,
            };
            normal.SetBorderWidthAll(1);
            normal.SetCornerRadiusAll(Mathf.RoundToInt(diameter / 2f));
            var hover = (StyleBoxFlat)normal.Duplicate(false);
            hover.BorderColor = GoldBright;
            Dress(b, normal, hover, hover, 12, Gold);
            return b;
        }

        /// <summary>
        /// A fixed-size button drawn on a Plate, with the painting left to the paint callback.
        /// </summary>
        public static Button Plated(Vector2 size, Action<CanvasItem, Vector2> paint)
        {
            var b = new PlateButton
            {
                CustomMinimumSize = size,
                Size = size,
                Paint = paint,
            };
            // Two separate Plate calls, so brightening the hover border does not also change the
            // normal box.
            var normal = Plate(radius: 10);
            var hover = Plate(radius: 10);
            hover.BorderColor = GoldBright;
            Dress(b, normal, hover, hover, 12, Gold);
            return b;
        }

        /// <summary>
        /// Applies one state box per button state and a single ink colour to every text state. The
        /// focus box is empty so focus draws no outline, and disabled reuses the normal box with
        /// ink at 40% alpha.
        /// </summary>
        private static void Dress(Button button, StyleBox normal, StyleBox hover,
            StyleBox pressed, int size, Color ink)
        {
            button.AddThemeStyleboxOverride("normal", normal);
            button.AddThemeStyleboxOverride("hover", hover);
            button.AddThemeStyleboxOverride("pressed", pressed);
            button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
            button.AddThemeStyleboxOverride("disabled", normal);
            button.AddThemeFontOverride("font", Serif);
            button.AddThemeFontSizeOverride("font_size", size);
            button.AddThemeColorOverride("font_color", ink);
            button.AddThemeColorOverride("font_hover_color", ink);
            button.AddThemeColorOverride("font_pressed_color", ink);
            button.AddThemeColorOverride("font_focus_color", ink);
            button.AddThemeColorOverride("font_disabled_color", new Color(ink, 0.4f));
        }

        /// <summary>
        /// A themed single-line input; in Godot a maxLength of 0 means no length limit.
        /// </summary>
        public static LineEdit Field(string placeholder, int size = 20, int maxLength = 0,
            bool onPaper = false, LineEdit.VirtualKeyboardTypeEnum keys = LineEdit.VirtualKeyboardTypeEnum.Default)
        {
            var field = new LineEdit
            {
                PlaceholderText = placeholder,
                MaxLength = maxLength,
                VirtualKeyboardType = keys,
            };
            // With a controller there is no keyboard to type on but the game's own.
            field.FocusEntered += () => { if (Input.GetConnectedJoypads().Count > 0) Typing.For(field); };
            // Typing.Away is wired to focus loss for every field, whether or not Typing.For ran on
            // focus.
            field.FocusExited += Typing.Away;
            // light is true only for a field on paper while Night.On holds; it picks the Kit paper
            // colours over the plain ones.
            bool light = onPaper && Quamevel.Hokm.Night.On;
            var normal = new StyleBoxFlat
            {
                BgColor = onPaper ? (light ? Kit.TabPaper : new Color(1f, 1f, 1f, 0.5f)) : new Color(Paper, 0.06f),
                BorderColor = onPaper ? Gold : new Color(Gold, 0.55f),
                AntiAliasing = true,
            };
            normal.SetBorderWidthAll(1);
            normal.SetCornerRadiusAll(8);
            normal.ContentMarginLeft = 14;
            normal.ContentMarginRight = 14;
            var focus = (StyleBoxFlat)normal.Duplicate(false);
            focus.BorderColor = onPaper ? InkSoft : GoldBright;
            field.AddThemeStyleboxOverride("normal", normal);
            field.AddThemeStyleboxOverride("focus", focus);
            field.AddThemeFontOverride("font", Serif);
            field.AddThemeFontSizeOverride("font_size", size);
            field.AddThemeColorOverride("font_color", onPaper ? (light ? Kit.PaperInk : Ink) : Bone);
            field.AddThemeColorOverride("font_placeholder_color", !onPaper ? new Color(BoneDim, 0.7f)
                : (light ? new Color(Kit.PaperInk, 0.5f) : new Color(InkFaint, 0.8f)));
            field.AddThemeColorOverride("caret_color", onPaper ? (light ? Kit.PaperInk : Ink) : GoldBright);
            return field;
        }

        /// <summary>
        /// Paints the table: a flat base, then 64 wedges from a centre at 44% of the height, each
        /// shading from the light cloth colour at the centre to the deep colour at the rim. Reach
        /// is 62% of the diagonal, always beyond the farthest corner, which is at most about 0.56
        /// of it. A faint tiled pattern goes on top.
        /// </summary>
        public static void DrawCloth(CanvasItem on, Vector2 size)
        {
            on.DrawRect(new Rect2(Vector2.Zero, size), ClothDeep, true);

            Vector2 centre = new Vector2(size.X / 2f, size.Y * 0.44f);
            float reach = size.Length() * 0.62f;
            const int slices = 64;
            for (int k = 0; k < slices; k++)
            {
                float a0 = Mathf.Tau * k / slices;
                float a1 = Mathf.Tau * (k + 1) / slices;
                Vector2[] wedge =
                {
                    centre,
                    centre + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * reach,
                    centre + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * reach,
                };
                on.DrawPolygon(wedge, new[] { ClothLight, ClothDeep, ClothDeep });
            }

            Color weave = new Color(GoldBright, 0.022f);
            const float cell = 120f;
            // Cells are 120 pixels and each holds a 60-pixel square and a diamond reaching 42
            // pixels from its centre; the loops run one cell past the edge so partial cells at the
            // right and bottom are drawn too.
            for (float y = 0; y < size.Y + cell; y += cell)
            {
                for (float x = 0; x < size.X + cell; x += cell)
                {
                    Vector2 c = new Vector2(x + cell / 2f, y + cell / 2f);
                    on.DrawRect(new Rect2(c - new Vector2(30, 30), new Vector2(60, 60)), weave, false, 1f);
                    on.DrawPolyline(new[]
                    {
                        c + new Vector2(0, -42), c + new Vector2(42, 0), c + new Vector2(0, 42),
                        c + new Vector2(-42, 0), c + new Vector2(0, -42),
                    }, weave, 1f);
                }
            }
        }

        /// <summary>
        /// Darkens the edges with 64 ring segments that fade from clear at 28% of the diagonal to
        /// 42% black at 62%. The corners lie at half the diagonal, so they reach only about two
        /// thirds of the full darkness, and nothing past the outer radius is drawn.
        /// </summary>
        public static void DrawVignette(CanvasItem on, Vector2 size)
        {
            Vector2 centre = size / 2f;
            float inner = size.Length() * 0.28f;
            float outer = size.Length() * 0.62f;
            Color clear = new Color(0f, 0f, 0f, 0f);
            Color dark = new Color(0f, 0f, 0f, 0.42f);
            const int slices = 64;
            for (int k = 0; k < slices; k++)
            {
                float a0 = Mathf.Tau * k / slices;
                float a1 = Mathf.Tau * (k + 1) / slices;
                Vector2 p0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0));
                Vector2 p1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1));
                on.DrawPolygon(new[]
                {
                    centre + p0 * inner, centre + p0 * outer, centre + p1 * outer, centre + p1 * inner,
                }, new[] { clear, dark, dark, clear });
            }
        }

        /// <summary>
        /// Draws a circular avatar with a gold rim whose weight follows the radius (radius 30 gives
        /// 1.8 pixels), fainter for an empty seat.
        /// </summary>
        public static void DrawAvatar(CanvasItem on, Vector2 at, float radius,
            string name, Texture2D picture, bool empty)
        {
            if (picture != null)
            {
                const int edge = 48;
                // A 48-sided polygon whose UVs map the circle onto the circle inscribed in the
                // texture, so a square picture is cropped round.
                Vector2[] ring = new Vector2[edge];
                Vector2[] uvs = new Vector2[edge];
                for (int i = 0; i < edge; i++)
                {
                    float angle = Mathf.Tau * i / edge;
                    Vector2 step = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    ring[i] = at + step * radius;
                    uvs[i] = new Vector2(0.5f, 0.5f) + step * 0.5f;
                }
                on.DrawColoredPolygon(ring, Colors.White, uvs, texture: picture);
            }
            else
            {
                // Without a picture the plate's hue comes from the low 16 bits of the name's hash,
                // scaled to 0–1. .NET randomises string hashes per process, so a name keeps one
                // colour for a run but may get another on the next.
                float hue = empty ? 0f : (name.GetHashCode() & 0xFFFF) / 65535f;
                Color plate = empty ? new Color(BoneDim, 0.18f) : Color.FromHsv(hue, 0.42f, 0.55f);
                on.DrawCircle(at, radius, plate, true, -1f, true);
                // An empty seat or an empty name shows "?"; otherwise the first character,
                // upper-cased.
                string glyph = empty || name.Length == 0 ? "?" : name[..1].ToUpperInvariant();
                int size = Mathf.RoundToInt(radius * 1.05f);
                // The text is centred across the circle's width, and its baseline sits 0.37 of the
                // font size below the centre to bring the glyph roughly to the middle.
                on.DrawString(Bold, new Vector2(at.X - radius, at.Y + size * 0.37f),
                    glyph, HorizontalAlignment.Center, radius * 2f, size, Paper);
            }
            on.DrawArc(at, radius, 0f, Mathf.Tau, 48, new Color(Gold, empty ? 0.3f : 0.7f),
                Mathf.Max(1.2f, radius * 0.06f), true);
        }

        /// <summary>
        /// Coordinates are in a 100-unit design box centred on at and scaled by size/100: size 40
        /// gives s = 0.4, so the peak at (50, 18) lands 12.8 pixels above at. The band starts at
        /// 78, four units below the crown's base at 74.
        /// </summary>
        public static void DrawCrown(CanvasItem on, Vector2 at, float size, Color colour)
        {
            float s = size / 100f;
            Vector2 P(float x, float y) => at + new Vector2((x - 50f) * s, (y - 50f) * s);
            on.DrawColoredPolygon(new[]
            {
                P(14, 74), P(8, 28), P(32, 50), P(50, 18), P(68, 50), P(92, 28), P(86, 74),
            }, colour);
            on.DrawRect(new Rect2(P(14, 78), new Vector2(72 * s, 10 * s)), colour);
        }

        /// <summary>
        /// When Tiles.DrawCoin returns true the coin is already drawn and nothing else is painted;
        /// otherwise a gold disc is drawn with a ring at 80% of the radius and a five-pointed star.
        /// </summary>
        public static void DrawCoin(CanvasItem on, Vector2 at, float diameter, Color? cut = null)
        {
            if (Tiles.DrawCoin(on, at, diameter))
            {
                return;
            }
            float r = diameter / 2f;
            Color cutColour = cut ?? Cloth;
            on.DrawCircle(at, r, Gold, true, -1f, true);
            on.DrawArc(at, r * 0.8f, 0f, Mathf.Tau, 32, cutColour, Mathf.Max(1f, r * 0.08f), true);
            // Ten points alternate between 62% and 26% of the radius, starting straight up at
            // -π/2, which makes a five-pointed star.
            Vector2[] star = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                float angle = -Mathf.Pi / 2f + Mathf.Tau * i / 10f;
                float reach = i % 2 == 0 ? r * 0.62f : r * 0.26f;
                star[i] = at + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * reach;
            }
            on.DrawColoredPolygon(star, cutColour);
        }

        /// <summary>
        /// along points up and to the right, since y grows downward. The jaw ring sits a quarter of
        /// the size up-right of at, and the handle tip sits Shrink times half the size (0.36 of the
        /// size) down-left.
        /// </summary>
        public static void DrawWrench(CanvasItem on, Vector2 at, float size, Color colour)
        {
            float half = size / 2f;
            Vector2 along = new Vector2(1, -1).Normalized();
            Vector2 grip = at + along * half * 0.5f;
            Vector2 tip = at - along * half * Shrink;
            float bar = half * 0.3f;
            // The arc runs from 0.75 radians past the along direction round to 0.75 short of a
            // full turn, leaving a 1.5-radian gap facing away from the handle as the jaw opening.
            on.DrawArc(grip, half * 0.34f, Mathf.Atan2(along.Y, along.X) + 0.75f,
                     Mathf.Atan2(along.Y, along.X) + Mathf.Tau - 0.75f, 32, colour, half * 0.26f, true);
            on.DrawLine(grip - along * half * 0.3f, tip, colour, bar, true);
            // A circle of the bar's thickness rounds off the end of the handle.
            on.DrawCircle(tip, bar / 2f, colour, true, -1f, true);
        }

        /// <summary>
        /// The bubble is size wide and Shrink times size tall, lifted by 8% of size so the tail
        /// below it stays near at; the outline width follows size with a floor of 1.5 pixels.
        /// </summary>
        public static void DrawSpeech(CanvasItem on, Vector2 at, float size, Color colour)
        {
            float width = size, height = size * Shrink;
            Rect2 body = new Rect2(at - new Vector2(width / 2f, height / 2f + size * 0.08f), new Vector2(width, height));
            on.DrawStyleBox(Ring(colour, Mathf.Max(1.5f, size * 0.09f), size * 0.18f), body);
            Vector2 tail = new Vector2(body.Position.X + width * 0.25f, body.End.Y);
            on.DrawColoredPolygon(new[]
            {
                tail,
                tail + new Vector2(0, size * 0.2f),
                tail + new Vector2(size * 0.2f, 0),
            }, colour);
            // Three dots at 30%, 50% and 70% of the width along the bubble's vertical middle.
            for (int k = 0; k < 3; k++)
            {
                on.DrawCircle(new Vector2(body.Position.X + width * (0.3f + 0.2f * k), body.Position.Y + height / 2f),
                    size * 0.05f, colour, true, -1f, true);
            }
        }

        public static readonly Color Cloth      = new Color("143524");
        public static readonly Color ClothLight = new Color("1c4a35");
        public static readonly Color ClothDeep  = new Color("0b2118");
        /// <summary>
        /// The translucent panel colour at 80% alpha used by Plate and the round buttons;
        /// LacquerSolid is its opaque counterpart.
        /// </summary>
        public static readonly Color Lacquer      = new Color(0.024f, 0.078f, 0.051f, 0.80f);
        public static readonly Color LacquerSolid = new Color("0a1a12");
        public static readonly Color Gold     = new Color("bf9b4a");
        public static readonly Color GoldBright = new Color("e2c268");
        public static readonly Color Paper   = new Color("f4ecd8");
        public static readonly Color Ink     = new Color("2b2b2b");
        public static readonly Color InkSoft  = new Color("5b4d2c");
        public static readonly Color InkFaint = new Color("7a6a45");
        public static readonly Color Bone     = new Color("ece3cc");
        public static readonly Color BoneDim  = new Color("b8ad8f");
        public static readonly Color Crimson = new Color("a81f1f");
        public static readonly Color Lapis   = new Color("1d3b6e");
        public static readonly Color Shadow  = new Color(0f, 0f, 0f, 0.45f);
        public static readonly Color Amber     = new Color("f7a04c");
        public static readonly Color AmberDeep = new Color("e5883a");
        public static readonly Color Cream     = new Color("fbdeb4");
        public static readonly Color Night    = new Color("1c1a2f");
        public static readonly Color NightPane = new Color("2a2742");

        /// <summary>
        /// The same three paths as SerifPath, PersianPath and EmojiPath, in that order.
        /// </summary>
        public static readonly string[] Faces =
        {
            "res://assets/fonts/Alegreya.ttf",
            "res://assets/fonts/Vazirmatn-Regular.woff2",
            "res://assets/fonts/NotoColorEmoji.ttf",
        };
    }

    public partial class RoundButton : Button
    {
        /// <summary>
        /// Set by Look.Round; receives the button and its centre in local coordinates.
        /// </summary>
        public Action<CanvasItem, Vector2> Face { get; set; }

        public override void _Draw()
        {
            // The button's own styleboxes are drawn separately from this; when Face is null only
            // they appear.
            Face?.Invoke(this, Size / 2f);
        }
    }
}
