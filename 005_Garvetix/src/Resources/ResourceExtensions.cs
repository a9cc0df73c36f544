using Garvetix.Data;

namespace Garvetix.Resources;

internal static class ResourceExtensions
{
	/// <summary>The rules of this resource type, from the game's rules; throws for an unknown type.</summary>
	public static ResourceRules GetResourceRules(this ID<ResourceRules> id)
	{
		return GameApp.Rules.GetResourceRules(id);
	}
}
