/*
 * Starts the lobby server process and gives an operator a line-based command console for it. Main
 * prints the banner, then either prints help, runs as a client attaching to another instance over
 * loopback TCP, or creates a CosmoServer and blocks on _exitter until a shutdown command completes
 * it. Commands from standard input and from an attached process both go through HandleCommand,
 * each on its own thread, and share _server and _exitter. While an attacher is connected,
 * Console.Out is redirected to its socket.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using Halfling.Collections;
using Halfling.Network;

namespace Garvetix.Server
{
	public static class ServerApp
	{
		/// <summary>
		/// The server version.
		/// </summary>
		public const string ServerVersion = "0.4.1";

		public static readonly string[] CompatibleServerVersions = new string[] { "0.4.1" };

		/// <summary>
		/// Gets the copyright message.
		/// </summary>
		/// <value>The copyright.</value>
		public static readonly String Copyright = "Copyright (C) 2011-" + BuildInfo.BuildDate.Year.ToString() + " Synetec Realities (TM) LLC. All Rights Reserved.";

		public const Int32 AppID = 70435250;

		private static CosmoServer _server;

		/// <summary>
		/// Completed only by the shutdown command. Main blocks on its Task, and the input loops
		/// stop once it is completed, so it is the one shutdown signal shared across threads.
		/// </summary>
		private static readonly TaskCompletionSource<Object> _exitter = new TaskCompletionSource<Object> ();

		private static void Main (String [] args)
		{
			// Registered first so that exceptions during startup also reach ServerMetrics.
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

			// print banner and current version
			ServerLog.Log ("Garvetix Lobby Server");
			ServerLog.Log ("Version " + ServerVersion);
			ServerLog.Log (Copyright);
			WriteDivider ();

			// The checks run in this order, so --help wins over --attach, and --attach wins over
			// --attachable. The first two return before any CosmoServer is created.
			if (args.Contains ("--help"))
			{
				Help ();
				return;
			}
			else if (args.Contains ("--attach"))
			{
				AttachToServer ();
				return;
			}
			else if (args.Contains ("--attachable"))
			{
				// Not awaited: the async method runs until it awaits the first connection and then
				// returns, so Main goes on to create the server while the listener waits.
				ListenForAttachers ();
			}

			// Assigning the field here lets HandleCommand on other threads reach the server. The
			// using block disposes it only after _exitter completes.
			using (_server = new CosmoServer ())
			{
				// if we don't have the nostdin argument, read console input
				if (!args.Contains ("--nostdin"))
				{
					PrintCommands (false);
					HandleConsoleInput ();
				}

				// wait until a command to shut down is given
				_exitter.Task.Wait ();
			}

			Console.WriteLine ("Goodbye!");
		}

		private static void Help ()
		{
			Console.WriteLine ("Optional command-line parameters:");
			Console.WriteLine ("--port XXXXX\n\tThe UDP port on which the server will listen for game clients to connect. (Default is " + ServerConfig.DefaultPort + ".)");
			Console.WriteLine ("--log-connections\n\tWrites connect/disconnect logs to the console.");
			Console.WriteLine ("--log-packets\n\tWrites information about every forwarded packet to the console. This will greatly slow down the server.");
			Console.WriteLine ("--maxplayers XXX\n\tThe maximum number of players that can be connected to the server at the same time. (Default is " + ServerConfig.DefaultMaxPlayers + ".)");
			Console.WriteLine ("--password XXXXX\n\tThe password that must be used to join the server.");
			Console.WriteLine ("--banlist path/to/banlist/file\n\tThe file that contains a list of I.P. addresses and machine IDs to ban. This file will be reloaded automatically every 10 minutes.");
			Console.WriteLine ("--attachable\n\tThe server can be attached to using the --attach argument.");
			Console.WriteLine ("--attach\n\tAttaches to a running server on localhost that was started with the --attachable argument.");
			Console.WriteLine ("--attachport XXXXX\n\tThe TCP port to use when attaching to a running server. (Default is " + ServerConfig.DefaultAttachPort + ".)");
			Console.WriteLine ("--nostdin\n\tDoes not read from standard input on the command line. This can save CPU when running as a daemon process.");
		}

		private static void PrintCommands (Boolean isAttached)
		{
			WriteDivider ();
			Console.WriteLine ("Admin commands:");
			Console.WriteLine ("  shutdown - Disconnects all players and shuts down the server.");
			Console.WriteLine ("  stats - Prints statistics about the number of players and bandwidth usage.");
			Console.WriteLine ("  list - Prints the ID, IP address, and port of every connected player.");
			Console.WriteLine ("  drain - Blocks all incoming connection requests but does not disconnect any already-connected players.");

			if (ServerConfig.Banlist != null)
			{
				Console.WriteLine ("  reload-banlist - Reloads the file of banned I.P. addresses and machine IDs.");
			}

			if (isAttached)
			{
				Console.WriteLine ("  detach - Detaches from the server.");
			}
			WriteDivider ();
		}

		private static void WriteDivider ()
		{
			Console.WriteLine ("----------------------------------------");
		}

		private static void HandleConsoleInput ()
		{
			// This is a background thread, so a pending ReadLine does not keep the process alive
			// after Main returns. Completion is checked after each handled line.
			new System.Threading.Thread (() =>
				{
					do
					{
						HandleCommand (Console.ReadLine ());
					} while (!_exitter.Task.IsCompleted);
				}) { IsBackground = true }.Start ();
		}

		private static void HandleCommand (String cmd)
		{
			if (cmd == null)
				return;

			// Trimming and lowercasing make input such as " Stats " match the stats case. A null
			// line, which ReadLine returns at end of input, is ignored above.
			cmd = cmd.Trim ().ToLowerInvariant ();

			switch (cmd)
			{
				case "shutdown":
					_exitter.SetResult (null);
					break;

				case "stats":
					_server.PrintStats ();
					break;

				case "list":
					_server.PrintConnections ();
					break;

				case "drain":
					_server.AcceptingConnections = false;
					Console.WriteLine ("Connections will no longer be accepted.");
					break;

				case "reload-banlist":
					_server.ReloadBanlistFile ();
					break;

				default:
					Console.WriteLine ("Unknown command '" + cmd + "'.");
					break;
			}
		}

		/// <summary>
		/// Attaches to a running server (probably running in the background) and allows input and output for a limited
		/// set of actions.
		/// </summary>
		private static void AttachToServer ()
		{
			// Runs in the attaching process: one thread copies server output to this console while
			// this thread forwards typed lines. Detach or end of input closes the connection
			// locally, and detach is never sent to the server.
			Console.WriteLine ("Attaching to server running on TCP port " + ServerConfig.AttachPort.ToString() + "...");
			TcpClient client = new TcpClient ();
			client.Connect (IPAddress.Loopback, ServerConfig.AttachPort);
			Stream stream = client.GetStream ();

			Console.WriteLine ("Attached!");
			PrintCommands (true);

			// spawn the thread to read from the server and write to our standard output
			new System.Threading.Thread (() =>
				{
					try
					{
						StreamReader reader = new StreamReader (stream);
						while (true)
						{
							// Reading single characters lets output without a trailing newline
							// appear at once. A value of -1 means the server closed the stream.
							Int32 r = reader.Read ();
							if (r < 0)
								break;
							Char c = (Char) r;
							Console.Write (c);
						}
					}
					catch
					{
					}
				}).Start ();

			// read from standard input and write to the stream.
			StreamWriter writer = new StreamWriter (stream);
			writer.AutoFlush = true;
			while (true)
			{
				String cmd = Console.ReadLine ();
				if (cmd == null)
				{
					client.Close ();
					break;
				}
				cmd = cmd.Trim ().ToLowerInvariant ();

				if (cmd == "detach")
				{
					client.Close ();
					break;
				}

				try
				{
					writer.WriteLine (cmd);
				}
				catch
				{
					break;
				}
			}

			Console.WriteLine ("Detached!");
		}

		/// <summary>
		/// Serves one attacher at a time. The listener is stopped after each accept, so other
		/// connection attempts fail until the current attacher detaches and the listener starts
		/// again. The loop condition is only checked between attachments.
		/// </summary>
		private static async void ListenForAttachers ()
		{
			TcpListener listener = new TcpListener (IPAddress.Loopback, ServerConfig.AttachPort);
			listener.Start ();
			Console.WriteLine ("Listening for attachers on TCP port " + ServerConfig.AttachPort.ToString() + ".");

			while (!_exitter.Task.IsCompleted)
			{
				TcpClient client = await listener.AcceptTcpClientAsync ();
				listener.Stop ();

				Console.WriteLine ("Attached!");

				CatchableStream stream = new CatchableStream (client.GetStream());
				StreamWriter writer = new StreamWriter (stream);
				writer.AutoFlush = true;

				// set the output to write to the attached program
				TextWriter oldOut = Console.Out;
				// From here all Console output, including replies to the attacher's commands, goes
				// to the attached socket instead of the local console.
				Console.SetOut (writer);

				// spawn the thread to read from the attacher and execute its commands
				new System.Threading.Thread (() =>
				{
					try
					{
						StreamReader reader = new StreamReader (stream);
						while (true)
						{
							String cmd = reader.ReadLine ();

							if (cmd == null)
								break;

							HandleCommand (cmd);
						}
						// Called both at end of input and on error, so the await on UntilException
						// below can resume and restore the console in either case.
						stream.ForceException ();
					}
					catch
					{
						stream.ForceException ();
					}
				}).Start ();

				await stream.UntilException ();
		
				// restore the output and listen for new connections
				Console.SetOut (oldOut);

				Console.WriteLine ("Detached!");
				listener.Start ();
			}
		}

		private static void OnUnhandledException (Object sender, UnhandledExceptionEventArgs e)
		{
			if (e.ExceptionObject is Exception ex)
			{
				ServerMetrics.OnException (ex);
			}
		}
	}
}
