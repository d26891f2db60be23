using Godot;

namespace Quamevel.Hokm;

/// <summary>The lantern door's light, as its ring burns round the medallions (FanusRing).</summary>
public static class Kermanshah
{
    /// <summary>The warmest of it: the ring's own gold, laid over a medallion's emblem.</summary>
    public static readonly Color Warmest = new(1f, 0.85f, 0.42f);
}
