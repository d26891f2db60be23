using System;

namespace Quamevel.Accounts.Contract;

/// <summary>
/// One line of what has happened to a player and what they have done.
/// </summary>
public sealed record StoryLine(DateTime At, string What, string Detail, string Name);
