using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Halfling.IO;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;

namespace Halfling.Graphics;

/// <summary>
/// Makes <see cref="Shader"/>s for a <see cref="GraphicsManager"/>. Enumerating it gives the
/// shaders it made that are still alive.
/// <para>As a serializer it writes and reads shaders in object text, as
/// <see cref="TextureFactory"/> does textures: as the source file's path, or as a group with
/// <c>File</c>, <c>VertexEntryPoint</c> and <c>PixelEntryPoint</c>.</para>
/// </summary>
public abstract class ShaderFactory : IEnumerable<Shader>, IBaseSerializer<ObjectTextSerializer, IOTNode>, IBaseDeserializer<ObjectTextSerializer, IOTNode>
{
	private readonly List<WeakReference<Shader>> _shaders = new();

	/// <summary>
	/// Gets the shader compiled from a source file. A file already loaded with the same entry
	/// points gives the same shader.
	/// </summary>
	public Shader Load(AbsolutePath filepath, string vertexEntryPoint = Shader.DefaultVertexEntryPoint, string pixelEntryPoint = Shader.DefaultPixelEntryPoint)
	{
		if(filepath is null) throw new ArgumentNullException(nameof(filepath));
		var createParams = new Shader.CreationParameters(filepath, vertexEntryPoint, pixelEntryPoint);

		lock(_shaders)
		{
			var existing = this.FirstOrDefault(s => s.CreateParams == createParams);
			if(existing is not null) return existing;
		}

		return Add(LoadShader(filepath, vertexEntryPoint, pixelEntryPoint));
	}

	/// <summary>
	/// Makes a shader from source text (or compiled bytes, as the platform takes).
	/// </summary>
	public Shader Create(byte[] textBytes, string vertexEntryPoint = Shader.DefaultVertexEntryPoint, string pixelEntryPoint = Shader.DefaultPixelEntryPoint)
	{
		if(textBytes is null) throw new ArgumentNullException(nameof(textBytes));
		return Add(CreateShader(textBytes, vertexEntryPoint, pixelEntryPoint));
	}

	protected abstract Shader LoadShader(AbsolutePath filepath, string vertexEntryPoint, string pixelEntryPoint);
	protected abstract Shader CreateShader(byte[] textBytes, string vertexEntryPoint, string pixelEntryPoint);

	private Shader Add(Shader shader)
	{
		lock(_shaders)
		{
			_shaders.RemoveAll(wr => !wr.TryGetTarget(out _));
			_shaders.Add(new WeakReference<Shader>(shader));
		}

		return shader;
	}

	public IEnumerator<Shader> GetEnumerator()
	{
		var alive = new List<Shader>();
		lock(_shaders)
		{
			foreach(var wr in _shaders)
			{
				if(wr.TryGetTarget(out var s)) alive.Add(s);
			}
		}

		return alive.GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	bool IBaseSerializer<ObjectTextSerializer, IOTNode>.CanWrite(Type type) => typeof(Shader).IsAssignableFrom(type);

	void IBaseSerializer<ObjectTextSerializer, IOTNode>.Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
	{
		if(s is null) throw new ArgumentNullException(nameof(s));
		if(node is null) throw new ArgumentNullException(nameof(node));
		var cp = ((Shader)obj).CreateParams;
		// Shaders made from bytes have no file to name.
		if(cp.FilePath is null) throw new SerializeException("Cannot serialize a shader that was not loaded from a file.");

		// A shader with the default entry points, in a field, is written as its path alone.
		if(node is OTFieldNode && cp.VertexEntryPoint == Shader.DefaultVertexEntryPoint && cp.PixelEntryPoint == Shader.DefaultPixelEntryPoint)
		{
			s.Write(node, cp.FilePath, WriteFlags.None);
			return;
		}

		var group = node as OTGroupNode ?? OTGroupNode.Replace(node);
		s.WriteToPath(group, "File", cp.FilePath);
		if(cp.VertexEntryPoint != Shader.DefaultVertexEntryPoint || group.Contains("VertexEntryPoint")) s.WriteToPath(group, "VertexEntryPoint", cp.VertexEntryPoint);
		if(cp.PixelEntryPoint != Shader.DefaultPixelEntryPoint || group.Contains("PixelEntryPoint")) s.WriteToPath(group, "PixelEntryPoint", cp.PixelEntryPoint);
	}

	bool IBaseDeserializer<ObjectTextSerializer, IOTNode>.CanRead(Type type) => type == typeof(Shader);

	/// <summary>
	/// Reading goes through <see cref="Load"/>, so the same file and entry points read twice give
	/// the same shader while it is alive.
	/// </summary>
	object IBaseDeserializer<ObjectTextSerializer, IOTNode>.Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
	{
		if(s is null) throw new ArgumentNullException(nameof(s));
		if(node is null) throw new ArgumentNullException(nameof(node));

		if(node is OTFieldNode)
			return Load(s.Read<AbsolutePath>(node));

		var group = (OTGroupNode)node;
		var file = s.Read<AbsolutePath>(group["File"]);
		var vertexEntryPoint = group.Contains("VertexEntryPoint") ? s.Read<string>(group["VertexEntryPoint"]) : Shader.DefaultVertexEntryPoint;
		var pixelEntryPoint = group.Contains("PixelEntryPoint") ? s.Read<string>(group["PixelEntryPoint"]) : Shader.DefaultPixelEntryPoint;
		return Load(file, vertexEntryPoint, pixelEntryPoint);
	}
}
