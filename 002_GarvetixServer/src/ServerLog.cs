using System;
using System.Linq;

using Halfling;
using Halfling.Network;

namespace Garvetix.Server
{
	internal static class ServerLog
	{
		public static void Log (String s)
		{
			Console.WriteLine (s);
		}

		/// <summary>
		/// These are true whenever the flag appears anywhere among the arguments.
		/// </summary>
		public static Boolean IsLogVerbose { get; } = Environment.GetCommandLineArgs().Contains ("--log-verbose");

		/// <summary>
		/// Gets a value indicating whether this instance is log chat.
		/// </summary>
		/// <value><c>true</c> if this instance is log chat; otherwise, <c>false</c>.</value>
		public static Boolean IsLogChat { get; } = Environment.GetCommandLineArgs().Contains ("--log-chat");
	}
}
