using System;
using System.Globalization;
using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>
/// What the house has to tell the player: a newer edition, the house's notice, a message of the day,
/// and a closing for an update.
/// </summary>
public static class Newer
{
    /// <summary>
    /// The address opened when no valid address of its own was given.
    /// </summary>
    public const string Otherwise = "https://tablehouse.example";
    /// <summary>
    /// A newer edition must be fetched before playing.
    /// </summary>
    public static bool Must { get; private set; }
    /// <summary>
    /// A newer edition is recommended.
    /// </summary>
    public static bool Should { get; private set; }
    /// <summary>
    /// Counts every change to what is known about a newer edition.
    /// </summary>
    public static int Said { get; private set; }
    /// <summary>
    /// Counts every change to what the banner shows.
    /// </summary>
    public static int Spoken { get; private set; }
    /// <summary>
    /// Where a newer edition is fetched from. It is only ever set to an address that
    /// Lines.IsNewerAt accepts, or to Otherwise.
    /// </summary>
    public static string At { get; private set; } = Otherwise;
    /// <summary>
    /// The house's notice with its id, <c>null</c> when there is none.
    /// </summary>
    public static (long Cup, string Text)? Notice { get; private set; }
    /// <summary>
    /// The house is closing for an update.
    /// </summary>
    public static bool Closing { get; private set; }
    /// <summary>
    /// Minutes until the house is expected back, or <c>null</c> when that is not known.
    /// </summary>
    public static int? ClosingMinutes => Closing && _backAt != null
        ? Math.Max(0, (int)Math.Ceiling((_backAt.Value - DateTime.UtcNow).TotalMinutes))
        : null;

    /// <summary>
    /// More than one minute left gives a count. One minute or less gives "in a moment". When the
    /// return time is unknown, there is a general closing line.
    /// </summary>
    private static string ClosingSays => Closing && _backAt != null
        ? ClosingMinutes is int minutes && minutes > 1
            ? Words.T("the house is being updated: new tables sit down again in about {0} minutes", minutes)
            : Words.T("the house is being updated: new tables sit down again in a moment")
        : Words.T("the house is closing for a moment: no new table sits down just now");
    /// <summary>
    /// The closing notice cannot be put away while the prices are open and no update note is shown.
    /// </summary>
    public static bool ClosingStays => Closing && AtThePrices
        && SiteUpdate.Telling == null && SiteUpdate.Ready == null
        && StoreUpdate.Telling == null && StoreUpdate.Ready == null;
    /// <summary>
    /// While the prices are open the closing is shown even after the player dismissed it.
    /// </summary>
    private static bool ClosingShown => Closing && (AtThePrices || !_closingPutAway);
    private static bool _closingPutAway;
    /// <summary>
    /// An absolute UTC time rather than a count of minutes, so ClosingMinutes counts down without
    /// being heard again.
    /// </summary>
    private static DateTime? _backAt;
    /// <summary>
    /// Whether the prices are open; a change is spoken while the house is closing.
    /// </summary>
    public static bool AtThePrices
    {
        get => _atThePrices;
        // Spoken goes up only when the closing is on, because only then does being at the prices
        // change the banner.
        set { if (_atThePrices == value) return; _atThePrices = value; if (Closing) Spoken++; }
    }

    private static bool _atThePrices;
    /// <summary>
    /// The room the prices have, while they are open.
    /// </summary>
    public static (float Width, float Height)? PricesRoom { get; set; }

    /// <summary>
    /// Zero means no message of the day has been dismissed.
    /// </summary>
    private static long _heraldPutAway;
    /// <summary>
    /// The house's message of the day with its id, <c>null</c> when there is none.
    /// </summary>
    public static (long Cup, string Text)? Herald { get; private set; }
    /// <summary>
    /// Called with the message's id when the message of the day is opened.
    /// </summary>
    public static Action<long> HeraldOpens { get; set; }
    /// <summary>
    /// Whether what is shown is the message of the day rather than an update note, the closing or the notice.
    /// </summary>
    public static bool ShownIsHerald => SiteUpdate.Telling == null && SiteUpdate.Ready == null && StoreUpdate.Telling == null && StoreUpdate.Ready == null && !ClosingShown
        && (Notice == null || Notice.Value.Cup == Session.NoticePutAway)
        && Herald != null && Herald.Value.Cup != _heraldPutAway;

    /// <summary>
    /// A message of the day arrived; the same message again changes nothing.
    /// </summary>
    public static void HearHerald(long cup, string text)
    {
        // The same id with new text counts as a new message and is shown again, even if the old
        // one was dismissed.
        if (Herald != null && Herald.Value.Cup == cup && Herald.Value.Text == text) return;
        Herald = (cup, text);
        Spoken++;
    }

    /// <summary>
    /// The house has no message of the day.
    /// </summary>
    public static void HearNoHerald()
    {
        if (Herald == null) return;
        Herald = null;
        Spoken++;
    }
    /// <summary>
    /// A newer edition is out, and where to fetch it.
    /// </summary>
    public static void Hear(bool must, string at)
    {
        Must = must;
        Should = !must;
        // An address that Lines.IsNewerAt rejects falls back to Otherwise.
        At = Lines.IsNewerAt(at) ? at : Otherwise;
        Said++;
    }

    /// <summary>
    /// The player was let in; a required edition no longer holds them back.
    /// </summary>
    public static void LetIn(bool toldOfANewer)
    {
        // Said goes up only when a required edition is actually lifted.
        if (Must) Said++;
        Must = false;
        // A recommendation stays only when the login itself told of a newer edition.
        if (!toldOfANewer) Should = false;
    }

    /// <summary>
    /// The house's notice arrived; the same notice again changes nothing.
    /// </summary>
    public static void HearNotice(long id, string text)
    {
        if (Notice != null && Notice.Value.Cup == id && Notice.Value.Text == text) return;
        Notice = (id, text);
        Spoken++;
    }

    /// <summary>
    /// The house has no notice.
    /// </summary>
    public static void HearNoNotice()
    {
        if (Notice == null) return;
        Notice = null;
        Spoken++;
    }

    /// <summary>
    /// The house is closing, or is back, with the minutes until it returns when known.
    /// </summary>
    public static void HearClosing(bool closing, int minutes = 0)
    {
        // A return time is known only for a closing with a positive number of minutes.
        DateTime? backAt = closing && minutes > 0 ? DateTime.UtcNow.AddMinutes(minutes) : null;
        // A repeat closing with a known return time is never skipped, so its time is refreshed
        // from now.
        if (Closing == closing && backAt == null && _backAt == null) return;
        Closing = closing;
        _backAt = backAt;
        // Once the house is back, the next closing shows again even if the last one was dismissed.
        if (!closing) _closingPutAway = false;
        Spoken++;
    }

    /// <summary>
    /// The text the banner shows now, or <c>null</c> for none.
    /// </summary>
    public static string Shown => (SiteUpdate.Telling ?? SiteUpdate.Ready) ?? ((StoreUpdate.Telling ?? StoreUpdate.Ready) ?? (ClosingShown
        ? ClosingSays
        : (Notice != null && Notice.Value.Cup != Session.NoticePutAway ? Notice.Value.Text
        : (Herald != null && Herald.Value.Cup != _heraldPutAway ? Herald.Value.Text : null))));

    /// <summary>
    /// The player dismissed the banner.
    /// </summary>
    public static void PutAway()
    {
        // A note that is still telling of an update cannot be dismissed.
        if (SiteUpdate.Telling != null || StoreUpdate.Telling != null) return;
        if (SiteUpdate.Ready != null) { SiteUpdate.TakeNow(); return; }
        if (StoreUpdate.Ready != null) { StoreUpdate.TakeNow(); return; }
        // Dismissing the message of the day also opens it, through HeraldOpens.
        if (ShownIsHerald)
        {
            var herald = Herald!.Value;
            _heraldPutAway = herald.Cup;
            Spoken++;
            HeraldOpens?.Invoke(herald.Cup);
            return;
        }
        if (ClosingStays) return;
        // Dismissing puts away the closing first. Only a later dismissal puts away the notice.
        if (Closing && !_closingPutAway)
        {
            _closingPutAway = true;
        }
        else if (Notice is { } notice) Session.NoticePutAway = notice.Cup;
        Spoken++;
    }

    /// <summary>
    /// Take a waiting update, or open the place a newer edition is fetched from.
    /// </summary>
    public static void Get()
    {
        // The store update is tried only if no site update was taken. The fetch page opens only
        // when neither is taken.
        if (!SiteUpdate.Take() && !StoreUpdate.Take())
        {
            Open();
        }
    }

    /// <summary>
    /// Open the place a newer edition is fetched from.
    /// </summary>
    public static void Open() => OS.ShellOpen(Lines.IsNewerAt(At) ? At : Otherwise);

    /// <summary>
    /// Have the banner read again.
    /// </summary>
    public static void Stir() => Spoken++;

    /// <summary>
    /// Whether to tell of a recommended edition, at most once a day.
    /// </summary>
    public static bool ShowTheShould()
    {
        if (!Should || Must) return false;
        // The date is a UTC calendar day, so "once a day" turns over at UTC midnight, not local
        // midnight.
        string today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (Session.NewerToldOn == today) return false;
        Session.NewerToldOn = today;
        return true;
    }

    /// <summary>
    /// Forget everything the house has said.
    /// </summary>
    public static void Forget()
    {
        Must = false;
        Should = false;
        At = Otherwise;
        Notice = null;
        Closing = false;
        _closingPutAway = false;
        _backAt = null;
        Herald = null;
        _heraldPutAway = 0;
        Said++;
        Spoken++;
    }
}
