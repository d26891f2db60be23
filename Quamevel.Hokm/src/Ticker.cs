using System;
using Godot;

namespace Quamevel.Hokm;

/// <summary>A node that hands each frame's delta to <see cref="Tick"/> for as long as it is in the tree.</summary>
public partial class Ticker : Node
{
    public Action<double> Tick { get; init; }

    public override void _Process(double delta) => Tick?.Invoke(delta);
}
