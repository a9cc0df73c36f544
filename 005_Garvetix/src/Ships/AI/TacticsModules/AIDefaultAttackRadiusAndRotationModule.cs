/*
 * Sets an attack command's follow radius and rotation. It prefers the ship's confirmed saved
 * values while health is above the rules' threshold, and otherwise asks the command to search for
 * the best ones. The attack angle is never touched: UpdateAttackAngle always returns false, and
 * UpdateAttackRadiusAndRotation always returns true.
 */
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using System;
using System.Linq;

namespace Garvetix.Ships.AI.TacticsModules
{
	/// <summary>
	/// Uses the default, saved attack radius and rotation, while ones are defined/stored in memory..
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class AIDefaultAttackRadiusAndRotationModule : AITacticsModule
	{
		// Properties.
		//////////////

		public AIDefaultAttackRadiusAndRotationModuleRules Rules { get; }

		// Constructors.
		////////////////

		public AIDefaultAttackRadiusAndRotationModule(AIDefaultAttackRadiusAndRotationModuleRules rules)
			: base()
		{
			if (rules == null) throw new ArgumentNullException(nameof(rules));

			this.Rules = rules;
		}

		// Public methods.
		//////////////////

		public override bool UpdateAttackAngle(AttackCommand ac, ShipAI ai)
		{
			return false;
		}

		public override bool UpdateAttackRadiusAndRotation(AttackCommand ac, ShipAI ai)
		{
			float? cachedHealthRatio = null;
			// Health is the ship's base physical value divided by its blueprint cost; 600 / 1000
			// gives 0.6, which passes a UseSavedAboveHealth of 0.5.
			float _GetHealthRatio()
			{
				if(cachedHealthRatio == null)
					return (float)ai.Ship.BasePhysicalValue / ai.Ship.BaseBlueprintCost;
				return (float)cachedHealthRatio;
			}
			bool usedSavedRadius = false;
			bool usedSavedRotation = false;

			if (Rules.UseSavedAboveHealth != null)
			{
				float saveAbove = (float)Rules.UseSavedAboveHealth;
				// In rotate-only mode the saved radius is skipped, but the saved-rotation block
				// below still runs.
				if(!Rules.RotateOnly)
				if(ai.Ship.Metadata.DefaultAttackRadius.Confirmed != null)
				{
					float savedAttackRadius = (float)ai.Ship.Metadata.DefaultAttackRadius.Confirmed;

					if(_GetHealthRatio() > saveAbove)
					{
						// Keeps the target within sight: with sight 1000, bounding radius 50 and
						// target radius 100 the cap is 800, so a saved 900 becomes 800.
						ac.EdgeToEdgeFollowRadius = Mathx.Min(savedAttackRadius, ai.Ship.Sensors.SightRadius - ai.Ship.WorldBoundingRadius * 2 - ac.TargetRadius);
						usedSavedRadius = true;
					}
				}

			

				if(ai.Ship.Metadata.DefaultAttackRotation.Confirmed != null) 
				{
					Direction savedAttackRotation = (Direction)ai.Ship.Metadata.DefaultAttackRotation.Confirmed;


					if(_GetHealthRatio() > saveAbove)
					{
						ac.Rotation = savedAttackRotation;
						usedSavedRotation = true;
					}

				}		
			}
			
			// Without a saved rotation, rotate-only mode searches rotation alone; otherwise a full
			// search runs only when neither saved value was used.
			if(Rules.RotateOnly && !usedSavedRotation)
			{
				ac.SetBestAttackRotation(false, true, Rules.AttackRotationsToCheck, Rules.AttackRotationSwitchThresholdFactor);
			} else if(!usedSavedRadius && !usedSavedRotation)
			{
				ac.SetBestAttackRadiusAndRotation(false, true, Rules.AttackRotationsToCheck, Rules.AttackRotationSwitchThresholdFactor, true);
			}

				return true;
		
		}

		public override AITacticsModule Clone(AIParameters parameters)
			=> new AIDefaultAttackRadiusAndRotationModule(Rules);
	}
}
