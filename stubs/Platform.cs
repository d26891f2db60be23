// A plain stand-in for the platform's own services, which are not part of this source: the store's
// in-app update, the installer a build fetched from the site is handed to, and the phone's Google
// sign-in sheet. It answers as a machine with none of them would: nothing to update, nothing
// installed, nobody signed in. The client's own logic (SiteUpdate, StoreUpdate, Vouching) reaches
// them only through here.
namespace Quamevel.Stubs;

/// <summary>The store's in-app update: never anything to update.</summary>
public static class StoreSide
{
    /// <summary>Whether the store has a newer build for this one.</summary>
    public static bool HasNewer => false;
    /// <summary>How much of the newer build the store has brought down, 0 to 1; null when it is not bringing one.</summary>
    public static float? Bringing => null;
    /// <summary>Whether the newer build is down and waits to be put in.</summary>
    public static bool Brought => false;
    /// <summary>Asks the store to bring the newer build down in the background.</summary>
    public static void Bring() { }
    /// <summary>Asks the store to put the brought build in; false when there is none.</summary>
    public static bool PutIn() => false;
}

/// <summary>The installer a build fetched from the site is handed to: there is none.</summary>
public static class SiteSide
{
    /// <summary>Whether this platform installs a build fetched from the site.</summary>
    public static bool Installs => false;
    /// <summary>Hands the fetched file to the installer; false when it was not taken.</summary>
    public static bool Install(string file) => false;
}

/// <summary>The phone's Google sign-in sheet: not there, and nobody signed in.</summary>
public static class SignInSheet
{
    /// <summary>Whether the sheet can be shown on this device.</summary>
    public static bool There => false;
    /// <summary>Shows the sheet for the nonce given.</summary>
    public static void Ask(string nonce) { }
    /// <summary>"ready", "closed" or "failed" once the sheet has answered; null while it has not.</summary>
    public static string? Answer => null;
    /// <summary>The provider's token once the answer is ready; nobody is signed in, so none.</summary>
    public static string? Token => null;
    /// <summary>Forgets the last answer.</summary>
    public static void Forget() { }
}
