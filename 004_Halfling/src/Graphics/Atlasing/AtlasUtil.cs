using Halfling.Geometry;
using System;
using System.Collections.Generic;


namespace Halfling.Graphics.Atlasing
{
    /// <summary>
    /// Simple rectangle packing algorithm for creating texture atlases
    /// </summary>
    public static class AtlasUtil
    {
        /// <summary>
        /// Packs a set of rectangles sizes into a larger rectangle
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="sizes">The rectangle sizes to be packed</param>
        /// <param name="maxSize">The maximum allowed dimensions of the packed rectangles</param>
        /// <param name="powerOf2">If true, constrain the final atlas dimensions to be a power of two</param>
        /// <param name="padding">Pixels between rect packings</param>
        /// <param name="resultRects">Rectangles found by packing</param>
        /// <param name="resultSize">Size of packed rectangle region</param>
        /// <returns>False if not all rectangles could be packed into maxSize, true otherwise</returns>
        public static bool ComputeAtlasRects<TKey>(
            IEnumerable<KeyValuePair<TKey, IntVector2>> sizes,
            IntVector2 maxSize,
            bool powerOf2,
            int padding,
            ICollection<KeyValuePair<TKey, IntRect>> resultRects,
            out IntVector2 resultSize)
        {
            LinkedList<IntRect> availableRects = new LinkedList<IntRect>();
            // The free region starts at (padding, padding), so every packed rect keeps a
            // padding-pixel gap from the top and left border. The gaps on the right and bottom
            // come from each rect's own padded size.
            availableRects.AddLast(new IntRect(new IntVector2(padding, padding), new IntVector2(maxSize.X - padding, maxSize.Y - padding)));

            return AddAtlasRects(sizes, powerOf2, padding, availableRects, resultRects, out resultSize);
        }


        /// <summary>
        /// Packs a set of rectangles sizes into a larger rectangle
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="sizes">The rectangle sizes to be packed</param>
        /// <param name="powerOf2">If true, constrain the final atlas dimensions to be a power of two</param>
        /// <param name="padding">Pixels between rect packings</param>
        /// <param name="availableRects">Rectangular bounds currently free to be packed</param>
        /// <param name="resultRects">Rectangles found by packing</param>
        /// <param name="resultSize">Size of packed rectangle region</param>
        /// <returns>False if not all rectangles could be packed into maxSize, true otherwise</returns>
        public static bool AddAtlasRects<TKey>(IEnumerable<KeyValuePair<TKey, IntVector2>> sizes, 
            bool powerOf2,
            int padding,
            LinkedList<IntRect> availableRects,
            ICollection<KeyValuePair<TKey, IntRect>> resultRects,
            out IntVector2 resultSize)
        {
            if (sizes == null)
            {
                throw new ArgumentNullException(nameof(sizes));
            }
            if (availableRects == null)
            {
                throw new ArgumentNullException(nameof(availableRects));
            }
            if (resultRects == null)
            {
                throw new ArgumentNullException(nameof(resultRects));
            }

            // sort by width + height
            List<KeyValuePair<TKey, IntVector2>> sizeList = new List<KeyValuePair<TKey, IntVector2>>(sizes);

            // This sorts ascending by width + height. The loop below takes from the end, so the
            // largest rects are placed first. Entries with equal sums may come out in any order,
            // since List.Sort is not stable.
            sizeList.Sort(
                (KeyValuePair<TKey, IntVector2> a, KeyValuePair<TKey, IntVector2> b) =>
                {
                    int az = a.Value.X + a.Value.Y;
                    int bz = b.Value.X + b.Value.Y;
                    return az.CompareTo(bz);
                });

            // This grows to cover the right and bottom edge of every placed rect, including its
            // trailing padding. An empty sizes list returns true with (0, 0).
            resultSize = IntVector2.Zero;

            while (sizeList.Count > 0)
            {
                var (key, size) = sizeList[sizeList.Count - 1];
                sizeList.RemoveAt(sizeList.Count - 1);

                var sizeWithPadding = size;
                sizeWithPadding.X += padding;
                sizeWithPadding.Y += padding;

                // The free space must also hold the padding to the right and below, so
                // neighbouring images never touch.
                LinkedListNode<IntRect> best = FindBestRect(availableRects, sizeWithPadding, resultSize, powerOf2);

                if (best != null)
                {
                    // The stored rect has the image's own size; only the reserved space carries
                    // the padding. Example: with padding 2, a 10x5 image at (2, 2) is stored as
                    // 10x5 but reserves 12x7, which pushes resultSize to at least (14, 9).
                    IntRect bestRect = new IntRect(best.Value.Location, size);
                    // With a Dictionary as resultRects, a repeated key throws here, before any
                    // free space is split.
                    resultRects.Add(new KeyValuePair<TKey, IntRect>(key, bestRect));

                    bestRect.Width += padding;
                    bestRect.Height += padding;

                    SplitRect(best, bestRect.Size);

                    resultSize.X = Mathx.Max(resultSize.X, bestRect.Right);
                    resultSize.Y = Mathx.Max(resultSize.Y, bestRect.Bottom);

                    if (powerOf2)
                    {
                        // The size is rounded after every placement, so FindBestRect compares each
                        // candidate against the rounded size.
                        resultSize = Pow2Size(resultSize);
                    }
                }
                else
                {
                    // Rects placed before this one stay in resultRects and keep their space taken
                    // from availableRects. The smaller ones still in sizeList are not added.
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Chooses a free space to place rect in
        /// </summary>
        /// <param name="rects"></param>
        /// <param name="size"></param>
        /// <param name="curSize"></param>
        /// <param name="powerOf2"></param>
        /// <returns></returns>
        static LinkedListNode<IntRect> FindBestRect(LinkedList<IntRect> rects, IntVector2 size, IntVector2 curSize, bool powerOf2)
        {
            // This picks the fitting free rect that grows the atlas area least, breaking ties by
            // the smaller growth of width + height. It returns null if nothing fits. The new rect
            // always goes at the top-left corner of the chosen free space.
            int curArea = curSize.X * curSize.Y;
            int curPerim = curSize.X + curSize.Y;

            LinkedListNode<IntRect> node = rects.First;
            LinkedListNode<IntRect> ret = null;

            int bestAreaDelta = int.MaxValue;
            int bestPerimDelta = int.MaxValue;

            while (node != null)
            {
                IntRect r = node.Value;
                // does rect fit?
                if (r.Width >= size.X && r.Height >= size.Y)
                {
                    // what size would the atlas have if rect were placed here?
                    IntVector2 newSize = new IntVector2(Mathx.Max(curSize.X, r.X + size.X), Mathx.Max(curSize.Y, r.Y + size.Y));
                    // With powerOf2, spots inside the current rounded size cost no area. Example:
                    // with curSize (16, 16), an 8x8 at (16, 0) gives (24, 16), which rounds to
                    // (32, 16), an area delta of 256.
                    if (powerOf2)
                    {
                        newSize = Pow2Size(newSize);
                    }
                    int newArea = newSize.X * newSize.Y;
                    int areaDelta = newArea - curArea;

                    int newPerim = newSize.X + newSize.Y;
                    int perimDelta = newPerim - curPerim;

                    // smaller area increase is good, or if that's equal, smaller perimeter increase is good
                    if (areaDelta < bestAreaDelta || (areaDelta == bestAreaDelta && perimDelta < bestPerimDelta))
                    {
                        // The strict comparison keeps the earliest of equal candidates. InsertRect
                        // orders the list by width + height, so the smaller free rect wins a tie.
                        ret = node;
                        bestAreaDelta = areaDelta;
                        bestPerimDelta = perimDelta;
                    }
                }

                node = node.Next;
            }

            return ret;
        }


        /// <summary>
        /// Splits availableRects into free rectangles after rect is placed in node
        /// </summary>
        /// <param name="lln"></param>
        /// <param name="size"></param>
        static void SplitRect(LinkedListNode<IntRect> lln, IntVector2 size)
        {
            IntRect r = lln.Value;

            IntRect r1, r2;
            // This is a guillotine split where the larger leftover dimension gets the full-length
            // strip. Example: placing 30x20 in a free 100x50 at (0, 0) leaves 70 wide against 30
            // high, so r1 = (0, 20, 30, 30) sits below and r2 = (30, 0, 70, 50) sits to the right.
            if (r.Width - size.X >= r.Height - size.Y)
            {
                r1 = new IntRect(r.X, r.Y + size.Y, size.X, r.Height - size.Y);
                r2 = new IntRect(r.X + size.X, r.Y, r.Width - size.X, r.Height);
            }
            else
            {
                r1 = new IntRect(r.X + size.X, r.Y, r.Width - size.X, size.Y);
                r2 = new IntRect(r.X, r.Y + size.Y, r.Width, r.Height - size.Y);
            }

            // The list is captured first because a removed node's List becomes null.
            LinkedList<IntRect> rects = lln.List;
            lln.List.Remove(lln);

            // A leftover with zero width or height is not free space and is dropped.
            if (r1.Area > 0)
            {
                InsertRect(rects, r1);
            }
            if (r2.Area > 0)
            {
                InsertRect(rects, r2);
            }
        }


        /// <summary>
        /// Insert a rect into the list such that width + height is increasing in the list
        /// Coalesce inserted rect
        /// </summary>
        /// <param name="rects"></param>
        /// <param name="r"></param>
        static void InsertRect(LinkedList<IntRect> rects, IntRect r)
        {
            var node = rects.First;

            // search for adjacent earlier in the list
            while (node != null)
            {
                IntRect r2 = node.Value;

                // if the two rects have the same left and right then check if they are vertically adjacent
                if (r.Left == r2.Left && r.Right == r2.Right)
                {
                    // Only rects sharing a whole edge are merged, so the two together form exactly
                    // one rectangle.
                    if (r.Top == r2.Bottom || r.Bottom == r2.Top)
                    {
                        // rect is adjacent to something in the list, so we remove the node, and recursively
                        // insert the coalesced rectangle
                        rects.Remove(node);
                        // Recursing lets the merged rect join further neighbours. Each step
                        // removes one node, so the depth is bounded by the list length.
                        InsertRect(rects, IntRect.BoundRects(r, r2));
                        return;
                    }
                }
                else if (r.Top == r2.Top && r.Bottom == r2.Bottom)
                {
                    // if the two rects have the same top and bottom, check if they are horizontally adjacent
                    if (r.Left == r2.Right || r.Right == r2.Left)
                    {
                        // rect is adjacent to something in the list, so we remove the node, and recursively
                        // insert the coalesced rectangle
                        rects.Remove(node);
                        InsertRect(rects, IntRect.BoundRects(r, r2));
                        return;
                    }
                }

                node = node.Next;
            }

            // search for proper place to insert
            int perim = r.Width + r.Height;
            // Ties go after existing entries of equal width + height, since only a strictly larger
            // entry stops the scan.
            node = rects.First;

            // find the node that the current rect should be inserted before, based on
            // increasing size of rect
            while (node != null)
            {
                IntRect r2 = node.Value;

                int perim2 = r2.Width + r2.Height;
                if (perim < perim2)
                {
                    rects.AddBefore(node, r);
                    return;
                }

                node = node.Next;
            }

            // Nothing in the list is larger, so the rect goes at the end.
            rects.AddLast(r);
        }


        /// <summary>
        /// Round size up such that each dimension is a power of two
        /// </summary>
        /// <param name="size"></param>
        /// <returns></returns>
        static IntVector2 Pow2Size(IntVector2 size)
        {
            return new IntVector2(Mathx.Pow2Ceiling(size.X), Mathx.Pow2Ceiling(size.Y));
        }
    }
}
