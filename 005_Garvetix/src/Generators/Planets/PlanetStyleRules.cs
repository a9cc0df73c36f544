/*
 * Describes one planet style: its localized name key, spin range, ordered layer rules and
 * background priorities. Layers is readonly and not marked for reflective serialization. The
 * generic constructor and WriteTo therefore handle it at the "Layers" path, after the reflective
 * fields.
 */
using System.Collections.Generic;
using Garvetix.Backgrounds;
using Garvetix.Localization;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Planets;

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
internal class PlanetStyleRules: IGenericSerializable
	{
		[Serialize]
		public KeyString NameKey;
		
		[Serialize(Optional = true)]
		[Editable]
		public Range<float> Spin = new Range<float>(-0.1f, 0.1f);

		[Editable(ElementsPolymorphic = true)]
		public readonly List<PlanetLayerRules> Layers;

		[Serialize(Optional = true)]
		public BackgroundStylePriority[] SimBackgroundStyles;
		
		public PlanetStyleRules()
		{
			Layers = new List<PlanetLayerRules>();
			// A new style starts with one default texture layer, so it renders something.
			Layers.Add(new PlanetTextureGeneratorLayerRules());
		}
		
		[GenericConstructor]
		protected PlanetStyleRules(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);
			// Layers is readonly, so it can only be assigned in a constructor; that is why it is
			// read here.
			Layers = reader.ReadFromPath<List<PlanetLayerRules>>("Layers");
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
		{
			writer.ReflectiveWrite(this);
			writer.WriteToPath("Layers", Layers);
		}
	}
