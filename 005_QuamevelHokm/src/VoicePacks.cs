namespace Quamevel.Hokm;

/// <summary>
/// The school's voice packs, one a language, each a folder of recordings beside its said.json.
/// A pack may come after the build, with the goods, so a language wanted again is looked for
/// afresh.
/// </summary>
public static class VoicePacks
{
    private const string Root = "res://assets/sound/voice/hokm";

    /// <summary>The folder a language's pack is kept in.</summary>
    public static string FolderOf(string code) => Root + "/" + code;

    /// <summary>The language is wanted now: what the school kept of its pack is forgotten, so a pack that came since is read.</summary>
    public static void Want(string code) => SchoolVoice.Came(code);
}
