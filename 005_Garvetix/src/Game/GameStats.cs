/*
 * Persisted player statistics: bounty and FTL jump counters, plus a play-time clock that keeps
 * running without being updated. Play time is stored as an anchor timestamp rather than an
 * accumulated total, and both serialization methods go through the same reflective read and write.
 * AddMetricsProperties flattens the three values into a string-keyed dictionary.
 */
using System;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Game
{
	[ReflectiveSerialization(Explicit = true)]
	public class GameStats
	{
		[Serialize(Optional = true)] public int NumBountiesCompleted { get; internal set; }
		[Serialize(Optional = true)] public int NumFtlJumps { get; internal set; }
		/// <summary>
		/// The getter returns the time since the anchor, and the setter moves the anchor back by
		/// the given amount. For example, reading 2 hours from a save and checking 30 minutes later
		/// gives 2.5 hours.
		/// </summary>
		[Serialize(Optional = true)] public TimeSpan TotalPlayTime
		{
			get
			{
				return DateTime.Now - p_totalPlayTimeCalculateDate;
			}
			private set
			{
				p_totalPlayTimeCalculateDate = DateTime.Now - value;
			}
		}

		/// <summary>
		/// Starts at construction time, so new stats begin at zero play time.
		/// </summary>
		private DateTime p_totalPlayTimeCalculateDate = DateTime.Now;

		public virtual void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException(nameof(writer));
			}
			writer.ReflectiveWrite(this);
		}

		public virtual void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException(nameof(reader));
			}
			reader.ReflectiveRead(this);
		}

		public void AddMetricsProperties(Dictionary<string, object> properties)
		{
			properties["num_bounties_completed"] = NumBountiesCompleted;
			properties["num_ftl_jumps"] = NumFtlJumps;
			// TotalMinutes is a double, so partial minutes are kept, for example 90.5 for 1 hour
			// 30 minutes 30 seconds.
			properties["total_play_minutes"] = TotalPlayTime.TotalMinutes;
		}
	}
}
