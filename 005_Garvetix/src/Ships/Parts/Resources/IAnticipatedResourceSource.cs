/*
 * Reports how many resources a source expects to deliver to a given storage.
 */
namespace Garvetix.Ships.Parts.Resources
{
	internal interface IAnticipatedResourceSource
	{
		int GetAnticipatedResourcesFor(IResourceStorage storage);
	}
}
