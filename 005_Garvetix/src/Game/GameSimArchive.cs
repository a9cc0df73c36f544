/*
 * Keeps in-memory snapshots of simulations, one per map node. SaveSim serializes a SimRoot into an
 * OBNode tree, gzips it and stores the bytes under the node. LoadSim reverses this with Game and
 * the node registered on the serial state, and can drop the entry afterwards. WriteTo and ReadFrom
 * persist or replace the whole dictionary through the generic serializer, so archived sims travel
 * with the save as compressed bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Garvetix.Data;
using Garvetix.GalaxyMap;
using Garvetix.Simulation;
using Halfling.ObjectBits;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectBits;

namespace Garvetix.Game
{
	class GameSimArchive
	{
		public GameSimArchive(GameRoot game)
		{
			if (game is null)
			{
				throw new ArgumentNullException(nameof(game));
			}
			Game = game;
		}

		public GameRoot Game { get; }

		/// <summary>
		/// The one piece of shared state: one compressed byte array per node, filled by SaveSim or
		/// ReadFrom and read by LoadSim and ContainsSim.
		/// </summary>
		private readonly Dictionary<MapNode, byte[]> _archive = new Dictionary<MapNode, byte[]>();

		public void SaveSim(MapNode node, SimRoot sim)
		{
			if (node is null)
			{
				throw new ArgumentNullException(nameof(node));
			}
			if (sim is null)
			{
				throw new ArgumentNullException(nameof(sim));
			}
			using (var stream = new MemoryStream())
			{
				// no header because doesn't need to be backwards compatible. can even be any internal representation we want, probably.
				byte[] archivedSim;
				// The GZipStream must be disposed before stream.ToArray is called, so that its
				// final compressed block is flushed into the MemoryStream. ToArray still works
				// after the MemoryStream has been closed.
				using (var compressionStream = new GZipStream(stream, CompressionMode.Compress))
				{
					var obn = new OBNode();
					Halfling.App.ObjectsBitsSerializer.Write(obn, sim);
					obn.WriteTo(compressionStream);
				}
				archivedSim = stream.ToArray();
				// Dictionary.Add throws ArgumentException if this node already has a snapshot, so
				// a node must be loaded with deleteSaved set, or be absent, before it is saved
				// again.
				_archive.Add(node, archivedSim);
			}
		}

		public SimRoot LoadSim(MapNode node, bool deleteSaved)
		{
			if (node is null)
			{
				throw new ArgumentNullException(nameof(node));
			}
			// The indexer throws KeyNotFoundException for a node with no snapshot, so callers can
			// check ContainsSim first.
			var archivedSim = _archive[node];
			if (deleteSaved)
			{
				// The entry is removed before decoding starts, so any later LoadSim for this node
				// throws until the node is saved again.
				_archive.Remove(node);
			}
			using (var stream = new MemoryStream(archivedSim))
			using (var compressionStream = new GZipStream(stream, CompressionMode.Decompress))
			{
				var obn = new OBNode(compressionStream);
				using (var state = SerialState.BeginOperation())
				{
					// The game and the node are set on the serial operation, which makes them
					// available while the SimRoot graph is being read.
					state.SetCustomObject(Game);
					state.SetCustomObject(node);
					return Halfling.App.ObjectsBitsSerializer.Read<SimRoot>(obn);
				}
			}
		}

		public bool ContainsSim(MapNode node)
		{
			if (node is null)
			{
				throw new ArgumentNullException(nameof(node));
			}
			return _archive.ContainsKey(node);
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}
			// Existing entries are cleared first, so after this call the archive holds exactly
			// what was read.
			_archive.Clear();
			foreach (var (node, data) in reader.Read<Dictionary<MapNode, byte[]>>())
			{
				_archive.Add(node, data);
			}
		}

		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}
			writer.Write(_archive);
		}
	}
}
