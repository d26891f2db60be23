using System;
using Godot;
using System.Linq;
namespace Quamevel.Hokm;
public static partial class Launch {
	/// <summary>
	/// Outside debug builds every option is ignored, so release players can't switch on sandbox
	/// from the command line.
	/// </summary>
	static readonly bool Listens = OS.IsDebugBuild();
	static readonly string[] Nothing = [];
	public static string[] Said => Listens ? OS.GetCmdlineUserArgs() : Nothing;
	public static string[] All => Listens ? OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs()).ToArray() : Nothing;
	public static bool Sandbox => Said.Contains("--sandbox");

	/// <summary>The flourish the trial table shows after "--flourish-trial" ("all" for each in turn); null for no trial.</summary>
	public static string FlourishTrial => Array.IndexOf(Said, "--flourish-trial") is var at and >= 0 && at + 1 < Said.Length ? Said[at + 1] : null;
}
