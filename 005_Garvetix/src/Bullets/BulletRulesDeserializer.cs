/*
 * Reads BulletRules through the generic serializer and records each one in a caller-supplied
 * dictionary, keyed by its ID turned into a string, so the rules can be looked up after loading.
 */
using System;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Bullets
{
	/// <summary>
	///		A deserializer that records <see cref="BulletRules"/> instances as it reads them.
	/// </summary>
	internal class BulletRulesDeserializer : IGenericDeserializer
	{
		// Fields //

		private readonly IDictionary<string, BulletRules> _rulesById;

		// Constructors //

		public BulletRulesDeserializer(IDictionary<string, BulletRules> rulesById)
		{
			// The dictionary is filled by every Read call, so it has to exist before any rules are
			// read.
			if (rulesById == null)
			{
				throw new ArgumentNullException(nameof(rulesById));
			}

			_rulesById = rulesById;
		}

		// Methods //

		/// <inherit-doc/>
		public bool CanRead(Type type)
			=> type == typeof(BulletRules);

		/// <inherit-doc/>
		public object Read(GenericSerialReader reader, Type type, ProgressTracker progressTracker)
		{
			var result = reader.Read<BulletRules>(ReadFlags.EnsureClosed, progressTracker);
			// Add throws on a repeated key, so two rules sharing an ID string fail the load
			// instead of one replacing the other.
			_rulesById.Add(result.ID.ToString(), result);
			return result;
		}
	}
}
