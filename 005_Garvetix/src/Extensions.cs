/*
 * Extension methods used across the game for formatting and small helpers. Money, fuel, fame and
 * tier values become XML-marked text, coloured from WidgetRules.Instance by sign and by whether
 * the amount is affordable. The fuel-cost overloads all end in the bool-based one, and every money
 * string is built on ToMoneyString. Other groups list the cells that border a rectangle, clamp
 * colours in HSV, write and check stream headers, and keep integer counts in dictionaries where
 * zero means the key is absent. The rest feed primitive, geometric and random-state values into an
 * IntegrityHash in a fixed order, so equal values on different peers give the same sequence of
 * hashed ints.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Ships.Parts;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Halfling.Timing;
using Halfling.Random;
#nullable enable

using Math = System.Math;

#pragma warning disable CA1031
#pragma warning disable CA1822
#pragma warning disable CS1591
#pragma warning disable IDE0060

namespace Garvetix
{
    static class Extensions
    {
        public static string ToMoneyString(this int money)
        {
            // The "n0" format groups thousands by the current culture and shows no decimals, so
            // 1234567 becomes "1,234,567₡" under an English culture.
            return $"{money:n0}₡";
        }

        public static string ToShortMoneyString(this int money)
        {
            // The thresholds are checked from the largest down, so 2500000 takes the M text and
            // 1500 the K text. Anything below 1000, including negative amounts, falls through to
            // the full money string. The raw amount goes to the localized format, which must do
            // any scaling itself.
            if (money >= 1000000)
                return Strings.FormatText("Misc/ShortCostM", money);
            if (money >= 1000)
                return Strings.FormatText("Misc/ShortCostK", money);

            return money.ToMoneyString();
        }

        public static string ToXmlMoneyString(this int money)
        {
            return WidgetRules.Instance.MoneyTextColor.FormatWithXml(money.ToMoneyString());
        }

        public static string ToXmlRefundString(this int money)
        {
            return WidgetRules.Instance.MoneyRefundTextColor.FormatWithXml(money.ToMoneyString());
        }

        public static string ToXmlCostString(this int cost)
        {
            // A negative cost is a refund. It is shown as its absolute value with a leading "+" in
            // the refund colour, so -50 becomes "+50₡".
            return cost >= 0
                ? WidgetRules.Instance.MoneyTextColor.FormatWithXml(cost.ToMoneyString())
                : WidgetRules.Instance.MoneyRefundTextColor.FormatWithXml("+" + (-cost).ToMoneyString());
        }

        public static string ToXmlCostString(this int cost, GameRoot game)
        {
            if (game == null) throw new ArgumentNullException(nameof(game));

            // Affordability is judged against the local player's spendable money through the int
            // overload.
            return cost.ToXmlCostString(game.LocalPlayerSpendableMoney);
        }

        public static string ToXmlCostString(this int cost, int maxCost)
        {
            if (cost < 0)
                return WidgetRules.Instance.MoneyRefundTextColor.FormatWithXml("+" + (-cost).ToMoneyString());

            // A zero cost always gets the normal colour, even when maxCost is below zero. For
            // example, cost 0 with maxCost -10 is still shown as affordable.
            return cost <= maxCost || cost == 0
                ? WidgetRules.Instance.MoneyTextColor.FormatWithXml(cost.ToMoneyString())
                : WidgetRules.Instance.InsufficientMoneyTextColor.FormatWithXml(cost.ToMoneyString());
        }

        /// <summary>
        /// A cost shown in the normal colour when the caller found it affordable, and in the
        /// insufficient colour otherwise; a negative cost is a refund.
        /// </summary>
        public static string ToXmlCostString(this int cost, bool canAfford)
        {
            if (cost < 0)
                return WidgetRules.Instance.MoneyRefundTextColor.FormatWithXml("+" + (-cost).ToMoneyString());

            return canAfford
                ? WidgetRules.Instance.MoneyTextColor.FormatWithXml(cost.ToMoneyString())
                : WidgetRules.Instance.InsufficientMoneyTextColor.FormatWithXml(cost.ToMoneyString());
        }

        public static string ToXmlCostString(this int cost, int minCost, int maxCost)
        {
            if (cost < 0)
                return WidgetRules.Instance.MoneyRefundTextColor.FormatWithXml("+" + (-cost).ToMoneyString());

            // Both bounds are inclusive, and a cost outside either one gets the insufficient
            // colour. With minCost 100 and maxCost 500, a cost of 50 or 600 is marked
            // insufficient.
            return cost >= minCost && cost <= maxCost
                ? WidgetRules.Instance.MoneyTextColor.FormatWithXml(cost.ToMoneyString())
                : WidgetRules.Instance.InsufficientMoneyTextColor.FormatWithXml(cost.ToMoneyString());
        }

        public static string ToXmlFuelString(this int fuel, int fontSize = 16)
        {
            // The icon is a square of fontSize on each side, so it lines up with text of that
            // size. It comes before the coloured amount.
            return $"<img name=\"fuel\" w=\"{fontSize}\" h=\"{fontSize}\"/>" +
                WidgetRules.Instance.FuelTextColor.FormatWithXml(fuel.ToString("n0"));
        }

        public static string ToXmlFuelCostString(this int fuel, GameRoot game, int? fontSize = null)
        {
            // The cost is checked against the local player's FTL fuel.
            return fuel.ToXmlFuelCostString(game.LocalPlayerState.FtlFuel, fontSize);
        }

        public static string ToXmlFuelCostString(this int fuel, int maxCost, int? fontSize = null)
        {
            // A cost equal to the available amount counts as affordable.
            return fuel.ToXmlFuelCostString(fuel <= maxCost, fontSize);
        }

        /// <summary>
        /// The fuel icon and amount when the caller found the cost affordable, otherwise the
        /// no-fuel icon and the amount in the insufficient colour.
        /// </summary>
        public static string ToXmlFuelCostString(this int fuel, bool canAfford, int? fontSize = null)
        {
            // With no size given, the icon matches the default label font size.
            int fSize = fontSize ?? Label.Default.TextRenderer.FontSize;

            return canAfford
                ? fuel.ToXmlFuelString(fSize)
                : $"<img name=\"no_fuel\" w=\"{fSize}\" h=\"{fSize}\"/>" +
                      WidgetRules.Instance.InsufficientFuelTextColor.FormatWithXml(fuel.ToString("n0"));
        }

        /// <summary>
        /// The fuel cost as <see cref="ToXmlFuelCostString(int, int, int?)"/> shows it, against what
        /// is available, followed by the available amount: "cost / available".
        /// </summary>
        public static string ToXmlFuelCostAndAvailableString(this int fuel, int available, int? fontSize = null)
        {
            // For example, fuel 5 with 3 available gives the no-fuel icon and "5" in the
            // insufficient colour, followed by " / 3".
            return fuel.ToXmlFuelCostString(available, fontSize) + " / " + available.ToString("n0");
        }

        /// <summary>
        /// The fame icon and amount. The icon takes the text's colour, which the caller sets (e.g.
        /// <see cref="WidgetRules.FameTextColor"/>).
        /// </summary>
        public static string ToXmlFameString(this int fame)
        {
            return $"<img name='fame' colored='true'/>{fame:n0}";
        }

        public static string ToXmlTierString(this int tier)
        {
            return $"<b>{tier}</b>";
        }

        /// <summary>
        /// A single tier when the range holds one, otherwise "min-max".
        /// </summary>
        public static string ToXmlTierString(this Range<int> tiers)
        {
            return tiers.IsRanged ? $"<b>{tiers.Min}-{tiers.Max}</b>" : tiers.Min.ToXmlTierString();
        }

        /// <summary>
        /// Whether the player index is the civilian slot of one of the rules' factions.
        /// </summary>
        public static bool IsFactionCivilian(this int playerIndex)
        {
            // This is a linear scan over all factions and returns on the first match. An index
            // that no faction uses returns false.
            foreach (var faction in GameApp.Rules.Factions)
                if (faction.CivilianPlayerIndex == playerIndex)
                    return true;

            return false;
        }

        /// <summary>
        /// Whether the player index is the military slot of one of the rules' factions.
        /// </summary>
        public static bool IsFactionMilitary(this int playerIndex)
        {
            foreach (var faction in GameApp.Rules.Factions)
                if (faction.MilitaryPlayerIndex == playerIndex)
                    return true;

            return false;
        }

        public static string ToFileSize(this long value, int decimalPlaces = 0)
        {
            // Every unit is computed and rounded up front. The chain then takes the largest unit
            // whose rounded value exceeds 1, so 3400000 with zero decimal places gives "3MB".
            var tb = Mathx.Round(value / 1e12, decimalPlaces);
            var gb = Mathx.Round(value / 1e9, decimalPlaces);
            var mb = Mathx.Round(value / 1e6, decimalPlaces);
            var kb = Mathx.Round(value / 1000d, decimalPlaces);

            string results =
                tb > 1 ? $"{tb}TB" :
                gb > 1 ? $"{gb}GB" :
                mb > 1 ? $"{mb}MB" :
                kb > 1 ? $"{kb}KB" :
                $"{Mathx.Round((double)value, decimalPlaces)}B";

            return results;
        }

        /// <summary>
        /// The narrower and unsigned overloads convert to long and share the one formatting path.
        /// </summary>
        public static string ToFileSize(this ulong value, int decimalPlaces = 0) => ((long)value).ToFileSize(decimalPlaces);
        public static string ToFileSize(this int value, int decimalPlaces = 0) => ((long)value).ToFileSize(decimalPlaces);
        public static string ToFileSize(this uint value, int decimalPlaces = 0) => ((long)value).ToFileSize(decimalPlaces);

        /// <summary>
        /// Cells are yielded lazily, clockwise, starting at the corner before Left and Top. Right
        /// and Bottom are exclusive, so the bordering cells sit at Left-1, Top-1, Right and Bottom.
        /// With all four side flags, a rect with Left 0, Top 0, Right 2 and Bottom 1 yields (0,-1),
        /// (1,-1), (2,0), (1,1), (0,1) and (-1,0). The flags are tested again each time the
        /// sequence is enumerated.
        /// </summary>
        public static IEnumerable<IntVector2> GetAdjacentCells(this IntRect rect, AdjacencyFlags adjacency = AdjacencyFlags.Sides)
        {
            if ((adjacency & AdjacencyFlags.TopLeft) != 0)
                yield return new IntVector2(rect.Left - 1, rect.Top - 1);

            if ((adjacency & AdjacencyFlags.Top) != 0)
                for (int x = rect.Left; x < rect.Right; x++)
                    yield return new IntVector2(x, rect.Top - 1);

            if ((adjacency & AdjacencyFlags.TopRight) != 0)
                yield return new IntVector2(rect.Right, rect.Top - 1);

            if ((adjacency & AdjacencyFlags.Right) != 0)
                for (int y = rect.Top; y < rect.Bottom; y++)
                    yield return new IntVector2(rect.Right, y);

            if ((adjacency & AdjacencyFlags.BottomRight) != 0)
                yield return new IntVector2(rect.Right, rect.Bottom);

            // The bottom and left edges run backwards, so the walk stays one continuous loop
            // around the rectangle.
            if ((adjacency & AdjacencyFlags.Bottom) != 0)
                for (int x = rect.Right - 1; x >= rect.Left; x--)
                    yield return new IntVector2(x, rect.Bottom);

            if ((adjacency & AdjacencyFlags.BottomLeft) != 0)
                yield return new IntVector2(rect.Left - 1, rect.Bottom);

            if ((adjacency & AdjacencyFlags.Left) != 0)
                for (int y = rect.Bottom - 1; y >= rect.Top; y--)
                    yield return new IntVector2(rect.Left - 1, y);
        }

        /// <summary>
        /// This uses the same cells and order as GetAdjacentCells. Each cell is paired with the
        /// single flag whose branch produced it, so callers can tell corners from sides.
        /// </summary>
        public static IEnumerable<(IntVector2 Cell, AdjacencyFlags Adjacency)> GetAdjacentCellsWithAdjacency(this IntRect rect, AdjacencyFlags adjacency = AdjacencyFlags.Sides)
        {
            if ((adjacency & AdjacencyFlags.TopLeft) != 0)
                yield return (new IntVector2(rect.Left - 1, rect.Top - 1), AdjacencyFlags.TopLeft);

            if ((adjacency & AdjacencyFlags.Top) != 0)
                for (int x = rect.Left; x < rect.Right; x++)
                    yield return (new IntVector2(x, rect.Top - 1), AdjacencyFlags.Top);

            if ((adjacency & AdjacencyFlags.TopRight) != 0)
                yield return (new IntVector2(rect.Right, rect.Top - 1), AdjacencyFlags.TopRight);

            if ((adjacency & AdjacencyFlags.Right) != 0)
                for (int y = rect.Top; y < rect.Bottom; y++)
                    yield return (new IntVector2(rect.Right, y), AdjacencyFlags.Right);

            if ((adjacency & AdjacencyFlags.BottomRight) != 0)
                yield return (new IntVector2(rect.Right, rect.Bottom), AdjacencyFlags.BottomRight);

            if ((adjacency & AdjacencyFlags.Bottom) != 0)
                for (int x = rect.Right - 1; x >= rect.Left; x--)
                    yield return (new IntVector2(x, rect.Bottom), AdjacencyFlags.Bottom);

            if ((adjacency & AdjacencyFlags.BottomLeft) != 0)
                yield return (new IntVector2(rect.Left - 1, rect.Bottom), AdjacencyFlags.BottomLeft);

            if ((adjacency & AdjacencyFlags.Left) != 0)
                for (int y = rect.Bottom - 1; y >= rect.Top; y--)
                    yield return (new IntVector2(rect.Left - 1, y), AdjacencyFlags.Left);
        }

        public static Color Clamp(this Color color, Range<float> saturationRange, Range<float> valueRange, Range<float> alphaRange)
        {
            // The hue passes through unchanged. Only saturation, value and alpha are limited to
            // their ranges before the colour is rebuilt.
            color.ToHSVA(out float h, out float s, out float v, out float a);
            s = saturationRange.Clamp(s);
            v = valueRange.Clamp(v);
            a = alphaRange.Clamp(a);

            return Color.FromHSVA(h, s, v, a);
        }

        public static void WriteHeader(this Stream stream, params char[] characters)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (characters == null) throw new ArgumentNullException(nameof(characters));

            for (int i = 0; i < characters.Length; i++)
                stream.WriteByte((byte)characters[i]);
        }

        /// <summary>
        /// Reads the gzip data from the stream's position to its end and returns it unpacked, in a
        /// memory stream at its start. The source stream stays open.
        /// </summary>
        public static MemoryStream DecompressGzip(this Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            var result = new MemoryStream();
            // The leaveOpen flag set to true means disposing the gzip wrapper does not close the
            // source stream.
            using (var gzip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress, true))
                gzip.CopyTo(result);
            // The result is rewound so the caller can read the unpacked data from its start.
            result.Position = 0;
            return result;
        }

        public static bool CheckHeader(this Stream stream, params char[] characters)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (characters == null) throw new ArgumentNullException(nameof(characters));

            // The start position is saved so a mismatch can rewind, which needs a seekable stream.
            // On a match the stream is left just after the header.
            long position = stream.Position;
            for (int i = 0; i < characters.Length; i++)
            {
                int @byte = stream.ReadByte();
                // ReadByte returns -1 at end of stream, and no char equals -1, so a stream too
                // short for the header also fails the check and rewinds.
                if (@byte != characters[i])
                {
                    stream.Position = position;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// <see cref="WidgetRules.AddChildrenLocationTweens{TChild}"/> for the children of a widget.
        /// </summary>
        public static void AddChildrenLocationTweens<TChild>(this Halfling.Gui.Components.Children.WidgetChildren<TChild> children)
            where TChild : Widget
        {
            WidgetRules.AddChildrenLocationTweens(children);
        }

        public static ShaderConstantCollection GetShaderConstants(this Material gs)
        {
            // The collection is created lazily and stored on the material, so later calls return
            // the same instance.
            if (gs.ShaderConstants == null)
                gs.ShaderConstants = new ShaderConstantCollection();

            return gs.ShaderConstants;
        }

        public static int GetCount<TKey>(this IDictionary<TKey, int> dict, TKey key)
        {
            if (dict == null) throw new ArgumentNullException(nameof(dict));

            // A missing key leaves count at its default of 0, so absent and zero read the same.
            dict.TryGetValue(key, out int count);
            return count;
        }

        public static void SetCount<TKey>(this IDictionary<TKey, int> dict, TKey key, int count)
        {
            if (dict == null) throw new ArgumentNullException(nameof(dict));

            // Removing a key at zero keeps the dictionary free of zero entries. Negative counts
            // are stored like any other non-zero value.
            if (count == 0)
                dict.Remove(key);
            else
                dict[key] = count;
        }

        public static int AddCount<TKey>(this IDictionary<TKey, int> dict, TKey key, int toAdd)
        {
            if (dict == null) throw new ArgumentNullException(nameof(dict));

            // For example, with the key absent, adding 3 stores 3 and returns it. Adding -3
            // afterwards brings the count to 0, which removes the key and returns 0.
            int count = dict.GetCount(key) + toAdd;
            dict.SetCount(key, count);

            return count;
        }

        public static void GetIntegrityHash(this byte num, IntegrityHash iHash) => iHash.AddHash(num);
        public static void GetIntegrityHash(this sbyte num, IntegrityHash iHash) => iHash.AddHash(num);

        public static void GetIntegrityHash(this short num, IntegrityHash iHash) => iHash.AddHash(num);
        public static void GetIntegrityHash(this ushort num, IntegrityHash iHash) => iHash.AddHash(num);

        public static void GetIntegrityHash(this int num, IntegrityHash iHash) => iHash.AddHash(num);
        public static void GetIntegrityHash(this uint num, IntegrityHash iHash) => iHash.AddHash((int)num);

        public static void GetIntegrityHash(this long num, IntegrityHash iHash)
        {
            // The low 32 bits are added first and the high 32 bits second, so a long always adds
            // two ints.
            iHash.AddHash((int)num);
            iHash.AddHash((int)(num >> 32));
        }

        /// <summary>
        /// An ulong goes through the long overload and also adds two ints.
        /// </summary>
        public static void GetIntegrityHash(this ulong num, IntegrityHash iHash) => ((long)num).GetIntegrityHash(iHash);

        public static unsafe void GetIntegrityHash(this float num, IntegrityHash iHash)
        {
            // Positive and negative zero have different bit patterns but compare equal here, so
            // both hash as 0. Every other value adds its raw IEEE bits, read through a pointer.
            if (num.Equals(0f))
                iHash.AddHash(0);
            else
                iHash.AddHash(*(int*)&num);
        }

        public static unsafe void GetIntegrityHash(this double num, IntegrityHash iHash)
        {
            // Both zeros add the same two ints that any other double adds through its bits as a
            // long, so the count of hashed values stays the same.
            if (num.Equals(0d))
            {
                iHash.AddHash(0);
                iHash.AddHash(0);
            }
            else
            {
                (*(long*)&num).GetIntegrityHash(iHash);
            }
        }

        /// <summary>
        /// An enum adds its value, as casting an int-backed enum to int would (the hash code of
        /// an enum is its underlying value's, which does not vary between processes).
        /// </summary>
        public static void GetIntegrityHash<TEnum>(this TEnum value, IntegrityHash iHash) where TEnum : struct, Enum
            => iHash.AddHash(value.GetHashCode());

        /// <summary>
        /// An ID adds its name, not its index: peers intern names in their own order, so only the
        /// name is the same on each of them. The name is hashed with FNV-1a, as string.GetHashCode
        /// differs between processes.
        /// </summary>
        public static void GetIntegrityHash<T>(this ID<T> id, IntegrityHash iHash)
        {
            uint hash = 2166136261;
            // Each UTF-16 char is XORed in whole rather than byte by byte, starting from the FNV
            // offset basis and multiplying by the FNV prime.
            foreach (char c in id.ToString())
                hash = (hash ^ c) * 16777619;
            iHash.AddHash((int)hash);
        }

        public static void GetIntegrityHash(this bool b, IntegrityHash iHash)
        {
            // A bool adds 1 or 0, so it can be told apart only by value, not by type.
            if (b)
                iHash.AddHash(1);
            else
                iHash.AddHash(0);
        }

        /// <summary>
        /// Angles, directions and times are hashed through their float or double value, including
        /// the zero rule above.
        /// </summary>
        public static void GetIntegrityHash(this Angle angle, IntegrityHash iHash) => ((float)angle).GetIntegrityHash(iHash);
        public static void GetIntegrityHash(this Direction dir, IntegrityHash iHash) => ((float)dir).GetIntegrityHash(iHash);
        public static void GetIntegrityHash(this Time time, IntegrityHash iHash) => ((double)time).GetIntegrityHash(iHash);

        public static void GetIntegrityHash(this Vector2 v, IntegrityHash iHash)
        {
            // Components are added in a fixed order, X then Y, so equal vectors feed the same
            // sequence of values.
            v.X.GetIntegrityHash(iHash);
            v.Y.GetIntegrityHash(iHash);
        }

        public static void GetIntegrityHash(this Vector3 v, IntegrityHash iHash)
        {
            v.X.GetIntegrityHash(iHash);
            v.Y.GetIntegrityHash(iHash);
            v.Z.GetIntegrityHash(iHash);
        }

        public static void GetIntegrityHash(this Vector4 v, IntegrityHash iHash)
        {
            v.X.GetIntegrityHash(iHash);
            v.Y.GetIntegrityHash(iHash);
            v.Z.GetIntegrityHash(iHash);
            v.W.GetIntegrityHash(iHash);
        }

        public static void GetIntegrityHash(this IntVector2 v, IntegrityHash iHash)
        {
            v.X.GetIntegrityHash(iHash);
            v.Y.GetIntegrityHash(iHash);
        }

        public static void GetIntegrityHash(this IntVector3 v, IntegrityHash iHash)
        {
            v.X.GetIntegrityHash(iHash);
            v.Y.GetIntegrityHash(iHash);
            v.Z.GetIntegrityHash(iHash);
        }

        public static void GetIntegrityHash(this IntVector4 v, IntegrityHash iHash)
        {
            v.X.GetIntegrityHash(iHash);
            v.Y.GetIntegrityHash(iHash);
            v.Z.GetIntegrityHash(iHash);
            v.W.GetIntegrityHash(iHash);
        }

        public static void GetIntegrityHash(this Circle c, IntegrityHash iHash)
        {
            // The centre goes in before the radius. A Circle with a Vector2 centre adds three
            // floats in all.
            c.Center.GetIntegrityHash(iHash);
            c.Radius.GetIntegrityHash(iHash);
        }

        public static void GetIntegrityHash(this Arc a, IntegrityHash iHash)
        {
            a.NearEdge.GetIntegrityHash(iHash);
            a.Width.GetIntegrityHash(iHash);
        }

        public static void GetIntegrityHash(this Sector s, IntegrityHash iHash)
        {
            // A sector adds its circle before its arc, and each of these keeps its own field
            // order.
            s.Circle.GetIntegrityHash(iHash);
            s.Arc.GetIntegrityHash(iHash);
        }

        public static void GetIntegrityHash(this FastRand rand, IntegrityHash iHash)
        {
            // The two 64-bit state words are hashed in order, four ints in all, so peers whose
            // generators have drifted apart produce different hashes.
            rand.GetState(out ulong r1, out ulong r2);
            r1.GetIntegrityHash(iHash);
            r2.GetIntegrityHash(iHash);
        }
    }
}
