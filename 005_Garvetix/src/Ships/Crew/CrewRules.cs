/*
 * Holds the serialized crew tuning values and crew sprite sets, and at load builds the crew
 * texture atlas and per-sprite quad data from them. The constructor first reads the fields, then
 * packs the sprites yielded by GetAtlasSprites into a texture placed on CrewAtlasMaterial, then
 * creates a CrewQuadStatic for each body type pose and for each carried ammo sprite. Both the
 * constructor and GetAtlasSprites read GameApp.Rules.Ammo, so the ammo rules must already be
 * loaded when a CrewRules is deserialized.
 */
using System.Collections.Generic;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Crew
{
	[ReflectiveSerialization(Explicit = true)]
	[PortableHashing.ReflectivePortableHashingAttribute(Explicit = true)]
	class CrewRules
	{
		/// <summary>
		/// Only the fields marked PortableHash, the numeric values down to
		/// IdleJobFractionPerUpdate, enter the portable hash; the atlas, material, body types and
		/// effects do not.
		/// </summary>
		[Serialize]
		[PortableHashing.PortableHash]
		public int CostPerCrewman;

		[Serialize]
		[PortableHashing.PortableHash]
		public float FractionalFireRefund;

		[Serialize]
		[PortableHashing.PortableHash]
		public float BaseSpeed;

		[Serialize]
		[PortableHashing.PortableHash]
		public float DoorOpenDistance;

		[Serialize]
		[PortableHashing.PortableHash]
		public float DoorCloseDistance;

		[Serialize]
		[PortableHashing.PortableHash]
		public float JobAssignmentsPerSecond;

		[Serialize]
		[PortableHashing.PortableHash]
		public int MaxCrewSearchIterations;

		[Serialize]
		[PortableHashing.PortableHash]
		public float EqualPriorityJobDistanceThreshold;

		[Serialize]
		[PortableHashing.PortableHash]
		public float TotalPathTrafficIncrease;

		[Serialize]
		[PortableHashing.PortableHash]
		public int CrewUpdatesPerSecond;

		[Serialize]
		[PortableHashing.PortableHash]
		public float IdleJobFractionPerUpdate;

		[Serialize]
		public AtlasTextureParams AtlasTextureParams;

		[Serialize]
		public Material CrewAtlasMaterial;

		[Serialize]
		public BodyType[] BodyTypes;

		/// <summary>
		/// Optional, so these may be absent from the data and stay null.
		/// </summary>
		[Serialize(Optional = true)]
		public MultiMediaEffectRules LostInSpaceDeathMediaEffects;

		[Serialize(Optional = true)]
		public MultiMediaEffectRules FireDeathMediaEffects;

		/// <summary>
		/// The cast truncates toward zero, e.g. CostPerCrewman 10 and FractionalFireRefund 0.33
		/// give 3.3, returned as 3.
		/// </summary>
		public int RefundPerCrewman { get { return (int)(CostPerCrewman * FractionalFireRefund); } }

		[GenericConstructor]
		protected CrewRules(GenericSerialReader reader, ProgressTracker pt)
		{
			// Must come first: the atlas and quad steps below read BodyTypes, AtlasTextureParams
			// and CrewAtlasMaterial filled by this call.
			reader.ReflectiveRead(this, false, pt);

			CrewAtlasMaterial.Texture = AtlasTools.BuildAtlas(GetAtlasSprites(), AtlasTextureParams);

			foreach (var bt in BodyTypes)
			{
				bt.WalkQuadStatic = new CrewQuadStatic(bt.WalkSprite);
				bt.CarryQuadStatic = new CrewQuadStatic(bt.CarrySprite);
				bt.OperateQuadStatic = new CrewQuadStatic(bt.OperateSprite);
				bt.IdleQuadStatic = new CrewQuadStatic(bt.IdleSprite);
			}

			// Ammo entries with null CarriedSprites are skipped and keep whatever BaseAmmoQuads
			// they had; the others get a jagged array shaped exactly like CarriedSprites.
			foreach (var ammoRules in GameApp.Rules.Ammo)
			{
				if (ammoRules.CarriedSprites != null)
				{
					ammoRules.BaseAmmoQuads = new CrewQuadStatic[ammoRules.CarriedSprites.Length][];
					for (int i = 0; i < ammoRules.CarriedSprites.Length; i++)
					{
						ammoRules.BaseAmmoQuads[i] = new CrewQuadStatic[ammoRules.CarriedSprites[i].Length];
						for (int j = 0; j < ammoRules.CarriedSprites[i].Length; j++)
						{
							ammoRules.BaseAmmoQuads[i][j] = new CrewQuadStatic(ammoRules.CarriedSprites[i][j]);
						}
					}
				}
			}
		}

		/// <summary>
		/// Lazy iterator yielding four sprites per body type (walk, carry, operate, idle), then
		/// every carried ammo sprite in array order; it rereads GameApp.Rules.Ammo each time it is
		/// enumerated.
		/// </summary>
		public IEnumerable<AtlasSprite> GetAtlasSprites()
		{
			foreach (var bt in BodyTypes)
			{
				yield return bt.WalkSprite;
				yield return bt.CarrySprite;
				yield return bt.OperateSprite;
				yield return bt.IdleSprite;
			}
			
			foreach (var ammoRules in GameApp.Rules.Ammo)
			{
				if (ammoRules.CarriedSprites != null)
				{
					foreach (var sprites in ammoRules.CarriedSprites)
					{
						foreach (var sprite in sprites)
							yield return sprite;
					}
				}
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		public class BodyType
		{
			[Serialize]
			public AtlasSprite WalkSprite;

			[Serialize]
			public AtlasSprite CarrySprite;

			[Serialize]
			public AtlasSprite OperateSprite;

			[Serialize]
			public AtlasSprite IdleSprite;

			[Serialize]
			public Halfling.Graphics.Color[] SkinColors;

			[Serialize]
			public Halfling.Graphics.Color[] HairColors;

			/// <summary>
			/// Not serialized; the constructor fills these from the matching sprites after reading.
			/// </summary>
			public CrewQuadStatic WalkQuadStatic;
			public CrewQuadStatic CarryQuadStatic;
			public CrewQuadStatic OperateQuadStatic;
			public CrewQuadStatic IdleQuadStatic;
		}
	}
}
