/*
 * Maps a scalar to a color through an editable, serializable list of color stops. GetColor clamps
 * the value to the first and last stop, finds the pair of neighbouring stops that brackets it and
 * blends their colors, optionally in flat steps. The search needs the list in ascending Pos order,
 * and the editor hook keeps it that way by sorting once the mouse button is up. Each stop draws
 * itself as a small form, and the whole ramp as a wide multi-line editor.
 */
using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Generators.Planets;

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
internal class ColorRamp: IEditable
	{
		[Serialize]
		[Editable]
		public List<ColorRampEntries> Colors = new List<ColorRampEntries>
		{
			new ColorRampEntries(IntColor.Blue, -1, 0),
			new ColorRampEntries(IntColor.Green, 1, 0)
		};

		[ReflectiveSerialization(Explicit = true)]
		[ReflectiveEditing(Explicit = true)]
		public class ColorRampEntries: IEquatable<ColorRampEntries>, IComparable<ColorRampEntries>, IEditable
		{
			public ColorRampEntries()
			{
			}

			public ColorRampEntries(IntColor color, float pos, int segments) 
			{
				Color = color;
				Pos = pos;
				Segments = segments;
			}

			[Serialize]
			[Editable]
			public float Pos = 1f;

			[Serialize]
			[Editable]
			public IntColor Color = IntColor.White;

			/// <summary>
			/// Number of flat steps between this stop and the next one; 0 blends smoothly.
			/// </summary>
			[Serialize(Optional = true)]
			[Editable]
			public int Segments;
			
			public bool Equals(ColorRampEntries other)
			{
				if (other == null)
					return false;
				if (ReferenceEquals(this, other))
					return true;
				return Pos.Equals(other.Pos)
				    && Color.Equals(other.Color)
				    && Segments == other.Segments;
			}
			
			public override bool Equals(object obj)
			{
				if (obj == null)
					return false;
				if (ReferenceEquals(this, obj))
					return true;
				if (obj.GetType() != GetType())
					return false;
				return Equals((ColorRampEntries)obj);
			}

			/// <summary>
			/// Mixes the same three fields that Equals compares. The fields are public and mutable,
			/// so an entry edited while it sits in a hashed collection can no longer be found
			/// there.
			/// </summary>
			public override int GetHashCode()
			{
				unchecked
				{
					int hash = Pos.GetHashCode();
					hash = hash * 397 ^ Color.GetHashCode();
					hash = hash * 397 ^ Segments;
					return hash;
				}
			}
			
			public static bool operator ==(ColorRampEntries left, ColorRampEntries right)
			{
				return Equals(left, right);
			}
				
			public static bool operator !=(ColorRampEntries left, ColorRampEntries right)
			{
				return !Equals(left, right);
			}

			/// <summary>
			/// Orders by Pos only, which is all that sorting the ramp needs. Entries with equal Pos
			/// compare as 0 even when Equals is false.
			/// </summary>
			public int CompareTo(ColorRampEntries other)
			{
				return Pos.CompareTo(other.Pos);
			}

			EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, System.Reflection.MemberInfo member, string curPath, EditorFlags flags)
			{
				return EditorFormFactor.SmallestFit;
			}

			object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, System.Reflection.MemberInfo member, string curPath, EditorFlags flags)
			{
				return ef.OnEditorGui(gui, GetType(), member, this, curPath, flags, makeForm: true);
			}
		}

		public IntColor GetColor(float value)
		{
			// An empty ramp yields IntColor.Zero instead of throwing.
			if (Colors.Count == 0)
				return IntColor.Zero;
			
			var prev = Colors[0];
			
			if (value <= prev.Pos)
				return prev.Color;
			var next = Colors[Colors.Count - 1];
			
			if (value >= next.Pos)
				return next.Color;

			// The clamps above leave first.Pos < value < last.Pos, so the last pair always matches
			// and the loop returns. For example, with stops at 0 and 1, Segments 4 and value 0.55:
			// t = 0.55, (int)(0.55 * 4) = 2, so t becomes 0.5.
			for (var i = 0; i < Colors.Count - 1; i++)
			{
				prev = Colors[i];
				next = Colors[i + 1];

				if (value <= next.Pos)
				{
					var t = Mathx.InverseLerp(prev.Pos, next.Pos, value);
					if (prev.Segments != 0)
					{
						var t2 = (int)(t * prev.Segments);
						t = t2 / (float)prev.Segments;
					}
					return IntColor.Lerp(prev.Color, next.Color, t);
				}
			}

			// Reached only when value is NaN, because every comparison above is false for NaN.
			Halfling.Logging.Logger.Log("Value: "+value);
			Halfling.Logging.Logger.Log("Color Positions:");
			foreach (var pos in Colors)
			{
				Halfling.Logging.Logger.Log("\t"+pos.Pos);
			}
			throw new Exception("Internal error.");
		}

		EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, System.Reflection.MemberInfo member, string curPath, EditorFlags flags) => EditorFormFactor.WideAndMultiLine;

		object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, System.Reflection.MemberInfo member, string curPath, EditorFlags flags)
		{
			Colors = (List<ColorRampEntries>)ef.OnEditorGui(gui, member, Colors, curPath, flags, false, false);

			// Sorting waits until the left button is up in the layout phase, so entries don't
			// reorder in the middle of a drag. GetColor relies on the ascending order this
			// produces.
			if (!App.Mouse.LeftButton && gui.Phase == QuickGuiPhase.Layout)
			{
				Colors.Sort();
			}

			return this;
		}
	}
