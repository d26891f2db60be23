using System.Threading.Tasks;
using Godot;

namespace Quamevel.Hokm;

/// <summary>Questions put to the player on the way through a page.</summary>
public static class Flow
{
    /// <summary>Ask <paramref name="question"/> over <paramref name="on"/>: true for yes, false for no or for closing it.</summary>
    public static async Task<bool> Ask(Control on, string question, float h)
    {
        var ask = new ConfirmationDialog
        {
            DialogText = question,
            OkButtonText = Words.T("yes"),
            CancelButtonText = Words.T("no"),
            Exclusive = true,
        };
        ask.AddThemeFontSizeOverride("font_size", Mathf.Max(1, Mathf.RoundToInt(h * 0.026f)));
        var answer = new TaskCompletionSource<bool>();
        ask.Confirmed += () => answer.TrySetResult(true);
        ask.Canceled += () => answer.TrySetResult(false);
        on.AddChild(ask);
        ask.PopupCentered();
        bool yes = await answer.Task;
        ask.QueueFree();
        return yes;
    }
}
