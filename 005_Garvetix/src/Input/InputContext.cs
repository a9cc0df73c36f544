/*
 * A context with fixed parents in a graph of input contexts. Two contexts conflict when one equals
 * or descends from the other, so two children of one parent never conflict.
 */
using System;

#nullable enable
namespace Garvetix.Input;

class InputContext {

	public InputContext[] Parents { get; }

	public InputContext(params InputContext[] parents) {
		if (parents == null)
			throw new ArgumentNullException(nameof(parents));

		Parents = parents;
	}


	public bool ConflictsWith(InputContext other) {
		if (other == null) throw new ArgumentNullException(nameof(other));
		return IsDescendantOf(other) || other.IsDescendantOf(this);
	}

	/// <summary>
	/// Walks every parent path recursively; a context counts as its own descendant.
	/// </summary>
	bool IsDescendantOf(InputContext other) {
		if (other == this)
			return true;
		for (int i = 0; i < Parents!.Length; i++) {
			if (Parents[i].IsDescendantOf(other))
				return true;
		}
		return false;
	}
}
