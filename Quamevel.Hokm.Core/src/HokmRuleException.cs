/*
 * Deal throws this when a move breaks the table's rules; it carries only a message.
 */
using Quamevel.Cards;

namespace Quamevel.Hokm.Core;

public sealed class HokmRuleException : InvalidOperationException
{
    public HokmRuleException(string message) : base(message) { }
}
