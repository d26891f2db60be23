namespace Quamevel.Hokm;

using System;
using Godot;

// A control that paints itself through a closure: no art, no import, no file.
//
// The paint closure is the whole interface. It gets the control and its size, so any CanvasItem drawing call is available to it.
public partial class Drawn: Control
{
  public Action<CanvasItem, Vector2> Paint { get; set; }

  /// <summary>
  /// With no paint routine set the control draws nothing.
  /// </summary>
  public override void _Draw() => Paint?.Invoke(this, Size);
}
