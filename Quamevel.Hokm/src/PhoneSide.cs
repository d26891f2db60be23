using System.Diagnostics.CodeAnalysis;
using Godot;

namespace Quamevel.Hokm;

// Asks the phone's platform singleton whether it offers a method by that name.
public static class PhoneSide
{
	private const string JavaKnows = "has_java_method";

	/// <summary>
	/// A true result guarantees phone is not null.
	/// </summary>
	public static bool Knows([NotNullWhen(true)] GodotObject phone, string word)
	{
		if (phone is null) return false;
		// A Java-backed singleton answers through has_java_method; any other object is asked
		// directly through Godot's HasMethod.
		if (phone.HasMethod(JavaKnows))
			return phone.Call(JavaKnows, word).AsBool();
		return phone.HasMethod(word);
	}
}
