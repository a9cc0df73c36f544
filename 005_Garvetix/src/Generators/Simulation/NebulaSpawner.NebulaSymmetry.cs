/*
 * Nested record that carries a mirrored flag and a slice count for nebula symmetry.
 */
#pragma warning disable CS1591

namespace Garvetix.Generators.Simulation;

internal partial class NebulaSpawner
{
	public record NebulaSymmetry(bool Mirrored, int Slices);
}
