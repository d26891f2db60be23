namespace Quamevel.Hokm;

// the tea-break rule as the table was told it: how many glasses each player gets, how long a break lasts, and how long a question waits
// for answers
public static class Teahouse
{
    /// <summary>
    /// The defaults hold until the table says otherwise.
    /// </summary>
    public static int Each { get; private set; } = 1;
    public static int Seconds { get; private set; } = 60;
    // how long the others have to answer a question for tea
    public static int Wait { get; private set; } = 15;

    /// <summary>
    /// The waiting time is set on its own, separately from the glasses and break length.
    /// </summary>
    public static void Heard(int each, int seconds) { Each = each; Seconds = seconds; }
    public static void Waits(int seconds) { Wait = seconds; }
}
