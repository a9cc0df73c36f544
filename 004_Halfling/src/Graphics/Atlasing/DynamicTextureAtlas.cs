using Halfling.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Halfling.Graphics.Atlasing
{
    /// <summary>
    /// A class that wraps a texture and dynamically packs textures added to it.
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    public partial class DynamicTextureAtlas<TKey>
    {
        /// <summary>
        /// This is the free space not yet packed. It is changed only through
        /// AtlasUtil.AddAtlasRects, which keeps the order it relies on.
        /// </summary>
        LinkedList<IntRect> _availableRects;
        /// <summary>
        /// These are placed rects in texture pixels, without padding.
        /// </summary>
        Dictionary<TKey, IntRect> _imageRects;


        /// <summary>
        /// Key to rectangle in the atlas mapping
        /// </summary>
        public IEnumerable<TKey> Keys => _imageRects.Keys;

        /// <summary>
        /// Number of images in atlas
        /// </summary>
        public int Count => _imageRects.Count;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tex">Texture backing the atlas</param>
        /// <param name="padding">Space (in pixels) between packing rectangles.</param>
        public DynamicTextureAtlas(Texture tex, int padding)
        {
            if (tex == null)
            {
                throw new ArgumentNullException(nameof(tex));
            }

            Texture = tex;
            Padding = padding;
            EdgeBleedProtection = 0;

            _availableRects = new LinkedList<IntRect>();
            _imageRects = new Dictionary<TKey, IntRect>();

            // Unlike ComputeAtlasRects, the free region starts at (0, 0). The first image touches
            // the texture's top-left corner, and padding only separates images to the right and
            // below.
            _availableRects.AddFirst(new IntRect(IntVector2.Zero, Texture.ActualSize));
        }


        /// <summary>
        /// Constructor. Backing texture will be the size provided in the argument list
        /// </summary>
        /// <param name="gfx">GraphicsManager instance to create texture</param>
        /// <param name="texSize">Size of internal texture</param>
        /// <param name="padding">Space (in pixels) between packing rectangles.</param>
        /// <param name="sampleMode">Texture filtering mode</param>
        /// <param name="uMode">U sampler address mode</param>
        /// <param name="vMode">v sampler address mode</param>
        public DynamicTextureAtlas(
            GraphicsManager gfx, 
            IntVector2 texSize, 
            int padding, 
            TextureSampleMode sampleMode = TextureSampleMode.Point, 
            TextureUVMode uMode = TextureUVMode.Clamp, 
            TextureUVMode vMode = TextureUVMode.Clamp, 
            int mipLevels = 1, 
            PerformanceMode perfMode = PerformanceMode.Static)
        {
            if (gfx == null)
            {
                throw new ArgumentNullException(nameof(gfx));
            }

            Texture = gfx.Textures.Create(texSize, mipLevels, sampleMode, uMode, vMode, perfMode);
            Padding = padding;
            EdgeBleedProtection = 0;

            _availableRects = new LinkedList<IntRect>();
            _imageRects = new Dictionary<TKey, IntRect>();

            // The initial free region uses the created texture's ActualSize, the same as the other
            // constructor.
            _availableRects.AddFirst(new IntRect(IntVector2.Zero, Texture.ActualSize));
        }


        /// <summary>
        /// Retrieve location of item packed in texture
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        /// <exception cref="KeyNotFoundException">If the key is not found.</exception>
        public IntRect GetRect(TKey key)
        {
            return _imageRects[key];
        }


        /// <summary>
        /// Retrieves the normalized UV location of an item packed in the texture
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public Rect GetUVRect(TKey key)
        {
            Rect uvs = _imageRects[key];
            // The negative inflation pulls the edges in by EdgeBleedProtection before the
            // conversion to UVs. With the default of 0, the rect is unchanged.
            uvs = uvs.Inflate(-EdgeBleedProtection, -EdgeBleedProtection);
            return Texture.GetUVRect(uvs);
        }


        /// <summary>
        /// Tries to retrieve the location of an item packed in the texture
        /// </summary>
        /// <param name="key"></param>
        /// <param name="rect"></param>
        /// <returns></returns>
        public bool TryGetRect(TKey key, out IntRect rect)
        {
            return _imageRects.TryGetValue(key, out rect);
        }


        /// <summary>
        /// Trys to Retrieves the normalized UV location of an item packed in the texture
        /// </summary>
        /// <param name="key"></param>
        /// <param name="uvRect"></param>
        /// <returns></returns>
        public bool TryGetUVRect(TKey key, out Rect uvRect)
        {
            if (_imageRects.TryGetValue(key, out IntRect rect))
            {
                uvRect = Texture.GetUVRect(((Rect)rect).Inflate(-EdgeBleedProtection, -EdgeBleedProtection));
                return true;
            }

            // Rect.Zero only fills the out value; the return value says whether the key was found.
            uvRect = Rect.Zero;
            return false;
        }
        

        /// <summary>
        /// Determines whether this texture contains the specified key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool ContainsKey(TKey key)
        {
            return _imageRects.ContainsKey(key);
        }


        /// <summary>
        /// Adds an image to the atlas with a specified key.
        /// </summary>
        /// <param name="key">Lookup key for later retrieval in atlas</param>
        /// <param name="sourceImage">Source image to copy into atlas</param>
        /// <param name="sourceRect">Bounds of source image to copy</param>
        /// <returns></returns>
        public bool AddImage(TKey key, TextureData sourceImage, IntRect sourceRect)
        {
            // If the key is already in the atlas, the pack step throws ArgumentException before
            // any free space is split, and the existing image stays as it was.
            if (sourceImage == null)
            {
                throw new ArgumentNullException(nameof(sourceImage));
            }

            // add the image to our atlas pack
            bool status = AtlasUtil.AddAtlasRects(Enumerable.Repeat(new KeyValuePair<TKey, IntVector2>(key, sourceRect.Size), 1),
                false, 
                Padding, 
                _availableRects, 
                _imageRects, 
                out IntVector2 atlasSize);

            // copy the source image into our texture atlas
            if (_imageRects.TryGetValue(key, out IntRect destRect))
            {
                // The key is present only if packing just placed it, so a failed pack copies
                // nothing. Only the image's own rect is written, never the padding gap.
                Texture.CopyFrom(sourceImage, sourceRect, destRect.Location);
            }

            // The packed extent is discarded because the texture size is fixed. Packing also runs
            // without power-of-two rounding.
            return status;
        }


        /// <summary>
        /// Adds an image to the atlas with a specified key.
        /// </summary>
        /// <param name="key">Lookup key for later retrieval in atlas</param>
        /// <param name="sourceImage">Source image to copy into atlas</param>
        /// <returns></returns>
        public bool AddImage(TKey key, TextureData sourceImage)
        {
            if (sourceImage == null)
            {
                throw new ArgumentNullException(nameof(sourceImage));
            }

            // add the image to our atlas pack
            bool status = AtlasUtil.AddAtlasRects(
                Enumerable.Repeat(new KeyValuePair<TKey, IntVector2>(key, sourceImage.PixelSize), 1), 
                false, 
                Padding, 
                _availableRects, 
                _imageRects, 
                out IntVector2 atlasSize);

            // copy the source image into our texture atlas
            if (_imageRects.TryGetValue(key, out IntRect destRect))
            {
                // This copies the whole image, matching the PixelSize that packing reserved.
                Texture.CopyFrom(sourceImage, new IntRect(IntVector2.Zero, sourceImage.PixelSize), destRect.Location);
            }

            return status;
        }


        /// <summary>
        /// Adds multiple images to the atlas with specified keys
        /// </summary>
        /// <param name="sourceImages">Source images to copy into atlas</param>
        /// <returns></returns>
        public bool AddImages(IDictionary<TKey, (TextureData tex, IntRect rect)> sourceImages)
        {
            // All images are packed in one pass, largest first. If one does not fit, the images
            // placed before it are still copied below, so false can mean a partial add. The
            // remaining images are absent from the atlas.
            if (sourceImages == null)
            {
                throw new ArgumentNullException(nameof(sourceImages));
            }

            // add the image to our atlas pack
            bool status = AtlasUtil.AddAtlasRects(
                sourceImages.Select(s => new KeyValuePair<TKey, IntVector2>(s.Key, s.Value.rect.Size)), 
                false, 
                Padding, 
                _availableRects, 
                _imageRects, 
                out IntVector2 atlasSize);

            // copy the source image into our texture atlas
            foreach (var (key, (tex, rect)) in sourceImages)
            {
                // Images that did not fit have no rect and are skipped.
                if (_imageRects.TryGetValue(key, out IntRect destRect))
                {
                    Texture.CopyFrom(tex, rect, destRect.Location);
                }
            }

            return status;
        }


        /// <summary>
        /// Adds multiple images to the atlas with specified keys
        /// </summary>
        /// <param name="sourceImages">Source images to copy into atlas</param>
        /// <returns></returns>
        public bool AddImages(IDictionary<TKey, TextureData> sourceImages)
        {
            // This packs all images in one pass, largest first. A false result can still leave the
            // earlier, larger images added and copied.
            if (sourceImages == null)
            {
                throw new ArgumentNullException(nameof(sourceImages));
            }

            // add the image to our atlas pack
            bool status = AtlasUtil.AddAtlasRects(
                sourceImages.Select(s => new KeyValuePair<TKey, IntVector2>(s.Key, s.Value.PixelSize)), 
                false, 
                Padding, 
                _availableRects, 
                _imageRects, 
                out IntVector2 atlasSize);

            // copy the source image into our texture atlas
            foreach (var (key, tex) in sourceImages)
            {
                if (_imageRects.TryGetValue(key, out IntRect destRect))
                {
                    // The whole image is copied, matching the PixelSize used for packing.
                    Texture.CopyFrom(tex, new IntRect(IntVector2.Zero, tex.PixelSize), destRect.Location);
                }
            }

            return status;
        }
    }
}
