using System;
using Godot;

namespace Quamevel.Hokm;

/// <summary>A node that only hands each frame's time to whoever holds it.</summary>
public partial class Ticker : Node
{
    /// <summary>Run every frame with the seconds since the last.</summary>
    public Action<double> Tick { get; init; }

    public override void _Process(double delta) => Tick?.Invoke(delta);
}
