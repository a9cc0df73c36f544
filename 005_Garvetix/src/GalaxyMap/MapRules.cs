/*
 * Holds the galaxy map's rules, read by reflective serialization: background and camera settings,
 * node, course-line and planet-name visuals, cell styles with their scattered objects, and node
 * sounds. The generic constructor fills every serialized field and then packs all cell object
 * images into one atlas. This gives each object its UVRects before the constructor returns.
 * Optional cell object fields keep their initializers when the data omits them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Backgrounds;
using Garvetix.Data;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Atlasing;
using Halfling.Graphics.Text;
using Halfling.IO;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.GalaxyMap {
	[ReflectiveSerialization(Explicit = true)]
	partial class MapRules {
		[Serialize] public ID<BackgroundStyleRules> BackgroundStyleID;
		[Serialize] public CameraRules Camera;
		[Serialize] public float TargetNodeFocusSpeed;

		[Serialize] public ISprite NodeSprite;
		[Serialize] public Color NodeSpriteNormalColor;
		[Serialize] public Color NodeSpriteHighlightedColor;
		[Serialize] public Color NodeSpritePressedColor;
		[Serialize] public Angle NodeSpriteRotSpeed;
		[Serialize] public Color NodeSpriteVisitedColorFactor;
		[Serialize] public float MaxNodeScale;

		[Serialize] public CappedLine CourseLine;
		[Serialize] public float CourseLinePulseInterval;
		[Serialize] public Color CourseLinePulseColorFactor;

		[Serialize] public ISprite CurNodeSprite;
		[Serialize] public Vector2 UnscaledCurNodeWorldSize;
		[Serialize] public Time CurNodePulseInterval;
		[Serialize] public float CurNodeBeginScale, CurNodeEndScale;
		[Serialize] public Color CurNodeBeginColor, CurNodeEndColor;

		[Serialize] public ISprite DestNodeSprite;
		[Serialize] public Vector2 UnscaledDestNodeWorldSize;
		[Serialize] public Time DestNodePulseInterval;
		[Serialize] public float DestNodeBeginScale, DestNodeEndScale;
		[Serialize] public Color DestNodeBeginColor, DestNodeEndColor;
		[Serialize] public Time DestNodeFromTime;
		[Serialize] public Color DestNodeFromColor;
		[Serialize] public float DestNodeFromScale;
		[Serialize] public Angle DestNodeFromRot;

		[Serialize] public Color PlanetNameFontColor;
		[Serialize] public int PlanetNameFontSize;
		[Serialize] public FontStyle PlanetNameFontStyle;
		[Serialize] public Vector2 PlanetNameWorldOffset;
		[Serialize] public HAlignment PlanetNameHAlignment;
		[Serialize] public VAlignment PlanetNameVAlignment;
		[Serialize] public float PlanetNameShowDist;
		[Serialize] public Time PlanetNameFadeInTime;
		[Serialize] public Time PlanetNameFadeOutTime;
		[Serialize] public Color PlanetNameLineColor;
		[Serialize] public Color PlanetNameUnderlineColor;

		[Serialize] public MapCellStyleRules[] CellStyles;
		[Serialize] public Material CellStylesMaterial;
		[Serialize] public AtlasTextureParams CellStylesAtlasParams;
		[Serialize] public IntVector2 PlanetPixelSize;
		[Serialize] public CircleRenderer PlanetOrbitCircle;
		[Serialize] public Color FlyOutLineColor;

		[Serialize] public ISoundEffect NodeHighlightSound;
		[Serialize] public ISoundEffect NodePressedSound;

		[GenericConstructor]
		MapRules(GenericSerialReader reader, ProgressTracker pt) {
			// BuildAtlas must run after this read, since it walks CellStyles and uses
			// CellStylesAtlasParams and CellStylesMaterial as loaded here.
			reader.ReflectiveRead(this, false, pt, null);
			BuildAtlas();
		}

		public MapCellStyleRules GetCellStyleByID(ID<MapCellStyleRules> id) {
			// Linear search: the first style with a matching ID wins, and null is returned when
			// none matches.
			return CellStyles.FirstOrDefault(mcsr => mcsr.ID == id);
		}

		/// <summary>
		/// Packs the images of every cell object into one atlas, the texture of
		/// CellStylesMaterial, and gives each object the UV rects of its images (in the order of
		/// its TextureFiles). An image used by several objects is packed once. Without any cell
		/// object image the material keeps its texture.
		/// </summary>
		void BuildAtlas() {
			// Keyed by file path, so an image named by several objects is loaded and packed only
			// once.
			var datas = new Dictionary<string, TextureData>();
			// The finally block disposes every loaded TextureData whether the atlas is built, the
			// method returns early or an exception is thrown.
			try {
				// Null arrays at any level count as empty, so a style or object without images is
				// skipped.
				foreach (var style in CellStyles ?? Array.Empty<MapCellStyleRules>()) {
					foreach (var obj in style.Objects ?? Array.Empty<MapCellObjectRules>()) {
						foreach (var file in obj.TextureFiles ?? Array.Empty<AbsolutePath>()) {
							if (!datas.ContainsKey(file))
								datas.Add(file, TextureData.LoadFrom(file));
						}
					}
				}
				// With no images at all, the material's texture stays as it is and no object's
				// UVRects is assigned.
				if (datas.Count == 0)
					return;

				var rects = new List<KeyValuePair<TextureData, IntRect>>();
				// The call fills rects with each image's pixel rect in the atlas and yields null
				// when the images exceed the device's maximum texture size, which becomes an
				// exception here.
				var atlas = AtlasGenerator.CreateAtlasTexture(datas.Values, App.Graphics.Capabilities.MaxTextureSize, 1, rects,
					new PostProcessParams(), CellStylesAtlasParams.GetSampleMode())
					?? throw new InvalidOperationException("The map cell object images don't fit in one texture.");
				// The rects are looked up by the TextureData instance, which is the value stored
				// in datas for each path.
				var rectsByData = rects.ToDictionary(kv => kv.Key, kv => kv.Value);
				// The atlas's actual size is used to turn pixel rects into 0–1 UV fractions.
				var atlasSize = (Vector2)atlas.ActualSize;

				// CellStyles cannot be null here, because a non-empty datas means at least one
				// style was walked.
				foreach (var style in CellStyles) {
					foreach (var obj in style.Objects ?? Array.Empty<MapCellObjectRules>()) {
						var files = obj.TextureFiles ?? Array.Empty<AbsolutePath>();
						// UVRects[i] belongs to TextureFiles[i], so the two arrays keep the same
						// length and order.
						obj.UVRects = new Rect[files.Length];
						for (int i = 0; i < files.Length; i++) {
							var r = rectsByData[datas[files[i]]];
							// Example: a 64×32 image at (128, 0) in a 512×256 atlas gives the UV
							// rect (0.25, 0, 0.125, 0.125).
							obj.UVRects[i] = new Rect(r.X / atlasSize.X, r.Y / atlasSize.Y, r.Width / atlasSize.X, r.Height / atlasSize.Y);
						}
					}
				}
				// The material gets the atlas only after every object's UVRects has been filled.
				CellStylesMaterial.Texture = atlas;
			} finally {
				foreach (var data in datas.Values)
					data.Dispose();
			}
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	class MapCellStyleRules {
		[Serialize] public ID<MapCellStyleRules> ID;
		[Serialize] public BackgroundStylePriority[] SimBackgroundStyles;
		[Serialize] public MapCellObjectRules[] Objects;
	}

	[ReflectiveSerialization(Explicit = true)]
	class MapCellObjectRules {
		[Serialize] public Range<int> Count;
		/// <summary>
		/// Used unless the data gives its own value.
		/// </summary>
		[Serialize(Optional = true)] public float MaxDistFromCenter = 0.5f;
		[Serialize] public AbsolutePath[] TextureFiles;

		/// <summary>
		/// Each optional range defaults to a single value: unit size, scale 1, no rotation or spin,
		/// full value and alpha, a twinkle interval of 1 and no added color.
		/// </summary>
		[Serialize(Optional = true)] public Range<Vector2> Size = new Range<Vector2>(Vector2.One);
		/// <summary>
		/// Not serialized; BuildAtlas fills it from TextureFiles when the rules are constructed.
		/// </summary>
		public Rect[] UVRects;
		[Serialize(Optional = true)] public Range<float> Scale = new Range<float>(1);
		[Serialize(Optional = true)] public Arc Rot = Arc.Zero;
		[Serialize(Optional = true)] public Range<Angle> RotSpeed = new Range<Angle>((Angle)0f);
		[Serialize(Optional = true)] public Range<float> ColorHue = new Range<float>(0);
		[Serialize(Optional = true)] public Range<float> ColorSat = new Range<float>(0);
		[Serialize(Optional = true)] public Range<float> ColorVal = new Range<float>(1);
		[Serialize(Optional = true)] public Range<float> ColorAlpha = new Range<float>(1);
		[Serialize(Optional = true)] public Range<Time> TwinkleInterval = new Range<Time>((Time)1f);
		[Serialize(Optional = true)] public Range<Color> TwinkleAddColor = new Range<Color>(Color.Zero);
	}
}
