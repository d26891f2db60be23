using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Quamevel.Hokm;

// One box in the shop, as the server sends it.
public readonly record struct Boxed(string Id, string Name, long Coins, long Least, long Most, string Holds)
{
	// The price in cents, when one is set and above zero.
	public int? Cents => int.TryParse(Said("price", 1), NumberStyles.None, CultureInfo.InvariantCulture, out var cents) && cents > 0 ? cents : null;

	// The product the price belongs to; null when there is no price.
	public string Product => Cents is null ? null : Said("price", 2);

	// Real money is what it costs.
	public bool ForMoney => Cents is not null && !string.IsNullOrEmpty(Product);

	// The price as it is read. Empty for what has no price.
	public string Price => Cents is int cents ? string.Create(CultureInfo.InvariantCulture, $"${cents / 100m:0.00}") : string.Empty;

	// True when the box carries a "held" field.
	public bool Held => Said("held", 0) is not null;

	// True when the box carries a "given" field with a value.
	public bool Given => Said("given", 1) is not null;

	// The fields a box says about itself, split where they are split.
	private string Said(string key, int at)
	{
		// With no Holds, every field reads as null, so Cents, Held and Given are all empty.
		if (string.IsNullOrEmpty(Holds)) return null;
		// The first entry whose key matches and that has enough fields wins. A later entry with
		// the same key is never read.
		foreach (var said in Holds.Split(',', StringSplitOptions.RemoveEmptyEntries))
		{
			var fields = said.Split(':');
			// Split on ':' keeps empty fields, so "given:" gives an empty string, not null.
			if (fields.Length > at && fields[0] == key) return fields[at];
		}
		return null;
	}

	// What is in it, odds and all, as one line: "from a free one 0.50%,
	// sure by the 4th" reads where "free:0.50:4" would not.
	public string Odds()
	{
		// Whitespace alone also counts as nothing inside.
		if (string.IsNullOrWhiteSpace(Holds)) return Words.T("coins only");
		var said = new List<string>();
		foreach (var what in Holds.Split(',', StringSplitOptions.RemoveEmptyEntries))
		{
			var fields = what.Split(':');
			// Two fields, "rise:N/M", are odds that rise with every box opened.
			if (fields.Length == 2 && fields[0] == "rise")
			{
				var rise = fields[1].Split('/');
				// With "rise:3/10", none comes in the 3 boxes after a free one, and it is sure by
				// the 13th. A step of zero or a bad number drops the entry.
				if (rise.Length == 2 && int.TryParse(rise[0], NumberStyles.None, CultureInfo.InvariantCulture, out var start) && int.TryParse(rise[1], NumberStyles.None, CultureInfo.InvariantCulture, out var step) && step > 0)
					said.Add(Words.T("from a free one: none in the {0} after it comes, then 1 in {1}, rising to sure by the {2}", Words.N(start), Words.N(step), Nth(start + step)));
				// A malformed "rise" entry is skipped, not read as a kind.
				continue;
			}
			// Three fields are a kind, a chance and a count; a fourth is a rarity.
			if (fields.Length is < 3 or > 4 || !decimal.TryParse(fields[1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var one) || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var many)) continue;
			// A four-field "turn" or "free" falls to the next branch, where it is read as a kind
			// with a rarity.
			if (fields[0] is "turn" or "free" && fields.Length == 3)
				said.Add(many > 0 ? Words.T("from a free one {0}%, sure by the {1}", Words.Point(one), Nth(many)) : Words.T("from a free one {0}%", Words.Point(one)));
			else if (!fields[0].Contains('.') && fields[0] is not ("price" or "promise" or "given"))
			{
				// A fixed price, a promise, and what was given onward are not
				// odds of a roll and so do not appear here as a percentage, or a
				// rarity word.
				var kind = Word(fields[0], many);
				// "common" is left unsaid, as is an empty rarity.
				if (fields.Length == 4 && fields[3] is { Length: > 0 } and not "common") kind = Words.T("{0} ({1})", Words.T(kind), Words.T(Rarity(fields[3])));
				// At 100% or more it reads as a count, with no percentage, and a single one as the
				// kind alone. So "part:100:2" reads "two sets".
				said.Add(one >= 100 ? many == 1 ? Words.T(kind) : Words.T("{0} {1}", Count(many), kind) : Words.T("{0} {1}%", kind, Words.Point(one)));
			}
		}
		// If every entry is skipped, it reads as coins only, the same as an empty box.
		return said.Count > 0 ? string.Join(" · ", said) : Words.T("coins only");
	}

	// Every kind in it with the chance of it, one line each.
	public IReadOnlyList<string> Contents() => Inside().Select(thing => thing.Chance >= 100 ? Words.T("{0}, every time", thing.Thing) : Words.T("{0}: a {1}% chance", thing.Thing, Words.Point(thing.Chance))).ToList();

	// What is in it, with how likely each thing is. The same reading
	// Contents does, gone into the pieces the card is made of.
	public IReadOnlyList<(string Thing, decimal Chance)> Inside()
	{
		// Unlike Odds, this keeps a chance of 100 or more as the number, and it drops "rise"
		// entries because they have only two fields.
		var things = new List<(string, decimal)>();
		// Free rolls, prices, promises and gifts are not contents, and
		// neither is a kind with a dot in it.
		foreach (var what in (Holds ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
		{
			var fields = what.Split(':');
			// Unlike Odds, a three-field "turn" or "free" is never read as a kind here, and a
			// four-field one is dropped too.
			if (fields.Length is < 3 or > 4 || fields[0] is "turn" or "free" or "price" or "promise" or "given" || fields[0].Contains('.') || !decimal.TryParse(fields[1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var one) || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var many)) continue;
			var kind = Words.T(Word(fields[0], many));
			if (fields.Length == 4 && fields[3] is { Length: > 0 } and not "common") kind = Words.T("{0} ({1})", kind, Words.T(Rarity(fields[3])));
			// For a count above one, the plural kind takes the count in front: "face:5:3" gives
			// "three faces".
			if (many > 1) kind = Words.T("{0} {1}", Words.T(Count(many)), kind);
			things.Add((kind, one));
		}
		return things;
	}

	// Every promise in it, as the buyer is told them: a rarity that is sure
	// by a given number of boxes bought.
	public IReadOnlyList<string> Promises()
	{
		var said = new List<string>();
		foreach (var what in (Holds ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
		{
			var fields = what.Split(':');
			// It needs exactly "promise:N:rarity" with N above zero. Any other shape is dropped.
			if (fields.Length != 3 || fields[0] != "promise" || !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var by) || by <= 0) continue;
			said.Add(Words.T("one {0} or better is sure by the {1} you buy", Words.T(Rarity(fields[2])), Nth(by)));
		}
		return said;
	}

	// A kind of thing, singular when one came of it and a plural when more
	// did. An unknown kind is said as it came.
	private static string Word(string kind, int many) => kind switch
	{
		"part" => many == 1 ? "a set" : "sets",
		"back" => many == 1 ? "a card back" : "card backs",
		"table" => many == 1 ? "a table" : "tables",
		"deck" => many == 1 ? "a deck of cards" : "decks of cards",
		"face" => many == 1 ? "a face" : "faces",
		"throwables" => "throwables",
		"world" => "a whole look",
		_ => kind,
	};

	// The rarity words the server sends, as they are read; an unknown one
	// is said as it came.
	private static string Rarity(string word) => word switch
	{
		"rare" => "rare",
		"epic" => "epic",
		"legendary" => "legendary",
		"limited" => "limited",
		_ => word,
	};

	// "1" to "1st", "2" to "2nd", and so on; the eleventh to the thirteenth
	// take "th".
	private static string Nth(int n) => n % 100 is 11 or 12 or 13 ? Words.T("{0}th", n) : (n % 10) switch
	{
		1 => Words.T("{0}st", n),
		2 => Words.T("{0}nd", n),
		3 => Words.T("{0}rd", n),
		_ => Words.T("{0}th", n),
	};

	/// <summary>
	/// Counts past three are said as numbers; zero and negatives go there too.
	/// </summary>
	private static string Count(int many) => many switch
	{
		1 => "one",
		2 => "two",
		3 => "three",
		_ => Words.N(many),
	};
}
