namespace Quamevel.Hokm;

/// <summary>How far a card's corner leaves the fan.</summary>
public static class HandLift
{
    /// <summary>Picked up to be played.</summary>
    public const float Tapped = 34f;

    /// <summary>Standing for a choice.</summary>
    public const float Stood = 24f;

    /// <summary>What a legal card does on its own, before the pointer finds it
    /// -- told apart by height, never by a colour the eye has to read.</summary>
    public const float Playable = 12f;

    public static float Of(CardSlot slot, bool tapped, bool playable)
    {
        if (tapped) return Tapped;
        if (Reach.Stands(slot)) return Stood;
        // An unplayable card stays flat in the fan.
        return playable ? Playable : 0f;
    }

    public static float Of(CardSlot slot) => Of(slot, slot.Lifted, slot.Playable);
}
