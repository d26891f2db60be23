using System;
using System.Collections.Generic;
using Godot;

namespace Quamevel.Hokm;

// One point of interest shared by mouse, keyboard and pad. Keys and pad buttons are bound to the controls
// they press, and a hint beside each control names them.
public static class Reach
{
	public static readonly StringName Mark = "reach";
	public static readonly StringName Frame = "reach_frame";
	public static readonly StringName Corner = "reach_corner";
	public static readonly StringName Anywhere = "reach_anywhere";

	internal static readonly List<Bound> Binds = [];

	public const int Device = 29;

	static ReachHand? _hand;

	/// <summary>
	/// Reach is inactive until Open has added the hand and the hand reports it is awake.
	/// </summary>
	public static bool On => _hand is { Awake: true };

	// Whether the pad is what is steering.
	public static bool Pad => _hand is { Awake: true, ByPad: true };

	// Which pad is in the hand, so the words read that pad rather than the first one plugged in.
	public static int PadInHand => _hand?.PadInHand ?? 0;

	/// <summary>
	/// Quick holds only while the hand is both awake and pressing, and the session must also allow
	/// one-press play.
	/// </summary>
	public static bool Quick => _hand is { Awake: true, Pressing: true } && Session.OnePress;

	/// <summary>
	/// Reach counts as known at a desk, or whenever any pad is connected, even if that pad has not
	/// been used yet.
	/// </summary>
	public static bool Known => FullScreen.AtADesk || Godot.Input.GetConnectedJoypads().Count > 0;

	public static event Action? Changed;

	// The active scene, or the dialog that has taken its turn.
	public static Control? Scope { get; set; }

	public static IReadOnlyList<Control>? Among { get; set; }

	// The screen to bring things back to when there is nothing to point at: the game in play.
	public static Control? Home { get; set; }

	public static void Quiet(Node scene) => QuietScene = scene;
	internal static Node? QuietScene { get; private set; }

	public static void Open(Node node)
	{
		// Opening is idempotent: there is only ever one hand, however many scenes call Open.
		if (_hand is not null)
			return;
		_hand = new() { Name = "Reach" };

		// Deferred, since the root may still be busy setting up its children.
		node.GetTree().Root.CallDeferred(Node.MethodName.AddChild, _hand);
	}

	public static void Bind(Control button, Key key, JoyButton pad, Control? opens = null)
	{
		var bound = new Bound(button, key, pad, opens);
		Binds.Add(bound);
		// The binding is dropped when its button leaves the tree, so Binds never holds controls
		// that have been freed.
		button.TreeExiting += () => Binds.Remove(bound);
		button.AddChild(new ReachHint(bound));
	}

	public static void Bring(Control to) => _hand?.Ask(to, false);

	public static void Leave(Control thing)
	{
		if (thing.HasMeta(Mark))
			thing.RemoveMeta(Mark);
		// Home is cleared so that a later return to Home does not point at a control that has
		// gone.
		if (Home == thing)
			Home = null;
		_hand?.LetGo(thing);
	}

	public static bool Stands(Control on) => _hand is { Shows: true } && _hand.Target == on;

	internal static void Say() => Changed?.Invoke();

	// Names a pad button as the pad in hand labels it, with Xbox's words when it is neither a PlayStation
	// nor a Nintendo pad.
	internal static string PadWord(JoyButton button)
	{
		var name = Godot.Input.GetJoyName(PadInHand).ToLowerInvariant();
		// The pad is matched by substrings of its lowercased name, so the first family that
		// matches decides the labels.
		bool ps = name.Contains("ps") || name.Contains("dual") || name.Contains("sony");
		bool nx = name.Contains("nintendo") || name.Contains("switch") || name.Contains("joy-con");
		return button switch
		{
			JoyButton.A => ps ? "cross" : nx ? "B" : "A",
			JoyButton.B => ps ? "circle" : nx ? "A" : "B",
			JoyButton.X => ps ? "square" : nx ? "Y" : "X",
			JoyButton.Y => ps ? "triangle" : nx ? "X" : "Y",
			JoyButton.LeftShoulder => ps ? "L1" : nx ? "L" : "LB",
			JoyButton.RightShoulder => ps ? "R1" : nx ? "R" : "RB",
			JoyButton.Start => "menu",
			JoyButton.Back => "view",
			_ => string.Empty,
		};
	}

	// Godot's own names read as "Escape" and "Space"; a key with no mark at all comes back empty.
	internal static string KeyWord(Key key) => key switch
	{
		Key.None => string.Empty,
		Key.Escape => "Esc",
		Key.Backspace => "⌫",
		Key.Space => "␣",
		Key.Enter => "⏎",
		_ => OS.GetKeycodeString(key),
	};

	internal sealed record Bound(Control Button, Key Key, JoyButton Pad, Control? Opens);
}
