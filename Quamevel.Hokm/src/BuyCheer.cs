using Godot;

namespace Quamevel.Hokm;

/// <summary>"Yours now", said once over the tag a purchase was paid in, fading as it rises.</summary>
public static class BuyCheer
{
    /// <summary>How long the word stays, in milliseconds from the purchase.</summary>
    private const ulong Lasts = 1600;

    private static readonly StringName Said = "buy-cheer";

    /// <summary>Say it over <paramref name="pill"/>, for what is left of its time since <paramref name="at"/>; once a tag.</summary>
    public static void On(Button pill, ulong at)
    {
        ulong since = Time.GetTicksMsec() - at;
        if (since >= Lasts || pill.HasMeta(Said)) return;
        pill.SetMeta(Said, true);
        var word = new Label
        {
            Text = Words.T("yours now"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Size = pill.Size,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        word.AddThemeFontOverride("font", Look.Bold);
        word.AddThemeFontSizeOverride("font_size", Mathf.Max(1, Mathf.RoundToInt(pill.Size.Y * 0.42f)));
        word.AddThemeColorOverride("font_color", Tiles.Gold);
        pill.AddChild(word);
        double left = (Lasts - since) / 1000.0;
        Tween rise = word.CreateTween().SetParallel();
        rise.TweenProperty(word, "position:y", -pill.Size.Y * 0.9f, left);
        rise.TweenProperty(word, "modulate:a", 0f, left);
        rise.Chain().TweenCallback(Callable.From(word.QueueFree));
    }
}
