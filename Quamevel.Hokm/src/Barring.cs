using Godot;

namespace Quamevel.Hokm;

/// What a walk of the screen bars cards from: <c>into</c> takes a control's
/// global place into the card layer's, and no box larger than <c>most</c> bars,
/// so one control stretched over the table never bars all of it.
public record struct Barring(Transform2D into, float most);
