namespace Quamevel.Accounts.Contract;

/// <summary>Расчёт джаровой доли кубка.</summary>
/// <param name="FromJar">Доля из Джара; 0 по умолчанию.</param>
public sealed record CupSettling(string Cup, long Entry, long[] Seats,
    long[] Champions, long[] RunnersUp, long[] Semis,
    string Split, long FromJar = 0);

/// <summary>Выплата джаровой части кубка.</summary>
/// <param name="Pot">Сумма пота выплаты.</param>
/// <param name="Champion">Выплата за 1-е место.</param>
/// <param name="JarChampion">Доля Джара под 1-е место.</param>
public sealed record CupPaid(string Cup, string Split, long Pot,
    long Champion, long RunnerUp, long Semi, bool AlreadyDone,
    long JarChampion = 0, long JarRunnerUp = 0, long JarSemi = 0);

/// <summary>Расчёт джаровой ночной доли.</summary>
/// <param name="FromJar">Джаровая доля ночи; 0 по умолчанию.</param>
public sealed record NightSettling(string Cup, long Entry, long[] Seats, long[][] Places, long FromJar = 0);

/// <summary>Выплата ночного всплеска из Джара. <c>JarEach</c> — доли Джара под места.</summary>
public sealed record NightPaid(string Cup, long Pot, long[] Each, bool AlreadyDone, long[] JarEach = null);
