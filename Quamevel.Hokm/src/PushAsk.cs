/*
 * Decides whether to prompt for notification permission and raises that prompt through an Android
 * plugin singleton; a stored decline suppresses it, and off Android or without the plugin methods
 * nothing is asked.
 */
using Godot;

namespace Quamevel.Hokm;

public static class PushAsk
{
	const string Plugin = "QuamevelInvite";

	static GodotObject? Phone => OS.GetName() is not "Android" || !Engine.HasSingleton(Plugin) ? null:
		Engine.GetSingleton(Plugin);

	public static bool Due
	{
		get
		{
			// This launch flag forces true even after a decline and even when no plugin is
			// present.
			if (System.MemoryExtensions.Contains<string>(Launch.Said, "--ask-push"))
			{
				return true;
			}
			if (Session.PushDeclined)
			{
				return false;
			}
			GodotObject? phone = Phone;
			if (phone == null)
			{
				return false;
			}
			if (!PhoneSide.Knows(phone, "askNotifications") || !PhoneSide.Knows(phone, "notificationsAllowed"))
			{
				return false;
			}
			// Prompting is due only while permission is not yet granted.
			return !phone.Call("notificationsAllowed").AsBool();
		}
	}

	public static void Ask()
	{
		GodotObject? phone = Phone;
		if (phone != null
				&& PhoneSide.Knows(phone, "askNotifications"))
		{
			phone.Call("askNotifications");
		}
	}

	public static void Decline() =>
		Session.PushDeclined = true;
}
