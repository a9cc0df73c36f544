using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Halfling.Logging;

namespace Garvetix;

/// <summary>
/// The game's metrics: events of play (a new game, a new version seen) and errors, sent only
/// while the player allows it (<see cref="Settings.EnableMetrics"/>) and never from a developer
/// build. An event is its name and properties, posted as a form to "metrics.php" at
/// <see cref="Settings.ServicesUrl"/>; a post that fails is only logged. Errors go on to
/// <see cref="ErrorReporter"/>, which decides for itself whether to send a report.
/// </summary>
internal static class Metrics
{
	/// <summary>
	/// Files sent with the next crash report (<see cref="ErrorReporter.AttachFilesOnCrash"/>).
	/// </summary>
	public static List<(byte[] FileContent, string AttachedFilename)> AttachFilesOnCrash => ErrorReporter.AttachFilesOnCrash;

	/// <summary>
	/// Sends the exception's event and hands it to <see cref="ErrorReporter"/>. The returned task
	/// ends once the event is posted (or not sent), for a crash to wait on before the process ends.
	/// </summary>
	public static Task OnException(Exception e)
	{
		if (e == null)
			throw new ArgumentNullException(nameof(e));

		var sent = Send("exception", ("type", e.GetType().FullName!));
		ErrorReporter.OnException(e);
		return sent;
	}

	public static void OnLoadShipError(string shipName, Exception e)
	{
		if (e == null)
			throw new ArgumentNullException(nameof(e));

		Send("load_ship_error", ("type", e.GetType().FullName!));
		ErrorReporter.OnLoadShipError(shipName, e);
	}

	/// <summary>
	/// A multiplayer game went out of sync; <paramref name="selfRequestedResync"/> when this
	/// player asked for the resync.
	/// </summary>
	public static void OnOutOfSync(bool isHost, bool selfRequestedResync)
	{
		Send("out_of_sync", ("is_host", isHost), ("self_requested", selfRequestedResync));
	}

	public static void OnNewGameStarted(string modeName, bool isMultiplayer)
	{
		Send("new_game", ("mode", modeName), ("multiplayer", isMultiplayer));
	}

	public static void OnNewVersionDetected(string version)
	{
		Send("new_version", ("version", version));
	}

	/// <summary>
	/// The player's answer to the new version: <paramref name="install"/> when the download was
	/// chosen.
	/// </summary>
	public static void OnNewVersionDialogResponse(string version, bool install)
	{
		Send("new_version_response", ("version", version), ("install", install));
	}

	private static async Task Send(string eventName, params (string Name, object Value)[] properties)
	{
		if (!Settings.EnableMetrics || GameApp.IsDeveloperMode)
			return;

		var fields = new List<KeyValuePair<string, string>> { new("event", eventName) };
		fields.AddRange(properties.Select(p => new KeyValuePair<string, string>(p.Name, Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "")));
		try
		{
			using var content = new FormUrlEncodedContent(fields);
			using var client = new HttpClient();
			using var response = await client.PostAsync(Settings.ServicesUrl + "metrics.php", content);
			if (!response.IsSuccessStatusCode)
				Logger.Log($"Metrics ({eventName}) not sent: {response.StatusCode}");
		}
		catch (Exception e)
		{
			Logger.Log($"Metrics ({eventName}) not sent: {e.Message}");
		}
	}
}
