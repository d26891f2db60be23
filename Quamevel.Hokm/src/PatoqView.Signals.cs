/*
 * Declares the view's two parameterless Godot signals, Closed and SignIn (Godot drops the
 * EventHandler suffix), and a private four-value enum.
 */
using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public partial class PatoqView : Control
{
    [Godot.Signal]
    public delegate void ClosedEventHandler();

    [Godot.Signal]
    public delegate void SignInEventHandler();

    private enum Kind { Main, Plain, Danger, Felt }
}
