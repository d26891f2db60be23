/*
 * Paints the button through a closure handed the button and its size.
 */
namespace Quamevel.Hokm;

using System;
using Godot;
using Godot.Bridge;

public partial class PlateButton : Button
{
  public Action<CanvasItem, Vector2> Paint { get; set; }

  public override void _Draw() => Paint?.Invoke(this, Size);
}
