/*
 * Gives TableView its five middle states, from None to InTheFan.
 */
using Quamevel.Hokm.Core;
using Godot;

namespace Quamevel.Hokm;
public partial class TableView : Control {
	enum MiddleState { None, OnItsWay, Lying, Going, InTheFan }
}
