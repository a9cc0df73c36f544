using System;
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Particles.Renderers;
using Halfling.Random;
using Halfling.Timing;

namespace Halfling.Particles;

/// <summary>
/// Runs the particles of one <see cref="ParticleSystemDef"/>: emits them (running the
/// initializers on each new batch), ages them, runs the updaters on all of them every step,
/// removes the ones whose lifetime is over, and keeps the renderers' geometry in step.
/// </summary>
public class ParticleSystem : IParticleEmitterTarget, IDisposable
{
    private readonly GraphicsManager _gfx;
    private readonly ParticleSystemState _state = new ParticleSystemState();
    private ParticleSystemDef _def = null!;
    private object[] _geometries = Array.Empty<object>();
    private bool _geometryDirty;
    private bool _boundsValid;
    private Rect? _bounds;
    private float _pendingEmission;

    public ParticleSystem(GraphicsManager gfx, ParticleSystemDef def)
    {
        _gfx = gfx;
        Def = def;
    }

    /// <summary>
    /// Setting a new def keeps the particles and makes new geometry for its renderers.
    /// </summary>
    public ParticleSystemDef Def
    {
        get => _def;
        set
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            DisposeGeometries();
            _def = value;
            _geometries = new object[value.Renderers.Count];
            for (int i = 0; i < _geometries.Length; i++)
            {
                _geometries[i] = value.Renderers[i].CreateGeometry(_gfx, _state.Capacity);
                if (_state.ParticleCount > 0)
                    value.Renderers[i].AllocateGeometry(_geometries[i], _state.ParticleCount);
            }
            _geometryDirty = true;
            InvalidateBounds();
        }
    }

    public ParticleSystemState State => _state;

    public int ParticleCount => _state.ParticleCount;

    /// <summary>
    /// Whether <see cref="Update"/> emits particles at the def's <see cref="ParticleSystemDef.EmitRate"/>.
    /// </summary>
    public bool EnableEmission { get; set; } = true;

    /// <summary>
    /// Scales the number of particles emitted (1 by default).
    /// </summary>
    public float EmissionScale { get; set; } = 1f;

    /// <summary>
    /// The random source handed to the updaters; <see cref="App.Rand"/> while null.
    /// </summary>
    public Rand? Rand { get; set; }

    /// <summary>
    /// Raised when the area the particles cover may have changed.
    /// </summary>
    public event EventHandler<EventArgs>? BoundingRectInvalidated;

    public void EmitOneShot(int count, Time dt, List<IParticleDataUpdater>? preInitializers = null, List<IParticleDataUpdater>? postInitializers = null, bool useEmissionScale = true)
    {
        if (useEmissionScale)
            count = ParticleEmitter.Scale(count, EmissionScale);
        Emit(count, (float)dt, preInitializers, postInitializers);
    }

    /// <summary>
    /// Advances the particles by dt: ages them, runs the updaters, removes the expired ones and
    /// emits the new ones due. With deallocUnusedData the memory is given back once no particle
    /// is left.
    /// </summary>
    public unsafe void Update(Time dt, bool deallocUnusedData = false)
    {
        float seconds = (float)dt;
        int count = _state.ParticleCount;
        if (count > 0)
        {
            float* age = (float*)_state.GetParticleData(ParticleSystemState.AgeID, ParticleDataType.Float);
            float* lifetime = (float*)_state.GetParticleData(ParticleSystemState.LifetimeID, ParticleDataType.Float);
            float* life = (float*)_state.GetParticleData(ParticleSystemState.LifeID, ParticleDataType.Float);
            for (int i = 0; i < count; i++)
            {
                age[i] += seconds;
                life[i] = lifetime[i] > 0f ? Math.Min(age[i] / lifetime[i], 1f) : 1f;
            }

            RunUpdaters(_def.Updaters, 0, count, seconds);
            RemoveExpired();
        }

        if (EnableEmission && _def.EmitRate > 0f)
        {
            // Fractions carry over, so a rate below one particle per step still emits.
            _pendingEmission += _def.EmitRate * seconds * EmissionScale;
            int emit = (int)_pendingEmission;
            _pendingEmission -= emit;
            Emit(emit, seconds, null, null);
        }

        if (deallocUnusedData)
            _state.DeallocUnusedData();

        if (count > 0 || _state.ParticleCount > 0)
        {
            _geometryDirty = true;
            InvalidateBounds();
        }
    }

    /// <summary>
    /// Removes every particle.
    /// </summary>
    public void Clear()
    {
        int count = _state.ParticleCount;
        if (count == 0)
            return;
        for (int i = 0; i < _geometries.Length; i++)
            _def.Renderers[i].DeleteGeometry(_geometries[i], 0, count, ParticleDeleteMode.Clear);
        _state.Clear();
        _geometryDirty = true;
        InvalidateBounds();
    }

    /// <summary>
    /// Brings the renderers' geometry up to the current particle data.
    /// </summary>
    public void RefreshGeometry()
    {
        for (int i = 0; i < _geometries.Length; i++)
        {
            IParticleRenderer renderer = _def.Renderers[i];
            renderer.PreUpdateGeometry(_gfx, _state, _geometries[i]);
            renderer.UpdateGeometry(_gfx, _state, _geometries[i], 0, _state.ParticleCount);
        }
        _geometryDirty = false;
    }

    /// <summary>
    /// Draws the particles with every renderer, refreshing the geometry first if the particles
    /// changed since.
    /// </summary>
    public void Draw()
    {
        if (_state.ParticleCount == 0)
            return;
        if (_geometryDirty)
            RefreshGeometry();
        for (int i = 0; i < _geometries.Length; i++)
            _def.Renderers[i].DrawGeometry(_gfx, _state, _geometries[i], _state.ParticleCount);
    }

    /// <summary>
    /// The area the particles cover, by the renderers' reckoning, or null when there are no
    /// particles (or no renderers).
    /// </summary>
    public Rect? GetBoundingRect()
    {
        if (_boundsValid)
            return _bounds;

        _bounds = null;
        int count = _state.ParticleCount;
        if (count > 0)
        {
            foreach (IParticleRenderer renderer in _def.Renderers)
            {
                Rect r = renderer.CalculateBoundingRect(_state, 0, count);
                _bounds = _bounds is Rect b
                    ? Rect.FromEdges(Math.Min(b.Left, r.Left), Math.Min(b.Top, r.Top), Math.Max(b.Right, r.Right), Math.Max(b.Bottom, r.Bottom))
                    : r;
            }
        }
        _boundsValid = true;
        return _bounds;
    }

    public void Dispose()
    {
        DisposeGeometries();
        _geometries = Array.Empty<object>();
    }

    private unsafe void Emit(int count, float seconds, List<IParticleDataUpdater>? preInitializers, List<IParticleDataUpdater>? postInitializers)
    {
        if (count <= 0)
            return;

        int start = _state.Add(count);
        // New streams come zero-filled, so only the lifetime needs a value before the
        // initializers (which may overwrite it) run.
        float* lifetime = (float*)_state.GetParticleData(ParticleSystemState.LifetimeID, ParticleDataType.Float) + start;
        _state.GetParticleData(ParticleSystemState.AgeID, ParticleDataType.Float);
        _state.GetParticleData(ParticleSystemState.LifeID, ParticleDataType.Float);
        for (int i = 0; i < count; i++)
            lifetime[i] = _def.Lifetime;

        if (preInitializers != null)
            RunUpdaters(preInitializers, start, count, seconds);
        RunUpdaters(_def.Initializers, start, count, seconds);
        if (postInitializers != null)
            RunUpdaters(postInitializers, start, count, seconds);

        for (int i = 0; i < _geometries.Length; i++)
            _def.Renderers[i].AllocateGeometry(_geometries[i], _state.ParticleCount);
        _geometryDirty = true;
        InvalidateBounds();
    }

    private void RunUpdaters(List<IParticleDataUpdater> updaters, int start, int count, float seconds)
    {
        var dt = new ParticleDeltaTime(seconds);
        Rand rand = Rand ?? App.Rand;
        foreach (IParticleDataUpdater updater in updaters)
            updater.Update(_state, dt, start, count, rand);
    }

    /// <summary>
    /// Removes the particles whose age reached their lifetime. Runs of them are removed from the
    /// last to the first, so the indices told to the renderers stay valid.
    /// </summary>
    private unsafe void RemoveExpired()
    {
        float* age = (float*)_state.GetParticleData(ParticleSystemState.AgeID, ParticleDataType.Float);
        float* lifetime = (float*)_state.GetParticleData(ParticleSystemState.LifetimeID, ParticleDataType.Float);
        int i = _state.ParticleCount - 1;
        while (i >= 0)
        {
            if (age[i] < lifetime[i])
            {
                i--;
                continue;
            }
            int end = i;
            while (i >= 0 && age[i] >= lifetime[i])
                i--;
            int start = i + 1, count = end - start + 1;
            for (int g = 0; g < _geometries.Length; g++)
                _def.Renderers[g].DeleteGeometry(_geometries[g], start, count, ParticleDeleteMode.Shift);
            _state.Remove(start, count);
        }
    }

    private void InvalidateBounds()
    {
        _boundsValid = false;
        BoundingRectInvalidated?.Invoke(this, EventArgs.Empty);
    }

    private void DisposeGeometries()
    {
        foreach (object geometry in _geometries)
            (geometry as IDisposable)?.Dispose();
    }
}
