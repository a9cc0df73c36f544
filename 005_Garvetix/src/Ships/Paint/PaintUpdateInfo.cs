using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game.Multiplayer.MPInputs;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Serialization;

namespace Garvetix.Ships.Paint;

/// <summary>
/// A change to how a ship is painted: its roof colour and texture, the colour of each decal layer,
/// and the decals added and removed. It is recorded against the ship as it stands, sent as an
/// <c>MPUpdatePaintInput</c>, applied, and reversed for undo.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class PaintUpdateInfo : ReferenceCounted
{
	[Serialize] private Ship _ship;
	[Serialize(Optional = true)] public ColorChange? RoofBaseColorChange { get; private set; }
	[Serialize(Optional = true)] public TextureChange? RoofBaseTextureChange { get; private set; }
	[Serialize(Optional = true)] public ColorChange? RoofDecalColor1Change { get; private set; }
	[Serialize(Optional = true)] public ColorChange? RoofDecalColor2Change { get; private set; }
	/// <summary>
	/// The decals removed, applied before those added.
	/// </summary>
	[Serialize] public List<DecalInfo> DecalsToRemove { get; private set; } = new List<DecalInfo>();
	[Serialize] public List<DecalInfo> DecalsToAdd { get; private set; } = new List<DecalInfo>();

	public Ship Ship => _ship;

	public bool HasModifications =>
		RoofBaseColorChange != null || RoofBaseTextureChange != null || RoofDecalColor1Change != null
		|| RoofDecalColor2Change != null || DecalsToRemove.Count > 0 || DecalsToAdd.Count > 0;

	static PaintUpdateInfo()
	{
		ObjectPool<PaintUpdateInfo>.Allocator = () => new PaintUpdateInfo();
		ObjectPool<PaintUpdateInfo>.Initializer = (ref PaintUpdateInfo pui) => pui._refCount = 1;
	}

	/// <summary>
	/// Also used by the serializer, which fills the fields; a read update belongs to its reader.
	/// </summary>
	private PaintUpdateInfo()
	{
		_refCount = 1;
	}

	/// <summary>
	/// An empty update of <paramref name="ship"/>; the caller owns one reference.
	/// </summary>
	public static PaintUpdateInfo Alloc(Ship ship)
	{
		if (ship == null) throw new ArgumentNullException(nameof(ship));
		PaintUpdateInfo pui = ObjectPool<PaintUpdateInfo>.Alloc();
		pui._ship = ship;
		return pui;
	}

	public PaintUpdateInfo Clone()
	{
		PaintUpdateInfo clone = Alloc(_ship);
		clone.CopyFrom(this, false);
		return clone;
	}

	/// <summary>
	/// The update that undoes this one; the caller owns it.
	/// </summary>
	public PaintUpdateInfo Reverse()
	{
		PaintUpdateInfo reversed = Alloc(_ship);
		reversed.CopyFrom(this, true);
		return reversed;
	}

	void CopyFrom(PaintUpdateInfo source, bool reverse)
	{
		RoofBaseColorChange = reverse ? source.RoofBaseColorChange?.Reverse() : source.RoofBaseColorChange;
		RoofBaseTextureChange = reverse ? source.RoofBaseTextureChange?.Reverse() : source.RoofBaseTextureChange;
		RoofDecalColor1Change = reverse ? source.RoofDecalColor1Change?.Reverse() : source.RoofDecalColor1Change;
		RoofDecalColor2Change = reverse ? source.RoofDecalColor2Change?.Reverse() : source.RoofDecalColor2Change;
		DecalsToRemove.AddRange(reverse ? source.DecalsToAdd : source.DecalsToRemove);
		DecalsToAdd.AddRange(reverse ? source.DecalsToRemove : source.DecalsToAdd);
	}

	public void Clear()
	{
		RoofBaseColorChange = null;
		RoofBaseTextureChange = null;
		RoofDecalColor1Change = null;
		RoofDecalColor2Change = null;
		DecalsToRemove.Clear();
		DecalsToAdd.Clear();
	}

	/// <summary>
	/// Whether <paramref name="other"/> holds the same changes of the same ship (the confirmed copy
	/// of a local update).
	/// </summary>
	public bool MatchesUpdates(PaintUpdateInfo other)
	{
		if (other == null) throw new ArgumentNullException(nameof(other));
		return other._ship == _ship
			&& RoofBaseColorChange == other.RoofBaseColorChange
			&& RoofBaseTextureChange == other.RoofBaseTextureChange
			&& RoofDecalColor1Change == other.RoofDecalColor1Change
			&& RoofDecalColor2Change == other.RoofDecalColor2Change
			&& DecalsToRemove.SequenceEqual(other.DecalsToRemove)
			&& DecalsToAdd.SequenceEqual(other.DecalsToAdd);
	}

	#region Recording
	public void SetRoofBaseColor(Color color)
	{
		RoofBaseColorChange = MakeChange(RoofBaseColorChange, _ship.Metadata.RoofBaseColor, color);
	}

	public void SetRoofBaseTexture(Texture texture)
	{
		string from = RoofBaseTextureChange?.FromTexture ?? GetTextureName(_ship.Metadata.RoofBaseTexture);
		string to = GetTextureName(texture);
		RoofBaseTextureChange = from == to ? null : new TextureChange(from, to);
	}

	public void SetRoofDecalColor(DecalLayer layer, Color color)
	{
		switch (layer)
		{
			case DecalLayer.Decals1:
				RoofDecalColor1Change = MakeChange(RoofDecalColor1Change, _ship.Metadata.RoofDecalColor1, color);
				break;
			case DecalLayer.Decals2:
				RoofDecalColor2Change = MakeChange(RoofDecalColor2Change, _ship.Metadata.RoofDecalColor2, color);
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(layer));
		}
	}

	// A change keeps the colour the ship had before this update; setting it back drops it.
	static ColorChange? MakeChange(ColorChange? current, Color shipColor, Color color)
	{
		Color from = current?.FromColor ?? shipColor;
		return from == color ? null : new ColorChange(from, color);
	}

	static string GetTextureName(Texture texture) => texture?.CreateParams.FilePath.FilenameWithoutExtension ?? "";

	/// <summary>
	/// Sets the colours and texture of <paramref name="scheme"/>.
	/// </summary>
	public void LoadPaintScheme(PaintScheme scheme)
	{
		SetRoofBaseColor(scheme.RoofBaseColor);
		SetRoofBaseTexture(_ship.Rules.Roofs.GetRoofTexture(scheme.RoofBaseTexture));
		SetRoofDecalColor(DecalLayer.Decals1, scheme.RoofDecalColor1);
		SetRoofDecalColor(DecalLayer.Decals2, scheme.RoofDecalColor2);
	}

	/// <summary>
	/// Paints the ship as <paramref name="prototype"/>: its colours, texture and decals.
	/// </summary>
	public void CopyAestheticsFromShip(Ship prototype)
	{
		if (prototype == null) throw new ArgumentNullException(nameof(prototype));
		LoadPaintScheme(prototype.Metadata.GetPaintScheme());
		ClearAllDecals();
		foreach (DecalLayer layer in Layers)
		{
			foreach (Decal decal in prototype.GetDecalsLayer(layer))
				AddDecal(layer, decal);
		}
	}

	public void AddDecal(DecalLayer layer, Decal decal)
	{
		var info = new DecalInfo(layer, decal);
		if (!DecalsToRemove.Remove(info) && !DecalsToAdd.Contains(info))
			DecalsToAdd.Add(info);
	}

	/// <summary>
	/// Removes <paramref name="decal"/> from <paramref name="layer"/>; false when the layer (as
	/// this update leaves it) does not hold it. With <paramref name="addToHistory"/> the update is
	/// then kept for undo, and with <paramref name="performUpdate"/> it is sent to be applied.
	/// </summary>
	public bool TryRemoveDecal(DecalLayer layer, Decal decal, bool addToHistory = false, bool performUpdate = false)
	{
		var info = new DecalInfo(layer, decal);
		if (!DecalsToAdd.Remove(info))
		{
			if (!_ship.GetDecalsLayer(layer).HasExactDecal(decal) || DecalsToRemove.Contains(info))
				return false;
			DecalsToRemove.Add(info);
		}
		Commit(addToHistory, performUpdate);
		return true;
	}

	/// <summary>
	/// Removes the decal covering <paramref name="cell"/> of <paramref name="layer"/>, given in
	/// <paramref name="decal"/>; false when there is none.
	/// </summary>
	public bool TryRemoveDecal(DecalLayer layer, IntVector2 cell, out Decal decal, bool addToHistory = false, bool performUpdate = false)
	{
		foreach (DecalInfo added in DecalsToAdd)
		{
			if (added.Layer == layer && added.Decal.GetRect(_ship.Rules).Contains(cell))
			{
				decal = added.Decal;
				return TryRemoveDecal(layer, decal, addToHistory, performUpdate);
			}
		}
		if (_ship.GetDecalsLayer(layer)[cell] is Decal existing && !DecalsToRemove.Contains(new DecalInfo(layer, existing)))
		{
			decal = existing;
			return TryRemoveDecal(layer, decal, addToHistory, performUpdate);
		}
		decal = default;
		return false;
	}

	void Commit(bool addToHistory, bool performUpdate)
	{
		if (addToHistory)
			_ship.PaintHistory.RegisterUpdate(this);
		if (performUpdate)
			_ship.Game.NetManager.EnqueueInput(new MPUpdatePaintInput(this));
	}

	public void ClearDecals(DecalLayer layer)
	{
		DecalsToAdd.RemoveAll(d => d.Layer == layer);
		foreach (Decal decal in _ship.GetDecalsLayer(layer))
		{
			var info = new DecalInfo(layer, decal);
			if (!DecalsToRemove.Contains(info))
				DecalsToRemove.Add(info);
		}
	}

	public void ClearAllDecals()
	{
		foreach (DecalLayer layer in Layers)
			ClearDecals(layer);
	}

	/// <summary>
	/// Moves decal layer <paramref name="oldLayer"/> (its decals and colour) to the place of
	/// <paramref name="newLayer"/>; the layers between shift one place to make room.
	/// </summary>
	public void MoveLayer(int oldLayer, int newLayer)
	{
		if (oldLayer < 0 || oldLayer >= Layers.Length) throw new ArgumentOutOfRangeException(nameof(oldLayer));
		if (newLayer < 0 || newLayer >= Layers.Length) throw new ArgumentOutOfRangeException(nameof(newLayer));
		if (oldLayer == newLayer)
			return;

		var order = Layers.ToList();
		DecalLayer moved = order[oldLayer];
		order.RemoveAt(oldLayer);
		order.Insert(newLayer, moved);

		// Each place takes the content of the layer now put there.
		var decals = Layers.ToDictionary(l => l, l => _ship.GetDecalsLayer(l).ToList());
		var colors = Layers.ToDictionary(l => l, l => _ship.Metadata.RoofDecalColors[l]);
		ClearAllDecals();
		for (int i = 0; i < Layers.Length; i++)
		{
			DecalLayer place = Layers[i];
			foreach (Decal decal in decals[order[i]])
				AddDecal(place, decal);
			SetRoofDecalColor(place, colors[order[i]]);
		}
	}

	static readonly DecalLayer[] Layers = { DecalLayer.Decals1, DecalLayer.Decals2 };
	#endregion

	#region Applying
	/// <summary>
	/// Whether the ship still looks as the update expects: the colours and texture it changes are
	/// as they were, and the decals it removes are there.
	/// </summary>
	public bool CanApply()
	{
		ShipMetadata metadata = _ship.Metadata;
		if (RoofBaseColorChange is ColorChange baseColor && baseColor.FromColor != metadata.RoofBaseColor)
			return false;
		if (RoofBaseTextureChange is TextureChange texture && texture.FromTexture != GetTextureName(metadata.RoofBaseTexture))
			return false;
		if (RoofDecalColor1Change is ColorChange color1 && color1.FromColor != metadata.RoofDecalColor1)
			return false;
		if (RoofDecalColor2Change is ColorChange color2 && color2.FromColor != metadata.RoofDecalColor2)
			return false;
		foreach (DecalInfo info in DecalsToRemove)
		{
			if (!_ship.GetDecalsLayer(info.Layer).HasExactDecal(info.Decal))
				return false;
		}
		return true;
	}

	public void Apply()
	{
		ShipMetadata metadata = _ship.Metadata;
		if (RoofBaseColorChange is ColorChange baseColor)
			metadata.RoofBaseColor = baseColor.ToColor;
		if (RoofBaseTextureChange is TextureChange texture)
			metadata.RoofBaseTexture = _ship.Rules.Roofs.GetRoofTexture(texture.ToTexture);
		if (RoofDecalColor1Change is ColorChange color1)
			metadata.RoofDecalColor1 = color1.ToColor;
		if (RoofDecalColor2Change is ColorChange color2)
			metadata.RoofDecalColor2 = color2.ToColor;
		foreach (DecalInfo info in DecalsToRemove)
		{
			DecalsManager decals = _ship.GetDecalsLayer(info.Layer);
			if (decals.HasExactDecal(info.Decal))
				decals.RemoveDecal(info.Decal.Location);
		}
		// A decal added over others replaces them.
		foreach (DecalInfo info in DecalsToAdd)
			_ship.GetDecalsLayer(info.Layer).AddDecal(info.Decal, true);
	}
	#endregion

	#region Destruction
	protected override void Destroy()
	{
		Clear();
		_ship = null;
		ObjectPool<PaintUpdateInfo>.Recycle(this);
	}
	#endregion
}
