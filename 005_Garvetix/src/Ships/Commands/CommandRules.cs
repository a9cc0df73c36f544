/*
 * Rule data for ship commands, one block per command kind, read by the serializer and folded into
 * the portable hash through the attributes on each field; CommandManager reads it through
 * GameApp.Rules.Commands.
 */
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Commands
{
	[ReflectiveSerialization(Explicit = true), TrackMultipleReferences, ReflectivePortableHashing(Explicit = true)]
	class CommandRules
	{
		[Serialize, PortableHash]
		public MoveCommandRules Move;
		
		[Serialize, PortableHash]
		public AttackCommandRules Attack;
		
		[Serialize, PortableHash]
		public FollowCommandRules Follow;
		
		[Serialize, PortableHash]
		public FtlJumpCommandRules FtlJump;
		
		[Serialize, PortableHash]
		public WeaponTargetRules WeaponTarget;
		
		/// <summary>
		/// Only games with gates and local jumps (career) need these, so data may leave them out.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public FtlGateJumpCommandRules FtlGateJump;
		
		/// <summary>
		/// Optional as well, for the same reason as FtlGateJump.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public FtlLocalJumpCommandRules FtlLocalJump;
	}
	
	[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
	class BaseCommandRules
	{
		/// <summary>
		/// Fields without PortableHash, like this sound and the weapon coverage color and fade
		/// below, are loaded but leave the hash unchanged.
		/// </summary>
		[Serialize(Optional = true)]
		public Halfling.Audio.ISoundEffect IssueSound;
		
		/// <summary>
		/// Hashed factors; these are the values that must match for the portable hash to agree.
		/// </summary>
		[Serialize, PortableHash]
		public float AvoidRadiusFactor;
		
		[Serialize, PortableHash]
		public float TooCloseRadiusFactor;
		
		[Serialize, PortableHash]
		public float AvoidInsignificantMassFactor;
		
		[Serialize]
		public Halfling.Graphics.Color WeaponOutOfCoverageColorFactor;
		
		[Serialize]
		public Halfling.Timing.Time WeaponCoverageFadeInDuration;
	}
}
