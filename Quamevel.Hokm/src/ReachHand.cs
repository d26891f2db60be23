using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

/// The one hand that keys and pads steer (see Reach): it wakes when a key or a
/// pad moves it and sleeps when the mouse does, steps the point from control to
/// control in the direction asked, presses what it is on, presses the controls
/// keys and pad buttons are bound to, and carries the ring (ReachHalo) that
/// shows where it is.
public partial class ReachHand : Node
{
    /// A pad or the keys have moved it since the mouse last did.
    public bool Awake { get; private set; }

    /// The pad is what moved it last.
    public bool ByPad { get; private set; }

    /// The pad that moved it last.
    public int PadInHand { get; private set; }

    /// The press is down.
    public bool Pressing { get; private set; }

    /// The press is held on the control it is on.
    public bool Held => Pressing && Shows;

    /// The control the point is on.
    public Control? Target { get; private set; }

    /// Whether the ring shows: awake, on a control that is there to be seen.
    public bool Shows => Awake && Target is { } on && GodotObject.IsInstanceValid(on) && on.IsVisibleInTree();

    /// On a control the point roams freely over (Reach.Anywhere), rather than standing on it.
    public bool OnWhole => Target is { } on && GodotObject.IsInstanceValid(on) && on.HasMeta(Reach.Anywhere);

    /// Where the point is when it roams, on the screen.
    public Vector2 At { get; private set; }

    /// How far a key or the stick moves the roaming point in a second, as a share of the screen's height.
    const float Roams = 0.6f;

    ReachHalo? _halo;

    public override void _Ready()
    {
        // Godot's own ui_accept holds Enter and Space but no pad button: every pad's A (cross) presses too.
        InputMap.ActionAddEvent("ui_accept", new InputEventJoypadButton { ButtonIndex = JoyButton.A, Device = -1 });
        var layer = new CanvasLayer { Layer = 120 };
        AddChild(layer);
        _halo = new ReachHalo(this) { MouseFilter = Control.MouseFilterEnum.Ignore };
        layer.AddChild(_halo);
    }

    /// The point brought to <paramref name="to"/>, waking the hand when asked to.
    public void Ask(Control to, bool wake)
    {
        Target = to;
        At = to.GetGlobalTransformWithCanvas() * (to.Size / 2);
        if (wake) Wake(ByPad);
    }

    /// A control going away takes the point with it.
    public void LetGo(Control thing)
    {
        if (Target == thing) Target = null;
    }

    public override void _Process(double delta)
    {
        if (_halo is { } halo)
        {
            halo.Size = halo.GetViewportRect().Size;
            halo.QueueRedraw();
        }
        if (!Awake) return;
        if (Target is not { } on || !GodotObject.IsInstanceValid(on) || !on.IsVisibleInTree())
        {
            Target = Reach.Home is { } home && GodotObject.IsInstanceValid(home) && home.IsVisibleInTree() ? home : Candidates().FirstOrDefault();
            if (Target is { } found) At = found.GetGlobalTransformWithCanvas() * (found.Size / 2);
        }
        if (OnWhole)
        {
            var push = Input.GetVector("ui_left", "ui_right", "ui_up", "ui_down");
            var screen = GetViewport().GetVisibleRect().Size;
            At = (At + push * screen.Y * Roams * (float)delta).Clamp(Vector2.Zero, screen);
        }
    }

    public override void _Input(InputEvent @event)
    {
        bool slept = !Awake;
        switch (@event)
        {
            case InputEventMouseMotion { Relative: var moved } when moved.LengthSquared() > 4:
                if (Awake) { Awake = false; Pressing = false; Reach.Say(); }
                return;
            case InputEventJoypadButton pad:
                PadInHand = pad.Device;
                if (pad.Pressed) Wake(true);
                break;
            case InputEventJoypadMotion stick when Mathf.Abs(stick.AxisValue) > 0.5f:
                PadInHand = stick.Device;
                Wake(true);
                break;
            case InputEventKey { Pressed: true, Echo: false }:
                if (Bound(@event)) { GetViewport().SetInputAsHandled(); return; }
                break;
        }
        if (@event is InputEventJoypadButton { Pressed: true } && Bound(@event)) { GetViewport().SetInputAsHandled(); return; }
        // The game's own keyboard feeds its Done as Enter to the field it writes in: that key passes while it shows.
        if (@event is InputEventKey && Typing.Shown && @event.IsAction("ui_accept")) return;

        if (@event.IsActionPressed("ui_accept"))
        {
            // A press from sleep only wakes the hand: a pad's A woke it above, so it is handled here too.
            if (slept) { Wake(@event is InputEventJoypadButton); if (@event is InputEventJoypadButton) GetViewport().SetInputAsHandled(); return; }
            Pressing = true;
            GetViewport().SetInputAsHandled();
            return;
        }
        if (@event.IsActionReleased("ui_accept") && Pressing)
        {
            Press();
            Pressing = false;
            GetViewport().SetInputAsHandled();
            return;
        }
        if (OnWhole) return;
        foreach (var (action, way) in Ways)
        {
            if (!@event.IsActionPressed(action, true)) continue;
            if (slept) { Wake(@event is InputEventJoypadButton or InputEventJoypadMotion); }
            else Step(way);
            GetViewport().SetInputAsHandled();
            return;
        }
    }

    static readonly (string Action, Vector2 Way)[] Ways =
    [
        ("ui_left", Vector2.Left), ("ui_right", Vector2.Right), ("ui_up", Vector2.Up), ("ui_down", Vector2.Down),
    ];

    void Wake(bool byPad)
    {
        bool changed = !Awake || ByPad != byPad;
        Awake = true;
        ByPad = byPad;
        if (changed) Reach.Say();
    }

    /// A key or pad button bound to a control presses it.
    bool Bound(InputEvent @event)
    {
        foreach (var bound in Reach.Binds.ToArray())
        {
            bool hit = @event is InputEventKey key ? bound.Key != Key.None && key.Keycode == bound.Key
                : @event is InputEventJoypadButton button && button.ButtonIndex == bound.Pad;
            if (!hit || !GodotObject.IsInstanceValid(bound.Button) || !bound.Button.IsVisibleInTree()) continue;
            if (bound.Button is BaseButton { Disabled: true }) continue;
            if (Scope() is { } scope && !scope.IsAncestorOf(bound.Button)) continue;
            Click(bound.Button);
            if (bound.Opens is { } opens) Callable.From(() => { if (GodotObject.IsInstanceValid(opens)) Ask(opens, false); }).CallDeferred();
            return true;
        }
        return false;
    }

    /// The control the point is on is pressed: a card is tapped, anything else clicked where the point is.
    void Press()
    {
        if (!Shows || Target is not { } on) return;
        if (on is CardSlot slot) { slot.RehearseTap(); return; }
        if (OnWhole) { ClickAt(At); return; }
        Click(on);
    }

    void Click(Control on)
    {
        if (on is BaseButton button) { button.EmitSignal(BaseButton.SignalName.Pressed); return; }
        ClickAt(on.GetGlobalTransformWithCanvas() * (on.Size / 2));
    }

    void ClickAt(Vector2 at)
    {
        foreach (bool down in new[] { true, false })
            GetViewport().PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = down, Position = at, GlobalPosition = at });
    }

    /// The next control in a way: the nearest whose middle lies that way, the way itself counting more than the side.
    void Step(Vector2 way)
    {
        var from = Target is { } on && GodotObject.IsInstanceValid(on) ? Middle(on) : At;
        Control? best = null;
        float bestScore = float.MaxValue;
        foreach (var each in Candidates())
        {
            if (each == Target) continue;
            var off = Middle(each) - from;
            float along = off.Dot(way);
            if (along <= 1f) continue;
            float score = along + 2.5f * Mathf.Abs(off.Dot(new Vector2(way.Y, -way.X)));
            if (score < bestScore) { bestScore = score; best = each; }
        }
        if (best is null) return;
        Target = best;
        At = Middle(best);
        Sound.Play("tap");
    }

    static Vector2 Middle(Control on) => on.GetGlobalTransformWithCanvas() * (on.Size / 2);

    Node? Scope() => Reach.Scope is { } scope && GodotObject.IsInstanceValid(scope) && scope.IsVisibleInTree() ? scope : null;

    /// What the point may stand on: the controls it is told of, else the buttons and marked controls of the scope or scene.
    IEnumerable<Control> Candidates()
    {
        if (Reach.Among is { } among) return among.Where(each => GodotObject.IsInstanceValid(each) && each.IsVisibleInTree());
        var found = new List<Control>();
        void Walk(Node node)
        {
            foreach (var child in node.GetChildren())
            {
                if (child is CanvasItem { Visible: false }) continue;
                if (child is Control control && (control.HasMeta(Reach.Mark) || control is BaseButton { Disabled: false } && control.MouseFilter != Control.MouseFilterEnum.Ignore))
                    found.Add(control);
                Walk(child);
            }
        }
        if ((Scope() ?? GetTree().CurrentScene) is { } root) Walk(root);
        return found;
    }
}
