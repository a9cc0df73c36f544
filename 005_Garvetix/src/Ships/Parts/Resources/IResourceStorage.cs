/*
 * Extends simple resource storage with change events, ready-to-use and anticipated amounts, and a
 * registry of anticipated sources; each storage is itself such a source for others.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Data;
using Garvetix.Resources;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources
{
	internal interface IResourceStorage : ISimpleResourceStorage, IAnticipatedResourceSource
	{
		event EventHandler<EventArgs> ResourcesChanged;

		event EventHandler<EventArgs> MaxResourcesChanged;

		int AnticipatedResources { get; }

		int ResourcesReadyToUse { get; }

		bool IsIntermediateStorage { get; }

		void AddAnticipatedResourceSource(IAnticipatedResourceSource source);

		void RemoveAnticipatedResourceSource(IAnticipatedResourceSource source);
	}
}
