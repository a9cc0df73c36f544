using System;

using Halfling.Graphics.Atlasing;

namespace Halfling.Graphics.Text.Win32
{
	/// <summary>
	/// Loads fonts through the Windows API, as bitmaps.
	/// </summary>
	internal class Win32FontFactory : FontFactory
	{
		private readonly GraphicsManager _gfx;

		/// <summary>
		/// Creates a new font factory.
		/// </summary>
		/// <param name="gfx">The graphics manager that will own all fonts created by this font factory.</param>
		public Win32FontFactory(GraphicsManager gfx)
		{
			// Every font from this factory renders into an atlas owned by this manager.
			if (gfx == null)
				throw new ArgumentNullException(nameof(gfx));

			_gfx = gfx;
		}

		/// <inheritdoc/>
		protected override Font LoadImpl(string filepath)
		{
			return new Win32Font(filepath, _gfx);
		}

		/// <inheritdoc/>
		protected override Font CreateGenericImpl()
		{
			System.Drawing.FontFamily family = System.Drawing.FontFamily.GenericSansSerif;
			// Passing false means the family is disposed together with the font.
			return new Win32Font(family, false, _gfx);
		}
	}
}
