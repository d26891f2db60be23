using Godot;
using Quamevel.Stubs;

namespace Quamevel.Hokm;

/// <summary>
/// A newer build brought by the store the game came from: at the door the store is asked to bring
/// it down in the background, the banner tells how far it has come, and once it is down it is put in
/// when the player asks or leaves.
/// </summary>
public static class StoreUpdate
{
    static bool _asked;
    static float? _came;
    static bool _brought;
    static double _since;

    /// <summary>The store is bringing a newer build, or has brought one.</summary>
    public static bool On => _came != null || _brought;

    /// <summary>The note while the store brings the build, null otherwise.</summary>
    public static string Telling => _came is { } came && !_brought
        ? Words.T("the store is bringing a newer Hokm: {0}%", Mathf.RoundToInt(came * 100f))
        : null;

    /// <summary>The note once the build is down, null otherwise.</summary>
    public static string Ready => _brought ? Words.T("a newer Hokm is here: tap to restart into it") : null;

    /// <summary>Once a frame: what the store says of the build it brings.</summary>
    public static void Watch(double delta)
    {
        _since += delta;
        if (_since < 1.0) return;
        _since = 0;
        var came = StoreSide.Bringing;
        bool brought = StoreSide.Brought;
        if (came == _came && brought == _brought) return;
        _came = came;
        _brought = brought;
        Newer.Stir();
    }

    /// <summary>The player is at the door: a newer build the store has is asked for, once.</summary>
    public static void AtTheDoor()
    {
        if (_asked || !StoreSide.HasNewer) return;
        _asked = true;
        StoreSide.Bring();
    }

    /// <summary>The player is leaving the door: a brought build goes in now.</summary>
    public static void Leaving()
    {
        if (_brought) TakeNow();
    }

    /// <summary>Has the store put the brought build in.</summary>
    public static void TakeNow()
    {
        if (!StoreSide.PutIn()) GD.Print("[newer] the store did not put the build in");
    }

    /// <summary>Takes a brought build; false when none waits.</summary>
    public static bool Take()
    {
        if (!_brought) return false;
        TakeNow();
        return true;
    }
}
