namespace Quamevel.Hokm;

public static partial class Launch
{
	/// <summary>
	/// Keeps the language now spoken in the settings file, so the next launch opens in it.
	/// </summary>
	public static void Save() => Session.Language = Words.Code;
}
