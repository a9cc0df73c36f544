using System;
using System.Collections;
using System.Collections.Generic;

using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;

namespace Halfling.Windows;

/// <summary>
/// Makes and keeps the cursors of a <see cref="Window"/>, and holds which one is shown.
/// Enumerating it gives every cursor it made.
/// <para>As a serializer it writes and reads cursors in object text, as
/// <see cref="TextureFactory"/> does textures: an image cursor as its file path, or as a group
/// with <c>File</c>, <c>HotSpot</c> and <c>Scale</c>; a stock cursor as a group with <c>OS</c>.</para>
/// </summary>
public abstract class CursorManager : IEnumerable<Cursor>, IBaseSerializer<ObjectTextSerializer, IOTNode>, IBaseDeserializer<ObjectTextSerializer, IOTNode>
{
	private readonly List<Cursor> _cursors = new();
	private readonly Dictionary<OSCursor, Cursor> _osCursors = new();

	/// <summary>
	/// The cursor shown while the mouse is over the window.
	/// </summary>
	public abstract Cursor CurrentCursor { get; set; }
	/// <summary>
	/// False hides the cursor while the mouse is over the window.
	/// </summary>
	public abstract bool ShowCursor { get; set; }
	/// <summary>
	/// A scale applied to every image cursor, on top of each cursor's own scale.
	/// </summary>
	public abstract float CursorScale { get; set; }

	/// <summary>
	/// Gets the stock cursor of the operating system. Each stock cursor is made once and shared.
	/// </summary>
	public Cursor GetOSCursor(OSCursor osCursor)
	{
		lock(_cursors)
		{
			if(!_osCursors.TryGetValue(osCursor, out var cursor))
			{
				cursor = CreateOSCursor(osCursor);
				_osCursors.Add(osCursor, cursor);
				_cursors.Add(cursor);
			}

			return cursor;
		}
	}

	/// <summary>
	/// Makes a cursor from pixel data.
	/// </summary>
	/// <param name="data">The cursor image.</param>
	/// <param name="ownsData">True hands <paramref name="data"/> to the cursor, which disposes it.</param>
	/// <param name="hotSpot">The pixel of the image that sits on the mouse position.</param>
	/// <param name="scale">The cursor's own scale.</param>
	public Cursor Create(TextureData data, bool ownsData, IntVector2 hotSpot, float scale = 1)
	{
		if(data is null) throw new ArgumentNullException(nameof(data));
		return Add(CreateCursor(data, ownsData, null!, hotSpot, scale));
	}

	/// <summary>
	/// Gets the cursor of an image file. A file already loaded with the same hot spot and scale
	/// gives the same cursor.
	/// </summary>
	public Cursor Load(AbsolutePath filepath, IntVector2 hotSpot, float scale = 1)
	{
		if(filepath is null) throw new ArgumentNullException(nameof(filepath));

		lock(_cursors)
		{
			foreach(var cursor in _cursors)
			{
				var cp = cursor.CreateParams;
				if(cp.OSCursor is null && filepath.Equals(cp.FilePath) && cp.HotSpot == hotSpot && cp.Scale == scale)
					return cursor;
			}
		}

		var data = TextureData.LoadFrom(filepath);
		return Add(CreateCursor(data, true, filepath, hotSpot, scale));
	}

	protected abstract Cursor CreateCursor(TextureData data, bool ownsData, AbsolutePath filepath, IntVector2 hotSpot, float scale);
	protected abstract Cursor CreateOSCursor(OSCursor osCursor);

	private Cursor Add(Cursor cursor)
	{
		lock(_cursors)
		{
			_cursors.Add(cursor);
		}

		return cursor;
	}

	/// <summary>
	/// Enumerates a copy, so cursors may be made or disposed while enumerating.
	/// </summary>
	public IEnumerator<Cursor> GetEnumerator()
	{
		Cursor[] copy;
		lock(_cursors)
		{
			copy = _cursors.ToArray();
		}

		return ((IEnumerable<Cursor>)copy).GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	bool IBaseSerializer<ObjectTextSerializer, IOTNode>.CanWrite(Type type) => typeof(Cursor).IsAssignableFrom(type);

	void IBaseSerializer<ObjectTextSerializer, IOTNode>.Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
	{
		if(s is null) throw new ArgumentNullException(nameof(s));
		if(node is null) throw new ArgumentNullException(nameof(node));
		var cp = ((Cursor)obj).CreateParams;

		// A plain image cursor in a field is written as its path alone.
		if(cp.OSCursor is null && node is OTFieldNode && cp.HotSpot == IntVector2.Zero && cp.Scale == 1)
		{
			if(cp.FilePath is null) throw new SerializeException("Cannot serialize a cursor that was not loaded from a file.");
			s.Write(node, cp.FilePath, WriteFlags.None);
			return;
		}

		var group = node as OTGroupNode ?? OTGroupNode.Replace(node);
		if(cp.OSCursor is OSCursor osCursor)
		{
			s.WriteToPath(group, "OS", osCursor);
			return;
		}

		if(cp.FilePath is null) throw new SerializeException("Cannot serialize a cursor that was not loaded from a file.");
		s.WriteToPath(group, "File", cp.FilePath);
		if(cp.HotSpot != IntVector2.Zero || group.Contains("HotSpot")) s.WriteToPath(group, "HotSpot", cp.HotSpot);
		if(cp.Scale != 1 || group.Contains("Scale")) s.WriteToPath(group, "Scale", cp.Scale);
	}

	bool IBaseDeserializer<ObjectTextSerializer, IOTNode>.CanRead(Type type) => type == typeof(Cursor);

	object IBaseDeserializer<ObjectTextSerializer, IOTNode>.Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
	{
		if(s is null) throw new ArgumentNullException(nameof(s));
		if(node is null) throw new ArgumentNullException(nameof(node));

		if(node is OTFieldNode)
			return Load(s.Read<AbsolutePath>(node), IntVector2.Zero);

		var group = (OTGroupNode)node;
		if(group.Contains("OS"))
			return GetOSCursor(s.Read<OSCursor>(group["OS"]));

		var file = s.Read<AbsolutePath>(group["File"]);
		var hotSpot = group.Contains("HotSpot") ? s.Read<IntVector2>(group["HotSpot"]) : IntVector2.Zero;
		var scale = group.Contains("Scale") ? s.Read<float>(group["Scale"]) : 1f;
		return Load(file, hotSpot, scale);
	}
}
