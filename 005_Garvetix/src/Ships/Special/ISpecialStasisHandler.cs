namespace Garvetix.Ships.Special
{
	/// <summary>
	/// Hook called when entering stasis; it returns a boolean result.
	/// </summary>
	internal interface ISpecialStasisHandler
	{
		bool OnEnteringStasis();
	}
}
