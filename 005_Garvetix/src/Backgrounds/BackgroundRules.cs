using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectText;

namespace Garvetix.Backgrounds;

/// <summary>
/// The background styles, which of them a game may pick at random (InGameStyles, given by ID in
/// the rules), and the sight mask drawn over the background.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class BackgroundRules
{
	[Serialize]
	public List<BackgroundStyleRules> Styles = new List<BackgroundStyleRules>();

	/// <summary>
	/// The styles a game picks from when it has no background of its own.
	/// </summary>
	public IReadOnlyList<BackgroundStyleRules> InGameStyles { get; }
	public IReadOnlyList<BackgroundStyleRules> DefaultInGameStyles => InGameStyles;

	/// <summary>
	/// The width of the soft edge of the sight circles, in world units at zoom 1.
	/// </summary>
	[Serialize]
	public float SightMaskEdgeSize;

	/// <summary>
	/// The size of the sight mask render target relative to the viewport.
	/// </summary>
	[Serialize]
	public float SightMaskScale = 1;

	[Serialize(Alias = "InGameStyles")]
	private ID<BackgroundStyleRules>[] _inGameStyleIDs = new ID<BackgroundStyleRules>[0];

	[GenericConstructor]
	private BackgroundRules(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);
		// Every in-game style must be one of the styles; a missing one fails the rules load.
		InGameStyles = _inGameStyleIDs
			.Select(id => GetStyleByID(id) ?? throw new SerializeException($"Unknown background style '{id}' in InGameStyles."))
			.ToArray();
	}

	/// <summary>
	/// The style with the given ID; null when there is none.
	/// </summary>
	public BackgroundStyleRules GetStyleByID(ID<BackgroundStyleRules> id)
	{
		return Styles.FirstOrDefault(s => s.ID == id);
	}

	public BackgroundStyleRules GetStyleByID(string id)
	{
		return id == null ? null : GetStyleByID(new ID<BackgroundStyleRules>(id));
	}
}
