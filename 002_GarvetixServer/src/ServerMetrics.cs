/*
 * Sends exception reports to a fixed HTTP endpoint, but only when the process was started with
 * --metrics and a name. OnException builds a plain-text report with the error type, that name and
 * the server version. It posts the report synchronously as the multipart form field message, and
 * every outcome is written to standard error rather than thrown.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

using Halfling.Collections;

namespace Garvetix.Server
{
	internal static class ServerMetrics
	{
		private const String ERROR_REPORT_URL = "https://errors.example/error_report.php";

		public static String MetricsName { get; } = GetMetricsName();

		private static String GetMetricsName ()
		{
			var args = Environment.GetCommandLineArgs();
			int nameIndex = args.IndexOf("--metrics");
			if (nameIndex >= 0)
			{
				return args [nameIndex + 1];
			}
			else
			{
				return null;
			}
		}

		public static Boolean Enabled
		{
			get { return MetricsName != null; }
		}

		public static void OnException (Exception e)
		{
			if (e == null)
				throw new ArgumentNullException ("e");

			SendErrorReport ("SERVER EXCEPTION", e.ToString ());
		}

		private static void SendErrorReport (String errorType, String msg)
		{
			if (!Enabled)
				return;

			StringBuilder contents = new StringBuilder ("ERROR TYPE: " + errorType);
			contents.AppendLine ();
			contents.AppendLine ("Server: " + MetricsName);
			contents.AppendLine ("Version: " + ServerApp.ServerVersion);
			contents.AppendLine ();
			contents.AppendLine ();
			contents.AppendLine (msg);
			try
			{
				using (HttpClient client = new HttpClient ())
				{
					using (MultipartFormDataContent data = new MultipartFormDataContent ())
					{
						data.Add (new StringContent (contents.ToString ()), "message");

						// Result blocks the calling thread, here the unhandled-exception handler,
						// until the server answers or the request fails.
						var response = client.PostAsync (ERROR_REPORT_URL, data).Result;
						if (response.IsSuccessStatusCode)
						{
							String s = response.Content.ReadAsStringAsync().Result;
							Console.Error.WriteLine (s);
						}
						else
						{
							Console.Error.WriteLine ("Error reporting error: " + response.StatusCode.ToString ());
						}
					}
				}
			}
			catch (Exception e)
			{
				// Failures of the report itself are caught so that reporting one exception cannot
				// raise another.
				Console.Error.WriteLine (e.ToString ());
			}
		}
	}
}
