using Halfling.Physics2D.Dynamics.Contacts;

namespace Halfling.Physics2D.Dynamics;

/// <summary>
/// Called when two fixtures start touching; the first fixture is the one the handler was added
/// to (or a fixture of the body it was added to). Returning false ignores the contact for this
/// step, and the handler is asked again on the next step while they still touch.
/// </summary>
public delegate bool OnCollisionEventHandler(Fixture fixtureA, Fixture fixtureB, Contact contact);
