namespace Quamevel.Accounts.Contract;
///<summary>One leg of coins moving from one account to another.</summary>
public sealed record Handover(DateTime At, string Asker, string Holder, string Answer, string Table);
