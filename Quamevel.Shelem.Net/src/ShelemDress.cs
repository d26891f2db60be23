namespace Quamevel.Shelem.Net;

/// <summary>
/// Визначає зовнішній вигляд (стіл, спинка, колода тощо).
/// </summary>
/// <param name="Throne">Трон.</param>
/// <param name="Back">Тильна сторона карти.</param>
/// <param name="BackNo">Номер тильної сторони.</param>
/// <param name="Deck">Колода карт.</param>
/// <param name="Table">Текстура столу.</param>
/// <param name="Smoke">Дим.</param>
/// <param name="ThroneNo">Номер трону.</param>
/// <param name="TableNo">Номер столу.</param>
public readonly record struct ShelemDress(
    string Throne,
    string Back,
    int? BackNo,
    string Deck,
    string Table,
    int? Smoke,
    int? ThroneNo = null,
    int? TableNo = null)
{
    /// <summary>
    /// Отримує значення, що вказує, чи є зовнішній вигляд загальним (збігається з <see cref="Everybodys"/>).
    /// </summary>
    public bool IsEverybodys => this == Everybodys;

    /// <summary>
    /// Порожній зовнішній вигляд (порожні рядки, без номерів).
    /// </summary>
    public static readonly ShelemDress Everybodys = new(string.Empty, string.Empty, null, string.Empty, string.Empty, null);
}
