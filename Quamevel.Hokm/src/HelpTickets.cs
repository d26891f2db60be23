/*
 * Declares immutable inbound records for a ticket summary, a ticket note and a help book entry,
 * plus a mutable class for one ticket whose state and category start as "open" and "other".
 */
using System;
using System.Collections.Generic;

namespace Quamevel.Hokm
{
    /// Help ticket read DTOs. *Said: inbound.
    public sealed record HelpSaid(long Id, string State, string Category, bool Unread, DateTime Last, string First);
    public sealed record HelpNoteSaid(long Id, string Who, DateTime At, string Text);
    public sealed record HelpBookSaid(long Page, string Question, string Answer);

    /// Open ticket with its state, notes and load flag.
    public sealed class HelpOpen
    {
        public long Id { get; }
        public string State { get; set; } = "open";
        public string Category { get; set; } = "other";
        public DateTime? Due { get; set; }
        /// <summary>
        /// Notes has no setter, so callers add to or clear this one list instead of replacing it.
        /// </summary>
        public List<HelpNoteSaid> Notes { get; } = [];
        public bool Loaded { get; set; }
        public HelpOpen(long id) { Id = id; }
    }
}
