namespace Halfling.Physics2D.Dynamics;

public enum BodyType {
    /// <summary>
    /// Never moves; infinite mass.
    /// </summary>
    Static,
    /// <summary>
    /// Moves by its velocity only; forces and contacts do not push it.
    /// </summary>
    Kinematic,
    /// <summary>
    /// Moved by forces, impulses and contacts.
    /// </summary>
    Dynamic
}
