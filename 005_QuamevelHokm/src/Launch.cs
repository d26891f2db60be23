using Godot;
using System.Linq;
namespace Quamevel.Hokm;
public static class Launch {
	/// <summary>
	/// Outside debug builds every option is ignored, so release players can't switch on sandbox
	/// from the command line.
	/// </summary>
	static readonly bool Listens = OS.IsDebugBuild();
	static readonly string[] Nothing = [];
	public static string[] Said => Listens ? OS.GetCmdlineUserArgs() : Nothing;
	public static string[] All => Listens ? OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs()).ToArray() : Nothing;
	public static bool Sandbox => Said.Contains("--sandbox");

	/// <summary>
	/// Keeps the language now spoken in the settings file, so the next launch opens in it.
	/// </summary>
	public static void Save() => Session.Language = Words.Code;
}
