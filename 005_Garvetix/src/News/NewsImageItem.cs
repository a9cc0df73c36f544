/*
 * Image item that returns an image widget at once and fills it later from a downloaded picture,
 * optionally forcing its displayed size.
 */
using Garvetix.Ships;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Input;
using System;
using System.IO;
using Halfling.Serialization;
using NV = Halfling.Geometry.Vector2;
using Halfling.ObjectText;
using Garvetix.Gui;
using Halfling.Serialization.ObjectText;
using Halfling.Timing;
using System.Net.Http;
using Halfling.Logging;

namespace Garvetix.News
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Image")]
	class NewsImageItem : NewsItem
    {
		[Serialize] public string ImageUrl;
		[Serialize(Optional = true)] public IntVector2? Size;


		public override Widget CreateWidget()
		{
			var img = new Image
			{
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.Content,
				},
				Sprite =
				{
					ScaleMode = SpriteScaleMode.Aspect,
				},
			};

			// The widget is returned before the download finishes; until then, or if the download
			// fails, it stays without the picture.
			DoAsync();
			return img;


			// Every exception is caught inside, because an async void method has no task through
			// which a caller could observe it.
			async void DoAsync()
			{
				try
				{
					await using var ms = new MemoryStream();
					await Util.DownloadFileAsync(ImageUrl, ms);

					// The stream is rewound so that decoding starts at the first downloaded byte.
					ms.Position = 0;
					using (var texData = TextureData.LoadFrom(ms))
					{
						// The pixel size is captured before any power-of-two padding, so the
						// texture keeps the picture's real size.
						var pixelSize = texData.PixelSize;

						if (App.Graphics.Capabilities.RequiresPowerOf2Textures) texData.MakePowerOf2();
						var tex = App.Graphics.Textures.Create(texData, TextureSampleMode.Linear, TextureUVMode.Clamp, TextureUVMode.Clamp, PerformanceMode.Static, pixelSize);
						img.Sprite.CopySpriteFrom(tex);

						if (Size.HasValue) img.Sprite.DesiredSize = Size.Value;
						// The texture is released when the widget stops rendering.
						img.RenderingDeactivated += (a, b) => tex.Dispose();
					}
				}
				catch (Exception exception)
				{
					Logger.Log(exception.ToString());
				}
			}
		}
	}
}
