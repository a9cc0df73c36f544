/*
 * Holds the tunable crew settings read from serialized data and, while loading, prepares the
 * crew's rendering resources. The generic constructor first reads the marked fields. It then
 * passes every body, suit and resource nugget sprite from GetAtlasSprites into a single atlas
 * build and hands the resulting color and normals textures to the four crew materials. Finally it
 * builds quads for those same sprites and an icon sprite for each body type. Gameplay numbers
 * carry PortableHash, while sprites, materials, shaders and the name generator are only
 * serialized.
 */
using Garvetix.Generators.Names;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System.Collections.Generic;

namespace Garvetix.Crew
{
    /// <summary>
    /// Members of this class and its nested classes that lack Serialize, such as the quads and
    /// IconSprite, are not read; the constructor fills them in.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
    class CrewRules
	{
		public int Health
		{
			get { return 1; }
		}

		[Serialize, PortableHash]
		public int CostPerCrew;
		/// <summary>
		/// Gives the same value as CostPerCrew. With CostPerCrew 100 and FractionalFireRefund 0.25,
		/// RefundPerCrewman is 25. With 0.333 it is 33, because the int cast drops the fraction.
		/// </summary>
		public int CostPerCrewman => CostPerCrew;
		/// <summary>
		/// The share of CostPerCrew paid back for each crew member fired.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public float FractionalFireRefund;

		/// <summary>
		/// Money paid back for each crew member fired: CostPerCrew times FractionalFireRefund,
		/// rounded down.
		/// </summary>
		public int RefundPerCrewman => (int)(CostPerCrew * FractionalFireRefund);
		[Serialize, PortableHash]
		public int MaxHealth;

		[Serialize, PortableHash]
		public float BaseSpeed;
		[Serialize, PortableHash]
		public float DoorOpenDistance;
		[Serialize, PortableHash]
		public float DoorCloseDistance;

		[Serialize, PortableHash]
		public float JobAssignmentsPerSecond;
	    [Serialize, PortableHash]
        public float LowPriorityJobAssignmentsPerSecond;
        [Serialize, PortableHash]
		public float ResourceSearchesPerSecond;
		[Serialize, PortableHash]
		public float ManualTransferJobExpensiveCheckInterval;
		[Serialize, PortableHash]
		public float SalvageJobExpensiveCheckInterval;
		[Serialize, PortableHash]
		public int MaxCrewSearchIterations;
		[Serialize, PortableHash]
		public float EqualPriorityJobDistanceThreshold;
		[Serialize, PortableHash]
		public float OffShipEqualPriorityJobDistanceThreshold;

		[Serialize, PortableHash]
		public float TotalPathTrafficIncrease;
		[Serialize, PortableHash]
		public int CrewUpdatesPerSecond;
		[Serialize, PortableHash]
		public int SourceRefreshesPerTick;

		[Serialize, PortableHash]
		public float HomelessWanderDistance;
		[Serialize, PortableHash]
		public float FollowShipDistance;
		[Serialize, PortableHash]
		public float NewHomeSearchDistance;
		[Serialize, PortableHash]
		public Range<Time> NewHomeSearchInterval;
		[Serialize, PortableHash]
		public float LoseHomeShipDistance;
		[Serialize, PortableHash]
		public float LoseHomeShipWarningDistance;
		[Serialize, PortableHash]
		public float ExtraNuggetCollectDistance;
		[Serialize, PortableHash]
		public float MaxNuggetCollectSpeed;

		[Serialize, PortableHash]
		public float Radius;
		[Serialize, PortableHash]
		public float PathfindRadius;
		[Serialize, PortableHash]
		public float CollisionRadius;
		[Serialize, PortableHash]
		public float Density;
		[Serialize, PortableHash]
		public float Acceleration;
		[Serialize, PortableHash]
		public float RotSpeed;
		[Serialize, PortableHash]
		public float LinearDamping;
		[Serialize, PortableHash]
		public float AngularDamping;
		[Serialize, PortableHash]
		public float DesiredVelocityPerDistance;
		[Serialize, PortableHash]
		public float MinDesiredVelocity;
		[Serialize, PortableHash]
		public float MinDesiredVelocityEnteringAirlock;
		[Serialize, PortableHash]
		public float MinDesiredVelocityGrabbingNugget;

		[Serialize, PortableHash]
		public float SpaceDestinationArriveDistance;
		[Serialize, PortableHash]
		public Angle SpaceDestinationArriveAngle;

		[Serialize, PortableHash]
		public float AirlockArriveDistance;
		[Serialize, PortableHash]
		public Time AirlockExitOpenTime;
		[Serialize, PortableHash]
		public Time AirlockEnterOpenTime;
		[Serialize, PortableHash]
		public Time AirlockExitTime;

		[Serialize, PortableHash]
		public Time OxygenSupply;
		[Serialize, PortableHash]
		public float OxygenWarningLevel;

		[Serialize, PortableHash]
		public float SalvageDistance;

		[Serialize, PortableHash]
		public float ConstructDistance;

		[Serialize, PortableHash]
		public MultiHitEffectRules SalvageHitEffects;
		[Serialize, PortableHash]
		public Time SalvageHitEffectsInterval;

		[Serialize]
		public ISprite OxygenWarningSprite;

		[Serialize]
		public ISprite DistanceWarningSprite;

		[Serialize]
		public AtlasTextureParams AtlasTextureParams;

		[Serialize]
		public Material ShipCrewAtlasMaterial;
		[Serialize]
		public Material SpaceCrewAtlasMaterial;
		[Serialize]
		public Material SpaceCrewNormalsAtlasMaterial;
		[Serialize]
		public Material SpaceCrewDiffuseAtlasMaterial;

		/// <summary>
		/// Each entry adds four sprites to the atlas, in Walk, Carry, Operate, Idle order, and gets
		/// four quads and one icon in the constructor.
		/// </summary>
		[Serialize]
		public BodyType[] BodyTypes;
		[Serialize]
		public SuitType[] SuitTypes;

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
			public Color[] SkinColors;
			[Serialize]
			public Color[] HairColors;

			/// <summary>
			/// Runtime-only values, set by the constructor from the matching sprite after the atlas
			/// is built.
			/// </summary>
			public CrewQuadStatic WalkQuadStatic;
			public CrewQuadStatic CarryQuadStatic;
			public CrewQuadStatic OperateQuadStatic;
			public CrewQuadStatic IdleQuadStatic;
			public Sprite IconSprite;
		}

		[ReflectiveSerialization(Explicit = true)]
		public class SuitType
		{
			[Serialize]
			public AtlasSprite FlySprite;
			/// <summary>
			/// Set by the constructor from FlySprite after the atlas is built.
			/// </summary>
			public CrewQuadCombined FlyQuad;
		}

		[Serialize(Optional = true)]
		public MultiMediaEffectRules LostInSpaceDeathMediaEffects;
		[Serialize(Optional = true)]
		public MultiMediaEffectRules FireDeathMediaEffects;

		[ReflectiveSerialization(Explicit = true)]
		public class JetRules
		{
			[Serialize]
			public Vector2 Location;
			[Serialize]
			public Direction Rotation;
			[Serialize]
			public MultiMediaEffectRules MediaEffects;
		}

		[Serialize]
		public List<JetRules> Jets;

		[ReflectiveSerialization(Explicit = true)]
		public class CrewBeamRules
		{
			[Serialize(Optional = true)]
			public Vector2 Location;
            [Serialize(Optional = true)]
            public Direction Rotation;
			[Serialize(Optional = true)]
			public float Length;
			[Serialize(Optional = true)]
			public float LengthOscillationAmount;
			/// <summary>
			/// Starts at 1, while the other optional fields here start at their zero values.
			/// </summary>
			[Serialize(Optional = true)]
			public Time LengthOscillationInterval = 1;
			[Serialize(Optional = true)]
			public Angle OscillationAmount;
			[Serialize(Optional = true)]
			public Time OscillationInterval = 1;


			[Serialize]
			public MultiMediaEffectRules BeamMediaEffects;
			[Serialize(Optional = true)]
			public MultiMediaEffectRules HitMediaEffects;
		}

		[Serialize]
		public List<CrewBeamRules> ConstructionBeams;

		[Serialize]
		public List<CrewBeamRules> SalvageBeams;

		[Serialize]
		public Shader CrewIconShader;

		[Serialize]
		public NameGenerator NameGenerator;

		/// <summary>
		/// Runs in a fixed order: read the data, build the atlas, wire its textures into the
		/// materials, then create quads and icons. GameApp.Rules.Resources must already be loaded,
		/// because both this constructor and GetAtlasSprites enumerate it.
		/// </summary>
		[GenericConstructor]
		protected CrewRules(GenericSerialReader reader, ProgressTracker pt)
		{
			// Must come first, since every later step reads BodyTypes, SuitTypes,
			// AtlasTextureParams or the materials that this call fills.
			reader.ReflectiveRead(this, false, pt);
			Texture rgbaTexture, normalsXYTexture, normalsZATexture;

			// GetAtlasSprites is an iterator, so its walk over body types, suits and resources
			// happens inside this call. All crew sprites land in one atlas, which is why the
			// materials below share the same three textures.
			AtlasTools.BuildAtlas(GetAtlasSprites(), AtlasTextureParams, frames: true, out rgbaTexture, out normalsXYTexture, out normalsZATexture);
			// The ship material takes only the color texture; the icon sprites built below are
			// drawn from this material.
			ShipCrewAtlasMaterial.Texture = rgbaTexture;

			SpaceCrewAtlasMaterial.Texture = rgbaTexture;
			// The ??= keeps any constants the material was read with and creates a collection only
			// when none was read, so the two normals textures are added alongside existing
			// entries.
			SpaceCrewAtlasMaterial.ShaderConstants ??= new ShaderConstantCollection();
			SpaceCrewAtlasMaterial.ShaderConstants.Add(
				ShaderConstantIDs.NormalsXYTexture,
				ShaderConstantType.Texture,
				normalsXYTexture);
			SpaceCrewAtlasMaterial.ShaderConstants.Add(
				ShaderConstantIDs.NormalsZATexture,
				ShaderConstantType.Texture,
				normalsZATexture);

			// This material gets the two normals textures as shader constants, but its Texture is
			// left as read, unlike the other three.
			SpaceCrewNormalsAtlasMaterial.ShaderConstants ??= new ShaderConstantCollection();
			SpaceCrewNormalsAtlasMaterial.ShaderConstants.Add(
				ShaderConstantIDs.NormalsXYTexture,
				ShaderConstantType.Texture,
				normalsXYTexture);
			SpaceCrewNormalsAtlasMaterial.ShaderConstants.Add(
				ShaderConstantIDs.NormalsZATexture,
				ShaderConstantType.Texture,
				normalsZATexture);

			SpaceCrewDiffuseAtlasMaterial.Texture = rgbaTexture;

			// Each texture is checked for null before it is named, so a build that leaves one
			// unset does not throw here.
			if (rgbaTexture != null)
				rgbaTexture.DebugName = "crew (RGB)";
			if (normalsXYTexture != null)
                normalsXYTexture.DebugName = "crew (normals XY)";
			if (normalsZATexture != null)
                normalsZATexture.DebugName = "crew (normals ZA)";

			// Each body type gets one quad per pose sprite plus an icon.
			foreach (var bodyType in BodyTypes)
			{
				bodyType.WalkQuadStatic = new CrewQuadStatic(bodyType.WalkSprite);
				bodyType.CarryQuadStatic = new CrewQuadStatic(bodyType.CarrySprite);
				bodyType.OperateQuadStatic = new CrewQuadStatic(bodyType.OperateSprite);
				bodyType.IdleQuadStatic = new CrewQuadStatic(bodyType.IdleSprite);

				var sprite = bodyType.WalkSprite;
				// The icon draws from the ship material's color atlas, but with CrewIconShader in
				// place of the material's own shader.
				bodyType.IconSprite = new Sprite(ShipCrewAtlasMaterial);
				bodyType.IconSprite.Shader = CrewIconShader;
				var uvRect = sprite.UVRect;
				// This shifts the UV rect right by three frame steps. For example, with
				// UVOffsetPerFrame = 0.05 and UVRect.X = 0.2, the icon samples from X = 0.35.
				// WalkSprite therefore needs at least four frames laid out along X.
				uvRect.X += sprite.UVOffsetPerFrame * 3;  // use the frame at index 3 as the icon
				bodyType.IconSprite.UVRect = uvRect;
				// The icon keeps the walk sprite's size; only its UV rect is moved to another
				// frame.
				bodyType.IconSprite.Size = sprite.Size;
				// Each icon gets its own new collection, so the color constants set next do not
				// touch the material's constants.
				bodyType.IconSprite.ShaderConstants = new ShaderConstantCollection();
				// Shirt, skin and hair are all set to white rather than to an entry of SkinColors
				// or HairColors, so the icon shows the sprite's own colors.
				bodyType.IconSprite.ShaderConstants[ShaderConstantIDs.ShirtColor, ShaderConstantType.Vector4] = Color.White;
                bodyType.IconSprite.ShaderConstants[ShaderConstantIDs.SkinColor, ShaderConstantType.Vector4] = Color.White;
                bodyType.IconSprite.ShaderConstants[ShaderConstantIDs.HairColor, ShaderConstantType.Vector4] = Color.White;
			}

			// Every argument except FlySprite is zero, so the fly quad starts at the origin with
			// no rotation or offset.
			foreach (var suitType in SuitTypes)
				suitType.FlyQuad = new CrewQuadCombined(Vector2.Zero, 0.0f, Vector2.Zero, 0.0f, 0.0f, Vector3.Zero, suitType.FlySprite, new Vector2(0, 0));

			foreach (var resourceType in GameApp.Rules.Resources)
			{
				// Resources without nugget sprites are skipped here and in GetAtlasSprites, so
				// their BaseResourceQuads is left as it was.
				if (resourceType.NuggetSprites != null)
				{
					// The quad array mirrors the jagged shape of NuggetSprites. For example,
					// sprite arrays of length 3 and 1 give quad arrays of length 3 and 1, and each
					// quad is built from the sprite at the same [i][j].
					resourceType.BaseResourceQuads = new CrewQuadStatic[resourceType.NuggetSprites.Length][];
					for (var i = 0; i < resourceType.NuggetSprites.Length; ++i)
					{
						resourceType.BaseResourceQuads[i] = new CrewQuadStatic[resourceType.NuggetSprites[i].Length];
						for (var j = 0; j < resourceType.NuggetSprites[i].Length; ++j)
							resourceType.BaseResourceQuads[i][j] = new CrewQuadStatic(resourceType.NuggetSprites[i][j]);
					}
				}
			}
		}

		/// <summary>
		/// Lists every sprite that goes into the crew atlas: four per body type, one per suit, then
		/// every nugget sprite of each resource that has them. The constructor later builds quads
		/// for exactly these sprites.
		/// </summary>
		private IEnumerable<AtlasSprite> GetAtlasSprites()
		{
			foreach (var bodyType in BodyTypes)
			{
				yield return bodyType.WalkSprite;
				yield return bodyType.CarrySprite;
				yield return bodyType.OperateSprite;
				yield return bodyType.IdleSprite;
			}

			foreach (var suitType in SuitTypes)
				yield return suitType.FlySprite;

			foreach (var resourceType in GameApp.Rules.Resources)
			{
				if (resourceType.NuggetSprites != null)
				{
					foreach (var spriteArray in resourceType.NuggetSprites)
					{
						foreach (var sprite in spriteArray)
							yield return sprite;
					}
				}
			}
		}
	}
}
