namespace Garvetix.Generators.Ships.Stages.Structural
{
	partial struct BuildPoint
	{
		/// <summary>
		/// Equal when both the location and the direction match.
		/// </summary>
		public readonly bool Equals(BuildPoint other)
		{
			return Location == other.Location && Direction == other.Direction;
		}
	}
}
