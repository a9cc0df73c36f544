/*
 * Serializes a PartComponent as its owning Part, written through the outer serializer, followed by
 * the component's rules ID. It reads back by finding that component on the resolved part.
 */
using System;
using System.IO;
using System.Reflection;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	internal class PartComponentByIDSerializer : IBinarySerializer, IBinaryDeserializer
	{
		public bool CanWrite(Type type)
		{
			// Also matches subclasses of PartComponent.
			return typeof(PartComponent).IsAssignableFrom(type);
		}

		public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, MemberInfo member)
		{
			var partComponent = (PartComponent)obj;
			var hasObj = partComponent?.Ship != null;
			dest.Write(hasObj);
			if (hasObj)
			{
				// The part goes through the outer serializer, so whichever handler serializes Part
				// writes it here.
				s.Write(dest, partComponent.Part);
				dest.Write(partComponent.Rules.ID.ToString());
			}
		}

		public bool CanRead(Type type)
		{
			return typeof(PartComponent).IsAssignableFrom(type);
		}

		public object Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, MemberInfo member)
		{
			var hasObj = source.ReadBoolean();
			if (hasObj)
			{
				var part = s.Read<Part>(source);
				var partComponentRulesID = source.ReadString();
				PartComponent partCmp = null;
				// If the part is null or lacks a component with that rules ID, partCmp stays null.
				part?.TryGetComponent<PartComponent>(new ID<PartComponentRules>(partComponentRulesID), out partCmp);
				return partCmp;
			}
			return null;
		}
	}
}
