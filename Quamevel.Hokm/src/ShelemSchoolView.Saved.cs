/*
 * Adds to ShelemSchoolView a nested static holder of two delegates and a seven-member enum.
 */
using System;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm
{
	public partial class ShelemSchoolView : Control
	{
		/// <summary>
		/// Its fields are static, so every instance shares them, and they stay null until assigned.
		/// </summary>
		private static class Saved
		{
			public static Action Rule;
			public static Func<string, Card> Art;
		}

		private enum Doing { Play, Pick, Choose, Bid, Pass, Lay, Number }
	}
}
