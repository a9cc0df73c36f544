using System;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships
{
	/// <summary>
	///		A deserializer that records <see cref="ShipRules"/> instances as it reads them.
	/// </summary>
	internal class ShipRulesDeserializer : IGenericDeserializer
	{
		// Fields //

		private readonly IDictionary<string, ShipRules> _rulesById;

		// Constructors //

		public ShipRulesDeserializer(IDictionary<string, ShipRules> rulesById)
		{
			if (rulesById == null)
			{
				throw new ArgumentNullException(nameof(rulesById));
			}

			// The dictionary belongs to the caller, which reads the recorded rule sets from it
			// after the read.
			_rulesById = rulesById;
		}

		// Methods //

		/// <inherit-doc/>
		public bool CanRead(Type type)
			=> type == typeof(ShipRules);

		/// <inherit-doc/>
		public object Read(GenericSerialReader reader, Type type, ProgressTracker progressTracker)
		{
			var result = reader.Read<ShipRules>(ReadFlags.EnsureClosed, progressTracker);
			// A duplicate ID makes Add throw an exception, which stops the read instead of
			// overwriting the earlier rule set.
			_rulesById.Add(result.ID, result);
			return result;
		}
	}
}
