using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Simulation.Effects
{
	/// <summary>
	/// A group of effects that are played together on one node.
	/// </summary>
	[SerializeContent(Explicit = true)]
	class MultiEffectRules
	{
		[Serialize(Alias = "")]
		public SimEffectRules[] Effects;

		/// <summary>
		/// The anchor is added after Parent is set, so its attach-time update sees the scene root.
		/// </summary>
		public MultiEffectNode PlayOneShot(SimRoot sim, Vector2D loc, Direction rot, EffectParameters parameters, EffectAnchor anchor = null)
		{
			var node = new MultiEffectNode(this, parameters);
			node.Location = loc;
			node.Rotation = rot;
			node.Parent = sim;
			if (anchor != null)
			{
				node.Components.Add(anchor);
			}
			node.PlayOneShot();
			return node;
		}
	}
}
