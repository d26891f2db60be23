using System.Globalization;
using System.Text;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>Telling time where the reader lives. The game keeps moments in UTC; this is the
/// one place they become a date and a time someone's kitchen clock would recognise.
///
/// On Windows the device reports its zone by a Windows id, which Godot's tzdata does not know by that
/// name, so it is turned into an IANA id first. [ReadsAsZone] in `Lines` decides whether the result
/// reads as a zone.</summary>
public static class MyClock
{
    /// <summary>The zone this device is in, for the first sight of the setting only: a zone someone
    /// has chosen is their word and moving devices does not change it.</summary>
    public static string Device()
    {
        string name = TimeZoneInfo.Local.Id;
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(name, out string iana)) name = iana;
        // This returns null, not the raw id, when the result does not read as a zone. Callers must
        // allow for null.
        return Lines.ReadsAsZone(name) ? name : null;
    }

    /// <summary>The reader's clock, cached against the setting so a frame redraw costs nothing.</summary>
    public static TimeZoneInfo Zone
    {
        get
        {
            string wanted = Session.Clock;
            // The cache is keyed on the setting's text. A change of setting rebuilds it on the
            // next read, and the null check makes the first read always resolve.
            if (_zone != null && wanted == _read) return _zone;
            _read = wanted;
            // An empty or unknown setting falls back to the device's local zone, so this never
            // returns null.
            _zone = wanted.Length > 0 && TimeZoneInfo.TryFindSystemTimeZoneById(wanted, out TimeZoneInfo found)
                ? found : TimeZoneInfo.Local;
            return _zone;
        }
    }

    /// <summary>The zone in force, however the reader chose it.</summary>
    public static string Name
        => Session.Clock is { Length: > 0 } name && TimeZoneInfo.TryFindSystemTimeZoneById(name, out _)
            ? name : Device();

    /// <summary>A UTC moment where the reader lives.</summary>
    public static DateTime There(DateTime moment) => There(moment, Zone);

    /// <summary>
    /// A Local moment is turned into UTC first. An Unspecified moment is taken as already UTC, not
    /// as local time.
    /// </summary>
    static DateTime There(DateTime moment, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTimeFromUtc(moment.Kind == DateTimeKind.Local
            ? moment.ToUniversalTime() : DateTime.SpecifyKind(moment, DateTimeKind.Utc), zone);

    /// <summary>Right now, where the reader lives.</summary>
    public static DateTime Now => There(DateTime.UtcNow);

    /// <summary>A moment's time of day. Always 24-hour: there is no AM or PM to be translated, and
    /// nobody here writes one.</summary>
    public static string Hour(DateTime moment) => Said(There(moment));

    static string Said(DateTime there)
        => Words.Digits(there.ToString("HH:mm", CultureInfo.InvariantCulture));

    /// <summary>
    /// One shared calendar instance, used only to read the year, month and day.
    /// </summary>
    static readonly PersianCalendar Solar = new();

    /// <summary>Persian months, in the order the calendar counts them.</summary>
    public static readonly string[] SolarMonths =
        ["Farvardin", "Ordibehesht", "Khordad", "Tir", "Mordad", "Shahrivar",
         "Mehr", "Aban", "Azar", "Dey", "Bahman", "Esfand"];

    /// <summary>English month names in the order `GregorianCalendar` counts them, handed to the
    /// translator one by one.</summary>
    public static readonly string[] Months =
        ["January", "February", "March", "April", "May", "June", "July", "August",
         "September", "October", "November", "December"];

    /// <summary>The short form read where the hour sits in the same line. `{0}` is where the day
    /// number belongs; each is handed to the translator whole, so every language puts the day where
    /// it reads it.</summary>
    public static readonly string[] ShortDays =
        ["{0} Jan", "{0} Feb", "{0} Mar", "{0} Apr", "{0} May", "{0} Jun",
         "{0} Jul", "{0} Aug", "{0} Sep", "{0} Oct", "{0} Nov", "{0} Dec"];

    /// <summary>The day as a player reads it: the span's date is already chosen for the reader, and
    /// what they want then is the day rather than a clock. The season goes with the calendar in
    /// force: under Persian there is no "January", and saying one is the English leaking.
    /// `whole` adds the year for a record kept off the box (a hand's number in the archive), since a
    /// row handed back days later could be last year's.</summary>
    public static string Day(DateOnly day, bool whole = false)
    {
        DateTime midnight = day.ToDateTime(TimeOnly.MinValue);
        bool solar = Words.SolarHijri;
        (int year, int month, int number) = solar
            ? (Solar.GetYear(midnight), Solar.GetMonth(midnight), Solar.GetDayOfMonth(midnight))
            : (midnight.Year, midnight.Month, midnight.Day);
        // Gregorian without the year uses the translated short template with the day filled in.
        // The calendars count months from 1, hence month - 1.
        if (!solar && !whole) return Words.T(ShortDays[month - 1], number);
        string season = Words.T(solar ? SolarMonths[month - 1] : Months[month - 1]);
        return whole ? $"{Words.N(number)} {season} {Words.N(year)}" : $"{Words.N(number)} {season}";
    }

    /// <summary>When something last happened, kept in UTC and shown where the reader lives. The day
    /// is put before the hour when it is not today.</summary>
    public static string Stamp(DateTime moment)
    {
        DateTime there = There(moment);
        // "Today" means the reader's today, since both sides are in the reader's zone.
        return there.Date == Now.Date
            ? Said(there) : $"{Day(DateOnly.FromDateTime(there))} {Said(there)}";
    }

    /// <summary>One reading of a zone id, for the picker.</summary>
    public static string Place(string zone)
    {
        foreach ((string id, string city) in Places)
            if (id == zone) return Words.T(city);
        // For an id outside Places, the last path segment is shown with underscores as spaces:
        // "America/Argentina/Buenos_Aires" reads "Buenos Aires". An id with no '/' is returned
        // whole, because LastIndexOf gives -1.
        return zone[(zone.LastIndexOf('/') + 1)..].Replace('_', ' ');
    }

    /// <summary>The time a zone reads right now, for offering it. Empty when the host has no data
    /// for it, because offering a zone this same screen would then refuse to print is a trap.</summary>
    public static string HourIn(string zone)
        => TimeZoneInfo.TryFindSystemTimeZoneById(zone, out TimeZoneInfo found)
            ? Said(There(DateTime.UtcNow, found)) : string.Empty;

    /// <summary>The zones a player may settle on, each by one city, leaving out those the
    /// host has no data for. The device's own and the one in force are put first when they are not
    /// already there, because a reader should find "here" without typing it, and "in use" without
    /// scrolling past forty cities to meet it.</summary>
    public static IReadOnlyList<string> Offered()
    {
        List<string> zones = [];
        foreach ((string id, string _) in Places)
            if (TimeZoneInfo.TryFindSystemTimeZoneById(id, out _)) zones.Add(id);
        // Name can be null when the setting is unusable and the device's zone does not read as a
        // zone. The pattern skips null rather than inserting it.
        if (Name is { } chosen && !zones.Contains(chosen)) zones.Insert(0, chosen);
        // This is inserted after the chosen zone, so when both are missing from the list the
        // device's zone ends up first and the chosen one second. When they are the same zone it
        // appears only once, because of the Contains check.
        if (Device() is { } mine && !zones.Contains(mine)) zones.Insert(0, mine);
        return zones;
    }

    /// <summary>The offered zones a reader's typing reaches, best first: one where the text starts a
    /// word before one that only contains it. Matched against each city as translated and as written,
    /// and against the id itself. Blank text finds all of it.</summary>
    public static IReadOnlyList<string> Found(string typed)
    {
        IReadOnlyList<string> offered = Offered();
        string want = Folded(typed);
        // Blank or whitespace-only typing folds to empty and returns the full offered list.
        if (want.Length == 0) return offered;
        List<string> begins = [];
        List<string> within = [];
        foreach (string zone in offered)
        {
            int best = 0;
            foreach (string name in SaidAs(zone))
            {
                string read = Folded(name);
                int at = read.IndexOf(want, StringComparison.Ordinal);
                // A hit at the start of the text or just after a space counts 2, any other hit
                // counts 1. Max keeps the best reading over all of the zone's names, so a weaker
                // match in one name never hides a better one in another.
                if (at >= 0) best = Math.Max(best, at == 0 || read[at - 1] == ' ' ? 2 : 1);
            }
            if (best == 2) begins.Add(zone);
            else if (best == 1) within.Add(zone);
        }
        // Word-start matches come first. Each group keeps the order of Offered, so the device's
        // zone and the one in use still lead within their group.
        begins.AddRange(within);
        return begins;
    }

    static IEnumerable<string> SaidAs(string zone)
    {
        // The translated city, the English city and the id are each tried. A zone outside Places
        // yields only its derived place name and its id.
        yield return Place(zone);
        foreach ((string id, string city) in Places)
            if (id == zone) yield return city;
        // The id with '/' as a space lets "asia" or "kuala" match at a word start. Folded turns
        // the underscore into a space.
        yield return zone.Replace('/', ' ');
    }

    /// <summary>Two spellings of one city told apart by their marks are one city.</summary>
    static string Folded(string text)
    {
        StringBuilder folded = new(text.Length);
        string low = text.Trim().ToLowerInvariant();
        for (int i = 0; i < low.Length; i++)
        {
            // Arabic forms of yeh, kaf, alef and teh marbuta map to the Persian letters. This lets
            // either keyboard find a city written with the other.
            char c = low[i] switch
            {
                'ى' or 'ي' => 'ی',
                'ك' => 'ک',
                'آ' or 'أ' or 'إ' => 'ا',
                'ة' => 'ه',
                '-' or '_' or '\u00A0' => ' ',
                var c2 => c2,
            };
            // Vowel marks, the tatweel and the zero-width joiners vanish rather than standing in for a space.
            if (c is not ('\u064B' or '\u064C' or '\u064D' or '\u064E' or '\u064F' or '\u0650'
                      or '\u0651' or '\u0652' or '\u0640' or '\u200C' or '\u200D'))
            {
                // A space is kept only after a non-space, so leading spaces and runs of them
                // collapse, and the TrimEnd below drops the trailing one. "  New--York " folds to
                // "new york".
                if (c != ' ' || folded.Length != 0 && folded[^1] != ' ') folded.Append(c);
            }
        }
        return folded.ToString().TrimEnd();
    }

    /// <summary>The cities the picker offers, each under its zone id.</summary>
    public static readonly (string Id, string Name)[] Places =
    [
        ("Pacific/Honolulu", "Honolulu"), ("America/Anchorage", "Anchorage"), ("America/Los_Angeles", "Los Angeles"),
        ("America/Vancouver", "Vancouver"), ("America/Denver", "Denver"), ("America/Chicago", "Chicago"),
        ("America/Mexico_City", "Mexico City"), ("America/New_York", "New York"), ("America/Toronto", "Toronto"),
        ("America/Halifax", "Halifax"), ("America/Sao_Paulo", "Sao Paulo"), ("America/Argentina/Buenos_Aires", "Buenos Aires"),
        ("Atlantic/Reykjavik", "Reykjavik"), ("Europe/London", "London"), ("Europe/Lisbon", "Lisbon"),
        ("Europe/Madrid", "Madrid"), ("Europe/Paris", "Paris"), ("Europe/Amsterdam", "Amsterdam"),
        ("Europe/Berlin", "Berlin"), ("Europe/Rome", "Rome"), ("Europe/Vienna", "Vienna"),
        ("Europe/Stockholm", "Stockholm"), ("Europe/Athens", "Athens"), ("Europe/Helsinki", "Helsinki"),
        ("Africa/Cairo", "Cairo"), ("Africa/Johannesburg", "Johannesburg"), ("Europe/Istanbul", "Istanbul"),
        ("Europe/Moscow", "Moscow"), ("Asia/Baghdad", "Baghdad"), ("Asia/Riyadh", "Riyadh"),
        ("Asia/Tehran", "Tehran"), ("Asia/Dubai", "Dubai"), ("Asia/Baku", "Baku"),
        ("Asia/Yerevan", "Yerevan"), ("Asia/Tbilisi", "Tbilisi"), ("Asia/Kabul", "Kabul"),
        ("Asia/Karachi", "Karachi"), ("Asia/Tashkent", "Tashkent"), ("Asia/Dushanbe", "Dushanbe"),
        ("Asia/Kolkata", "Kolkata"), ("Asia/Dhaka", "Dhaka"), ("Asia/Bangkok", "Bangkok"),
        ("Asia/Kuala_Lumpur", "Kuala Lumpur"), ("Asia/Singapore", "Singapore"), ("Asia/Hong_Kong", "Hong Kong"),
        ("Asia/Shanghai", "Shanghai"), ("Asia/Seoul", "Seoul"), ("Asia/Tokyo", "Tokyo"),
        ("Australia/Perth", "Perth"), ("Australia/Melbourne", "Melbourne"), ("Australia/Sydney", "Sydney"),
        ("Pacific/Auckland", "Auckland"),
    ];

    /// <summary>Every sentence the clock can ask the translator for.</summary>
    public static readonly string[] ClockLines =
        [.. SolarMonths, .. Months, .. ShortDays, .. Places.Select(place => place.Name)];

    static string _read;
    static TimeZoneInfo _zone;

    /// <summary>The zone a place stands for: an offered zone by the city it reads as, translated or
    /// as written; a zone id, or anything else, is returned as it is.</summary>
    public static string In(string place)
    {
        foreach (string zone in Offered())
            foreach (string name in SaidAs(zone))
                if (name == place) return zone;
        return place;
    }
}
