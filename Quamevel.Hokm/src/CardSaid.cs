/*
 * Immutable profile-card data in which only the head is required and every other section is
 * optional; helpers check for a missing rank and look up shown entries by place.
 */
using System.Collections.Generic;
using System.Linq;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public sealed record CardSaid(
	ProfileHead Head,
	ProfileRank? Rank = null,
	ProfileRecord? Record = null,
	ProfileNear? Beside = null,
	ProfileNear? Rival = null,
	ProfileVersus? Versus = null,
	IReadOnlyList<ProfileShown>? Shown = null,
	string? Bond = null,
	IReadOnlyList<(long Id, string Name)>? Circled = null,
	string? BesideFace = null,
	string? RivalFace = null,
	int? Own = null)
{
	public bool Bare =>
		this.Rank == null;

	/// <summary>
	/// Returns the first shown entry whose Place equals place, or null when Shown is null or no
	/// entry matches.
	/// </summary>
	public ProfileShown? At(int place) =>
		this.Shown?.Where((ProfileShown shown) => shown.Place == place).Select((ProfileShown shown) => (ProfileShown?)shown).FirstOrDefault();
}
