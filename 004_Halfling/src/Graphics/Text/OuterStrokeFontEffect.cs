using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Pooling;
using Halfling.Serialization;


namespace Halfling.Graphics.Text
{
    // SERIALIZED DATA
    [SerialDerivedType(TypeName = "OuterStroke")]
    [SerializeContent(Explicit = true)]
    internal partial class OuterStrokeFontEffect : IFontEffect
    {
        #region IFontEffect Methods

        GlyphPadding IFontEffect.GetExtraGlyphPadding(int fontSize)
        {
            // Rounded up so a fractional thickness still gets room; 2.3 becomes 3 pixels of
            // padding.
            int thicknessInt = (int)Mathx.Ceiling(GetThickness(fontSize));
            return new GlyphPadding(thicknessInt);
        }

        void IFontEffect.ApplyEffect(TextureData data, int fontSize, IntRect baseGlyphRect, GlyphPadding padding)
        {
            //Get the pixel data. TextureData is read and written in place.
            var pixels = data;
            {
                //Get the padded area around the glyph.
                var paddedRect = padding.ExtendRect(baseGlyphRect);

                //Get the thickness.
                float thickness = GetThickness(fontSize);

                //Initialize a 2D array of "distance-to-nearest-pixel" values around and within the whole rectanlge.
                Fast2DArray<DistLoc> distMap = new Fast2DArray<DistLoc>(paddedRect.Width, paddedRect.Height);
                // The map is indexed relative to the padded rectangle, so its top-left corner is
                // passed as the offset back into the bitmap.
                InitDistMap(distMap, pixels, paddedRect.Location);

                //Go through each pixel in the bitmap.
                float thicknessSquared = thickness.Squared();
                for (int y = paddedRect.Top; y < paddedRect.Bottom; ++y)
                {
                    for (int x = paddedRect.Left; x < paddedRect.Right; ++x)
                    {
                        //Skip pixels that are too opaque.
                        var pixel = pixels[x, y];
                        // Fully opaque pixels are glyph interior and are never changed.
                        if (pixel.A >= 255)
                            continue;

                        //Skip pixels that are too far from the nearest opaque pixel (too far from the glyph itself).
                        float sqrDist;
                        // Map indices are local to the padded rectangle. Skipping at or beyond the
                        // thickness keeps the base of the power below non-negative.
                        if ((sqrDist = distMap[x - paddedRect.Left, y - paddedRect.Top].SqrDist) >= thicknessSquared)
                            continue;

                        //To decide the alpha level of the new outer pixel, take the distance to the nearest opaque pixel
                        //  and pass it through a falloff-based gradient.
                        byte pixelAlpha = (byte)(Mathx.Pow(1.0f - (Mathx.Sqrt(sqrDist) / thickness), Falloff) * 255.0f);

                        //Make the [semi-]transparent outer stroke pixel using the given color and alpha.
                        IntColor pixelColor = Color;
                        // The configured color alpha is scaled by the gradient; 200 × 143 / 255
                        // gives 112.
                        pixelColor.A = (byte)((pixelColor.A * pixelAlpha) / 255);

                        //If the old pixel is semi-transparent, blend it in.
                        if (pixel.A > 0)
                        {
                            // The old color is weighted by its own alpha and the stroke color by
                            // the rest. The two weights sum to 255.
                            pixelColor.R = (byte)Mathx.Min((pixel.A * pixel.R / 255) + ((255 - pixel.A) * pixelColor.R / 255), 255);
                            pixelColor.G = (byte)Mathx.Min((pixel.A * pixel.G / 255) + ((255 - pixel.A) * pixelColor.G / 255), 255);
                            pixelColor.B = (byte)Mathx.Min((pixel.A * pixel.B / 255) + ((255 - pixel.A) * pixelColor.B / 255), 255);
                            // This is an over-composite of the old pixel on the stroke; old alpha
                            // 128 and stroke alpha 112 give 71 + 112, which is 183.
                            pixelColor.A = (byte)Mathx.Min((255 - pixelColor.A) * pixel.A / 255 + pixelColor.A, 255);
                        }

                        //Write the new pixel color.
                        pixels[x, y] = pixelColor;
                    }
                }
            }
        }

        #endregion

        private partial struct DistLoc
        {
            public DistLoc(int sqrDist, IntVector2 loc)
            {
                SqrDist = sqrDist;
                NearestLoc = loc;
            }
        }
        /// <summary>
        /// Fills distMap with squared distances to a seeded pixel. Seeds are any pixel with alpha
        /// above 0, and propagation starts from all seeds at once.
        /// </summary>
        private static void InitDistMap(Fast2DArray<DistLoc> distMap, TextureData data, IntVector2 dataOffset)
        {
            //Initialize the distance map to 0 for all spots currently occupying the glyph, and "infinity" for all empty (or semi-transparent) spots.
            //Fill out a queue of all glyph extremities, to avoid unnecessary processing of empty spots that are far from the glyph.
            using (var queue = TempQueue<IntVector2>.Alloc())
            {
                for (int y = 0; y < distMap.Height; ++y)
                {
                    for (int x = 0; x < distMap.Width; ++x)
                    {
                        if (data[x + dataOffset.X, y + dataOffset.Y].A > 0)
                        {
                            var index = new IntVector2(x, y);
                            distMap[x, y] = new DistLoc(0, index);
                            queue.Enqueue(index);
                        }
                        else
                        {
                            // int.MaxValue lets any real distance replace it. NearestLoc is only
                            // read from cells that were seeded or updated.
                            distMap[x, y] = new DistLoc(int.MaxValue, IntVector2.Zero);
                        }
                    }
                }

                //While there are any pixels on the outside of the glyph that haven't yet been checked against their neighbors:
                //    1. Pop a cell off the queue.
                //    2. Find its empty neighbors, and let their distances update accordingly.
                while (queue.Count > 0)
                {
                    var cellIndex = queue.Dequeue();
                    var cellData = distMap[cellIndex.X, cellIndex.Y];

                    // This is the 3×3 neighbourhood, clamped to the map edges.
                    IntRect neighborRect = IntRect.FromEdges(Mathx.Max(cellIndex.X - 1, 0), Mathx.Max(cellIndex.Y - 1, 0),
                                                             Mathx.Min(cellIndex.X + 1, distMap.Width - 1),
                                                             Mathx.Min(cellIndex.Y + 1, distMap.Height - 1));

                    for (int neighborY = neighborRect.Top; neighborY <= neighborRect.Bottom; ++neighborY)
                    {
                        for (int neighborX = neighborRect.Left; neighborX <= neighborRect.Right; ++neighborX)
                        {
                            if (neighborX == cellIndex.X && neighborY == cellIndex.Y)
                                continue;

                            var neighborData = distMap[neighborX, neighborY];

                            //If the cell is farther than its neighbor, its distance can be updated based on its neighbor.
                            if (cellData.SqrDist < neighborData.SqrDist)
                            {
                                // The distance is measured to the seed the cell inherited, not one
                                // step from the cell, so it stays a true squared distance to that
                                // seed.
                                int newNeighborSqrDist = (cellData.NearestLoc.X - neighborX).Squared() + (neighborY - cellData.NearestLoc.Y).Squared();
                                // A neighbor is re-queued only on a strict decrease, so the loop
                                // ends.
                                if (newNeighborSqrDist < neighborData.SqrDist)
                                {
                                    distMap[neighborX, neighborY] = new DistLoc(newNeighborSqrDist, cellData.NearestLoc);
                                    queue.Enqueue(new IntVector2(neighborX, neighborY));
                                }
                            }
                        }
                    }
                }
            }
        }
        private float GetThickness(int fontSize)
        {
            // Thickness 0.1 relative at size 20 plus 1 absolute gives 3.
            return (RelativeThickness * fontSize) + AbsoluteThickness;
        }
    }
}
