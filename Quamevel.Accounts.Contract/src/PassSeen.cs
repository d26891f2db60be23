using System;
using System.Collections.Generic;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Runtime.CompilerServices;

namespace Quamevel.Accounts.Contract
{
    /// <summary>
    /// The Flame Pass as one Game answers it — the one server answer the web and the app both read, same shape as the buffet's. The Pass grinds silently next to the buffet, so today's rung = the buffet's spins count (<c>Today</c>).
    /// The ladder is 26 rungs (1..13 free / 14..26 paid). A GUEST reads the whole 26 (<c>Steps[i].No = i + 1</c>) with the WHOLE season forward the server knows, and <c>Flames</c> 0 — the Pass track is optional, and a holder's read does not carry under a guest's id.
    /// Flames: 0 on a GUEST read — the whole Pass track is paid (its bonus is in it) and a guest renders it AS a locked track, so banking Flames under a guest number would be a trap wearing a gift's clothes; the holder's read carries what earning there keeps.
    /// EXP has NO field here — it lives on the account's buffet row (<c>Exp</c> on <c>ProfileAnswer</c>), and the web already paints rows from the collection answer.
    /// Empty <c>Season</c> = the server has neither section — both callers fall back to their own catalog and replay, exactly as before this ladder spoke.
    /// </summary>
    public sealed record PassSeen(string Season, int Flames, int Today, System.DateTime Ends, System.DateTime Closes, bool UpperOpen, PassStepSeen[] Steps, Dictionary<string, string> Names = null, Dictionary<string, string> Rarities = null);
}
