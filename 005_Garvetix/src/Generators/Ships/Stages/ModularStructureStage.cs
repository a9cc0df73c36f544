/*
 * Grows a structure outward from the origin by attaching randomly chosen modules to open build
 * points. Non-null modules go on a roulette wheel weighted by RandomWeight. Each step removes a
 * random build point from the frontier, picks a module that accepts that point's direction, yields
 * that module's structure command, and adds the build points it reported to the frontier.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Developer.Editing;
using System;
using System.Collections.Generic;
using Garvetix.Generators.Ships.Stages.Structural;
using System.Linq;

namespace Garvetix.Generators.Ships.Stages
{
	class ModularStructureStage : GeneratorStage
	{
		[Serialize(Optional = true)]
		[EditableAttribute]
		[RangedAttribute(1, 20, HasSlider = true, SliderInterval = 1)]
		public int MinModules = 1;
		
		[Serialize(Optional = true)]
		[EditableAttribute]
		[RangedAttribute(1, 20, HasSlider = true, SliderInterval = 1)]
		public int MaxModules = 1;
		
		[Serialize(Optional = true)]
		[EditableAttribute(ElementsPolymorphic = true)]
		public StructureModule[] Modules = new StructureModule[0];

		public ModularStructureStage()
		{
		}
		
		[GenericConstructor]
		protected ModularStructureStage(GenericSerialReader reader)
		: base(reader)
		{
		}

		public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
		{
			int numModules = rand.SafeRange(MinModules, MaxModules);
			var modules = new FloatRouletteWheel<StructureModule>();
			foreach (StructureModule module in Modules.Where(m => m != null))
			{
				modules.Add(module, module.RandomWeight);
			}
			var buildPoints = new OrderedSet<BuildPoint>();
			buildPoints.Add(new BuildPoint(IntVector2.Zero, BuildPointDirection.Center));
			// Stops early once the frontier is empty, so fewer than numModules modules may be
			// placed.
			for (int i = 0; i < numModules && buildPoints.Count > 0; i++)
			{
				BuildPoint bp = buildPoints[rand.Int32(0, buildPoints.Count - 1)];
				buildPoints.Remove(bp);
				StructureModule module = GetRandomModule(modules, bp.Direction, rand);
				var newBuildPoints = new List<BuildPoint>();
				yield return module.GenerateStructure(currentShip, bp, newBuildPoints, rand).ToMultiple(true);
				// New points join the frontier only when the enumerator resumes after the yield.
				buildPoints.AddMany(newBuildPoints);
			}
		}

		private static StructureModule GetRandomModule(FloatRouletteWheel<StructureModule> modules, BuildPointDirection fromDirection, Rand rand)
		{
			StructureModule ret;
			// Draws from the wheel again until a module accepts the direction, so the modules that
			// do accept it keep the same weights relative to each other.
			do
			{
				ret = modules.PickRandom(rand).Object;
			} while (!ret.AllowsFromDirection(fromDirection));
			return ret;
		}
	}
}
