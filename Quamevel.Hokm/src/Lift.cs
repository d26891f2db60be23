using Godot;

namespace Quamevel.Hokm;

/// Lifts the screen while a keyboard covers the field being typed in, so the
/// field - and as much under it as it asks for - stays in sight above the keys.
public partial class Lift : Node
{
    /// A field's meta: how much under it must stay in sight with it.
    public static readonly StringName Under = "lift_under";

    /// How tall our own keyboard (Typing) stands now; zero when it is away.
    public static float Ours { get; set; }

    static Lift? _one;

    /// How far the screen is lifted now.
    float _lifted;

    /// Added once to the root, from the first scene.
    public static void Hold(Node node)
    {
        if (_one is not null) return;
        _one = new Lift { Name = "Lift" };
        // Deferred, since the root may still be busy setting up its children.
        node.GetTree().Root.CallDeferred(Node.MethodName.AddChild, _one);
    }

    public override void _Process(double delta)
    {
        if (GetTree().CurrentScene is not Control scene) return;
        float keys = Ours > 0 ? Ours : DisplayServer.VirtualKeyboardGetHeight() / Mathf.Max(0.01f, GetWindow().ContentScaleFactor);
        float wanted = 0;
        if (keys > 0 && GetViewport().GuiGetFocusOwner() is { } field && (field is LineEdit or TextEdit))
        {
            var rect = field.GetGlobalRect();
            float under = field.HasMeta(Under) ? field.GetMeta(Under).AsSingle() : 0f;
            float seen = GetViewport().GetVisibleRect().Size.Y - keys;
            // Measured where the field stands unlifted, so the lift does not chase itself.
            wanted = Mathf.Clamp(rect.End.Y + _lifted + under - seen, 0f, Mathf.Max(0f, rect.Position.Y + _lifted));
        }
        // Eased, about a fifth of the way each frame at 60 a second.
        float step = 1f - Mathf.Exp(-14f * (float)delta);
        float next = Mathf.Abs(wanted - _lifted) < 0.5f ? wanted : Mathf.Lerp(_lifted, wanted, step);
        if (Mathf.IsEqualApprox(next, _lifted)) return;
        scene.Position += new Vector2(0, _lifted - next);
        _lifted = next;
    }
}
