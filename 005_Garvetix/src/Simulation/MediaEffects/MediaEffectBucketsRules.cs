/*
 * Reads the media-effect bucket lists from rule data into one table that maps each bucket ID to a
 * number. It also gives the developer editor a drop-down for picking a bucket. The constructor
 * reads up to four optional lists, in the order lower, middle, surface and upper. Each group gets
 * its own number range, and every ID is appended to two parallel ordered views. The editor reads
 * those views from the game's current rules, and GetBucket looks a number up.
 */
using Garvetix.Data;
using Halfling.Developer.Editing;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Garvetix.Simulation.MediaEffects;

[DefaultEditor]
internal class MediaEffectBucketIDEditor : EditorBase<ID<MediaEffectBucketsRules>> {
	/// <summary>
	/// Finds the current value by its string name in the parallel name list, so the chosen index
	/// maps straight back to BucketsInOrder. If no name matches and the index stays negative, the
	/// value comes back unchanged.
	/// </summary>
	protected override ID<MediaEffectBucketsRules> OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo member, ID<MediaEffectBucketsRules> curValue, string curPath, EditorFlags flags) {
		var buckets = GameApp.Rules.EffectBuckets;
		var bucketNames = buckets.BucketNamesInOrder;
		int index = bucketNames.IndexOf(curValue.ToString());

		gui.DropList(bucketNames, ref index, EditorHelpers.ReadOnly(flags));

		if(index < 0) return curValue;
		else return buckets.BucketsInOrder[index];
	}
}

internal class MediaEffectBucketsRules {
	public ReadOnlyCollection<ID<MediaEffectBucketsRules>> BucketsInOrder { get; }
	public ReadOnlyCollection<string> BucketNamesInOrder { get; }

	/// <summary>
	/// Maps each bucket ID to its number. This is also the only duplicate check, so an ID may
	/// appear once in total across all four lists.
	/// </summary>
	private readonly Dictionary<ID<MediaEffectBucketsRules>, int> _buckets = new();

	[GenericConstructorAttribute]
	public MediaEffectBucketsRules(GenericSerialReader reader) {
		List<ID<MediaEffectBucketsRules>> allBuckets = [];
		// The read-only views wrap the lists being filled below, so they show every ID added
		// during construction.
		BucketsInOrder = allBuckets.AsReadOnly();
		List<string> allBucketNames = [];
		BucketNamesInOrder = allBucketNames.AsReadOnly();


		if(reader.HasValueAt("LowerBuckets")) {
			var lower = reader.ReadFromPath<List<ID<MediaEffectBucketsRules>>>("LowerBuckets");
			for(int i = 0; i < lower.Count; i++) {
				// Lower buckets count up from -1000: the first is -1000 and the 1000th is -1. A
				// 1001st would reach 0 and throw.
				int index = i - 1000;
				if(index > -1) throw new DeserializeException("Too many LowerBuckets buckets!");
				var bucketID = lower[i];
				if(!_buckets.TryAdd(bucketID, index)) throw new DeserializeException($"Effect bucket {bucketID} is already defined.");
				allBuckets.Add(bucketID);
				allBucketNames.Add(bucketID.ToString());
			}
		}
		if(reader.HasValueAt("MiddleBuckets")) {
			var mid = reader.ReadFromPath<List<ID<MediaEffectBucketsRules>>>("MiddleBuckets");
			for(int i = 0; i < mid.Count; i++) {
				// Middle buckets run from 100 to 1099, so at most 1000 fit. Surface and upper
				// below follow the same pattern from 2000 and 4000, so the third SurfaceBuckets
				// entry gets 2002.
				int index = i + 100;
				if(index > 1099) throw new DeserializeException("Too many MiddleBuckets buckets!");
				var bucketID = mid[i];
				if(!_buckets.TryAdd(bucketID, index)) throw new DeserializeException($"Effect bucket {bucketID} is already defined.");
				allBuckets.Add(bucketID);
				allBucketNames.Add(bucketID.ToString());
			}
		}
		if(reader.HasValueAt("SurfaceBuckets")) {
			var surface = reader.ReadFromPath<List<ID<MediaEffectBucketsRules>>>("SurfaceBuckets");
			for(int i = 0; i < surface.Count; i++) {
				int index = i + 2000;
				if(index > 2999) throw new DeserializeException("Too many SurfaceBuckets buckets!");
				var bucketID = surface[i];
				if(!_buckets.TryAdd(bucketID, index)) throw new DeserializeException($"Effect bucket {bucketID} is already defined.");
				allBuckets.Add(bucketID);
				allBucketNames.Add(bucketID.ToString());
			}
		}
		if(reader.HasValueAt("UpperBuckets")) {
			var upper = reader.ReadFromPath<List<ID<MediaEffectBucketsRules>>>("UpperBuckets");
			for(int i = 0; i < upper.Count; i++) {
				int index = i + 4000;
				if(index > 4999) throw new DeserializeException("Too many UpperBuckets buckets!");
				var bucketID = upper[i];
				if(!_buckets.TryAdd(bucketID, index)) throw new DeserializeException($"Effect bucket {bucketID} is already defined.");
				allBuckets.Add(bucketID);
				allBucketNames.Add(bucketID.ToString());
			}
		}

	}

	/// <summary>
	/// Throws rather than returning a default, so an ID that is in none of the lists fails at its
	/// first lookup.
	/// </summary>
	public int GetBucket(ID<MediaEffectBucketsRules> bucketID) {
		if(_buckets.TryGetValue(bucketID, out int index)) return index;
		else throw new InvalidOperationException($"Unknown effect bucket {bucketID}.");
	}
}
