namespace Quamevel.Hokm;

using System.Collections.Generic;
using Godot;

/// <summary>The circle's state - one node's worth of fields, held apart from
/// the node that draws it.</summary>
public sealed class CircleState
{
	/// <summary>
	/// Keyed by trick and play within it.
	/// </summary>
	public readonly Dictionary<(int Trick, int Play), ulong> Rose = new();
	public long Cup; public Vector2 Pan; public float Zoom = 1f;
	/// <summary>
	/// Null means nothing chosen.
	/// </summary>
	public (long Cup, string Body)? Player; public (int Team, int Side)? Table;
	public string SideFor; public ulong SideAt;
	/// <summary>
	/// Null until something is recorded.
	/// </summary>
	public HashSet<(int Team, int Round)>? SeenDone;
	public bool Middle; public int? Step;
	public bool Playing; public double Since;
}
