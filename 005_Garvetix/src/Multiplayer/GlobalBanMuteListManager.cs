/*
 * Keeps process-wide sets of banned and muted player keys. The sets are filled from
 * newline-separated lists read from URLs or local files. Every lookup locks the set it reads, and
 * a banned player also counts as muted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Halfling;
using Halfling.Logging;

namespace Garvetix.Multiplayer;

static class GlobalBanMuteListManager {
	private static readonly HashSet<string> s_bannedPlayers = new HashSet<string>();
	private static readonly HashSet<string> s_mutedPlayers = new HashSet<string>();

	public static bool IsPlayerBanned(string uniquePlayerKey) {
		lock(s_bannedPlayers)
			return s_bannedPlayers.Contains(uniquePlayerKey);
	}

	public static bool IsPlayerMuted(string uniquePlayerKey) {
		lock(s_mutedPlayers) lock(s_bannedPlayers) {
			return s_mutedPlayers.Contains(uniquePlayerKey) || s_bannedPlayers.Contains(uniquePlayerKey);
		}
	}

	public static void DownloadBanMuteLists(string banListUrl, string muteListUrl) {
		Do(banListUrl, s_bannedPlayers);
		Do(muteListUrl, s_mutedPlayers);
	}

	/// <summary>
	/// Callers regain control at the first await, so DownloadBanMuteLists can return before either
	/// set is filled. Each trimmed line becomes one key and duplicates collapse in the set. Any
	/// failure is only logged.
	/// </summary>
	internal static async void Do(string url, HashSet<string> players) {
		try {
			var uri = new Uri(url);
			// A file URI whose file does not exist is skipped without any log entry.
			if(uri.IsFile && !File.Exists(uri.LocalPath))
				return;
			//Data can be so big we should stream it
			Stream stream = await Util.DownloadFileAsync(uri);
			using TextReader reader = new StreamReader(stream);

			// The set is locked for the whole read, so lookups wait until the list is complete.
			// Entries are only added, so a later download merges into what is already there.
			lock(players) {
				while(true) {
					string line = reader.ReadLine();
					if(line == null)
						break;
					players.Add(line.Trim());
				}
			}
		}
		catch(Exception ex) {
			Logger.Log(ex.ToString());
		}
	}
}
