namespace Quamevel.Hokm;

/// <summary>The shelem name for the shared <see cref="LessonVoice"/> line of speech.</summary>
public static class ShelemVoice
{
    /// <summary>
    /// One shared voice instance, so every Say, Then, Hush and Tick here reaches the same line of
    /// speech.
    /// </summary>
    public static readonly LessonVoice Of = new("shelem", typeof(ShelemSchool));

    public static void Say(string line, params object[] args)
    {
        Of.Say(line, args);
    }

    public static void Then(string line, params object[] args)
    {
        Of.Then(line, args);
    }

    public static void Hush()
    {
        Of.Hush();
    }

    public static void Tick()
    {
        Of.Tick();
    }
}
