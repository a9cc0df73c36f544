/*
 * Stores a desired screen width and height for layout code to read through IDesiredSizeProvider,
 * and notifies listeners through one event per axis only when a setter is given a value different
 * from the stored one.
 */
using Halfling.Gui.Components.Rects;
using System;

namespace Garvetix.Game.Gui {
	/// <summary>
	/// A desired size that its owner sets; each change raises the matching event.
	/// </summary>
	class SimpleDesiredSizeProvider : IDesiredSizeProvider
	{
		float _desiredScreenWidth, _desiredScreenHeight;

		/// <summary>
		/// Both sizes start at 0.
		/// </summary>
		public SimpleDesiredSizeProvider()
		{
		}

		/// <summary>
		/// Writes the fields directly, so no event is raised here.
		/// </summary>
		public SimpleDesiredSizeProvider(float desiredScreenWidth, float desiredScreenHeight)
		{
			_desiredScreenWidth = desiredScreenWidth;
			_desiredScreenHeight = desiredScreenHeight;
		}

		public event EventHandler<EventArgs> DesiredScreenWidthPotentiallyChanged;
		public event EventHandler<EventArgs> DesiredScreenHeightPotentiallyChanged;

		public float DesiredScreenWidth
		{
			get => _desiredScreenWidth;
			set
			{
				// An equal value returns early: setting the width to 100 while it is already 100
				// raises nothing.
				if (_desiredScreenWidth == value)
				{
					return;
				}
				_desiredScreenWidth = value;
				DesiredScreenWidthPotentiallyChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public float DesiredScreenHeight
		{
			get => _desiredScreenHeight;
			set
			{
				if (_desiredScreenHeight == value)
				{
					return;
				}
				_desiredScreenHeight = value;
				DesiredScreenHeightPotentiallyChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
