/*
 * Tracks running resumable hit effects so that a save can record them and a load can restart them.
 * Each running effect registers a handle that holds its rules and a snapshot closure, and
 * disposing the handle removes it. WriteTo calls every registered closure at save time and writes
 * pairs of rules ID and data. ReadFrom looks up each ID in the game rules and queues the resume on
 * the sim.
 */
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.HitEffects
{
	class SimResumableEffectsManager : SimComponent
	{
		private readonly List<IEffectSaveHandle> _effectSaveHandles = new();
		
		public SimResumableEffectsManager(SimRoot sim) : base(sim)
		{
			sim.Components.Add(this);
		}
		
		/// <summary>
		/// The caller owns the returned handle and must dispose it when the effect ends; until
		/// then, WriteTo keeps snapshotting it.
		/// </summary>
		public EffectSaveHandle RegisterResumableEffect(IResumableHitEffectRules rules, Func<EffectResumeData> getResumeData)
		{
			EffectSaveHandle handle = new EffectSaveHandle(this, new EffectSerializationDataAccessor(rules, getResumeData));
			_effectSaveHandles.Add(handle);
			return handle;
		}

		public void WriteTo(GenericSerialWriter writer)
		{
			// Snapshots are taken only at this point, so each one reflects the effect's state at
			// the moment of saving.
			var data = _effectSaveHandles.Select(h => h.GetSerializationData()).ToArray();
			writer.WriteToPath("ResumableEffects", data);
		}
		
		public void ReadFrom(GenericSerialReader reader)
		{
			var data = reader.ReadFromPath<EffectSerializationData[]>("ResumableEffects");
			foreach (var serializedData in data)
			{
				ResumeEffect(serializedData);
			}
		}
		
		private void ResumeEffect(EffectSerializationData data)
		{
			// if we can't find a HitEffect, odds are that it was removed from the current build of the game - just skip it. 
			if (!GameApp.Rules.TryGetHitEffectRules(data.RulesID, out var result))
			{
				Halfling.Logging.Logger.Log($"Missing entry for ID: ignoring serialised resumable hit effect data of type {data.Data.GetType()}");
				if (System.Diagnostics.Debugger.IsAttached)
					System.Diagnostics.Debugger.Break();
				return;
			}
			
			// An ID that is found but whose rules are not resumable throws, unlike a missing ID,
			// which is only logged and skipped.
			if (result is not IResumableHitEffectRules resumable)
			{
				throw new InvalidOperationException($"Hit effect type {result.GetType()} does not implement {nameof(IResumableHitEffectRules)}");
			}
			
			// Each resume is queued through EnqueueDeterministic, keyed by the source ship's
			// UniqueID, instead of running inside ReadFrom.
			Sim.EnqueueDeterministic(data.Data.EffectParams.SourceShip.UniqueID, () =>
			{
				resumable.ResumeEffect(data.Data);
			});
		}
		
		private readonly record struct EffectSerializationData(int RulesID, EffectResumeData Data);

		private interface IEffectSaveHandle
		{
			EffectSerializationData GetSerializationData();
		}

		public struct EffectSerializationDataAccessor
		{
			public readonly IResumableHitEffectRules Rules;
			public readonly Func<EffectResumeData> GetResumeData;

			public EffectSerializationDataAccessor(IResumableHitEffectRules rules, Func<EffectResumeData> getResumeData)
			{
				Rules = rules;
				GetResumeData = getResumeData;
			}
		}

		public class EffectSaveHandle : IEffectSaveHandle, IDisposable
		{
			private readonly SimResumableEffectsManager _resumableEffectsManager;
			private readonly EffectSerializationDataAccessor _dataAccessor;

			public EffectSaveHandle(SimResumableEffectsManager resumableEffectsManager, EffectSerializationDataAccessor dataAccessor)
			{
				_resumableEffectsManager = resumableEffectsManager;
				_dataAccessor = dataAccessor;
			}

			EffectSerializationData IEffectSaveHandle.GetSerializationData()
			{
				return new EffectSerializationData(_dataAccessor.Rules.ID, _dataAccessor.GetResumeData());
			}

			/// <summary>
			/// This removes only this handle. A repeated Dispose finds nothing to remove.
			/// </summary>
			public void Dispose()
			{
				_resumableEffectsManager._effectSaveHandles.Remove(this);
			}
		}
	}
}
