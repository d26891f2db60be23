namespace Quamevel.Hokm;

/// The hokm school's recorded voice, one pack a language, laid out as the other
/// lessons' voices are (LessonVoice): the recordings and their said.json.
public static class VoicePacks
{
    /// Where a language's pack is kept.
    public static string FolderOf(string code) => "res://assets/sound/voice/hokm/" + code;

    /// A tongue was chosen: what the school kept and told of its pack is read afresh.
    public static void Want(string code) => SchoolVoice.Came(code);
}
