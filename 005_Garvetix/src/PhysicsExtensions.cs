/*
 * Adds ray-cast helpers to the physics World that run World.RayCast with a filtering callback and
 * return the fixture and point it last accepted. Results pass out of the callback through
 * thread-static fields, which each method clears before returning, so every call on a thread
 * starts from empty state.
 */
using System;
using System.Runtime.CompilerServices;
using Halfling.Physics2D.Dynamics;
using Halfling.Physics2D.Collision.Shapes;
using Halfling.Geometry;

namespace Garvetix
{
	static class PhysicsExtensions
	{
		public const float DEFAULT_RAYCAST_THICKNESS = 0.001f;

		/// <summary>
		/// Per-thread slots carrying the condition into the callback and hits back out; they hold
		/// meaningful values only during one call.
		/// </summary>
		[ThreadStatic] private static Func<Fixture, Vector2, bool>? s_condition;
		[ThreadStatic] private static Fixture? s_hitFixture;
		[ThreadStatic] private static Vector2 s_hitPoint;
		[ThreadStatic] private static Vector2? s_hitPoint2;

		/// <summary>
		/// Performs a ray cast and tries to get the first hit fixture
		/// </summary>
		public static Fixture? RayCastFirst(this World world, Vector2 start, Vector2 end, out Vector2 hitPoint, Category collisionCategories = Category.All, Func<Fixture, Vector2, bool>? condition = null)
		{
			s_condition = condition;
			world.RayCast((fixture, point, normal, fraction) =>
			{
				if ((fixture.CollisionCategories & collisionCategories) != Category.None)
				{
					// A fixture qualifies when it shares a category bit with the mask and the
					// condition, if given, accepts it; a later qualifying hit overwrites an
					// earlier one.
					if (s_condition == null || s_condition(fixture, point))
					{
						s_hitFixture = fixture;
						s_hitPoint = point;
						return fraction;
					}
				}
				// Rejected fixtures report -1 and leave the stored hit unchanged.
				return -1;
			}, start, end);
			var hitFixture = s_hitFixture;
			hitPoint = s_hitPoint;
			// If nothing qualified, the method returns null and hitPoint is Vector2.Zero.
			s_condition = null;
			s_hitFixture = null;
			s_hitPoint = Vector2.Zero;
			return hitFixture;
		}

		/// <summary>
		/// Performs a ray cast and tries to get any hit fixture
		/// </summary>
		public static Fixture? RayCastAny(this World world, Vector2 start, Vector2 end, out Vector2 hitPoint, Category collisionCategories = Category.All, Func<Fixture, Vector2, bool>? condition = null)
		{
			s_condition = condition;
			world.RayCast((fixture, point, normal, fraction) =>
			{
				if ((fixture.CollisionCategories & collisionCategories) != Category.None)
				{
					if (s_condition == null || s_condition(fixture, point))
					{
						s_hitFixture = fixture;
						s_hitPoint = point;
						// Unlike RayCastFirst, an accepted hit reports 0 rather than its fraction.
						return 0;
					}
				}
				return -1;
			}, start, end);
			var hitFixture = s_hitFixture;
			hitPoint = s_hitPoint;
			s_condition = null;
			s_hitFixture = null;
			s_hitPoint = Vector2.Zero;
			return hitFixture;
		}
	}
}
