namespace Quamevel.Hokm;

/// The words a page gives by key rather than by their English, and the word
/// that fits the player's own figure.
public static class L10n
{
    /// The line the language's book keeps under <paramref name="key"/>; the key itself without one.
    public static string T(string key) => Words.T(key);

    /// One of three words, as the player's face is a man's, a woman's or none (the house's robot).
    public static string Pick(string man, string woman, string robot) => Session.Face switch
    {
        var face when FaceArt.IsMan(face) => Words.T(man),
        var face when FaceArt.IsWoman(face) => Words.T(woman),
        _ => Words.T(robot),
    };
}
