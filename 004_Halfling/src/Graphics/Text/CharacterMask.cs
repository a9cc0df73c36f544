using System;

namespace Halfling.Graphics.Text;

/// <summary>
/// Which characters of a text are drawn: a run of <see cref="Count"/> characters from
/// <see cref="Start"/>. The rest keep their place but are not drawn, so text can be revealed a
/// character at a time without moving. The default value draws every character.
/// </summary>
public readonly struct CharacterMask : IEquatable<CharacterMask>
{
	/// <summary>
	/// Draws every character.
	/// </summary>
	public static readonly CharacterMask All = default;

	public int Start { get; }
	/// <summary>
	/// The number of characters drawn, or null for all from <see cref="Start"/>.
	/// </summary>
	public int? Count { get; }

	public CharacterMask(int start, int? count = null)
	{
		if(start < 0) throw new ArgumentOutOfRangeException(nameof(start));
		if(count < 0) throw new ArgumentOutOfRangeException(nameof(count));
		Start = start;
		Count = count;
	}

	/// <summary>
	/// True when the character at an index is drawn.
	/// </summary>
	public bool Shows(int index) => index >= Start && (Count is null || index < Start + Count.Value);

	public bool Equals(CharacterMask other) => Start == other.Start && Count == other.Count;
	public override bool Equals(object? obj) => obj is CharacterMask other && Equals(other);
	public override int GetHashCode() => HashCode.Combine(Start, Count);

	public static bool operator ==(CharacterMask a, CharacterMask b) => a.Equals(b);
	public static bool operator !=(CharacterMask a, CharacterMask b) => !a.Equals(b);
}
