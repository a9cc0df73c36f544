/*
 * Holds a named list of generation stages for one ship rules set, and reads and writes it as data.
 * Reading happens inside a serialization operation that carries this generator, so stages built
 * during the read take it as their owner. Part and door rule references are mapped through the
 * ship rules, which are read first. Generation either starts a GeneratorProgress for stepwise runs
 * or drives one to the end for an instant result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.ObjectText;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Ships
{
	[ReflectiveSerialization(Explicit = true)]
	[TrackMultipleReferences()]
	class ShipGenerator : IGenericSerializable
	{
		#region Serialization

		[ObjectSaver]
		private IObjectSaver _saver;

		[Serialize(Optional = true)]
		public List<GeneratorStage> Stages { get; private set; } = new List<GeneratorStage>();

		[Serialize]
		public string ShipName { get; private set; }

		[Serialize(Optional = true)]
		public int? Allegiance;

		[GenericConstructor]
		protected ShipGenerator(GenericSerialReader reader)
        {
			using SerialState state = SerialState.BeginOperation(); // pass ourselves to substructures
			// This must come before ReflectiveRead so that stage constructors find this generator;
			// the using declaration ends the operation when the constructor returns.
			state.SetCustomObject(this);

			// ShipRules is read before everything else because the reference serializers below
			// need it to resolve part and door rules.
			ShipRules = GameApp.Rules.GetShipRules(reader.ReadFromPath<ID<ShipRules>>("ShipRulesID"));

            // use custom serializers
            reader = reader.GetReaderWithCustomDeserializers(
                new PartRulesReferenceSerializer(ShipRules),
                new DoorRulesReferenceSerializer(ShipRules));

			// now read the rest as usual
			reader.ReflectiveRead(this);
		}
		
		public void Save()
        {
			_saver.Write(this, GetType(), OTFormatters.HumanReadable);
			_saver.SaveFiles();
        }

		/// <summary>
		/// Writing uses the same reference serializers as reading, so part and door rules are
		/// written against the same ShipRules they are read with.
		/// </summary>
		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
		{
			// use custom serializers
			writer = writer.GetWriterWithCustomSerializers(
                new PartRulesReferenceSerializer(ShipRules),
                new DoorRulesReferenceSerializer(ShipRules));

            // write everything using default mechanism
            writer.ReflectiveWrite(this);
		}

		#endregion

		public ShipRules ShipRules { get; }

		/// <summary>
		/// Counts stages whether or not they are enabled.
		/// </summary>
		public bool IsValid => Stages.Count > 0;

		#region Public interface
		
		public GeneratorProgress GenerateShipInSteps(Ship ship, Rand rand, bool initializeToMax)
        {
			if (!IsValid)
				throw new InvalidOperationException("ShipGenerator is not valid.");

            return new GeneratorProgress(this, ship, rand, initializeToMax);
        }
		
		/// <summary>
		/// Generates ship without going through the step-by-step process listed above.
		/// Useful when we don't need a loading screen or progress bar.
		/// </summary>
		public void GenerateShipInstantly(Ship ship, Rand rand, bool initializeToMax)
		{
			GenerateShipInSteps(ship, rand, initializeToMax).GenerateToFinish();
		}
		
		public static string GetNameFromFilename(string filename)
		{
			filename = Path.GetFileName(filename);
			// Example: a path ending in Foo.Generator.TXT gives Foo before sanitizing, since the
			// suffix test ignores case.
			if (filename.EndsWith(".generator.txt", StringComparison.OrdinalIgnoreCase))
				return TextUtils.SanitizeShipName(filename.Substring(0, filename.Length - ".generator.txt".Length));
			else
				return TextUtils.SanitizeShipName(filename);
		}
		
		#endregion
	}
}
