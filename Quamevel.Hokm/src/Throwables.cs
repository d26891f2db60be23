using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;
using FileAccess = Godot.FileAccess;

namespace Quamevel.Hokm;

/// <summary>The things that can be thrown at the table: which of them are shown, how each one
/// flies, what it is called, how it sounds and how it is drawn.</summary>
public static class Throwables
{
	const string Root = "res://assets/skins/fereydun/throws";

	/// <summary>Present in the list, owned by no one, drawn nowhere.</summary>
	public static readonly string[] Withheld = new[] { "ghalyan" };

	/// <summary>The whole shelf, in the order the network list lays it out.</summary>
	public static readonly Thing[] All = Net.ThrowLines.All
		.Where(thing => !IsWithheld(thing.Name))
		.Select(thing => new Thing(thing.Name, Enum.Parse<Flight>(thing.Family.ToString()), thing.Modern))
		.ToArray();

	/// <summary>
	/// ToDictionary throws on a repeated name, so the shelf must hold each name once.
	/// </summary>
	private static readonly Dictionary<string, Thing> ByName = All.ToDictionary(t => t.Name);

	/// <summary>The names of the things that burst, are offered or fall.</summary>
	public static readonly string[] Kind = All
		.Where(thing => thing.Flight is Flight.Burst or Flight.Offering or Flight.Fall)
		.Select(thing => thing.Name)
		.ToArray();

	public static bool IsWithheld(string name) => Array.IndexOf(Withheld, name) >= 0;

	/// <summary>What is shown for a name: a withheld one is shown as the tea.</summary>
	public static string Shown(string name) => IsWithheld(name) ? "tea" : name;

	public static bool Knows(string name) => ByName.ContainsKey(name);

	public static bool IsModern(string name) => ByName.TryGetValue(name, out var t) && t.Modern;

	/// <summary>Said aloud. A name with no words of its own is said as it is, with its dashes
	/// turned into spaces.</summary>
	public static string Called(string name)
	{
		var said = Words.T("thrown|" + name);
		// The word lookup hands back its own key when it has no entry, so that echo means the name
		// has no words, and "water-balloon" is said "water balloon".
		return said == "thrown|" + name ? name.Replace('-', ' ') : said;
	}

	/// <summary>
	/// An unknown or withheld name flies as a burst, so it feels like the tomato and is drawn as
	/// one.
	/// </summary>
	public static Flight FlightOf(string name) =>
		ByName.TryGetValue(name, out var thing) ? thing.Flight : Flight.Burst;

	/// <summary>Which table feeling a thing has.</summary>
	public static string FeelingOf(string name) => FlightOf(name) switch
	{
		Flight.Striker => "slipper",
		Flight.Burst => "tomato",
		Flight.Offering => "tea",
		Flight.Fall => "flower",
		_ => "shower",
	};

	/// <summary>Which sound it makes. The Fereydun nine use their own when there is one; the
	/// rest sound as their table feeling.</summary>
	public static string SoundOf(string name) => name switch
	{
		"slipper" or "tomato" or "flower" or "tea" => name,
		"skimmer" or "pillow" or "esfand" or "egg" or "ladle" or "coins" or "snowball" or "water-balloon" or "soda"
			when Sound.Has(name) => name,
		_ => FeelingOf(name),
	};

	private static readonly Dictionary<string, Texture2D> Kept = new();

	/// <summary>The shelf's own picture for a thing, or nothing if it has none (the table's
	/// card stands in).</summary>
	public static Texture2D? Art(string name, string view)
	{
		// No pictures when everything is drawn flat.
		if (FlourishArt.Flat) return null;
		var key = name + "-" + view;
		if (Kept.TryGetValue(key, out var kept)) return kept;
		var path = Root + "/" + key + ".png";
		// While listing, the path is only recorded and nothing is kept, so a later call out of
		// listing still loads the picture.
		if (Listing.On) { Listing.Saw(path); return null; }
		// A miss is kept as null too, so a missing picture is looked for once per name and view.
		return Kept[key] = Load(path);
	}

	private static Texture2D? Load(string path)
	{
		// The same two faces the cards and the marks have: the packed file in a shipped build,
		// the file itself in a project run from the source.
		if (ResourceLoader.Exists(path)) return GD.Load<Texture2D>(path);
		// Neither packed nor on disk: no picture, and the table's card stands in.
		if (!Godot.FileAccess.FileExists(path)) return null;
		var image = Image.LoadFromFile(ProjectSettings.GlobalizePath(path));
		if (image is null || image.IsEmpty()) return null;
		// Mipmaps keep the picture smooth when it is drawn much smaller than its file.
		image.GenerateMipmaps(false);
		return ImageTexture.CreateFromImage(image);
	}

	/// <summary>Drawn the size the table's own card for it is drawn, held at <paramref name="at"/>.</summary>
	public static void Draw(CanvasItem on, string name, string view, Vector2 at, float size, Color? tint = null)
	{
		var art = Art(name, view);
		if (art is not null)
		{
			var box = new Vector2(art.GetWidth(), art.GetHeight());
			// Fits the longer side to size and keeps the aspect: a 200 by 100 picture at size 50
			// is drawn 50 by 25, centred on at.
			var scale = size / Mathf.Max(box.X, box.Y);
			on.DrawTextureRect(art, new Rect2(at - box * scale / 2f, box * scale), false, tint ?? Colors.White);
			return;
		}

		Tray.DrawThing(on, Knows(name) && Array.IndexOf(Tray.FirstFour, name) >= 0 ? name : FlatOf(name), at, size);
	}

	/// <summary>The flat thing a throw's kind is drawn as.</summary>
	private static string FlatOf(string name) => FlightOf(name) switch
	{
		Flight.Striker => "slipper",
		Flight.Offering => "tea",
		Flight.Fall => "flower",
		_ => "tomato",
	};

	/// <summary>One of them. <paramref name="Name"/> is exactly what a throw frame carries.</summary>
	public readonly record struct Thing(string Name, Flight Flight, bool Modern = false);
}
