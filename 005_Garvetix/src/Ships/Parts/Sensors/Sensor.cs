/*
 * Registers itself with the ship's sensor manager while operational and leaves it when
 * non-operational. If its sight radius is buffable, a change to a buff of that type on the part
 * clears the manager's cached sight radius.
 */
using Garvetix.Ships.Buffs;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Sensors;

internal class Sensor : OperationalPartComponent
{
	public SensorRules Rules { get; }
	
	public Sensor(SensorRules rules)
		: base(rules)
	{
		Rules = rules;
	}
	
	protected override void OnAddedToPart2(Part part)
	{
		// Buff events are subscribed only when the sight radius is buffable, since otherwise no
		// buff can change it.
		if (Rules.SightRadius.IsBuffable)
		{
			part.BuffAdded += OnBuffsChanged;
			part.BuffUpdated += OnBuffsChanged;
			part.BuffRemoved += OnBuffsChanged;
		}
	}
	
	protected override void OnRemovedFromPart2(Part part)
	{
		if (Rules.SightRadius.IsBuffable)
		{
			part.BuffAdded -= OnBuffsChanged;
			part.BuffUpdated -= OnBuffsChanged;
			part.BuffRemoved -= OnBuffsChanged;
		}
	}
	
	private void OnBuffsChanged(BuffType buffType, float buffValue)
	{
		// Non-operational sensors are not registered, so their buff changes cannot affect the
		// cached radius and are skipped.
		if (buffType == Rules.SightRadius.BuffType && IsOperational)
		{
			Ship.Sensors.ClearSightRadiusCache();
		}
	}
	
	protected override void OnOperational()
	{
		((ISensorManagerMembers)Ship.Sensors).AddSensor(this);
	}
	
	protected override void OnNonOperational()
	{
		((ISensorManagerMembers)Ship.Sensors).RemoveSensor(this);
	}
	
	/// <summary>
	/// The manager implements these members explicitly, so adding or removing a sensor needs a cast
	/// to this interface.
	/// </summary>
	public interface ISensorManagerMembers
	{
		void AddSensor(Sensor s);
		
		void RemoveSensor(Sensor s);
	}
}
