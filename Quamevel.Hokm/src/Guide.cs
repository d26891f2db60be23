using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// Sorush, the house's guide: a one-time callout the first time a player
/// meets something, one at a time, with an off switch kept in settings.
/// </summary>
public static class Guide
{
    /// <summary>
    /// These keys are stored joined by '+', so none may contain '+'.
    /// </summary>
    public const string Welcome = "welcome";
    public const string Again = "again";
    public const string SignIn = "signin";     // what they won and what signing in adds
    public const string Item = "item";         // the first thing they own
    public const string Bazaar = "bazaar";     // coins mean nothing but the bazaar
    public const string Letter = "letter";     // a decree, three a day
    public const string Badge = "badge";
    public const string Step = "step";         // the story tells they've climbed one
    public const string Circle = "circle";     // a crowd of their own
    public const string Cup = "cup";           // step forward now, be called later
    public const string Game = "game";
    public const string Signed = "signed";     // their own name and their own purse
    public const string Online = "online";     // a number that follows you
    public const string Decree = "decree";
    public const string Keepsake = "keepsake"; // the card given back at the goodbye
    public const string Hakem = "hakem";       // five cards and one decision
    public const string Kot = "kot";           // a kot, counted
    public const string Tea = "tea";           // the glass by their seat
    public const string Throw = "throw";       // something thrown at the table
    public const string Early = "early";       // laying a card before their turn
    public const string Run = "run";           // the side-suit run, led by its top
    public const string RunPick = "runpick";   // the same run, picking where to stop
    public const string Middle = "middle";     // the weak first five, asked freely
    public const string SitOut = "sitout";     // two misses, the party plays
    public const string Sort = "sort";         // the tray at their elbow

    /// <summary>
    /// Loaded lazily from Session on first use; Forget clears it without touching Session.
    /// </summary>
    static HashSet<string> _met;
    /// <summary>
    /// Null until read, so Session.GuideQuiet is read only once per run unless Switch or Forget
    /// sets it.
    /// </summary>
    static bool? _quiet;
    // At most one line per screen; Visit opens the next screen's chance.
    static bool _said;

    /// <summary>
    /// What they've been told before: the key names joined with '+', kept in Session.
    /// </summary>
    static HashSet<string> Known => _met ??= new(Session.GuideMet.Split('+', System.StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// On unless the player has turned it off; read from Session once.
    /// </summary>
    public static bool On => !(_quiet ??= Session.GuideQuiet);

    public static bool Met(string key) => Known.Contains(key);

    /// <summary>
    /// Writes back to Session only when at least one key is really new, so repeated calls for keys
    /// already met cost no save.
    /// </summary>
    public static void Meet(params string[] keys)
    {
        var added = false;
        foreach (var key in keys) added |= Known.Add(key);
        if (added) Session.GuideMet = string.Join('+', Known);
    }

    /// <summary>
    /// Every key met so far.
    /// </summary>
    public static IReadOnlyCollection<string> AllMet => Known;

    public static void Switch(bool on)
    {
        // Cache and Session are set together, so On and the stored value stay in step.
        _quiet = !on;
        Session.GuideQuiet = !on;
        if (!on) SorushRibbon.Hush();
    }

    /// <summary>
    /// The settings switch's state and the keys met elsewhere. When the switch
    /// changed since it was last heard, the guide follows it and this returns
    /// false; otherwise it returns whether the guide disagrees with the switch.
    /// </summary>
    public static bool Heard(bool quiet, IReadOnlyList<string> met)
    {
        // The keys join whether or not he speaks.
        Meet(met.ToArray());
        // Fixed names: the last state is stored and compared as a string.
        var now = quiet ? "off" : "on";
        // An empty stored value means the switch has never been heard, so the guide falls in line
        // with it.
        var before = Session.GuideQuietHeard;
        if (before != now) Session.GuideQuietHeard = now;
        // The length check covers a first call that finds "on" already stored by an earlier run;
        // when the values differ, the switch wins.
        if (before.Length == 0 || before != now)
        {
            // On == quiet means the guide and the switch disagree, so the guide follows.
            if (On == quiet) Switch(!quiet);
            return false;
        }
        // A true result here means the switch has not moved since it was last heard, yet the guide
        // was changed some other way.
        return On == quiet;
    }

    public static void Visit() => _said = false;   // a new screen is a new chance to be heard

    /// <summary>
    /// On, nothing said yet on this screen, and no line still being spoken.
    /// </summary>
    public static bool Free => On && !_said && !SorushRibbon.Speaking;

    // One line at a time, looked up in the same call as its Met check.
    public static bool Say(Node from, string key, params object[] with) => Say(from, key, null, null, with);

    public static bool Say(Node from, string key, string plaque, System.Action pressed, params object[] with)
    {
        // Met is checked before Free, so a key heard before never uses up this screen's one line.
        if (Met(key) || !Free) return false;
        var said = Line(key);
        if (said == null) return false;
        Speak(from, key, said, plaque, pressed, with);
        return true;
    }

    /// <summary>
    /// A gift's line: said whenever the guide is on, whether or not it was met
    /// before or this screen has already heard one.
    /// </summary>
    public static void SayGift(Node from, string gift, string plaque, System.Action pressed, params object[] with)
    {
        if (!On || Line(gift) is not { } said) return;
        Speak(from, gift, said, plaque, pressed, with);
    }

    static void Speak(Node from, string key, string line, string plaque, System.Action pressed, object[] with)
    {
        // Gift lines also set _said, so a gift blocks the ordinary line for the rest of this
        // screen.
        _said = true;
        // Hearing Welcome covers Again too.
        if (key == Welcome) Meet(Welcome, Again);
        else Meet(key);
        // The first two lines without a button of their own offer the off switch.
        var heard = Session.GuideSaid++;
        // A caller's own plaque always wins over the off switch offer.
        var offer = heard < 2 && plaque == null;
        // Words.T receives the arguments only when there are some, so a line without any is never
        // formatted.
        SorushRibbon.Say(from, with.Length > 0 ? Words.T(line, with) : Words.T(line),
            offer ? "no more hints" : plaque,
            offer ? () => Enough(from) : pressed,
            Lasts);
    }

    static void Enough(Node from)
    {
        Switch(false);
        Quieted?.Invoke();
        // This reply goes straight to the ribbon, so it still shows after Switch(false) has hushed
        // the guide.
        SorushRibbon.Say(from, Words.T("As you wish. You can call me back from settings."), null, null, 6);
    }

    /// <summary>
    /// Raised when the player turns the guide off from the button under its line.
    /// </summary>
    public static event System.Action Quieted;

    /// <summary>
    /// How long a line stays up.
    /// </summary>
    public static double Lasts { get; set; } = 14;

    // The guide's line for a key, or null for a key it has no line for.
    public static string Line(string key) => key switch
    {
        Welcome => "Welcome, {0}. I'm Sorush. The first time you meet something new here I'll say a word about it, and no more.",
        Again => "I'm Sorush. You know this house already, so I'll only speak when you reach something you haven't tried yet.",
        Game => "Your first game is behind you. {0} coins from me, to start with.",
        SignIn => "Your first game is behind you. Sign in and your purse follows you, and the bazaar, online play and the tournament open too.",
        Signed => "From now on what you win stays with you, on this phone and the next one. {0} coins from me to start your purse.",
        Item => "This one is yours now. Tap your name at the door and choose it under \"my look\".",
        Bazaar => "The coins you win at the table are spent here. Nothing in this bazaar makes anyone play better, only look better.",
        Online => "That number is your farr: it rises with a win at a coin table and falls with a loss. {0} coins from me for your first online table.",
        Letter => "The king has sent you a letter. Three small decrees a day and a bigger one each week, and every one pays coins.",
        Decree => "Your first decree is done. {0} coins from me, on top of the king's coins.",
        Badge => "This is your first badge. Up to three can sit beside your name at the table: choose them on your page.",
        Step => "You've reached a new step, and its gift is waiting. Open the leaderboard and take it from the road.",
        Circle => "A circle is your own crowd, family or friends, with its own table and its own score. Make one, or join with a code a friend sends you.",
        Cup => "Each tablet is a tournament with its own start time. Put your name down, and you'll be called to the table when it begins.",
        Keepsake => "You know your way round this house now. Keep this card back to remember me by; if you ever need me, I'm in settings, under \"about\".",
        Hakem => "You are the hakem this round. Look at your first five cards and call the suit you're strongest in.",
        Kot => "That was a kot: seven tricks to nothing. It counts two, and three when it falls on the hakem.",
        Tea => "The glass by your seat is your tea. Ask for it, and if the table agrees you all rest after the trick.",
        Throw => "Something just flew across the table. You can throw too, and nobody sees who it was.",
        Early => "This table lets you come early: lay a card face down before your turn and it's played the moment your turn comes.",
        Run => "Holding the ace, king and queen of one suit? Lead the run: all three go down together and the table answers them trick by trick.",
        RunPick => "A run of hokm goes down only as far as the card you tap. Tap the lowest one lifted to lead them all.",
        Middle => "If you're the hakem and your five are weak, call \"partner's middle\": your partner's third card is turned up and its suit is hokm.",
        SitOut => "Two turns went by, so the table is playing your cards. Tap \"I am back\" to take them again.",
        Sort => "The button with the three cards puts your hand in order. Hold a finger on it to choose the order, or to have the hand sort itself after every deal.",
        _ => null,
    };

    /// <summary>
    /// A player who has already played alone or walked the road meets the
    /// welcome and the hakem line at once, and the sign-in line when signed in.
    /// </summary>
    public static void OldHand()
    {
        // Meets nothing unless the player is new to the welcome and has played alone or walked at
        // least one step of the road.
        if (Met(Welcome) || (!Session.PlayedAlone && Session.RoadWalked <= 0)) return;
        Meet(Welcome, Hakem);
        if (Session.SignedIn) Meet(SignIn);
    }

    public static readonly string[] Gifts = { Signed, Game, Online, Decree, Keepsake };

    public static readonly string[] All = { Welcome, Again, Game, SignIn, Signed, Item, Bazaar, Online, Letter, Decree, Badge, Step, Circle, Cup, Keepsake, Hakem, Kot, Tea, Throw, Early, Run, RunPick, Middle, SitOut, Sort };

    /// <summary>
    /// Resets the in-memory state as a fresh start: nothing met and the guide on. Session is left
    /// alone until the next Meet or Switch writes it.
    /// </summary>
    internal static void Forget()
    {
        _met = new();
        _quiet = false;
        _said = false;
    }
}
