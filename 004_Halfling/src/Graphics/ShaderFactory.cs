using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Halfling.IO;

namespace Halfling.Graphics;

/// <summary>
/// Makes <see cref="Shader"/>s for a <see cref="GraphicsManager"/>. Enumerating it gives the
/// shaders it made that are still alive.
/// </summary>
public abstract class ShaderFactory : IEnumerable<Shader>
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
}
