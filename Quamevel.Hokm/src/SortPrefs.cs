using System;
using System.Collections.Generic;
using System.Linq;

// Card sort order. The preferences travel as a short word, four suit
// letters, a dot and four flags, so they can be stored and read back.

namespace Quamevel.Hokm;

/// <summary>How a table orders its cards.</summary>
public sealed record SortPrefs(
    Cards.Suit[] Order,
    bool HokmFirst,
    bool Alternate,
    bool Descending,
    bool AfterDeal)
{
	public override string ToString() =>
		new string([.. Order.Select(Letter)]) +
		"." +
		Flag(HokmFirst) + Flag(Alternate) + Flag(Descending) + Flag(AfterDeal);

	/// <summary>
	/// The word a table reads as its preferences, the standard order when
	/// the word does not parse.
	/// </summary>
	public static SortPrefs Read(string word)
	{
		if (string.IsNullOrWhiteSpace(word))
			return Standard;

		string[] parts = word.Trim().Split('.');
		if (parts.Length != 2 || parts[0].Length != 4 || parts[1].Length != 4)
			return Standard;

		var order = new List<Cards.Suit>();

		// Only the four suits in some order will do, any other letter or a
		// repeat and the standard order stands.
		foreach (char letter in parts[0])
		{
			if (FromLetter(letter) is not Cards.Suit suit || order.Contains(suit))
				return Standard;

			order.Add(suit);
		}

		if (parts[1].Any(flag => flag != '0' && flag != '1'))
			return Standard;

		return new SortPrefs(
			order.ToArray(),
			parts[1][0] == '1',
			parts[1][1] == '1',
			parts[1][2] == '1',
			parts[1][3] == '1');
	}

	/// <summary>
	/// The hand in sort order, as the player sees it, left to right.
	/// </summary>
	public List<Cards.Card> Sort(
		IEnumerable<Cards.Card> hand,
		Cards.Suit? trump,
		Hokm.Core.Call call = Hokm.Core.Call.Hokm)
	{
		var all = hand.ToList();

		// Jokers take the far left, red then black.
		List<Cards.Card> jokers = [.. all
			.Where(card => card.IsJoker)
			.OrderByDescending(card => card.IsRedJoker)];

		var cards = all.Where(card => !card.IsJoker).ToList();

		// The preference suits the hand holds, trump first when asked.
		var suits = Order.Where(suit => cards.Any(card => card.Suit == suit)).ToList();

		var picked = new List<Cards.Suit>();

		if (HokmFirst && trump is Cards.Suit hokm && suits.Remove(hokm))
			picked.Add(hokm);

		while (suits.Count > 0)
		{
			int next = 0;

			// Alternate colours: the next suit differs in colour from the last picked.
			if (Alternate && picked.Count > 0)
			{
				int apart = suits.FindIndex(suit =>
					Core.Names.IsRed(suit) != Core.Names.IsRed(picked[^1]));

				if (apart >= 0)
					next = apart;
			}

			picked.Add(suits[next]);
			suits.RemoveAt(next);
		}

		// Within a suit, cards go by their height under the call.
		IOrderedEnumerable<Cards.Card> aside = cards
			.OrderBy(card => picked.IndexOf(card.Suit));

		IOrderedEnumerable<Cards.Card> ordered = Descending
			? aside.ThenByDescending(card => Hokm.Core.Calls.Height(call, card.Rank))
			: aside.ThenBy(card => Hokm.Core.Calls.Height(call, card.Rank));

		return [.. jokers, .. ordered];
	}

	/// <summary>The order with two suits swapped.</summary>
	public SortPrefs Swap(int one, int other)
	{
		Cards.Suit[] order = [.. Order];

		(order[one], order[other]) = (order[other], order[one]);

		return this with { Order = order };
	}

	private static char Flag(bool on) => on ? '1' : '0';

	private static char Letter(Cards.Suit suit) => suit switch
	{
		Cards.Suit.Spades => 's',
		Cards.Suit.Hearts => 'h',
		Cards.Suit.Clubs => 'c',
		_ => 'd',
	};

	private static Cards.Suit? FromLetter(char letter) => letter switch
	{
		's' => Cards.Suit.Spades,
		'h' => Cards.Suit.Hearts,
		'c' => Cards.Suit.Clubs,
		'd' => Cards.Suit.Diamonds,
		_ => null,
	};

	/// <summary>The standard order: spades, hearts, clubs, diamonds, all flags on.</summary>
	public static readonly SortPrefs Standard = new(
		[
			Cards.Suit.Spades, Cards.Suit.Hearts, Cards.Suit.Clubs, Cards.Suit.Diamonds,
		],
		HokmFirst: true,
		Alternate: true,
		Descending: true,
		AfterDeal: true);
}
