using System.Collections;
using Garvetix.Game.Multiplayer;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Sensors;

internal class SensorManager : ShipComponent, Sensor.ISensorManagerMembers, IReadOnlyCollection<Sensor>
{
	private readonly HashSet<Sensor> _sensors = new HashSet<Sensor>();
	private float? _sightRadius;
	private float? _radarRadius;
	private float? _commsRadius;
	
	public int Count => _sensors.Count;
	public float SightRadius
	{
		get
		{
			// The radius is computed lazily and cached; any sensor, part or buff change must call
			// ClearSightRadiusCache or the value goes stale.
			if (_sightRadius == null)
			{
				// Sight never falls below the ship's bounding radius plus the base radius; sensors
				// can only raise it. Example: bounding 10, base 50, sensors 40 and 80 gives 80.
				float sightRadius = Ship.Parts.BoundingRadius + Ship.Rules.BaseSightRadius;
				foreach (Sensor sensor in _sensors)
				{
					sightRadius = sightRadius.Max(sensor.Rules.SightRadius.GetValue(sensor.Part));
				}
				_sightRadius = sightRadius;
			}
			return _sightRadius.Value;
		}
	}
	public Circle WorldSightCircle
	{
		get
		{
			Vector2 worldCenter = Ship.WorldCenter;
			return new Circle(in worldCenter, SightRadius);
		}
	}
	
	/// <summary>
	/// Never below the sight radius; a sensor with its own radar radius can raise it. Nebulas the
	/// ship is in shrink it by their radar range factor, which is why they clear the caches.
	/// </summary>
	public float RadarRadius
	{
		get
		{
			if (_radarRadius == null)
			{
				float radarRadius = SightRadius;
				foreach (Sensor sensor in _sensors)
				{
					if (sensor.Rules.RadarRadius != null)
						radarRadius = Mathx.Max(radarRadius, sensor.Rules.RadarRadius.Value.GetValue(sensor.Part));
				}
				_radarRadius = radarRadius * Ship.Nebulas.RadarRangeFactor;
			}
			return _radarRadius.Value;
		}
	}

	/// <summary>
	/// Never below the radar radius; a sensor with its own comms radius can raise it.
	/// </summary>
	public float CommsRadius
	{
		get
		{
			if (_commsRadius == null)
			{
				float commsRadius = RadarRadius;
				foreach (Sensor sensor in _sensors)
				{
					if (sensor.Rules.CommsRadius != null)
						commsRadius = Mathx.Max(commsRadius, sensor.Rules.CommsRadius.Value.GetValue(sensor.Part));
				}
				_commsRadius = commsRadius;
			}
			return _commsRadius.Value;
		}
	}

	/// <summary>
	/// The "Det" circles are centred on the physics body rather than the drawn ship, so every peer
	/// computes the same ones for the simulation.
	/// </summary>
	public Circle DetWorldSightCircle
	{
		get
		{
			Vector2 worldCenter = Ship.Physics.WorldCenter;
			return new Circle(in worldCenter, SightRadius);
		}
	}
	public Circle DetWorldRadarCircle
	{
		get
		{
			Vector2 worldCenter = Ship.Physics.WorldCenter;
			return new Circle(in worldCenter, RadarRadius);
		}
	}
	public Circle DetWorldCommsCircle
	{
		get
		{
			Vector2 worldCenter = Ship.Physics.WorldCenter;
			return new Circle(in worldCenter, CommsRadius);
		}
	}
	
	public SensorManager(Ship ship)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		ship.Parts.PartsChanged += OnPartChanged;
	}
	
	/// <summary>
	/// Both the sensor count and the derived radius feed the hash, so all peers must agree on the
	/// same sensor set.
	/// </summary>
	public void GetIntegrityHash(IntegrityHash iHash)
	{
		_sensors.Count.GetIntegrityHash(iHash);
		SightRadius.GetIntegrityHash(iHash);
	}
	
	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}
	
	public IEnumerator<Sensor> GetEnumerator()
	{
		foreach (Sensor sensor in _sensors)
		{
			yield return sensor;
		}
	}
	
	void Sensor.ISensorManagerMembers.AddSensor(Sensor s)
	{
		if (s == null)
		{
			throw new ArgumentNullException("s");
		}
		_sensors.Add(s);
		ClearCaches();
	}
	
	void Sensor.ISensorManagerMembers.RemoveSensor(Sensor s)
	{
		if (s == null)
		{
			throw new ArgumentNullException("s");
		}
		_sensors.Remove(s);
		ClearCaches();
	}
	
	/// <summary>
	/// Team sight circles are invalidated too, since they are built from each ship's radius; Sim
	/// may be null before the ship joins a simulation.
	/// </summary>
	public void ClearSightRadiusCache()
	{
		Sim?.Ships.InvalidateTeamSightCircles(Ship.Metadata.Team);
		_sightRadius = null;
	}
	
	/// <summary>
	/// Clears every cached radius, for changes (nebulas entered or left) that touch more than
	/// sight.
	/// </summary>
	public void ClearCaches()
	{
		ClearSightRadiusCache();
		_radarRadius = null;
		_commsRadius = null;
	}
	
	private void OnPartChanged(object sender, EventArgs e)
	{
		ClearCaches();
	}
}
