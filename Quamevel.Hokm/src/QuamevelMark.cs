using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The mark. A canvas draws it in an off-screen viewport at a multiple of the window's pixels. A second
/// viewport reduces that image, and the result is shown lined up with the window's whole pixels.
/// </summary>
public partial class QuamevelMark : Control
{
    public static readonly Color Gold = QuamevelMarkCanvas.Gold;
    public static readonly Color Ground = QuamevelMarkCanvas.Ground;
    public const float LockupRadius = 0.24f;
    public const float LockupCentre = 0.335f;

    private Color _backdrop = Ground;

    /// <summary>The colour of the ground behind the mark.</summary>
    public Color Backdrop
    {
        get => _backdrop;
        set
        {
            _backdrop = value;
            if (_ground != null)
                _ground.Color = value;
        }
    }

    private float _share = 0.62f;
    private SubViewport _viewport;
    private SubViewport _half;
    private QuamevelMarkCanvas _canvas;
    private TextureRect _screen;
    private Viewport _window;

    public float Share
    {
        get => _share;
        set
        {
            _share = value;
            if (_canvas != null)
                _canvas.Share = value;
        }
    }

    private bool _lockup;
    public bool Lockup
    {
        get => _lockup;
        set
        {
            _lockup = value;
            if (_canvas != null)
                _canvas.Lockup = value;
        }
    }

    private ColorRect _ground;

    /// <summary>A band's glow, as the canvas holds it.</summary>
    public float Glow(int band) => _canvas.Glow(band);

    public void SetGlow(int band, float glow) => _canvas.SetGlow(band, glow);

    private static int Widest
        => _widest ??= (int)Mathf.Min(5120, RenderingServer.GetRenderingDevice()?.LimitGet(RenderingDevice.Limit.MaxTextureSize2D) ?? 4096);
    private static int? _widest;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _viewport = new SubViewport();
        AddChild(_viewport);
        _ground = new ColorRect { Color = _backdrop, MouseFilter = MouseFilterEnum.Ignore };
        _viewport.AddChild(_ground);
        _ground.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _canvas = new QuamevelMarkCanvas { Share = _share, Lockup = _lockup };
        _viewport.AddChild(_canvas);
        // The ground is added before the canvas, so the canvas draws on top of it.
        _canvas.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _half = new SubViewport();
        AddChild(_half);
        var resample = new TextureRect { StretchMode = TextureRect.StretchModeEnum.Scale, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, TextureFilter = CanvasItem.TextureFilterEnum.Linear, MouseFilter = MouseFilterEnum.Ignore, Texture = _viewport.GetTexture() };
        _half.AddChild(resample);
        resample.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _screen = new TextureRect { StretchMode = TextureRect.StretchModeEnum.Scale, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, TextureFilter = CanvasItem.TextureFilterEnum.Linear, MouseFilter = MouseFilterEnum.Ignore, Texture = _half.GetTexture() };
        AddChild(_screen);
        Resized += Lay;
        _window = GetViewport();
        _window.SizeChanged += RelayLater;
        Lay();
    }

    public override void _ExitTree()
    {
        if (_window != null)
            _window.SizeChanged -= RelayLater;
        _window = null;
    }

    /// <summary>Relayed once the layout that set the size has settled, not during the size pass itself.</summary>
    private void RelayLater() => Callable.From(Lay).CallDeferred();

    /// <summary>
    /// Sizes both renders from the window's pixels and lines the shown image up with whole pixels. The
    /// mark is drawn at four times those pixels when that fits the widest texture the hardware allows.
    /// Otherwise it is drawn at twice the size with multisampling.
    /// </summary>
    private void Lay()
    {
        if (!IsInsideTree())
            return;
        // This combines the control's canvas transform with the window's final stretch transform,
        // giving real screen pixels per unit of Size.
        Transform2D toWindow = GetViewport().GetFinalTransform() * GetGlobalTransformWithCanvas();
        var scale = toWindow.Scale.Abs();
        // A zero or flipped scale, for example a hidden or collapsed parent, would give empty or
        // meaningless sizes. Laying out is skipped until the next resize.
        if (scale.X <= 0 || scale.Y <= 0)
            return;
        Vector2 origin = toWindow.Origin;
        var place = new Vector2I(Mathf.Max(1, Mathf.RoundToInt(Size.X * scale.X)), Mathf.Max(1, Mathf.RoundToInt(Size.Y * scale.Y)));
        // Moving the shown image by the fraction its origin falls off a whole pixel, divided back
        // into local units, makes its top left corner land exactly on a screen pixel.
        _screen.Position = (origin.Round() - origin) / scale;
        _screen.Size = (Vector2)place / scale;
        // For example, a 1000 by 600 pixel place with a limit of 4096 gives 4000, which fits, so
        // the 4x path is used. A 1200 pixel place gives 4800, which does not fit, so 2x with MSAA
        // is used instead.
        bool larger = Mathf.Max(place.X, place.Y) * Supersample <= Widest;
        int sized = larger ? Supersample : 2;
        _viewport.Size = place * sized;
        // The middle viewport is always 2x or 1x the place, half of the first render. The final
        // TextureRect then scales it down linearly to the place.
        _half.Size = place * (sized / 2);
        _viewport.Msaa2D = larger ? Viewport.Msaa.Disabled : Viewport.Msaa.Msaa4X;
    }

    private const int Supersample = 4;
}
