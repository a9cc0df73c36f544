/*
 * Renders a group of texture layers into a private texture, then blends that result into the
 * target one pixel at a time. The private texture starts at BaseColor, and the group mask is
 * either a copy of the caller's mask or empty. Sublayers run in list order on these private
 * buffers, and only the final compositing writes to the caller's texture.
 */
using System;
using System.Collections.Generic;
using Halfling.Developer.Editing;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Garvetix.Generators.Textures
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "LayerGroup")]
	[ReflectiveEditing(Explicit = true)]
	class TextureLayerGroup : TextureLayer
	{
		[Serialize(Optional = true)]
		[Editable]
		public IntColor BaseColor { get; set; } = IntColor.Black;

		[Serialize(ReadContentOnly = true)]
		[Editable(ElementsPolymorphic = true)]
			public List<TextureLayer> SubLayers { get; } = new List<TextureLayer>(new TextureLayer[] { new PerlinTextureLayer() });

		[Serialize(Optional = true)]
		[Editable]
		public bool ImportClippingMask;

		public override void ApplyTo(TextureData td, UnmanagedFast2DArray<byte> clippingMask,
			uint seed, CancellationToken cancellationToken, bool multithreaded)
		{
			if (td == null)
				throw new ArgumentNullException(nameof(td));
			if (clippingMask == null)
				throw new ArgumentNullException(nameof(clippingMask));

			using (var groupTd = new TextureData(td.PixelSize, 1, TextureFormat.RGBA32))
			using (var groupMask = new UnmanagedFast2DArray<byte>(clippingMask.Width, clippingMask.Height))
			{
				groupTd.Clear(BaseColor);

				// Returning before compositing leaves td untouched, because only the final pass
				// writes to it.
				if (cancellationToken.IsCancellationRequested)
					return;

				if (ImportClippingMask)
					groupMask.CopyFrom(clippingMask);
				else
					groupMask.Clear();

				if (cancellationToken.IsCancellationRequested)
					return;

				for (int i = 0; i < SubLayers.Count; ++i)
				{
					TextureLayer layer = SubLayers[i];
					// Null or disabled entries are skipped.
					if (layer != null && layer.Enabled)
						layer.ApplyTo(groupTd, groupMask, seed, cancellationToken, multithreaded);

					if (cancellationToken.IsCancellationRequested)
						return;
				}

				// Compositing reads the caller's clippingMask, not groupMask, so the group as a whole
				// is clipped by what was passed in.
				if (multithreaded)
				{
					ParallelOptions options = new ParallelOptions();
					options.CancellationToken = cancellationToken;

					// Because the token is in the options, Parallel.For throws
					// OperationCanceledException on cancellation instead of returning as the
					// single-threaded branch does.
					Parallel.For(0, td.PixelSize.Y, options, y =>
					{
						for (int x = 0; x < td.PixelSize.X; ++x)
							ApplyColor(groupTd[x, y, 0], td, clippingMask, x, y);
					});
				}
				else
				{
					for (int y = 0; y < td.PixelSize.Y; ++y)
					{
						for (int x = 0; x < td.PixelSize.X; ++x)
							ApplyColor(groupTd[x, y, 0], td, clippingMask, x, y);
						// Checking after each row can stop partway, leaving the earlier rows of td
						// already composited.
						if (cancellationToken.IsCancellationRequested)
							return;
					}
				}
			}
		}
	}
}
